/*
 * Runs the installer's command-line path by reflection, passing a --log= file so each test can
 * read what each step reported. Each test gets its own HostFolders, which points the working
 * directory and XDG_CONFIG_HOME at a fresh temporary folder, so the Autodesk folders a test
 * creates there are what the probes see. With no host folders, the Revit and Navisworks steps log
 * that nothing was found and exit 2. With host folders, the add-in files are copied and checked by
 * assembly name and by the files beside them.
 */
using System.Reflection;
using Xunit;
using ZALLARIA.Bridge.Installer;

namespace ZALLARIA.Tests.Bridge;

/// <summary>
/// Program.TryHandleInstallCli, the silent install, with the folders it probes in a temporary
/// folder: AppData follows XDG_CONFIG_HOME here, and Program Files, an empty path on Linux, leaves
/// the Autodesk folders under it relative to the working directory.
/// </summary>
public sealed class InstallCliTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own temporary folders.
    /// </summary>
    private readonly HostFolders _folders = new();

    public void Dispose() => _folders.Dispose();

    /// <summary>
    /// TryHandleInstallCli's second parameter is written back into slot 1 of the argument array,
    /// which is why call is kept and read after the invoke. The log path is appended to args on
    /// every run, and a log that was never written reads as empty.
    /// </summary>
    private (bool handled, int exitCode, string log) Run(params string[] args)
    {
        var log = Path.Combine(_folders.Root, "install.log");
        var call = new object?[] { args.Append("--log=" + log).ToArray(), null };
        var handled = (bool)BridgeApi.Invoke("TryHandleInstallCli", call)!;
        return (handled, (int)call[1]!, File.Exists(log) ? File.ReadAllText(log) : "");
    }

    [Fact]
    public void Without_an_install_flag_the_tray_starts()
    {
        // --background carries no install flag, so the call is not handled and the tray start goes
        // ahead.
        Assert.False(Run("--background").handled);
    }

    [Theory]
    [InlineData("--install-revit", 2, "Revit: No Revit installations found.")]
    [InlineData("--install-navisworks", 2, "Navisworks: No Navisworks installations found.")]
    [InlineData("--register-autostart", 0, "Autostart: registered.")]
    public void Each_step_logs_its_result_and_a_missing_host_exits_with_2(string flag, int exitCode, string line)
    {
        // No host folders exist here, so the Revit and Navisworks steps exit 2 while autostart
        // exits 0; the log begins with the step's line.
        var (handled, code, log) = Run(flag);
        Assert.True(handled);
        Assert.Equal(exitCode, code);
        Assert.StartsWith(line, log);
    }

    [Fact]
    public void Installed_hosts_get_the_addin_manifest_and_the_built_plugins()
    {
        // These relative paths land under the temporary working directory, which is where the
        // Program Files probe looks, as the class note explains.
        Directory.CreateDirectory(Path.Combine("Autodesk", "Revit 2025"));
        Directory.CreateDirectory(Path.Combine("Autodesk", "Navisworks Manage 2025"));
        // Nothing is installed before the run.
        Assert.False(PluginInstallerService.IsRevitPluginInstalled() || PluginInstallerService.IsNavisworksPluginInstalled());

        // All three flags in one run give exit code 0 and one log line per step, in the order
        // checked below.
        var (_, code, log) = Run("--install-revit", "--install-navisworks", "--register-autostart");

        Assert.Equal(0, code);
        Assert.Equal(new[]
        {
            "Revit: ZALLARIA Revit plugin installed for 1 version(s).",
            "Navisworks: ZALLARIA Navisworks plugin installed for 1 version(s): 2025.",
            "Autostart: registered."
        }, log.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        Assert.True(PluginInstallerService.IsRevitPluginInstalled() && PluginInstallerService.IsNavisworksPluginInstalled());

        // Revit add-ins go under AppData, which here is Root/appdata through XDG_CONFIG_HOME.
        var addins = Path.Combine(_folders.Root, "appdata", "Autodesk", "Revit", "Addins", "2025");
        var addin = Path.Combine(addins, "ZALLARIA", "ZALLARIA.RevitPlugin.dll");
        var manifest = File.ReadAllText(Path.Combine(addins, "ZALLARIAPlugin.addin"));
        // The manifest points at the copied DLL by its full path.
        Assert.Contains($"<Assembly>{addin}</Assembly>", manifest);
        Assert.Contains("<FullClassName>ZALLARIA.RevitPlugin.ZALLARIAApplication</FullClassName>", manifest);
        Assert.Equal("ZALLARIA.RevitPlugin", AssemblyName.GetAssemblyName(addin).Name);
        AssertHolds(Path.GetDirectoryName(addin)!, "RevitAPI.dll", "ZALLARIA.Shared.dll", "Newtonsoft.Json.dll", "Microsoft.CodeAnalysis.CSharp.Scripting.dll");

        var navisworks = Path.Combine("Autodesk", "Navisworks Manage 2025", "Plugins", "ZALLARIA.NavisworksPlugin");
        Assert.Equal("ZALLARIA.NavisworksPlugin", AssemblyName.GetAssemblyName(Path.Combine(navisworks, "ZALLARIA.NavisworksPlugin.dll")).Name);
        AssertHolds(navisworks, "Autodesk.Navisworks.Api.dll", "ZALLARIA.Shared.dll", "Newtonsoft.Json.dll");
    }

    /// <summary>The plug-in folder holds what the plug-in loads beside its host, and not the host's own API.</summary>
    private static void AssertHolds(string folder, string hostApi, params string[] files)
    {
        // Only file names directly in the folder are compared, not those in subfolders.
        var names = Directory.GetFiles(folder).Select(Path.GetFileName).ToList();
        Assert.DoesNotContain(hostApi, names);
        Assert.All(files, f => Assert.Contains(f, names));
    }
}

/// <summary>
/// A temporary folder standing in for the machine's Program Files (the working directory) and
/// AppData (XDG_CONFIG_HOME); both are put back on Dispose.
/// </summary>
public sealed class HostFolders : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("zallaria-host").FullName;
    /// <summary>
    /// Field initialisers run before the constructor body, so the working directory and variable
    /// are captured before they are changed and Dispose can put them back.
    /// </summary>
    private readonly string _cwd = Environment.CurrentDirectory;
    private readonly string? _xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public HostFolders()
    {
        Environment.CurrentDirectory = Root;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "appdata")).FullName);
    }

    public void Dispose()
    {
        // The working directory is moved back before the folder is deleted, so the process is not
        // left inside a removed folder.
        Environment.CurrentDirectory = _cwd;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _xdg);
        Directory.Delete(Root, true);
    }
}
