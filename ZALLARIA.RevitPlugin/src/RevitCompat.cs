using Autodesk.Revit.DB;

namespace ZALLARIA.RevitPlugin
{
    /// <summary>
    /// Compatibility shims for the 64-bit ElementId API, so operations don't
    /// call the obsolete int-based members directly.
    /// </summary>
    internal static class RevitCompat
    {
        /// <summary>Modern-safe ElementId → string.</summary>
        internal static string IdStr(this ElementId id) => id.Value.ToString();

        /// <summary>Int → ElementId factory.</summary>
        internal static ElementId MakeId(int value) => new ElementId((long)value);
    }
}
