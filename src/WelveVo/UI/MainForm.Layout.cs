using System.Security.Cryptography;
using WelveVo.Core;
using WelveVo.Licensing;

namespace WelveVo.UI;

/// <summary>
/// The main window: a sidebar (menu, shared templates, status), four pages switched by
/// <see cref="ShowPage"/>, a banner, the status bar and the tray icon. The behaviour lives in the
/// other MainForm files; this one declares their state and builds the controls they update.
/// </summary>
internal sealed partial class MainForm : Form
{
    // ---------------------------------------------------------------- state
    private readonly SecurityPolicy _policy;
    private readonly MachineSettings _machine;
    private readonly bool _startHidden, _fromStartup;
    private readonly HotkeyManager _hotkeys = new();
    private readonly MacroPlayer _player;
    private readonly RdpBridge _rdp;
    private TextExpander? _expander;
    private MacroStore? _store;
    private TemplateStore? _templates;
    private UsageStats? _stats;
    private UsageSummary? _summary;
    private UserSettings _settings = new();
    private string? _userDir;
    private LicenseStatus _license;
    private OnlineLicence? _online;
    private string? _serverCode;
    private ECDsa? _adminKey;
    private string? _adminPub;
    private Guid? _viewFolder;
    private CheatSheetForm? _cheat;
    private string _cheatStatus = "";
    private DateTime _lastOnlineCheck;
    private int _runs;
    private bool _ready, _reallyExit, _busyRefresh, _checking, _trialTried, _suppressTree, _loadingOptions;
    // The shared library's hide-Licence flag as peeked at start-up, until the library itself loads.
    private bool _startupHideLicence;
    // Set when an administrator opens the hidden Licence page from Options; any other page clears it.
    private bool _adminLicenceOpen;

    // The licence is re-read every 15 minutes so an expiry or a licence dropped in by IT is
    // picked up without a restart.
    private readonly System.Windows.Forms.Timer _licenseTimer = new() { Interval = 15 * 60_000 };
    private readonly System.Windows.Forms.Timer _housekeeping = new();
    private readonly System.Windows.Forms.Timer _sharedCheck = new();
    private FileSystemWatcher? _licenceWatcher;
    // An exchange file holds at most a whole library, so it is held to the same 5 MB a library
    // file may reach (MacroStore) and anything larger is refused before it is read.
    private const long MaxImportBytes = 5 * 1024 * 1024;

    // ---------------------------------------------------------------- sidebar
    private readonly List<NavButton> _nav = new();
    private readonly NavButton _navLicence;
    private readonly NavButton? _navStats;
    private readonly TreeView _tree = new()
    {
        Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, DrawMode = TreeViewDrawMode.OwnerDrawAll,
        ShowLines = false, ShowPlusMinus = false, ShowRootLines = false, FullRowSelect = true,
        HideSelection = false, ItemHeight = 32, Indent = 20,
    };
    private readonly Label _treeTitle = new()
    {
        Dock = DockStyle.Top, Height = 34, Padding = new Padding(22, 0, 0, 0), TextAlign = ContentAlignment.MiddleLeft,
        Font = Theme.SmallBold, ForeColor = Color.FromArgb(110, 135, 170), Text = "TEMPLATES",
    };
    private readonly ContextMenuStrip _manageMenu = new() { Renderer = new ModernMenuRenderer() };
    private readonly Label _sideStatus = new()
    {
        Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(22, 0, 0, 0), TextAlign = ContentAlignment.MiddleLeft,
        Font = Theme.SmallBold, BackColor = Theme.Primary, ForeColor = Theme.Subtle, Text = "●  Starting…",
    };

