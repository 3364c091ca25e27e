using System.Diagnostics;
using System.IO;

namespace ZALLARIA.Bridge.Services;

/// <summary>
/// Locate and launch installed Autodesk applications (Revit and Navisworks Manage)
/// by probing their default install folders under Program Files.
/// </summary>
public static class AutodeskApps
{
    // Year ranges supported by the platform today. Extend as Autodesk ships.
    private static readonly string[] RevitYears = { "2020", "2021", "2022", "2023", "2024", "2025", "2026", "2027" };
    /// <summary>
    /// Both arrays must stay in ascending order, because LaunchNewest treats the last installed
    /// year as the newest.
    /// </summary>
    private static readonly string[] NavisYears = { "2023", "2024", "2025", "2026", "2027" };

    private static string ProgramFiles =>
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

    private static string RevitExe(string year) =>
        Path.Combine(ProgramFiles, "Autodesk", $"Revit {year}", "Revit.exe");

    private static string NavisExe(string year) =>
        Path.Combine(ProgramFiles, "Autodesk", $"Navisworks Manage {year}", "Roamer.exe");

    /// <summary>
    /// Only each listed year's default folder is probed, so an install elsewhere or for an unlisted
    /// year is not found. Results keep the array's order.
    /// </summary>
    public static List<string> InstalledRevitVersions()
    {
        var found = new List<string>();
        foreach (var year in RevitYears)
            if (File.Exists(RevitExe(year))) found.Add(year);
        return found;
    }

    public static List<string> InstalledNavisworksVersions()
    {
        var found = new List<string>();
        foreach (var year in NavisYears)
            if (File.Exists(NavisExe(year))) found.Add(year);
        return found;
    }

    public static bool IsRevitInstalled() => InstalledRevitVersions().Count > 0;
    public static bool IsNavisworksInstalled() => InstalledNavisworksVersions().Count > 0;

    /// <summary>Launches the newest installed Revit. True if a process was started.</summary>
    public static bool LaunchRevit() => LaunchNewest(InstalledRevitVersions(), RevitExe);

    /// <summary>Launches the newest installed Navisworks. True if a process was started.</summary>
    public static bool LaunchNavisworks() => LaunchNewest(InstalledNavisworksVersions(), NavisExe);

    /// <summary>
    /// An empty list returns false without starting anything. Any exception from Process.Start,
    /// such as a missing or blocked exe, is also reported as false.
    /// </summary>
    private static bool LaunchNewest(List<string> versions, Func<string, string> exeFor)
    {
        if (versions.Count == 0) return false;
        var year = versions[^1]; // InstalledXVersions are ascending
        try
        {
            Process.Start(new ProcessStartInfo { FileName = exeFor(year), UseShellExecute = true });
            return true;
        }
        catch
        {
            return false;
        }
    }
}
