/*
 * Builds the window's three drop-down menus on demand. Each click handler creates a new
 * ContextMenu, fills it with items wired to handlers elsewhere in this partial class, and opens it
 * at once by setting IsOpen. Because the menu is rebuilt on every click, entries that depend on
 * state always show current values. These include the workspace and recent-repository lists from
 * _settings and the terminal, focus and sound labels. The handlers share _settings and _git with
 * the rest of the window, and every settings change is written out immediately with
 * _settings.Save().
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using NeuroGit.Models;
using NeuroGit.Services;

namespace NeuroGit.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Assembles the file menu: repository actions, workspaces, search and settings, the Gitflow
    /// steps, recent repositories, then help, licensing, logs and exit.
    /// </summary>
    private void FileMenu_Click(object s, MouseButtonEventArgs e)
    {
        var menu = new ContextMenu();

        // Helper to build menu items
        MenuItem MI(string header, RoutedEventHandler handler)
        {
            // MI attaches the handler before returning the item, so every item built with it is
            // clickable; placeholders are built directly instead so they carry no handler.
            var item = new MenuItem { Header = header };
            item.Click += handler;
            return item;
        }

        menu.Items.Add(MI("Open Repository...", Open_Click));
        menu.Items.Add(MI("Clone Repository...", Clone_Click));
        menu.Items.Add(MI("Init Repository...", Init_Click));
        menu.Items.Add(new Separator());

        // Workspaces submenu
        var wsMenu = new MenuItem { Header = "Workspaces" };
        // Workspaces appear in ascending SortOrder. Each becomes a submenu whose header shows
        // icon, name and repository count, for example an icon, "Work" and "(3)" for a workspace
        // holding three repositories.
        foreach (var ws in _settings.Workspaces.OrderBy(w => w.SortOrder))
        {
            var wsItem = new MenuItem { Header = $"{ws.Icon} {ws.Name} ({ws.Repos.Count})" };
            foreach (var repo in ws.Repos)
            {
                // Each lambda captures its own rp, so clicking an entry loads that entry's path.
                var rp = repo;
                // The trailing separator is trimmed first because Path.GetFileName returns an
                // empty string for a path ending in one; "C:\src\app\" becomes "C:\src\app" and
                // yields "app".
                var name = Path.GetFileName(rp.TrimEnd(Path.DirectorySeparatorChar));
                wsItem.Items.Add(MI("  " + name, (_, _) => Load(rp)));
            }
            // A disabled placeholder keeps an empty workspace's submenu from opening blank.
            if (ws.Repos.Count == 0)
            {
                var empty = new MenuItem { Header = "(empty)", IsEnabled = false };
                wsItem.Items.Add(empty);
            }
            wsMenu.Items.Add(wsItem);
        }
        // This checks the whole list, so the placeholder appears only when there are no workspaces
        // at all.
        if (_settings.Workspaces.Count == 0)
        {
            var none = new MenuItem { Header = "(no workspaces yet)", IsEnabled = false };
            wsMenu.Items.Add(none);
        }
        wsMenu.Items.Add(new Separator());
        wsMenu.Items.Add(MI("⚙ Manage Workspaces...", (_, _) => ManageWorkspaces()));
        menu.Items.Add(wsMenu);

        // Search
        menu.Items.Add(MI("Search commits...  Ctrl+P", (_, _) => ShowSearch()));
        menu.Items.Add(MI("Settings...        Ctrl+,", Settings_Click));
        menu.Items.Add(new Separator());

        // ── Gitflow ──────────────────────────────────────────────
        var gitflow = new MenuItem { Header = "Gitflow" };
        gitflow.Items.Add(MI("Init (create develop)", (_, _) => GitflowInit()));
        gitflow.Items.Add(new Separator());
        gitflow.Items.Add(MI("Start Feature...", (_, _) => GitflowStartFeature()));
        gitflow.Items.Add(MI("Finish Feature", (_, _) => GitflowFinishFeature()));
        gitflow.Items.Add(new Separator());
        gitflow.Items.Add(MI("Start Release...", (_, _) => GitflowStartRelease()));
        gitflow.Items.Add(MI("Finish Release", (_, _) => GitflowFinishRelease()));
        gitflow.Items.Add(new Separator());
        gitflow.Items.Add(MI("Start Hotfix...", (_, _) => GitflowStartHotfix()));
        gitflow.Items.Add(MI("Finish Hotfix", (_, _) => GitflowFinishHotfix()));
        menu.Items.Add(gitflow);
        menu.Items.Add(new Separator());

        // Recent
        var recentMenu = new MenuItem { Header = "Recent Repositories" };
        // At most the first ten recent paths are listed. Each header pairs the folder name with
        // the full path, for example "app  (C:\src\app)".
        foreach (var r in _settings.RecentRepos.Take(10))
        {
            var rp = r;
            var name = Path.GetFileName(rp.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            recentMenu.Items.Add(MI(name + "  (" + rp + ")", (_, _) => Load(rp)));
        }
        // This tests the full list rather than the ten shown, so "(none)" appears only when the
        // list is truly empty.
        if (_settings.RecentRepos.Count == 0)
        {
            var empty = new MenuItem { Header = "(none)", IsEnabled = false };
            recentMenu.Items.Add(empty);
        }
        menu.Items.Add(recentMenu);

        menu.Items.Add(new Separator());
        menu.Items.Add(MI("Check for Updates", (_, _) => UpdateService.CheckForUpdates(false)));
        menu.Items.Add(MI("Keyboard Shortcuts    F1", (_, _) => ShowShortcutOverlay()));
        menu.Items.Add(MI("About NeuroGit", About_Click));
        menu.Items.Add(MI("License / Activation...", License_Click));
        menu.Items.Add(new Separator());
        // UseShellExecute must be true to hand the log path to the shell, because .NET defaults it
        // to false and would otherwise try to run the path as an executable.
        menu.Items.Add(MI("Open Log Folder", (_, _) => Process.Start(new ProcessStartInfo(LogService.GetLogPath()) { UseShellExecute = true })));
        menu.Items.Add(new Separator());
        menu.Items.Add(MI("Exit", (_, _) => ExitApp()));

        // Setting IsOpen shows the menu immediately, without a right-click or a placement target.
        menu.IsOpen = true;
    }

    /// <summary>
    /// Builds the edit menu: undo, staging, search and filter, pull requests and build status, and
    /// shortcuts to a terminal or Explorer in the open repository.
    /// </summary>
    private void EditMenu_Click(object s, MouseButtonEventArgs e)
    {
        var menu = new ContextMenu();
        MenuItem MI(string header, RoutedEventHandler handler)
        {
            var item = new MenuItem { Header = header };
            item.Click += handler;
            return item;
        }
        // Undo, Stage All and Unstage All are called with null sender and arguments, so those
        // handlers must not read their parameters.
        menu.Items.Add(MI("Undo                       Ctrl+Z", (_, _) => Undo_Click(null!, null!)));
        menu.Items.Add(new Separator());
        menu.Items.Add(MI("Stage All               Ctrl+Shift+S", (_, _) => StageAll_Click(null!, null!)));
        menu.Items.Add(MI("Unstage All", (_, _) => UnstageAll_Click(null!, null!)));
        // DiscardAll_Click is attached directly, so it receives the real sender and event
        // arguments.
        menu.Items.Add(MI("Discard All Changes", DiscardAll_Click));
        menu.Items.Add(new Separator());
        menu.Items.Add(MI("Search Commits     Ctrl+P", (_, _) => ShowSearch()));
        menu.Items.Add(MI("Filter Sidebar        Ctrl+F", (_, _) => txtFilter.Focus()));
        menu.Items.Add(new Separator());
        menu.Items.Add(new Separator());
        menu.Items.Add(MI("Pull Requests...", (_, _) => OpenPrWindow()));
        // The async lambda becomes an async void handler, so an exception from ShowCiCdStatus is
        // raised on the UI dispatcher rather than returned to the caller.
        menu.Items.Add(MI("View CI/CD Status", async (_, _) => await ShowCiCdStatus()));
        menu.Items.Add(new Separator());
        // Both shell shortcuts do nothing when no repository path is set.
        menu.Items.Add(MI("Open in Terminal", (_, _) => { if (_git.RepoPath != null) Process.Start(new ProcessStartInfo("cmd.exe") { WorkingDirectory = _git.RepoPath, UseShellExecute = true }); }));
        menu.Items.Add(MI("Open in Explorer", (_, _) => { if (_git.RepoPath != null) Process.Start(new ProcessStartInfo("explorer.exe", _git.RepoPath) { UseShellExecute = true }); }));
        menu.IsOpen = true;
    }

    /// <summary>
    /// Builds the view menu: diff mode, terminal, AI actions, CodeMap, theme, refresh, focus mode,
    /// sound and language.
    /// </summary>
    private void ViewMenu_Click(object s, MouseButtonEventArgs e)
    {
        var menu = new ContextMenu();
        MenuItem MI(string header, RoutedEventHandler handler)
        {
            var item = new MenuItem { Header = header };
            item.Click += handler;
            return item;
        }

        // These entries only set the diff-mode field; nothing here redraws a diff that is already
        // shown.
        menu.Items.Add(MI("Unified Diff", (_, _) => _sideBySideDiff = false));
        menu.Items.Add(MI("Side-by-Side Diff", (_, _) => _sideBySideDiff = true));
        menu.Items.Add(new Separator());
        // The label reflects _terminalVisible when the menu was built; the next click rebuilds it
        // with the new state.
        menu.Items.Add(MI(_terminalVisible ? "Hide Terminal       Ctrl+`" : "Show Terminal       Ctrl+`", (_, _) => ToggleTerminal()));
        menu.Items.Add(new Separator());
        menu.Items.Add(MI("🤖 AI: Explain This Repo", (_, _) => AiExplainRepo()));
        menu.Items.Add(MI("🤖 AI: Inline Code Review", (_, _) => AiInlineReview()));
        menu.Items.Add(MI("🤖 AI: Generate PR Description", (_, _) => AiGeneratePrDescription()));
        menu.Items.Add(new Separator());
        // The CodeMap window is owned by this window and shown modeless, and only when a
        // repository path is set.
        menu.Items.Add(MI("🗺 CodeMap — Visual Code Structure", (_, _) => { if (_git.RepoPath != null) new CodeMapWindow(_git.RepoPath) { Owner = this }.Show(); }));
        menu.Items.Add(new Separator());
        // Each theme entry applies the theme, updates the status text, persists the choice, and
        // refreshes the views only when a repository is open.
        menu.Items.Add(MI("Theme: MidnightEmber", (_, _) => { ThemeService.Apply("MidnightEmber"); txtTheme.Text = "MidnightEmber"; _settings.Theme = "MidnightEmber"; _settings.Save(); if (_git.IsOpen) Refresh(); }));
        menu.Items.Add(MI("Theme: Dark", (_, _) => { ThemeService.Apply("Dark"); txtTheme.Text = "Dark"; _settings.Theme = "Dark"; _settings.Save(); if (_git.IsOpen) Refresh(); }));
        menu.Items.Add(MI("Theme: Light", (_, _) => { ThemeService.Apply("Light"); txtTheme.Text = "Light"; _settings.Theme = "Light"; _settings.Save(); if (_git.IsOpen) Refresh(); }));
        menu.Items.Add(new Separator());
        menu.Items.Add(MI("Refresh                    F5", (_, _) => { if (_git.IsOpen) Refresh(); }));
        menu.Items.Add(new Separator());
        // Focus Mode
        menu.Items.Add(MI(_settings.FocusMode ? "✗ Exit Focus Mode" : "🎧 Focus Mode", (_, _) => ToggleFocusMode()));
        // The label shows the current state; clicking flips the flag, saves it, then reports the
        // new state in a toast.
        menu.Items.Add(MI(_settings.SoundEffects ? "🔊 Sound Effects: ON" : "🔇 Sound Effects: OFF", (_, _) =>
        {
            _settings.SoundEffects = !_settings.SoundEffects; _settings.Save();
            ToastService.Show("Sound effects " + (_settings.SoundEffects ? "enabled" : "disabled"), ToastType.Info, 3500);
        }));
        menu.Items.Add(new Separator());
        var langMenu = new MenuItem { Header = "🌐 Language" };
        // The language code is saved before L10n.SetLanguage runs, and each toast is fixed text in
        // the newly chosen language.
        langMenu.Items.Add(MI("English", (_, _) => { _settings.Language = "en"; _settings.Save(); L10n.SetLanguage("en"); ApplyLanguage(); ToastService.Show("Language: English", ToastType.Info, 3500); }));
        langMenu.Items.Add(MI("Français", (_, _) => { _settings.Language = "fr"; _settings.Save(); L10n.SetLanguage("fr"); ApplyLanguage(); ToastService.Show("Langue: Français", ToastType.Info, 3500); }));
        menu.Items.Add(langMenu);
        menu.IsOpen = true;
    }
}