    // ---------------------------------------------------------------- pages
    private readonly Dictionary<string, Control> _pages = new();
    /// <summary>
    /// The title font is 1.45 times the H2 size; for example, a 14 pt H2 gives 20.3 pt.
    /// </summary>
    private readonly Font _titleFont = new(Theme.H2.FontFamily, Theme.H2.Size * 1.45f, FontStyle.Bold);
    private Label? _pageTitle;
    private readonly Label _pageSubtitle = new();
    private readonly Label _banner = new()
    {
        Dock = DockStyle.Top, Height = 48, Padding = new Padding(28, 0, 28, 0), TextAlign = ContentAlignment.MiddleLeft,
        Font = Theme.Bold, AutoEllipsis = true, Visible = false,
    };

    // My macros
    private readonly StatCard _statTotal = new() { Dock = DockStyle.Fill, Label = "Macros", Glyph = "\uE765", Tint = Theme.Accent };
    private readonly StatCard _statActive = new() { Dock = DockStyle.Fill, Label = "Active", Glyph = "\uE73E", Tint = Theme.Success };
    private readonly StatCard _statAbbrev = new() { Dock = DockStyle.Fill, Label = "Abbreviations", Glyph = "\uE8D2", Tint = Theme.Teal };
    private readonly StatCard _statRuns = new() { Dock = DockStyle.Fill, Label = "Runs this session", Glyph = "\uE768", Tint = Theme.Warning };
    private readonly ModernButton _btnManage = Theme.Btn("Manage templates", "\uE8B7", ButtonVariant.Secondary);
    private readonly ModernButton _btnNew = Theme.Btn("New macro", "\uE710", ButtonVariant.Primary);
    private readonly ModernButton _btnText = Theme.Btn("New text snippet", "\uE8D2", ButtonVariant.Secondary);
    private readonly ModernButton _btnSnip = Theme.Btn("Snip text", "\uE7A8", ButtonVariant.Secondary);
    private readonly ModernButton _btnEdit = Theme.Btn("Edit", "\uE70F", ButtonVariant.Secondary);
    private readonly ModernButton _btnTest = Theme.Btn("Test", "\uE768", ButtonVariant.Secondary);
    private readonly ModernButton _btnDup = Theme.Btn("Duplicate", "\uE8C8", ButtonVariant.Secondary);
    private readonly ModernButton _btnToggle = Theme.Btn("Disable", "\uE769", ButtonVariant.Secondary);
    private readonly ModernButton _btnDelete = Theme.Btn("Delete", "\uE74D", ButtonVariant.Danger);
    private readonly SearchBox _search = new() { Dock = DockStyle.Right, Width = 280 };
    private readonly ModernListView _list = new()
    {
        Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false,
        BorderStyle = BorderStyle.None, HeaderStyle = ColumnHeaderStyle.Nonclickable, ShowGroups = true,
        Font = Theme.Base, AccessibleName = "Macros", BackColor = Theme.Card, ForeColor = Theme.Text,
    };
    private readonly Panel _empty = new() { Dock = DockStyle.Fill, Visible = false };

    // Options
    private readonly ComboBox _themeBox = new() { DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Base };
    private readonly ToggleSwitch _reduceMotion = new() { Dock = DockStyle.Top, Text = "Reduce motion", Description = "Turns off animations. Always off in Remote Desktop sessions." };
    private readonly ToggleSwitch _cheatEnabled = new() { Dock = DockStyle.Top, Text = "Open the cheat sheet with a hotkey", Description = "F1 in this window always opens it." };
    private readonly HotkeyBox _cheatKey = new();
    private readonly Label _cheatInfo = new() { Dock = DockStyle.Top, Height = 34, ForeColor = Theme.Danger };
    private readonly ToggleSwitch _autoStart = new() { Dock = DockStyle.Top, Text = "Start WelveVo when I sign in", Description = "Your hotkeys are ready as soon as you sign in." };
    private readonly ToggleSwitch _remoteDesk = new() { Dock = DockStyle.Top, Text = "Remote Desktop mode", Description = "Catches your hotkeys while a Remote Desktop window is in front, and types a little slower." };
    private readonly ToggleSwitch _pause = new() { Dock = DockStyle.Top, Text = "Pause all macros", Description = "No hotkey or abbreviation runs until you switch this off." };
    private readonly Label _storeInfo = new() { Dock = DockStyle.Top, Height = 52, ForeColor = Theme.Muted, Text = "Saved to:" };
    private ModernButton? _adminButton;
    private readonly ModernButton _openLicBtn = Theme.Btn("Open Licence page", "\uE8D7", ButtonVariant.Secondary);
    private readonly Label _adminStatus = new() { Dock = DockStyle.Top, Height = 48, ForeColor = Theme.Text };
    private readonly ToggleSwitch _hideLicSwitch = new() { Dock = DockStyle.Top, Height = 70, Text = "Hide Licence for everyone", Visible = false };
    private readonly Label _adminInfo = new() { Dock = DockStyle.Fill, ForeColor = Theme.Text, Font = Theme.Base };

