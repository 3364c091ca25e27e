/*
 * Performs first-run setup on Windows. It copies bundled plugin files from the Bridge's own
 * plugins folder into per-version Revit add-in and Navisworks Manage plugin folders, writes a
 * Revit .addin manifest, and adds a login auto-start entry under HKCU Run. Completion is tracked
 * by the string "true" under HKCU\SOFTWARE\ZALLARIA\Bridge. Nothing here ties IsFirstRun,
 * InstallAll and MarkInstalled together, so the caller chooses their order. Registry access and
 * individual file copies swallow their errors. Directory creation and manifest writing inside the
 * install methods can throw to the caller.
 */
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace ZALLARIA.Bridge.Installer;

/// <summary>
/// Handles first-run installation of all BIM software plugins.
/// Runs once on first launch, then marks itself as done in the registry.
/// </summary>
public static class PluginInstallerService
{
    private const string AppDataKey = @"SOFTWARE\ZALLARIA\Bridge";
    private const string InstalledValue = "PluginsInstalled";

    // Navisworks versions we install for
    private static readonly string[] NavisworksVersions = { "2023", "2024", "2025", "2026", "2027" };

    // The plugin DLL and the folder it is installed into
    private const string NavisPluginDll = "ZALLARIA.NavisworksPlugin.dll";
    private const string NavisPluginFolder = "ZALLARIA.NavisworksPlugin";

    // ── Public API ───────────────────────────────────────────────────────────

    public static bool IsFirstRun()
    {
        try
        {
            // A missing key, any value other than exactly "true", or a read exception all count as
            // a first run.
            using var key = Registry.CurrentUser.OpenSubKey(AppDataKey);
            var val = key?.GetValue(InstalledValue)?.ToString();
            return val != "true";
        }
        catch { return true; }
    }

    public static void MarkInstalled()
    {
        try
        {
            // CreateSubKey opens the key or creates it if absent, so marking works on a clean
            // machine.
            using var key = Registry.CurrentUser.CreateSubKey(AppDataKey);
            key.SetValue(InstalledValue, "true");
        }
        catch { }
    }

    public static void InstallAll()
    {
        // The returned messages are discarded. An exception from the Revit step stops the
        // Navisworks step and auto-start registration.
        InstallRevitPlugin();
        InstallNavisworksPlugin();
        RegisterAutoStart();
    }

    // ── Detection: Is the plugin already installed? ───────────────────────────

    /// <summary>Returns true if the ZALLARIA Revit addin is already in place.</summary>
    public static bool IsRevitPluginInstalled()
    {
        string[] versions = { "2020", "2021", "2022", "2023", "2024", "2025", "2026", "2027" };
        foreach (var ver in versions)
        {
            var addinsFolder = GetRevitAddinsFolder(ver);
            var manifestPath = Path.Combine(addinsFolder, "ZALLARIAPlugin.addin");
            // Only the manifest is checked, not the DLL it points to. A match for any one version
            // returns true.
            if (File.Exists(manifestPath)) return true;
        }
        return false;
    }

    /// <summary>Returns true if the ZALLARIA Navisworks plugin DLL is already in place.</summary>
    public static bool IsNavisworksPluginInstalled()
    {
        foreach (var version in NavisworksVersions)
        {
            var dllPath = Path.Combine(GetNavisworksPluginsFolder(version),
                NavisPluginFolder, NavisPluginDll);
            // Looks only at the ZALLARIA plugin DLL inside each Navisworks Manage Plugins folder
            // under Program Files.
            if (File.Exists(dllPath)) return true;
        }
        return false;
    }

    // ── Revit ─────────────────────────────────────────────────────────────────

    public static string InstallRevitPlugin()
    {
        var bridgeDir = GetBridgeInstallDir();

        // Install for all supported Revit versions that are found on this machine
        string[] versions = { "2020", "2021", "2022", "2023", "2024", "2025", "2026", "2027" };
        int installed = 0;
        foreach (var ver in versions)
        {
            var addinFolder = GetRevitAddinsFolder(ver);
            // A version is handled if Revit's program folder exists or its add-in folder already
            // does. For example, Revit 2024 missing from Program Files but with an existing
            // Addins\2024 folder is still installed to.
            if (!IsRevitInstalled(ver) && !Directory.Exists(addinFolder))
                continue;

            Directory.CreateDirectory(addinFolder);
            var pluginDest = Path.Combine(addinFolder, "ZALLARIA");
            Directory.CreateDirectory(pluginDest);

            var specificPluginDir = Path.Combine(bridgeDir, "plugins", "revit", ver);
            // Prefers a version-specific build such as plugins\revit\2024 and falls back to the
            // shared plugins\revit folder.
            string sourcePluginDir = Directory.Exists(specificPluginDir)
                ? specificPluginDir
                : Path.Combine(bridgeDir, "plugins", "revit");

            // If the source folder is missing, nothing is copied, but the manifest is still
            // written and the version is still counted.
            CopyPluginFiles(sourcePluginDir, pluginDest);

            var manifestPath = Path.Combine(addinFolder, "ZALLARIAPlugin.addin");
            // The manifest sits at the add-in folder root and points to the DLL in the ZALLARIA
            // subfolder. It is overwritten on every run.
            File.WriteAllText(manifestPath, GetRevitAddinManifest(pluginDest));
            installed++;
        }

        if (installed == 0)
            return "No Revit installations found. Install Revit first, then try again.";

        return $"ZALLARIA Revit plugin installed for {installed} version(s).";
    }

    // ── Navisworks ────────────────────────────────────────────────────────────

