using System.Diagnostics;
using WelveVo.Setup;

namespace WelveVo.Tests;

/// <summary>
/// The installer's silent paths as a person runs them: WelveVo.Setup.exe started under Mono. Each
/// test gives the installer its own HKLM (Mono keeps it in files under MONO_REGISTRY_PATH) and its
/// own temp folder, where the setup log goes.
/// </summary>
public sealed class SetupTests : IDisposable
{
    readonly string _root = Path.Combine(Path.GetTempPath(), "welvevo-setup-" + Guid.NewGuid().ToString("N"));
    string LogFile => Path.Combine(_root, "WelveVo-Setup.log");

    public SetupTests() => Directory.CreateDirectory(Path.Combine(_root, "registry"));
    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>Runs a Mono tool with the test's registry and temp folder; returns its exit code and output.</summary>
    (int Code, string Output) Run(string tool, string args, string? input = null)
    {
        var psi = new ProcessStartInfo(tool, args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(_root, "registry");
        psi.EnvironmentVariables["TMPDIR"] = _root;
        using var p = Process.Start(psi)!;
        if (input != null) p.StandardInput.Write(input);
        p.StandardInput.Close();
        string output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(60000), tool + " did not finish");
        return (p.ExitCode, output);
    }

    int Setup(string args) => Run("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WelveVo.Setup.exe")}\" {args}").Code;

    /// <summary>Mono's C# shell reaches the same registry files as the installer did.</summary>
    string Registry(string code) => Run("csharp", "", "var m = Microsoft.Win32.Registry.LocalMachine;\n" + code + "\n").Output.Trim();

    [Fact]
    public void Silent_install_gives_2_for_an_unknown_mode_and_for_a_folder_ValidateDir_refuses()
    {
        Assert.Equal(2, Setup("/quiet /mode=minimised"));
        Assert.False(File.Exists(LogFile)); // refused before anything else is looked at

        // Mono reports no Windows folder, so every folder here starts "inside" it; on Windows a
        // temp folder is in a user profile. Either way ValidateDir refuses it.
        string dir = Path.Combine(_root, "WelveVo");
        string? reason = Installer.ValidateDir(dir);
        Assert.NotNull(reason);
        Assert.Equal(2, Setup($"/quiet \"/dir={dir}\" /mode=TRAY"));
        Assert.Contains("Bad dir: " + reason, File.ReadAllText(LogFile));
        Assert.False(Directory.Exists(dir));
    }

    [Fact]
    public void Quiet_uninstall_removes_the_program_folder_and_the_machine_and_uninstall_keys()
    {
        string dir = Path.Combine(_root, "Program");
        Directory.CreateDirectory(Path.Combine(dir, "Licence"));
        File.WriteAllText(Path.Combine(dir, "WelveVo.exe"), "");
        File.WriteAllText(Path.Combine(dir, "Licence", "WelveVo.lic"), "");
        Registry($@"m.CreateSubKey(@""SOFTWARE\Dorratix\WelveVo"").SetValue(""InstallDir"", @""{dir}"");
m.CreateSubKey(@""SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\WelveVo"").SetValue(""DisplayName"", ""WelveVo"");");

        Assert.Equal(0, Setup("/uninstall /quiet"));
        Assert.False(Directory.Exists(dir));
        Assert.Equal("True True", Registry(@"print((m.OpenSubKey(@""SOFTWARE\Dorratix\WelveVo"") == null) + "" "" + (m.OpenSubKey(@""SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\WelveVo"") == null));"));
        Assert.Contains("Uninstall complete", File.ReadAllText(LogFile));
    }

    [Fact]
    public void ValidateDir_refuses_an_empty_path_a_network_folder_and_a_drive_root()
    {
        Assert.Equal("Choose an installation folder.", Installer.ValidateDir("  "));
        Assert.StartsWith("Network (UNC) folders are not allowed.", Installer.ValidateDir(@"\\server\share\WelveVo"));
        Assert.Equal("Choose a folder, not the root of a drive.", Installer.ValidateDir(Path.GetPathRoot(Path.GetTempPath())!));
    }

    [Fact]
    public void Wizard_stops_at_Install_location_with_the_reason_ValidateDir_gives() => WindowDriver.Ui(() =>
    {
        // The wizard is the installer's own class; reached by name so its linked UI types stay apart from WelveVo's.
        var type = typeof(Installer).Assembly.GetType("WelveVo.Setup.SetupWizard")!;
        using var wizard = (Form)Activator.CreateInstance(type, nonPublic: true)!;
        wizard.Show();
        var next = WindowDriver.Find<Button>(wizard, "Next");
        WindowDriver.Click(next);                           // Welcome → Install location
        WindowDriver.Click(next);                           // refused: Mono reports no Windows folder
        var rail = WindowDriver.Get<Control>(wizard, "_rail");
        Assert.Equal(1, (int)rail.GetType().GetField("Current")!.GetValue(rail)!);
        Assert.Equal(Installer.ValidateDir(WindowDriver.Get<TextBox>(wizard, "_dir").Text), WindowDriver.Get<Label>(wizard, "_dirProblem").Text);
        Assert.NotEqual("", WindowDriver.Get<Label>(wizard, "_dirProblem").Text);
    });
}
