/*
 * Keeps the main window's secondary UI: a modal shortcut help dialog, closable utility tabs beside
 * the repository tabs, diff-mode and theme switches, a git-flow menu, button handlers that call
 * other tools, and one docked terminal that can float in its own window. Utility tabs keep header
 * and content together in _utilityTabs, keyed by id, and are shown in the shared utilityHost. The
 * terminal moves between terminalHost and a borderless window, and _terminalWindow records which
 * of the two owns it. _terminalVisible tracks the docked pane, and DetachTerminal and
 * RedockTerminal keep both fields in step with the row height and panel visibility.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LibGit2Sharp;
using NeuroGit.Models;
using NeuroGit.Services;
using WpfBrushes = System.Windows.Media.Brushes;

namespace NeuroGit.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds a fixed modal dialog in code and blocks until it closes. Brushes are read once
    /// through FindBrush, not bound as resource references, so a theme change while the dialog is
    /// open does not recolor it.
    /// </summary>
    private void ShowShortcutOverlay()
    {
        var win = new Window { Title = "Keyboard Shortcuts", Width = 520, Height = 560, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this, Background = FindBrush("Surface"), WindowStyle = System.Windows.WindowStyle.ToolWindow, ResizeMode = ResizeMode.NoResize };
        var scroll = new ScrollViewer { Padding = new Thickness(24), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = "⌨  Keyboard Shortcuts", FontSize = 18, FontWeight = System.Windows.FontWeights.Bold, Foreground = FindBrush("TextPrimary"), Margin = new Thickness(0, 0, 0, 16) });
        // Each tuple is a category heading and its (key, description) pairs, so adding a shortcut
        // to the list only needs a new pair here.
        foreach (var (cat, shortcuts) in new[]
        {
            ("General", new[] { ("Ctrl+O", "Open repository"), ("Ctrl+N", "Clone repository"), ("Ctrl+T", "New tab"), ("Ctrl+W", "Close tab"), ("F5", "Refresh"), ("F1 / Ctrl+?", "This shortcut overlay") }),
            ("Git Operations", new[] { ("Ctrl+Enter", "Commit"), ("Ctrl+Shift+S", "Stage all files"), ("Ctrl+Shift+P", "Push"), ("Ctrl+Shift+L", "Pull"), ("Ctrl+Shift+F", "Fetch") }),
            ("Navigation", new[] { ("Ctrl+F", "Search commits"), ("Ctrl+G", "Go to branch"), ("Ctrl+1-9", "Switch to tab N") }),
            ("View", new[] { ("Ctrl+D", "Toggle dark/light theme"), ("Ctrl+,", "Settings") }),
        })
        {
            panel.Children.Add(new TextBlock { Text = cat, FontSize = 12, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = FindBrush("Accent"), Margin = new Thickness(0, 12, 0, 6) });
            foreach (var (key, desc) in shortcuts)
            {
                var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                // The key sits in a left-aligned bordered chip with MinWidth 100 and a monospaced
                // font, so the descriptions start at about the same x position when keys are
                // short.
                row.Children.Add(new Border { Background = FindBrush("Card"), CornerRadius = new CornerRadius(4), Padding = new Thickness(8, 3, 8, 3), BorderBrush = FindBrush("Border"), BorderThickness = new Thickness(1), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, MinWidth = 100, Child = new TextBlock { Text = key, FontSize = 11, FontFamily = new System.Windows.Media.FontFamily("Consolas"), Foreground = FindBrush("TextPrimary"), FontWeight = System.Windows.FontWeights.SemiBold } });
                row.Children.Add(new TextBlock { Text = desc, FontSize = 11, Foreground = FindBrush("TextSecondary"), VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) });
                panel.Children.Add(row);
            }
        }
        panel.Children.Add(new TextBlock { Text = "Press Esc to close", FontSize = 9, Foreground = FindBrush("TextDim"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 20, 0, 0) });
        scroll.Content = panel; win.Content = scroll;
        // Only Escape closes the dialog by key, which matches the footer text above.
        win.KeyDown += (_, e) => { if (e.Key == Key.Escape) win.Close(); };
        // ShowDialog blocks the caller until the window closes, and Owner = this keeps it centred
        // over and above the main window.
        win.ShowDialog();
    }

    private void About_Click(object s, RoutedEventArgs e)
    { new AboutWindow { Owner = this }.ShowDialog(); }

    // ── Utility Tab Helpers ──
    private void OpenUtilityTab(string id, string icon, string title, Func<UIElement> createContent)
    {
        // An id is opened at most once: a second request selects the existing tab, and
        // createContent is not called again.
        if (_utilityTabs.ContainsKey(id)) { SwitchToUtilityTab(id); return; }

        // Content is built before the header, so the dictionary entry always has both parts.
        var content = createContent();
        var tab = new Border
        {
            Padding = new Thickness(NR, 4, 4, 4), Margin = new Thickness(0, 2, 2, 0),
            CornerRadius = new CornerRadius(4, 4, 0, 0), Cursor = System.Windows.Input.Cursors.Hand
        };
        // Resource references, unlike fixed brushes, follow later theme switches, so open tabs
        // recolor without being rebuilt.
        tab.SetResourceReference(Border.BackgroundProperty, "Card");
        tab.SetResourceReference(Border.BorderBrushProperty, "Border");
        tab.BorderThickness = new Thickness(1, 1, 1, 0);
        var stack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        stack.Children.Add(new TextBlock { Text = icon + " ", FontSize = 11, VerticalAlignment = System.Windows.VerticalAlignment.Center });
        var lbl = new TextBlock { Text = title, FontSize = 11, FontWeight = System.Windows.FontWeights.SemiBold, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        lbl.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
        stack.Children.Add(lbl);
        var close = new TextBlock { Text = " ✕", FontSize = 9, Cursor = System.Windows.Input.Cursors.Hand, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        close.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
        stack.Children.Add(close);
        tab.Child = stack;

        // The handlers capture tabId, so each header closes or selects its own dictionary entry.
        string tabId = id;
        // Handled stops the click from also reaching the tab's own handler, which would select the
        // tab that is being closed.
        close.MouseLeftButtonDown += (_, e) => { CloseUtilityTab(tabId); e.Handled = true; };
        tab.MouseLeftButtonDown += (_, _) => SwitchToUtilityTab(tabId);

        // The entry is stored before SwitchToUtilityTab runs, because that method returns at once
        // for an unknown id.
        _utilityTabs[id] = (tab, content);
        pnlTabs.Children.Add(tab);
        SwitchToUtilityTab(id);
    }

    private void SwitchToUtilityTab(string id)
    {
        if (!_utilityTabs.ContainsKey(id)) return;
        var (tabEl, content) = _utilityTabs[id];

        // First every repository tab is drawn as inactive: Card background, 1px top border and
        // TextPrimary labels. A utility tab and a repository tab never both look selected.
        foreach (var t in _tabs) { t.TabElement.SetResourceReference(Border.BackgroundProperty, "Card"); t.TabElement.BorderThickness = new Thickness(1, 1, 1, 0); if (t.TabElement.Child is StackPanel ps && ps.Children.Count > 0) foreach (var tb in ps.Children.OfType<TextBlock>()) tb.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary"); }
        // Utility headers get the same inactive background, border and TextPrimary labels, so only
        // the selected one below stays accent-coloured.
        foreach (var (k, v) in _utilityTabs) { v.header.SetResourceReference(Border.BackgroundProperty, "Card"); v.header.BorderThickness = new Thickness(1, 1, 1, 0); if (v.header.Child is StackPanel us) foreach (var tb in us.Children.OfType<TextBlock>()) tb.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary"); }
        tabEl.SetResourceReference(Border.BackgroundProperty, "Surface");
        // The selected header is marked by the Surface background and a 2px top border, against
        // 1px on all the others.
        tabEl.BorderThickness = new Thickness(1, 2, 1, 0);
        if (tabEl.Child is StackPanel ss) foreach (var tb in ss.Children.OfType<TextBlock>()) tb.SetResourceReference(TextBlock.ForegroundProperty, "Accent");

        _activeUtilityContent = content; _activeUtilityTabId = id;
        // One host shows the selected utility content on top. Switching replaces Content, so the
        // other panels stay alive in the dictionary but are not shown.
        utilityHost.Content = content;
        utilityHost.Visibility = Visibility.Visible;
    }

    private void CloseUtilityTab(string id)
    {
        if (!_utilityTabs.ContainsKey(id)) return;
        var (tab, _) = _utilityTabs[id];
        // Removing the entry drops the content too, so reopening the same id calls its factory
        // again and starts a new panel.
        pnlTabs.Children.Remove(tab);
        _utilityTabs.Remove(id);
        if (_activeUtilityTabId == id)
        {
            utilityHost.Content = null; utilityHost.Visibility = Visibility.Collapsed;
            _activeUtilityContent = null; _activeUtilityTabId = null;
            // When the visible tab is closed, the host is hidden and the current repository tab is
            // selected again, so the window does not stay blank.
            if (_activeTab != null) SwitchTab(_activeTab);
        }
    }

    private void OpenCodeMapTab()
    {
        // Does nothing when no repository is open.
        if (_git.RepoPath == null) return;
        // The path is copied now, and the factory runs only on first open. If a codemap tab is
        // already open, it keeps the path it was built with.
        string repoPath = _git.RepoPath;
        OpenUtilityTab("codemap", "🗺", "CodeMap", () => new CodeMapPanel(repoPath));
    }

    private void OpenTerminalTab()
    {
        // This terminal is a separate TerminalPanel from the docked _terminal, so the two have
        // their own working directories.
        OpenUtilityTab("terminal", "⌨", "Terminal", () =>
        {
            var t = new TerminalPanel();
            if (_git.RepoPath != null) t.SetWorkingDirectory(_git.RepoPath);
            return t;
        });
    }

    private void TerminalBtn_Click(object s, RoutedEventArgs e) { Safe(() => OpenTerminalTab(), nameof(TerminalBtn_Click)); }
    private void AiReviewBtn_Click(object s, RoutedEventArgs e) { Safe(() => AiInlineReview(), nameof(AiReviewBtn_Click)); }
    private void AiExplainBtn_Click(object s, RoutedEventArgs e) { Safe(() => AiExplainRepo(), nameof(AiExplainBtn_Click)); }
    private void AiPrBtn_Click(object s, RoutedEventArgs e) { Safe(() => AiGeneratePrDescription(), nameof(AiPrBtn_Click)); }

    // ── CodeMap ──
    private void CodeMap_Click(object s, RoutedEventArgs e) { Safe(() => { if (_git.RepoPath != null) OpenCodeMapTab(); }, nameof(CodeMap_Click)); }
    private void UnifiedDiff_Click(object s, RoutedEventArgs e)
    {
        // Only sets the flag. A Refresh runs only when a repository is open.
        _sideBySideDiff = false;
        if (_git.IsOpen)
            Refresh();
    }
    private void SideBySideDiff_Click(object s, RoutedEventArgs e)
    {
        _sideBySideDiff = true;
        if (_git.IsOpen)
            Refresh();
    }
    private void RefreshBtn_Click(object s, RoutedEventArgs e)
    {
        // The handler does nothing with no repository open, so Refresh is never called without
        // one.
        if (_git.IsOpen) Safe(Refresh, nameof(RefreshBtn_Click));
    }
    private void ThemeMidnight_Click(object s, RoutedEventArgs e)
    {
        // Applies the theme, updates the status label, saves the choice in settings, then
        // refreshes an open repository. The three theme handlers differ only in the theme name.
        Safe(() => { ThemeService.Apply("MidnightEmber"); txtTheme.Text = "MidnightEmber"; _settings.Theme = "MidnightEmber"; _settings.Save(); if (_git.IsOpen) Refresh(); }, nameof(ThemeMidnight_Click));
    }

    private void ThemeDark_Click(object s, RoutedEventArgs e)
    {
        Safe(() => { ThemeService.Apply("Dark"); txtTheme.Text = "Dark"; _settings.Theme = "Dark"; _settings.Save(); if (_git.IsOpen) Refresh(); }, nameof(ThemeDark_Click));
    }

    private void ThemeLight_Click(object s, RoutedEventArgs e)
    {
        Safe(() => { ThemeService.Apply("Light"); txtTheme.Text = "Light"; _settings.Theme = "Light"; _settings.Save(); if (_git.IsOpen) Refresh(); }, nameof(ThemeLight_Click));
    }

    private void BisectBtn_Click(object s, RoutedEventArgs e)
    {
        Safe(() => ShowBisect(), nameof(BisectBtn_Click));
    }

    private void GitFlowBtn_Click(object s, RoutedEventArgs e)
    {
        // A new menu is built on each click, so its items and handlers never stack up across
        // clicks.
        var menu = new System.Windows.Controls.ContextMenu();
        // mi turns a header text and a click handler into a MenuItem, which keeps the six entries
        // to one line each.
        Func<string, RoutedEventHandler, System.Windows.Controls.MenuItem> mi = (t, h) =>
        {
            var i = new System.Windows.Controls.MenuItem { Header = t };
            i.Click += h;
            return i;
        };
        // Each entry passes a branch kind (feature, release, hotfix) and an action (start, finish)
        // to GitFlowAction. All of them report under GitFlowBtn_Click's name.
        menu.Items.Add(mi("⑂  Start Feature", (_, _) => { Safe(() => GitFlowAction("feature", "start"), nameof(GitFlowBtn_Click)); }));
        menu.Items.Add(mi("⑂  Finish Feature", (_, _) => { Safe(() => GitFlowAction("feature", "finish"), nameof(GitFlowBtn_Click)); }));
        menu.Items.Add(new System.Windows.Controls.Separator());
        menu.Items.Add(mi("🏷  Start Release", (_, _) => { Safe(() => GitFlowAction("release", "start"), nameof(GitFlowBtn_Click)); }));
        menu.Items.Add(mi("🏷  Finish Release", (_, _) => { Safe(() => GitFlowAction("release", "finish"), nameof(GitFlowBtn_Click)); }));
        menu.Items.Add(new System.Windows.Controls.Separator());
        menu.Items.Add(mi("⚡  Start Hotfix", (_, _) => { Safe(() => GitFlowAction("hotfix", "start"), nameof(GitFlowBtn_Click)); }));
        menu.Items.Add(mi("⚡  Finish Hotfix", (_, _) => { Safe(() => GitFlowAction("hotfix", "finish"), nameof(GitFlowBtn_Click)); }));
        // The menu opens with no PlacementTarget set, so WPF places it by its default placement,
        // not under the button.
        menu.IsOpen = true;
    }

    private void UndoHistoryBtn_Click(object s, RoutedEventArgs e)
    {
        Safe(() => ShowUndoHistory(), nameof(UndoHistoryBtn_Click));
    }

    private void SearchBtn_Click(object s, RoutedEventArgs e)
    {
        Safe(() => ShowCommitSearch(), nameof(SearchBtn_Click));
    }

    private void NotificationsBtn_Click(object s, RoutedEventArgs e)
    {
        Safe(() => ShowNotifications(), nameof(NotificationsBtn_Click));
    }

    private void PaletteBtn_Click(object s, RoutedEventArgs e)
    {
        Safe(() => ShowCommandPalette(), nameof(PaletteBtn_Click));
    }

    // ══════════════════════════ TERMINAL ══════════════════════════
    private void ToggleTerminal()
    {
        // While the terminal floats, the toggle only brings its window to the front.
        // _terminalVisible and the docked row are left as they are.
        if (_terminalWindow != null) { _terminalWindow.Activate(); return; }
        _terminalVisible = !_terminalVisible;
        if (_terminalVisible)
        {
            EnsureTerminal();
            // The working directory is reset only when it differs from the open repository, for
            // example after another repository was opened while the pane was hidden.
            if (_git.RepoPath != null && _terminal.WorkDir != _git.RepoPath)
                _terminal.SetWorkingDirectory(_git.RepoPath);
            // The row height and Collapsed are changed together. A fixed 200px shows the pane, and
            // 0 with Collapsed takes it out of the layout completely.
            rowTerminal.Height = new GridLength(200);
            pnlTerminal.Visibility = Visibility.Visible;
        }
        else
        {
            rowTerminal.Height = new GridLength(0);
            pnlTerminal.Visibility = Visibility.Collapsed;
        }
    }

    private void EnsureTerminal()
    {
        // The guard keeps a single docked terminal and subscribes OnDetachRequested only once, so
        // a detach never runs twice.
        if (_terminal != null) return;
        _terminal = new TerminalPanel();
        _terminal.OnDetachRequested += DetachTerminal;
        terminalHost.Content = _terminal;
        if (_git.RepoPath != null) _terminal.SetWorkingDirectory(_git.RepoPath);
    }

    private void DetachTerminal()
    {
        if (_terminal == null) return;
        // A WPF element can have only one logical parent. The terminal must leave terminalHost
        // before it can be added to the floating window's grid.
        terminalHost.Content = null;
        rowTerminal.Height = new GridLength(0);
        pnlTerminal.Visibility = Visibility.Collapsed;
        // The docked pane is cleared and marked hidden first, so ToggleTerminal sees a floating
        // terminal through _terminalWindow and not through this flag.
        _terminalVisible = false;

        // WPF allows AllowsTransparency only together with WindowStyle.None. The window has no
        // system frame, so the chrome Border draws the rounded edge, shadow and title bar.
        _terminalWindow = new Window
        {
            Title = "NeuroGit Terminal", Width = 700, Height = 400,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            WindowStyle = System.Windows.WindowStyle.None,
            AllowsTransparency = true,
            Background = WpfBrushes.Transparent,
            Owner = this
        };

        var chrome = new Border
        {
            CornerRadius = new CornerRadius(NR), BorderThickness = new Thickness(1),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
                { BlurRadius = 24, ShadowDepth = 0, Opacity = 0.5 }
        };
        chrome.SetResourceReference(Border.BackgroundProperty, "Bg");
        chrome.SetResourceReference(Border.BorderBrushProperty, "Border");

        var root = new Grid();
        // Row 0 is a 30px drag bar and row 1 gives all remaining height to the terminal.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var bar = new Border { CornerRadius = new CornerRadius(NR, NR, 0, 0), Padding = new Thickness(12, 0, 8, 0) };
        bar.SetResourceReference(Border.BackgroundProperty, "Surface");
        // floating keeps this window instance for the drag handler, because _terminalWindow is set
        // to null later on redock.
        var floating = _terminalWindow;
        // DragMove is called only while the left button is down, which is the state WPF requires
        // for it.
        bar.MouseLeftButtonDown += (_, ev) => { if (ev.LeftButton == System.Windows.Input.MouseButtonState.Pressed) floating.DragMove(); };

        var barGrid = new Grid();
        var title = new TextBlock { Text = "⌨ Terminal (detached)", FontSize = 11, FontWeight = System.Windows.FontWeights.SemiBold,
            VerticalAlignment = System.Windows.VerticalAlignment.Center };
        title.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
        barGrid.Children.Add(title);

        var btnPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        var dock = new TextBlock { Text = "📌", FontSize = 11, Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "Dock back", Margin = new Thickness(0, 0, NR, 0) };
        dock.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
        // Dock and close both redock. The floating window has no way to close the terminal itself.
        dock.MouseLeftButtonDown += (_, _) => RedockTerminal();
        btnPanel.Children.Add(dock);
        var close = new TextBlock { Text = "✕", FontSize = 12, Cursor = System.Windows.Input.Cursors.Hand };
        close.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
        close.MouseLeftButtonDown += (_, _) => RedockTerminal();
        btnPanel.Children.Add(close);
        barGrid.Children.Add(btnPanel);

        bar.Child = barGrid;
        Grid.SetRow(bar, 0);
        root.Children.Add(bar);

        Grid.SetRow(_terminal, 1);
        root.Children.Add(_terminal);

        chrome.Child = root;
        _terminalWindow.Content = chrome;
        // Closing the window by any other route, such as the keyboard or the owner closing, also
        // routes through RedockTerminal, so the terminal returns to the main window.
        _terminalWindow.Closed += TerminalWindow_Closed;
        _terminalWindow.Show();
    }

    /// <summary>One handler instance, so RedockTerminal can remove it before it closes the window.</summary>
    private void TerminalWindow_Closed(object? sender, EventArgs e) => RedockTerminal();

    private void RedockTerminal()
    {
        if (_terminal == null) return;
        if (_terminalWindow != null)
        {
            // The terminal is taken out of the floating grid before it goes back into
            // terminalHost, for the same single-parent rule as when detaching.
            var chrome = _terminalWindow.Content as Border;
            var root = chrome?.Child as Grid;
            root?.Children.Remove(_terminal);
            _terminalWindow.Closed -= TerminalWindow_Closed;
            // Any exception from Close is swallowed here, and _terminalWindow is still set to null
            // afterwards.
            try { _terminalWindow.Close(); } catch { }
            // Clearing the field lets ToggleTerminal handle the docked pane again.
            _terminalWindow = null;
        }
        // Redocking always leaves the pane open at 200px with _terminalVisible true, whatever its
        // state was before the detach.
        terminalHost.Content = _terminal;
        rowTerminal.Height = new GridLength(200);
        pnlTerminal.Visibility = Visibility.Visible;
        _terminalVisible = true;
    }
}