    public static string InstallNavisworksPlugin()
    {
        var bridgeDir = GetBridgeInstallDir();
        var sourcePluginDir = Path.Combine(bridgeDir, "plugins", "navisworks");

        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

        // Older Bridge builds installed Navisworks via an Autodesk bundle
        // (ApplicationPlugins), so clear that out first.
        RemoveLegacyNavisworksBundle();

        var installed = new List<string>();

        foreach (var version in NavisworksVersions)
        {
            var navisInstallDir = Path.Combine(programFiles,
                "Autodesk", $"Navisworks Manage {version}");

            // Only Navisworks Manage installs in the default Program Files location are detected.
            if (!Directory.Exists(navisInstallDir)) continue;

            // Install into one self-contained folder under the app's own
            // Plugins directory.
            var pluginDir = Path.Combine(GetNavisworksPluginsFolder(version), NavisPluginFolder);
            // Writing under Program Files normally needs elevation. An access error from
            // CreateDirectory is not caught here, while CopyPluginFiles skips files it cannot
            // write.
            Directory.CreateDirectory(pluginDir);
            CopyPluginFiles(sourcePluginDir, pluginDir);

            installed.Add(version);
        }

        if (installed.Count == 0)
            return "No Navisworks installations found. Install Navisworks Manage first, then try again.";

        return $"ZALLARIA Navisworks plugin installed for " +
               $"{installed.Count} version(s): {string.Join(", ", installed)}.";
    }

    /// <summary>Per-version plugin landing folder, e.g.
    /// C:\Program Files\Autodesk\Navisworks Manage 2023\Plugins</summary>
    private static string GetNavisworksPluginsFolder(string version)
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        return Path.Combine(programFiles, "Autodesk",
            $"Navisworks Manage {version}", "Plugins");
    }

    /// <summary>Remove the legacy %AppData%\Autodesk\ApplicationPlugins\ZALLARIA.bundle
    /// left behind by Bridge versions that installed as an Autodesk bundle.</summary>
    private static void RemoveLegacyNavisworksBundle()
    {
        // The cleanup is best-effort, so a failure to delete the old bundle does not stop the new
        // install.
        try
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var legacyBundle = Path.Combine(appData, "Autodesk",
                "ApplicationPlugins", "ZALLARIA.bundle");
            if (Directory.Exists(legacyBundle))
                Directory.Delete(legacyBundle, recursive: true);
        }
        catch { /* best-effort cleanup */ }
    }

    // ── Auto-start on Windows login ───────────────────────────────────────────

    public static void RegisterAutoStart()
    {
        try
        {
            // ProcessPath names the running executable. Assembly.Location is tried next and can
            // itself be empty, which the following check handles.
            var exePath = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exePath))
            {
                // Fallback to assembly location if ProcessPath is not available
                exePath = Assembly.GetExecutingAssembly().Location;
            }
            
            if (string.IsNullOrEmpty(exePath)) return;

            // Values under HKCU Run are started at the current user's logon. The path is quoted so
            // folders with spaces still work.
            using var key = Registry.CurrentUser.CreateSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
            // --background marks a launch started at Windows login.
            key?.SetValue("CylaTix", $"\"{exePath}\" --background");
        }
        catch { /* Auto-start registration failure is non-fatal */ }
    }

    public static void UnregisterAutoStart()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", writable: true);
            // With throwOnMissingValue false, removing an entry that was never added does nothing.
            key?.DeleteValue("CylaTix", throwOnMissingValue: false);
        }
        catch { }
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static bool IsRevitInstalled(string revitVersion)
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        return Directory.Exists(Path.Combine(programFiles, "Autodesk", $"Revit {revitVersion}"));
    }

    private static string GetBridgeInstallDir()
    {
        // Location is empty for single-file published apps, which gives no directory name, so
        // AppContext.BaseDirectory is used instead.
        var assemblyLocation = Assembly.GetExecutingAssembly().Location;
        var dir = Path.GetDirectoryName(assemblyLocation);
        
        if (string.IsNullOrEmpty(dir))
        {
            dir = AppContext.BaseDirectory;
        }
        return dir;
    }

    private static string GetRevitAddinsFolder(string revitVersion)
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // Revit reads per-user add-in manifests from the roaming AppData folder for each version.
        return Path.Combine(appData, "Autodesk", "Revit", "Addins", revitVersion);
    }

    private static void CopyPluginFiles(string sourceDir, string targetDir)
    {
        if (!Directory.Exists(sourceDir)) return;

        // Only top-level files are copied, so subfolders in the source are not installed.
        foreach (var file in Directory.GetFiles(sourceDir))
        {
            // Each file is copied on its own, so one locked or denied file leaves the rest to be
            // copied.
            var dest = Path.Combine(targetDir, Path.GetFileName(file));
            // Skip files that are locked.
            try { File.Copy(file, dest, overwrite: true); }
            catch (IOException) { /* locked by running Autodesk app — skip */ }
            catch (UnauthorizedAccessException) { /* access denied — skip */ }
        }
    }

    private static string GetRevitAddinManifest(string pluginDir)
    {
        // The Assembly element carries the absolute DLL path so Revit loads the plugin from its
        // ZALLARIA subfolder.
        return $@"<?xml version=""1.0"" encoding=""utf-8""?>
<RevitAddIns>
  <AddIn Type=""Application"">
    <Name>ZALLARIA Bridge</Name>
    <Assembly>{Path.Combine(pluginDir, "ZALLARIA.RevitPlugin.dll")}</Assembly>
    <FullClassName>ZALLARIA.RevitPlugin.ZALLARIAApplication</FullClassName>
    <AddInId>A1B2C3D4-E5F6-7890-ABCD-EF1234567890</AddInId>
    <VendorId>ZALLARIA</VendorId>
    <VendorDescription>ZALLARIA, AI for Construction</VendorDescription>
  </AddIn>
</RevitAddIns>";
    }
}