    // Licence
    private readonly TextBox _keyBox = new() { AccessibleName = "Licence key" };
    private readonly Label _keyStatus = new() { Dock = DockStyle.Top, Height = 40, ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleLeft };
    private readonly PillLabel _licenseBadge = new();
    private readonly Label _licMessage = new() { Dock = DockStyle.Top, Height = 48, ForeColor = Theme.Text };
    private readonly Label _serverCodeLabel = new() { Dock = DockStyle.Top, Height = 30, Font = Theme.Mono, ForeColor = Theme.Text, Text = "Server code:" };

    // Usage stats
    private readonly StatCard _sRuns = new() { Dock = DockStyle.Fill, Label = "Macros run (30 days)", Glyph = "\uE768", Tint = Theme.Accent };
    private readonly StatCard _sHours = new() { Dock = DockStyle.Fill, Label = "Time saved", Glyph = "\uE916", Tint = Theme.Success };
    private readonly StatCard _sUsers = new() { Dock = DockStyle.Fill, Label = "People / licensed seats", Glyph = "\uE716", Tint = Theme.Teal };
    private readonly StatCard _sTemplates = new() { Dock = DockStyle.Fill, Label = "Shared templates", Glyph = "\uE8B7", Tint = Theme.Warning };
    private readonly Panel _chart = new() { Dock = DockStyle.Fill };
    private readonly ModernListView _topList = new()
    {
        Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, BorderStyle = BorderStyle.None,
        HeaderStyle = ColumnHeaderStyle.Nonclickable, Font = Theme.Base, BackColor = Theme.Card, ForeColor = Theme.Text,
    };

    // ---------------------------------------------------------------- status bar and tray
    private readonly ToolStripStatusLabel _statusStore = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly ToolStripStatusLabel _statusLast = new();
    private readonly NotifyIcon _tray = new();
    private readonly ToolStripMenuItem _trayPause = new("Pause all macros") { CheckOnClick = true };
    private readonly ToolStripMenuItem _trayLicence = new("Licence…");

    public MainForm(SecurityPolicy policy, bool hideToTray, MachineSettings settings, bool startup)
    {
        _policy = policy;
        _machine = settings;
        _startHidden = hideToTray;
        _fromStartup = startup;
        _player = new MacroPlayer(policy);
        // The bridge raises Pressed through this context. The fallback gives it one on this thread
        // even when none is installed yet.
        _rdp = new RdpBridge(SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext());
        // Read before anything is drawn so every field that shows the licence has a value;
        // InitialiseAsync replaces it with the full check (activation and online state).
        _license = LicenseManager.Check(policy);

        Text = "WelveVo";
        Icon = Theme.AppIcon();
        Font = Theme.Base;
        BackColor = Theme.Background;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1180, 760);
        // MinimumSize counts the border and title bar, whereas ClientSize does not.
        MinimumSize = new Size(960, 620);

