/*
 * Builds the application's main window. The constructor restores saved window geometry, registers
 * keyboard shortcuts, starts the optional auto-fetch timer, copies stored credentials and OAuth
 * client settings, then reopens the saved workspace and repository tabs, falling back to the most
 * recent repository. Git operations go through the _git property, which routes to the active tab's
 * GitService or to a shared default instance when no tab is active. Minimizing hides the window
 * behind a system tray icon. The tray menu and the close button both end in ExitApp, which writes
 * window state and tab lists back to settings, disposes every GitService and shuts the application
 * down. The _settings instance loaded at construction is the state shared by all these paths, and
 * it is saved when the theme changes or the app exits.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LibGit2Sharp;
using NeuroGit.Helpers;
using NeuroGit.Models;
using NeuroGit.Services;

namespace NeuroGit.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Null until a tab is opened or switched to; while it is null, _git resolves to _defaultGit.
    /// </summary>
    private RepoTab? _activeTab;
    private Workspace? _activeWorkspace;
    private DispatcherTimer? _autoFetchTimer;
    private CommitModel? _sel;
    private bool _sideBySideDiff;
    /// <summary>
    /// Evaluated on every access, so a reference taken before a tab switch and a read afterwards
    /// can reach different GitService instances.
    /// </summary>
    private GitService _git => _activeTab?.Git ?? _defaultGit;
    private System.IO.FileSystemWatcher? _fsWatcher;
    private DispatcherTimer? _stagingDebounce;
    private System.Windows.Forms.NotifyIcon? _trayIcon;
    private const double LaneWidth = 22;
    private readonly List<RepoTab> _tabs = [];
    private readonly GitService _defaultGit = new();
    private string _currentDiffFile = "";
    private bool _currentDiffStaged;
    private string _diffLanguage = "text";
    private ObservableCollection<CommitModel> _commits = [];
    /// <summary>
    /// Loaded once at construction; every path that changes a setting mutates this instance and
    /// calls Save on it.
    /// </summary>
    private AppSettings _settings = AppSettings.Load();
    private UIElement? _activeUtilityContent;
    private string? _activeUtilityTabId;
    private bool _terminalVisible;
    private string _fileFilter = "";
    private TerminalPanel? _terminal;
    private System.Windows.Window? _terminalWindow;
    /// <summary>
    /// Filled at startup from the GitUser/GitToken pair when both are set, otherwise from the
    /// GitHub pair; both stay null when neither pair is complete.
    /// </summary>
    private string? _savedUser, _savedPass;
    private readonly Dictionary<string, (Border header, UIElement content)> _utilityTabs = [];	

    public MainWindow()
    {
        InitializeComponent();
        // No tab is active yet, so this handler is attached to _defaultGit. Dispatcher.Invoke
        // keeps the text box update on the UI thread even when Log fires from work started with
        // Task.Run.
        _git.Log += m => Dispatcher.Invoke(() => txtStatus.Text = m);
        // The name and e-mail from onboarding and Settings make commits when git has no identity.
        GitService.Identity = () => (_settings.GitUser, _settings.GitEmail);

        // Restore window position/size
        if (!double.IsNaN(_settings.WindowLeft) && !double.IsNaN(_settings.WindowTop)) { Left = _settings.WindowLeft; Top = _settings.WindowTop; }
        // The saved position is applied only when both coordinates are non-NaN, but width and
        // height are applied unconditionally.
        Width = _settings.WindowWidth;
        Height = _settings.WindowHeight;
        if (_settings.WindowMaximized) WindowState = WindowState.Maximized;
        // While maximized, MaxHeight and MaxWidth are capped to the work area so the window stays
        // within it. Leaving the maximized state lifts the caps so the window can be resized
        // freely.
        StateChanged += (_, _) =>
        {		
            if (WindowState == WindowState.Maximized)
            {
                var wa = SystemParameters.WorkArea;
                MaxHeight = wa.Height; MaxWidth = wa.Width;
            }
            else
            {
                MaxHeight = double.PositiveInfinity; MaxWidth = double.PositiveInfinity;
            }
        }; // close StateChanged +=

        // Also set MaxHeight now in case WindowState was set above
        if (WindowState == WindowState.Maximized)
        {
            // The StateChanged handler was attached after WindowState was set from settings, so it
            // never ran for a restored maximized state; the same cap is applied directly here.
            var wa = SystemParameters.WorkArea;
            MaxHeight = wa.Height; MaxWidth = wa.Width;
        }

        // Ctrl+/ and F1 both open the shortcut overlay.
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => ShowShortcutOverlay()), Key.OemQuestion, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => ShowShortcutOverlay()), Key.F1, ModifierKeys.None));

        InitTrayIcon();
        ToastService.Init(this);
        // The sidebar's helpers act on whichever tab is active when they run.
        _audioEngine = new AudioEngine(() => _settings.SoundEffects);
        _refUpdater = new RefUpdater();
        _gitFlow = new GitFlowService(() => _git, () => _settings.DefaultBranch);
        _branchTools = new BranchToolsService(() => _git);

        UpdateAuthStatus();
        ProtocolHandlerService.Register();
        L10n.SetLanguage(_settings.Language);
        ApplyLanguage();
        ApplyFocusMode();
        LicenseService.Init();
        UpdateTrialBadge();
        AllowDrop = true;
        Drop += MainWindow_Drop;
        DragOver += MainWindow_DragOver;
        LogService.Init();
        ThemeService.Apply(_settings.Theme);
        LogService.Info($"Theme: {_settings.Theme}, Tabs: {_settings.OpenTabs.Count}", "Startup");
        txtTheme.Text = _settings.Theme;
        // Load saved credentials
        if (!string.IsNullOrEmpty(_settings.GitUser) && !string.IsNullOrEmpty(_settings.GitToken))
        {
            _savedUser = _settings.GitUser; _savedPass = _settings.GitToken;
        }
        else if (!string.IsNullOrEmpty(_settings.GitHubUser) && !string.IsNullOrEmpty(_settings.GitHubToken))
        {
            // Reached only when GitUser or GitToken is empty; the two credential pairs are never
            // mixed.
            _savedUser = _settings.GitHubUser; _savedPass = _settings.GitHubToken;
        }

        // OAuth credentials
        if (!string.IsNullOrEmpty(_settings.GitHubClientId)) OAuthService.GitHubClientId = _settings.GitHubClientId;
        // As with the client ID, each value overwrites the OAuthService static only when
        // non-empty; otherwise that static is left untouched.
        if (!string.IsNullOrEmpty(_settings.GitHubClientSecret)) OAuthService.GitHubClientSecret = _settings.GitHubClientSecret;
        if (!string.IsNullOrEmpty(_settings.GoogleClientId)) OAuthService.GoogleClientId = _settings.GoogleClientId;
        if (!string.IsNullOrEmpty(_settings.GoogleClientSecret)) OAuthService.GoogleClientSecret = _settings.GoogleClientSecret;

        // Setup auto-fetch timer
        StartAutoFetchIfEnabled();

        // Click handlers are called with a null sender and null arguments, so they must not depend
        // on either.
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => Open_Click(null, null)), Key.O, ModifierKeys.Control));
        // Ctrl+Enter commits only when the message box holds non-whitespace text.
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => { if (!string.IsNullOrWhiteSpace(txtCommitMsg.Text)) Commit_Click(null, null); }), Key.Enter, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => Push_Click(null, null)), Key.P, ModifierKeys.Control | ModifierKeys.Shift));
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => Pull_Click(null, null)), Key.L, ModifierKeys.Control | ModifierKeys.Shift));
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => Fetch_Click(null, null)), Key.F, ModifierKeys.Control | ModifierKeys.Shift));
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => StageAll_Click(null, null)), Key.S, ModifierKeys.Control | ModifierKeys.Shift));
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => Branch_Click(null, null)), Key.B, ModifierKeys.Control | ModifierKeys.Shift));
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => Stash_Click(null, null)), Key.T, ModifierKeys.Control | ModifierKeys.Shift));
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => Undo_Click(null, null)), Key.Z, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => Redo_Click(null, null)), Key.Y, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => txtFilter.Focus()), Key.F, ModifierKeys.Control));
        // FilterSidebar is re-run on every keystroke in the filter box.
        txtFilter.TextChanged += (_, _) => FilterSidebar();
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => ShowSearch()), Key.P, ModifierKeys.Control));
        // Ctrl+Shift+P and Ctrl+Shift+F are Push and Fetch above, so the palette and the commit
        // search take gestures of their own.
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => ShowCommandPalette()), Key.A, ModifierKeys.Control | ModifierKeys.Shift));
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => ShowCommitSearch()), Key.H, ModifierKeys.Control | ModifierKeys.Shift));
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => Settings_Click(null, null)), Key.OemComma, ModifierKeys.Control));
        // F5 refreshes only when a repository is open.
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => { if (_git.IsOpen) Refresh(); }), Key.F5, ModifierKeys.None));
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => ToggleTerminal()), Key.Oem3, ModifierKeys.Control));
        // The rest of the shortcuts that the F1 overlay lists; Ctrl+G opens the search that lists branches.
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => Clone_Click(null, null)), Key.N, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => NewTab_Click(null, null)), Key.T, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => { if (_activeTab != null) CloseTab(_activeTab); }), Key.W, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => ShowSearch()), Key.G, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => Theme_Click(null, null)), Key.D, ModifierKeys.Control));
        for (int i = 1; i <= 9; i++)
        {
            var n = i;
            InputBindings.Add(new KeyBinding(new RelayCommand(_ => { if (n <= _tabs.Count) SwitchTab(_tabs[n - 1]); }), Key.D0 + n, ModifierKeys.Control));
        }
        // J/K: navigate commits in history list
        PreviewKeyDown += (_, ke) =>
        {
            if (ke.OriginalSource is TextBox) return; // Don't hijack text input
            // J moves the selection down and K moves it up, and the key is marked handled even at
            // either end. With no selection (index -1), J selects item 0 if the list is non-empty,
            // while K does nothing.
            if (ke.Key == Key.J)
            {
                if (lvCommits.SelectedIndex < lvCommits.Items.Count - 1) lvCommits.SelectedIndex++;
                lvCommits.ScrollIntoView(lvCommits.SelectedItem); ke.Handled = true;
            }
            if (ke.Key == Key.K)
            {
                if (lvCommits.SelectedIndex > 0) lvCommits.SelectedIndex--;
                lvCommits.ScrollIntoView(lvCommits.SelectedItem); ke.Handled = true;
            }
        };
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => ShowUndoHistory()), Key.Z, ModifierKeys.Control | ModifierKeys.Shift));
        // Deferred to Loaded priority so the dialog opens once the main window exists and can
        // serve as its owner.
        if (!_settings.OnboardingDone)
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => new OnboardingWindow(_settings) { Owner = this }.ShowDialog());

        // The saved workspace is switched to first. The global tab list below is restored only if
        // _tabs is still empty afterwards.
        if (!string.IsNullOrEmpty(_settings.ActiveWorkspaceId))
        {
            var ws = _settings.Workspaces.FirstOrDefault(w => w.Id == _settings.ActiveWorkspaceId);
            if (ws != null) SwitchWorkspace(ws);
        }
        // Restore tabs from previous session
        if (_tabs.Count == 0 && _settings.OpenTabs.Count > 0)
        {
            foreach (var path in _settings.OpenTabs)
            {
                // Paths that no longer exist are skipped and a throwing AddTab is ignored, so one
                // bad repository does not stop the rest from opening.
                if (Directory.Exists(path))
                {
                    try { AddTab(path); } catch { }
                }
            }
            if (!string.IsNullOrEmpty(_settings.ActiveTabPath))
            {
                // The comparison is case-insensitive. If the saved active path is not among the
                // restored tabs, no tab is switched to here.
                var active = _tabs.FirstOrDefault(t => t.Path.Equals(_settings.ActiveTabPath, StringComparison.OrdinalIgnoreCase));
                if (active != null) SwitchTab(active);
            }
        }
        // Fallback: load last repo if no tabs restored
        if (_tabs.Count == 0 && _settings.RecentRepos.Count > 0
            && Directory.Exists(_settings.RecentRepos[0]))
        {
            // Only the first recent repository is tried, and only when no tab was restored and its
            // directory still exists.
            try { Load(_settings.RecentRepos[0]); } catch { }
        }

        // Runs after workspace and tab restoration so the combo reflects the final state.
        RefreshWsCombo();
        UpdateWelcome();
        CheckForUpdates();
    }

    // ---- Custom title bar ----
    private void TitleBar_Drag(object s, MouseButtonEventArgs e) { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); }
    /// <summary>
    /// The minimize button hides the window to the tray instead of minimizing it to the taskbar.
    /// </summary>
    private void Min_Click(object s, RoutedEventArgs e) => MinimizeToTray();
    private void Max_Click(object s, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private void InitTrayIcon()
    {
        // The icon is created hidden; it becomes visible only in MinimizeToTray.
        _trayIcon = new System.Windows.Forms.NotifyIcon();

        // Load icon from embedded resource or explicit path
        try
        {
            // The icon is looked up in the application's packed resources first. If that lookup
            // throws, the catch tries a Resources folder beside the executable, then falls back to
            // the generic application icon.
            var iconUri = new Uri("pack://application:,,,/Resources/neurogit.ico");
            var stream = System.Windows.Application.GetResourceStream(iconUri);
            if (stream != null)
                _trayIcon.Icon = new System.Drawing.Icon(stream.Stream);
            else
                _trayIcon.Icon = System.Drawing.SystemIcons.Application;
        }
        catch
        {
            // Try loading from disk next to exe
            var exeDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "";
            var iconPath = Path.Combine(exeDir, "Resources", "neurogit.ico");
            if (File.Exists(iconPath))
                _trayIcon.Icon = new System.Drawing.Icon(iconPath);
            else
                _trayIcon.Icon = System.Drawing.SystemIcons.Application;
        }

        _trayIcon.Text = "NeuroGit";
        _trayIcon.Visible = false;

        var trayMenu = new System.Windows.Forms.ContextMenuStrip();
        trayMenu.Items.Add("Show NeuroGit", null, (_, _) => RestoreFromTray());
        trayMenu.Items.Add("-");
        trayMenu.Items.Add("Exit", null, (_, _) =>
        {
            // The icon is hidden and disposed before ExitApp runs.
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            ExitApp();
        });
        _trayIcon.ContextMenuStrip = trayMenu;
        _trayIcon.DoubleClick += (_, _) => RestoreFromTray();
    }

    private void MinimizeToTray()
    {
        // InitTrayIcon always assigns _trayIcon during construction, so the null-forgiving
        // operator holds here and in RestoreFromTray.
        _trayIcon!.Visible = true;
        ToastService.Show("Minimized to tray", ToastType.Info, 1500);
        Hide();
        LogService.Info("Minimized to tray");
    }

    private void RestoreFromTray()
    {
        // The window is shown before its state is reset and it is activated, and the tray icon is
        // hidden only once the window is back.
        Show();
        WindowState = WindowState.Normal;
        Activate();
        _trayIcon!.Visible = false;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Disposes the tray icon on any close, including closes that bypass the tray menu's Exit
        // item.
        _trayIcon?.Dispose();
        base.OnClosed(e);
    }

    private void ExitApp()
    {
        // The file watcher is stopped first, before settings are saved and the Git services are
        // disposed.
        StopFileWatcher();

        // Save window position/size
        if (WindowState == WindowState.Normal)
        {
            _settings.WindowLeft = Left;
            _settings.WindowTop = Top;
            _settings.WindowWidth = Width;
            _settings.WindowHeight = Height;
        }
        _settings.WindowMaximized = WindowState == WindowState.Maximized;

        // Save workspace tabs
        if (_activeWorkspace != null)
        {
            // Only tabs tagged with the active workspace's Id are written to it. Its active tab
            // path is kept only if the current tab belongs to that workspace, otherwise it is
            // null.
            _activeWorkspace.OpenTabs = _tabs.Where(t => t.WorkspaceId == _activeWorkspace.Id).Select(t => t.Path).ToList();
            _activeWorkspace.ActiveTabPath = _activeTab?.WorkspaceId == _activeWorkspace.Id ? _activeTab?.Path : null;
            _settings.ActiveWorkspaceId = _activeWorkspace.Id;
        }
        else
            _settings.ActiveWorkspaceId = null;
        // Also save to global tabs for backward compat
        _settings.OpenTabs = _tabs.Select(t => t.Path).ToList();
        _settings.ActiveTabPath = _activeTab?.Path;
        // Settings are written before any GitService is disposed and before Application shutdown.
        _settings.Save();

        foreach (var tab in _tabs) tab.Git.Dispose();
        _defaultGit.Dispose();
        LogService.Info("NeuroGit closing");
        LogService.Shutdown();
        System.Windows.Application.Current.Shutdown();
    }

    private void Close_Click(object s, RoutedEventArgs e) => ExitApp();

    private void Theme_Click(object s, RoutedEventArgs e)
    {
        // The theme is cycled, and the resulting name is shown, stored and saved at once. Refresh
        // re-runs only when a repository is open.
        ThemeService.Cycle();
        txtTheme.Text = ThemeService.Current;
        _settings.Theme = ThemeService.Current;
        _settings.Save();
        if (_git.IsOpen) Refresh();
    }
}
