using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace ZALLARIA.Bridge.Services;

/// <summary>
/// Checks GitHub Releases for a newer Bridge build, downloads the installer
/// in the background if found, and stages it so it can be launched silently
/// later.
/// </summary>
public class UpdateService
{
    private const string ReleasesApi = "https://api.github.com/repos/bimiqinc/CylaTix/releases/latest";
    private const string InstallerAssetName = "CylaTixSetup.exe";

    private readonly HttpClient _http;

    public bool UpdateReady { get; private set; }
    public string? AvailableVersion { get; private set; }
    public string? InstallerPath { get; private set; }

    public event Action? UpdateReadyChanged;

    public UpdateService()
    {
        // Five-minute budget covers a slow download of the installer.
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        // The GitHub API rejects requests that carry no User-Agent header.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("ZALLARIA-Bridge-Updater");
    }

    /// <summary>
    /// Fetches the newest release manifest, compares versions, and if newer,
    /// downloads the installer to %TEMP%\zallaria\updates\. Silent on any error.
    /// </summary>
    public async Task CheckAndPrepareUpdateAsync()
    {
        try
        {
            // An explicitly empty repo setting opts out of update checks.
            if (Environment.GetEnvironmentVariable("ZALLARIA_GITHUB_REPO") == string.Empty) return;

            var json = await _http.GetStringAsync(ReleasesApi);
            var release = JObject.Parse(json);
            // A missing, empty or unparsable tag_name ends the check quietly.
            var latest = ParseVersion((string?)release["tag_name"]);
            if (latest == null) return;

            var current = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);
            if (latest <= current)
            {
                Console.WriteLine("[ZALLARIA Bridge] Up to date.");
                return;
            }

            var assets = release["assets"] as JArray;
            var asset = assets?.FirstOrDefault(a => string.Equals((string?)a["name"], InstallerAssetName, StringComparison.OrdinalIgnoreCase));
            var downloadUrl = (string?)asset?["browser_download_url"];
            if (string.IsNullOrEmpty(downloadUrl))
            {
                Console.WriteLine($"[ZALLARIA Bridge] Release {latest} has no {InstallerAssetName} asset.");
                return;
            }

            Console.WriteLine($"[ZALLARIA Bridge] Update {latest} available. Downloading...");
            var cacheDir = Path.Combine(Path.GetTempPath(), "zallaria", "updates");
            Directory.CreateDirectory(cacheDir);
            // Name the file by version so a subsequent download doesn't clobber
            // one that's already queued.
            var dest = Path.Combine(cacheDir, $"CylaTixSetup-{latest}.exe");
            // An installer already on disk for this version is reused rather than downloaded
            // again.
            if (!File.Exists(dest))
            {
                var bytes = await _http.GetByteArrayAsync(downloadUrl);
                File.WriteAllBytes(dest, bytes);
            }

            InstallerPath = dest;
            AvailableVersion = latest.ToString();
            UpdateReady = true;
            Console.WriteLine($"[ZALLARIA Bridge] Update downloaded and ready to apply.");
            UpdateReadyChanged?.Invoke();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ZALLARIA Bridge] Update check skipped: {ex.Message}");
        }
    }

    /// <summary>
    /// Launches the staged installer in silent mode so the user finds a fresh
    /// version on next launch. Detached (UseShellExecute) so the installer
    /// survives bridge exit.
    /// </summary>
    public bool LaunchUpdater()
    {
        // This requires a completed CheckAndPrepareUpdateAsync, and the staged file must still
        // exist, since temp folders can be cleared in between.
        if (!UpdateReady || string.IsNullOrEmpty(InstallerPath) || !File.Exists(InstallerPath))
            return false;
        try
        {
            // /VERYSILENT = no UI at all; /SUPPRESSMSGBOXES = auto-dismiss the few
            // remaining modal prompts.
            Process.Start(new ProcessStartInfo
            {
                FileName = InstallerPath,
                Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART",
                UseShellExecute = true,
            });
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ZALLARIA Bridge] Failed to launch updater: {ex.Message}");
            return false;
        }
    }

    private static Version? ParseVersion(string? tag)
    {
        if (string.IsNullOrWhiteSpace(tag)) return null;
        // GitHub release tags are typically prefixed with 'v'. Strip for parsing.
        tag = tag.TrimStart('v', 'V').Trim();
        return Version.TryParse(tag, out var v) ? v : null;
    }
}
