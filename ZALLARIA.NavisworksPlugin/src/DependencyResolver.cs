/*
 * When the runtime cannot find an assembly, this looks for a DLL with the same simple name beside
 * the plugin assembly and loads it. The handler is attached only once, however many plugin classes
 * call Register.
 */
using System;
using System.IO;
using System.Reflection;

namespace ZALLARIA.NavisworksPlugin
{
    /// <summary>
    /// Hooks AssemblyResolve to load dependencies from the plugin's own directory.
    /// </summary>
    internal static class DependencyResolver
    {
        private static readonly object Gate = new object();
        private static bool _registered;

        public static void Register()
        {
            lock (Gate)
            {
                if (_registered) return;
                _registered = true;
                AppDomain.CurrentDomain.AssemblyResolve += Resolve;
            }
        }

        private static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            try
            {
                // Only the simple name counts, so any requested version or culture is satisfied by
                // a file that matches the name. A missing file or any error returns null and lets
                // resolution fail as usual.
                var simpleName = new AssemblyName(args.Name).Name;
                var folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(folder)) return null;

                var candidate = Path.Combine(folder, simpleName + ".dll");
                return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
