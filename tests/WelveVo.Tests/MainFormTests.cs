/*
 * Opens MainForm on throwaway macro libraries built by WindowDriver.Library. It checks what a
 * person sees and what ends up in the macro file: grouping and search, the unlicensed state,
 * deleting, exporting from one library into another, closing to the tray, and saving the theme.
 * Each test runs on the UI thread through Ui, answers message boxes in advance with Answer, and
 * closes the form before reading the file back with Load. Dispose restores APPDATA and removes the
 * root folder.
 */
using System.Reflection;
using WelveVo.Licensing;
using WelveVo.UI;
using static WelveVo.Tests.WindowDriver;

namespace WelveVo.Tests;

/// <summary>
/// The main window as Program builds it, against a temporary data folder (APPDATA). Boxes and
/// dialogs are answered through Application.OpenForms, the way a person clicks them.
/// </summary>
public sealed class MainFormTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, a unique folder name for each test
    /// instance.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "welvevo-main-" + Guid.NewGuid().ToString("N"));
    private readonly string? _appData = Environment.GetEnvironmentVariable("APPDATA");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("APPDATA", _appData);
        // Deletion errors are ignored so that cleanup never fails a test.
        try { Directory.Delete(_root, true); } catch { }
    }

    [Fact]
    public void StartsOnSavedLibrary_GroupsAndFilters_UnlicensedAsksForLicence() => Ui(() =>
    {
        // Three macros: two in Letters and one in Clinical with the 1 key (0x31) as its hotkey.
        var (policy, file) = Library(_root, "a", Text("Signature", "Letters", "sig1"), Text("Address", "Letters", "addr9"), Text("Open notes", "Clinical", null, hotkey: 0x31));
        var form = Open(policy);
        var list = Get<ListView>(form, "_list");
        // Group headers are sorted before comparing, so the list's own group order does not
        // matter.
        Assert.Equal(new[] { "Clinical", "Letters" }, list.Groups.Cast<ListViewGroup>().Select(g => g.Header).OrderBy(h => h));
        Assert.Equal(2, list.Groups.Cast<ListViewGroup>().Single(g => g.Header == "Letters").Items.Count);

        // Typing "sig" leaves Signature as the only item shown.
        Get<SearchBox>(form, "_search").Box.Text = "sig";
        Assert.Equal("Signature", Assert.Single(list.Items.Cast<ListViewItem>()).Text);

        // No licence here: the window says so and every macro is switched off.
        Assert.Contains("NOT LICENSED", Get<Label>(form, "_licenseBadge").Text);
        Assert.True(Get<Label>(form, "_banner").Visible);
        Assert.Equal("Unlicensed", list.Items[0].SubItems[3].Text);

        // Answer takes pairs of title and button and returns the titles it saw. Without a licence,
        // New macro shows only "Licence required" and then switches to the licence page.
        var seen = Answer(("Licence required", "OK"));
        Click(Find<Button>(form, "New macro"));
        Assert.Equal(new[] { "Licence required" }, seen);
        Assert.True(Get<Dictionary<string, Control>>(form, "_pages")["licence"].Visible);
        Close(form);
        // Closing the window keeps the file intact: all three macros load back.
        Assert.Equal(3, Load(policy, file).Count);
    });

    [Fact]
    public void DeleteRemovesMacroFromFileAfterYes() => Ui(() =>
    {
        var (policy, file) = Library(_root, "a", Text("Signature", "Letters", "sig1"), Text("Address", "Letters", "addr9"));
        var form = Open(policy);
        var list = Get<ListView>(form, "_list");
        list.Items.Cast<ListViewItem>().Single(i => i.Text == "Address").Selected = true;
        // The Yes answer confirms the deletion, so after closing, only Signature is left in the
        // file.
        Answer(("WelveVo", "Yes"));
        Click(Find<Button>(form, "Delete"));
        Close(form);
        Assert.Equal("Signature", Assert.Single(Load(policy, file)).Name);
    });

    [Fact]
    public void ExportedFileImportsIntoAnotherLibrary_HotkeyClashComesInDisabled() => Ui(() =>
    {
        var (policyA, fileA) = Library(_root, "a", Text("Signature", "Letters", "sig1"), Text("Open notes", "Clinical", null, hotkey: 0x31));
        var a = Open(policyA);
        Click(Find<NavButton>(a, "Options"));
        Answer(("Export macros", "OK"), ("WelveVo", "OK"));
        Click(Find<Button>(a, "Export macros"));
        Close(a);
        // Export writes exactly one .mhkx file into an Exchange folder next to library a's file.
        var exported = Assert.Single(Directory.GetFiles(Path.Combine(Path.GetDirectoryName(fileA)!, "Exchange"), "*.mhkx"));

        // Library b's Notes uses the same hotkey, 0x31, as a's Open notes.
        var (policyB, fileB) = Library(_root, "b", Text("Notes", "Clinical", null, hotkey: 0x31));
        var b = Open(policyB);
        var exchange = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(fileB)!, "Exchange")).FullName;
        File.Copy(exported, Path.Combine(exchange, Path.GetFileName(exported)));
        // Importing sits behind the licence check; the test begins behind it.
        typeof(MainForm).GetField("_license", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(b, new LicenseStatus(LicenseState.Valid, "Licensed for this test."));
        Click(Find<NavButton>(b, "Options"));
        var seen = Answer(("Import macros", "Import"), ("WelveVo", "OK"));
        Click(Find<Button>(b, "Import macros"));
        Close(b);

        Assert.Equal(new[] { "Import macros", "WelveVo" }, seen);
        var macros = Load(policyB, fileB);
        // Import adds both exported macros to Notes, three in all. Open notes clashes with Notes
        // on hotkey 0x31 and comes in disabled, while Signature has no clash and stays enabled.
        Assert.Equal(3, macros.Count);
        Assert.False(macros.Single(m => m.Name == "Open notes").Enabled);
        Assert.True(macros.Single(m => m.Name == "Signature").Enabled);
    });

    [Fact]
    public void ClosingHidesToTheTray_ExitIsOnlyOfferedWhenPolicyAllows() => Ui(() =>
    {
        var (policy, _) = Library(_root, "a");
        var form = Open(policy);
        form.Close();                                       // the person closes the window
        Assert.False(form.IsDisposed);
        Assert.False(form.Visible);
        var tray = Get<NotifyIcon>(form, "_tray");
        // The empty text is the separator, and Exit is the last item only while AllowExit is true.
        Assert.Equal(new[] { "Open WelveVo", "Pause all macros", "Licence…", "", "Exit" },
                     tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text));
        tray.ContextMenuStrip.Items.Cast<ToolStripItem>().First().PerformClick();
        Assert.True(form.Visible);
        // Exit from the tray menu disposes the window, unlike closing it.
        tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Last().PerformClick();
        Assert.True(form.IsDisposed);

        // AllowExit is set by reflection. The window opened next leaves Exit out of the tray menu.
        typeof(SecurityPolicy).GetProperty(nameof(SecurityPolicy.AllowExit))!.SetValue(policy, false);
        form = Open(policy);
        Assert.DoesNotContain("Exit", Get<NotifyIcon>(form, "_tray").ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text));
        Close(form);
    });

    [Fact]
    public void ThemePickedInOptionsIsSavedInUserSettings() => Ui(() =>
    {
        var (policy, file) = Library(_root, "a");
        // The saved theme is read first and restored in finally, both saved and applied, so later
        // tests start with the theme they had.
        string saved = Theme.ReadSaved();
        var form = Open(policy);
        try
        {
            Click(Find<NavButton>(form, "Options"));
            // Index 2 is Dark. The choice is written to the user settings right away, without
            // closing the window.
            Get<ComboBox>(form, "_themeBox").SelectedIndex = 2;
            Assert.Equal("Dark", UserSettings.Load(Path.GetDirectoryName(file)!).Theme);
        }
        finally
        {
            Close(form);
            Theme.WriteSaved(saved);
            Theme.Apply(Theme.Resolve(saved));
        }
    });
}