        _hotkeys.HotkeyPressed += OnHotkeyPressed;
        _rdp.Pressed += OnTriggerFired;
        // The expander's hook goes back to the front first, so the bridge's lands just ahead of it.
        _rdp.BeforeReattach = () => _expander?.Reattach();
        // The timer shares its handler with the licence folder watcher.
        _licenseTimer.Tick += OnLicenseChanged;
        // This runs on every activation of the form, including each return from a dialog it owns.
        Activated += OnLibraryChanged;
        // This must run after LicenseManager.Check above, because the watched folder comes from
        // _license.Path.
        WatchLicenceFolder();

        // Pages are built before the sidebar because BuildOptionsPage creates _adminButton and
        // the macros page creates _pageTitle, which the sidebar's handlers reach.
        AddPage("macros", BuildMacrosPage());
        AddPage("options", BuildOptionsPage());
        AddPage("licence", BuildLicencePage());
        AddPage("stats", BuildStatsPage());

        var main = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background };
        foreach (var page in _pages.Values) main.Controls.Add(page);
        // The banner is added after the pages so it docks first and takes the top strip. The
        // visible page fills what is left.
        main.Controls.Add(_banner);

        var sidebar = new Panel { Dock = DockStyle.Left, Width = 260, BackColor = Theme.Primary };
        var treeHost = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Primary, Padding = new Padding(0, 12, 0, 0) };
        BuildTemplateTree(treeHost);
        sidebar.Controls.Add(treeHost);
        // The status label is added after the tree host, so it docks first at the bottom. The tree
        // fills what remains.
        sidebar.Controls.Add(_sideStatus);
        _navStats = Nav("Usage stats", "\uE9D9", "stats");
        // The stats button starts hidden. ShowPage also sends non-administrators asking for
        // "stats" to "macros".
        _navStats.Visible = false;
        _navLicence = Nav("Licence", "\uE8D7", "licence");
        var navOptions = Nav("Options", "\uE713", "options");
        var navMacros = Nav("My macros", "\uE765", "macros");
        // Added bottom-up, so the list reads top-down; _nav keeps the visual order for F6.
        foreach (var b in new[] { _navStats, _navLicence, navOptions, navMacros }) sidebar.Controls.Add(b);
        _nav.AddRange(new[] { navMacros, navOptions, _navLicence, _navStats });
        // The logo is added last, so it docks first at the very top, above the navigation buttons.
        sidebar.Controls.Add(BuildLogo());

        var status = new StatusStrip { Renderer = new ModernMenuRenderer(), SizingGrip = false, Font = Theme.Small, BackColor = Theme.Card };
        _statusStore.ForeColor = _statusLast.ForeColor = Theme.Muted;
        status.Items.AddRange(new ToolStripItem[] { _statusStore, _statusLast });

        Controls.Add(main);
        Controls.Add(sidebar);
        // The status strip is added last, so it docks first across the full width. The sidebar and
        // main panel then stop above it.
        Controls.Add(status);

        BuildTray();
        ShowPage("macros");
        // Nothing can be edited until the store and shared folders are loaded (InitialiseAsync).
        SetBusy(true);
    }

    private void AddPage(string name, Control page)
    {
        page.Dock = DockStyle.Fill;
        page.Padding = new Padding(28, 18, 28, 20);
        page.Visible = false;
        // Every page starts hidden; ShowPage makes exactly one visible.
        _pages[name] = page;
    }

    private NavButton Nav(string text, string glyph, string page)
    {
        var b = new NavButton { Text = text, Glyph = glyph, Tag = page, AccessibleName = text };
        b.Click += (_, _) =>
        {
            // "My macros" always leaves a template folder that is in view.
            if (page == "macros" && _viewFolder.HasValue)
            {
                // The folder is cleared before ShowPage so that "My macros" is the one marked
                // selected, not the tree row.
                _viewFolder = null;
                _tree.SelectedNode = null;
                RefreshList();
            }
            ShowPage(page);
        };
        return b;
    }

    private Control BuildLogo()
    {
        var logo = Theme.Logo();
        var p = new Panel { Dock = DockStyle.Top, Height = 86, BackColor = Theme.Primary };
        // The logo image is loaded once and reused on every repaint.
        p.Paint += (_, e) =>
        {
            Theme.Smooth(e.Graphics);
            e.Graphics.DrawImage(logo, new Rectangle(24, 24, 38, 38));
            TextRenderer.DrawText(e.Graphics, "WelveVo", Theme.H2, new Point(72, 26), Color.White);
            TextRenderer.DrawText(e.Graphics, "Keyboard macros", Theme.Small, new Point(73, 48), Color.FromArgb(150, 170, 200));
        };
        return p;
    }

    /// <summary>A page title with its subtitle and, on the right, the page's own buttons.</summary>
    /// <param name="subtitle">A label the page keeps to change its subtitle later; null makes a fixed one.</param>
    private Control PageHeader(string title, Label? subtitle, string text, params Control[] actions)
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 82, BackColor = Theme.Background };
        var titleLabel = new Label { Dock = DockStyle.Top, Height = 42, Text = title, Font = _titleFont, ForeColor = Theme.Text, AutoEllipsis = true };
        subtitle ??= new Label();
        subtitle.Dock = DockStyle.Top;
        subtitle.Height = 26;
        subtitle.Text = text;
        subtitle.ForeColor = Theme.Muted;
        subtitle.Font = Theme.Subtitle;
        subtitle.AutoEllipsis = true;
        // The macros page's title follows the template folder in view (UpdateViewHeader).
        if (subtitle == _pageSubtitle) _pageTitle = titleLabel;
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Right, AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(0, 12, 0, 0), BackColor = Theme.Background,
        };
        buttons.Controls.AddRange(actions);
        // The buttons are added last, so they dock Right first. The title goes in after the
        // subtitle so it sits above it, and both share the width left of the buttons.
        header.Controls.Add(subtitle);
        header.Controls.Add(titleLabel);
        header.Controls.Add(buttons);
        return header;
    }

    private static Control Spacer(int height) => new Panel { Dock = DockStyle.Top, Height = height, BackColor = Theme.Background };

    // ---------------------------------------------------------------- My macros page
    private Control BuildMacrosPage()
    {
        var page = new Panel { BackColor = Theme.Background };

        var cards = new TableLayoutPanel { Dock = DockStyle.Top, Height = 92, ColumnCount = 4, BackColor = Theme.Background };
        var stats = new[] { _statTotal, _statActive, _statAbbrev, _statRuns };
        for (int i = 0; i < 4; i++)
        {
            cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            // The outer cards get no outside margin, so their edges line up with the page padding.
            // Neighbouring cards are 16 px apart (8 + 8).
            stats[i].Margin = new Padding(i == 0 ? 0 : 8, 0, i == 3 ? 0 : 8, 0);
            cards.Controls.Add(stats[i], i, 0);
        }

        _btnManage.Visible = false;
        // Point (0, Height) opens the menu just under the button's lower-left corner.
        _btnManage.Click += (_, _) => _manageMenu.Show(_btnManage, new Point(0, _btnManage.Height));
        // Text snippets and snipping follow the policy that allows them.
        _btnText.Visible = _policy.AllowTextMacros;
        // Snipping needs both text macros and screen capture to be allowed.
        _btnSnip.Visible = _policy.AllowTextMacros && _policy.AllowScreenCapture;
        _btnNew.Click += (_, _) => NewMacro(MacroKind.KeySequence);
        _btnText.Click += (_, _) => NewMacro(MacroKind.Text);
        _btnSnip.Click += async (_, _) => await SnipToNewSnippetAsync();
        _btnEdit.Click += (_, _) => EditSelected();
        _btnTest.Click += async (_, _) => await TestSelectedAsync();
        _btnDup.Click += (_, _) => DuplicateSelected();
        _btnToggle.Click += (_, _) => ToggleSelected();
        _btnDelete.Click += (_, _) => DeleteSelected();

        // Two rows: making things, with the search box beside them; then acting on the selection.
        var create = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Theme.Background };
        var createButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = Theme.Background };
        createButtons.Controls.AddRange(new Control[] { _btnNew, _btnText, _btnSnip });
        create.Controls.Add(createButtons);
        // The search box is added after the button row, so it docks Right first. The row fills
        // what is left.
        create.Controls.Add(_search);
        var act = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, WrapContents = false, BackColor = Theme.Background };
        act.Controls.AddRange(new Control[] { _btnEdit, _btnTest, _btnDup, _btnToggle, _btnDelete });
        _search.Box.TextChanged += (_, _) => RefreshList();

        _list.Columns.Add("Name", 300);
        _list.Columns.Add("Hotkey or abbreviation", 200);
        _list.Columns.Add("Type", 120);
        _list.Columns.Add("Status", 160);
        _list.Resize += (_, _) =>
        {
            // The columns are kept 4 px short of the client width. Below 400 px the widths are
            // left as they are. For example, w = 1000 gives 250 for the hotkey, 142 for the type,
            // 200 for the status and 408 for the name. The name column takes the remainder, so the
            // four widths always sum to w.
            int w = _list.ClientSize.Width - 4;
            if (w < 400) return;
            _list.Columns[1].Width = w / 4;
            _list.Columns[2].Width = w / 7;
            _list.Columns[3].Width = w / 5;
            _list.Columns[0].Width = w - _list.Columns[1].Width - _list.Columns[2].Width - _list.Columns[3].Width;
        };
        _list.SelectedIndexChanged += (_, _) => UpdateButtons();
        _list.DoubleClick += (_, _) => EditSelected();
        _list.KeyDown += (_, e) =>
        {
            // SuppressKeyPress also keeps the Enter key's KeyPress from reaching the list.
            if (e.KeyCode == Keys.Enter) { EditSelected(); e.Handled = e.SuppressKeyPress = true; }
            else if (e.KeyCode == Keys.Delete) { DeleteSelected(); e.Handled = true; }
        };
        _empty.BackColor = Theme.Card;
        _empty.Paint += PaintEmpty;

        var listCard = new CardPanel { Dock = DockStyle.Fill };
        listCard.Controls.Add(_list);
        listCard.Controls.Add(_empty);

        // This is set before PageHeader because PageHeader takes its text from this same label's
        // Text.
        _pageSubtitle.Text = "Record keyboard shortcuts and assign them to a hotkey or abbreviation";
        // Controls are added bottom-up: the header goes in last and docks first at the top, and
        // the list card fills the rest.
        page.Controls.Add(listCard);
        page.Controls.Add(Spacer(10));
        page.Controls.Add(act);
        page.Controls.Add(Spacer(8));
        page.Controls.Add(create);
        page.Controls.Add(Spacer(16));
        page.Controls.Add(cards);
        page.Controls.Add(Spacer(6));
        page.Controls.Add(PageHeader("My macros", _pageSubtitle, _pageSubtitle.Text, _btnManage));
        return page;
    }

    /// <summary>What the list would show, said in words when it shows nothing.</summary>
    private void PaintEmpty(object? sender, PaintEventArgs e)
    {
        // Search text takes priority over the folder message. The trimmed text is both tested and
        // quoted, so "  abc " reads as “abc”.
        var (title, hint) = _search.Box.Text.Trim().Length > 0
            ? ("No matches", "Nothing matches “" + _search.Box.Text.Trim() + "”.")
            : _viewFolder.HasValue
                ? ("No templates here yet", IsAdmin ? "Click New macro to publish one to everyone." : "Your administrator has not published any in this folder.")
                : ("No macros yet", "Click New macro to record keystrokes, or New text snippet to type text with a hotkey or abbreviation.");
        var r = _empty.ClientRectangle;
        // The title sits in the 32 px band ending 8 px above the middle, and the hint starts at
        // the middle. With r.Height = 400 the title spans 160–192 and the hint 200–248, inset 40
        // px on each side.
        TextRenderer.DrawText(e.Graphics, title, Theme.H2, new Rectangle(r.X, r.Height / 2 - 40, r.Width, 32), Theme.Text,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(e.Graphics, hint, Theme.Base, new Rectangle(r.X + 40, r.Height / 2, r.Width - 80, 48), Theme.Muted,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
    }

    // ---------------------------------------------------------------- Licence page
    private Control BuildLicencePage()
    {
        var page = new Panel { BackColor = Theme.Background, AutoScroll = true };

        var status = new SectionCard { Text = "Licence status", Glyph = "\uE8D7", Dock = DockStyle.Top, Height = 224 };
        var badgeRow = new Panel { Dock = DockStyle.Top, Height = 36, BackColor = Theme.Card };
        badgeRow.Controls.Add(_licenseBadge);
        // The badge is positioned by hand rather than docked, 2 px below the top of its 36 px row.
        _licenseBadge.Location = new Point(0, 2);
        _licMessage.BackColor = _serverCodeLabel.BackColor = Theme.Card;
        var details = Theme.Btn("Licence details", "\uE946", ButtonVariant.Secondary);
        details.Click += (_, _) => ShowLicense();
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, BackColor = Theme.Card };
        buttons.Controls.Add(details);
        status.Controls.Add(buttons);
        status.Controls.Add(_serverCodeLabel);
        status.Controls.Add(_licMessage);
        // The badge row is added last, so the card reads top-down: badge, message, server code,
        // then buttons.
        status.Controls.Add(badgeRow);

        page.Controls.Add(status);
        page.Controls.Add(Spacer(16));
        page.Controls.Add(BuildKeyCard());
        // The header is added last, so it docks above the key card and the status card.
        page.Controls.Add(PageHeader("Licence", null, "Your WelveVo licence on this computer"));
        return page;
    }

    // ---------------------------------------------------------------- switching pages
    /// <summary>Shows one page: "macros", "options", "licence" or "stats".</summary>
    private void ShowPage(string name)
    {
        // A Licence page hidden for everyone opens only for an administrator who asked for it in
        // Options; the stats page is for administrators only.
        if (name == "licence" && HideLicencePage && !(IsAdmin && _adminLicenceOpen)) return;
        // The substitution happens before the Visible and Selected loops, so the macros page and
        // its button are what show.
        if (name == "stats" && !IsAdmin) name = "macros";
        // This runs after the guard above, so a refused Licence request keeps the flag. Stats
        // redirected to "macros" still clears it.
        if (name != "licence") _adminLicenceOpen = false;
        foreach (var pair in _pages) pair.Value.Visible = pair.Key == name;
        // While a template folder is in view its tree row is the selection, not "My macros".
        foreach (var b in _nav) b.Selected = (string)b.Tag == name && !(name == "macros" && _viewFolder.HasValue);
        // The task is not awaited, so the stats refresh again each time the page is shown.
        if (name == "stats") _ = RefreshStatsAsync();
    }

    /// <summary>True when IT, the shared library or the start-up hint hides the Licence page.</summary>
    private bool HideLicencePage =>
        _policy.HideLicencePage || _machine.HideLicencePage
        || _templates?.Library.HideLicencePage == true || _startupHideLicence;

    private void ApplyLicenceVisibility()
    {
        UpdateLicenceOption();
        bool hide = HideLicencePage;
        _navLicence.Visible = !hide;
        _trayLicence.Visible = !hide;
        // The page is left only while it is the one in view. An administrator who opened it from
        // Options stays on it.
        if (hide && _pages["licence"].Visible && !(IsAdmin && _adminLicenceOpen)) ShowPage("macros");
    }

    /// <summary>The read-only summary of what the installer and Group Policy set.</summary>
    private void UpdateAdminInfo()
    {
        string yes(bool b) => b ? "Yes" : "No";
        _adminInfo.Text = string.Join("\r\n", new[]
        {
            "Installed version:  " + (_machine.IsInstalled ? _machine.Version : "Not installed (running from " + Application.StartupPath + ")"),
            "Install folder:  " + (_machine.InstallDir ?? "—"),
            "At sign-in:  " + MachineSettings.Describe(_machine.StartMode) + (_machine.StartForAllUsers ? ", for all users" : ""),
            "Start-up notification:  " + yes(_machine.ShowStartupNotification),
            "Macro folder:  " + _policy.DataPath,
            "Shared templates folder:  " + _policy.SharedLibraryPath,
            "Licence page hidden:  " + yes(_policy.HideLicencePage || _machine.HideLicencePage),
            "Group Policy:  " + (_policy.IsPolicyManaged ? "Managed" : "Default settings"),
        });
    }

    // ---------------------------------------------------------------- tray and licence folder
    private void BuildTray()
    {
        var menu = new ContextMenuStrip { Renderer = new ModernMenuRenderer() };
        var open = new ToolStripMenuItem("Open WelveVo", null, (_, _) => ShowMain()) { Font = new Font(menu.Font, FontStyle.Bold) };
        _trayPause.CheckedChanged += (_, _) => _pause.Checked = _trayPause.Checked;
        // If the Licence page is hidden, ShowPage does nothing and only the main window opens.
        _trayLicence.Click += (_, _) => { ShowMain(); ShowPage("licence"); };
        menu.Items.AddRange(new ToolStripItem[] { open, _trayPause, _trayLicence });
        // IT can take Exit away so the hotkeys cannot be switched off by closing the program.
        if (_policy.AllowExit)
        {
            menu.Items.Add(new ToolStripSeparator());
            // This is set before Close() so it is already true while the form closes.
            menu.Items.Add("Exit", null, (_, _) => { _reallyExit = true; Close(); });
        }
        _tray.ContextMenuStrip = menu;
        _tray.Icon = Theme.AppIcon();
        _tray.Text = "WelveVo";
        // Only a left click opens the window. A right click is left to the context menu.
        _tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ShowMain(); };
        // "Fully silent" start mode means no icon in the notification area at all.
        _tray.Visible = _machine.StartMode != StartMode.Hidden;
    }

    /// <summary>A licence file written by IT or another session is picked up as soon as it lands.</summary>
    private void WatchLicenceFolder()
    {
        try
        {
            // Only the folder is watched, with no file filter, so a change to any file beside the
            // licence also runs OnLicenseChanged. Subfolders are not watched. When no licence path
            // is known yet, the default ProgramData location is used.
            var dir = Path.GetDirectoryName(_license.Path ?? LicenseManager.DefaultProgramDataPath);
            // A missing folder means no watcher at all, and nothing here tries again later.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            // SynchronizingObject brings the events onto the UI thread, where RefreshLicense runs.
            _licenceWatcher = new FileSystemWatcher(dir) { SynchronizingObject = this };
            _licenceWatcher.Changed += OnLicenseChanged;
            _licenceWatcher.Created += OnLicenseChanged;
            _licenceWatcher.Deleted += OnLicenseChanged;
            _licenceWatcher.Renamed += OnLicenseChanged;
            _licenceWatcher.EnableRaisingEvents = true;
            // This disposes the watcher with the form. The field is set by this point, so the
            // lambda never sees null.
            Disposed += (_, _) => _licenceWatcher.Dispose();
        }
        catch (Exception ex) { AuditLog.Write("LICENCE_WATCH_FAILED", ex.Message); }
    }
}
