/*
 * Builds four modal dialogs for the main window in code and wires them to the _git service: commit
 * search, GitFlow start and finish prompts, a reflog list that hard-resets, and a bisect driver.
 * Each dialog is a borderless, transparent Window owned by the main window. It holds a rounded,
 * shadowed Border whose brushes come from theme resources, closes on Escape or on its ✕ text, and
 * can be dragged from any point. Changing operations run inside Do and are followed by Refresh. A
 * search result returns to the main window by selecting its matching row in lvCommits.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NeuroGit.Models;
using NeuroGit.Services;
using NeuroGit.Views.Controls;

namespace NeuroGit.Views;

public partial class MainWindow : Window
{
    #region Commit Search Dialog

    /// <summary>
    /// Opens a modal dialog with three optional filters and a result list; the dialog stays open
    /// across searches, so the search button can run any number of times.
    /// </summary>
    private void ShowCommitSearch()
    {
        // WPF requires WindowStyle.None when AllowsTransparency is true; with the transparent
        // background, only the rounded Border and its shadow are visible as the window frame.
        var w = new Window { Title = "Search Commits", Width = 520, Height = 440, WindowStartupLocation = WindowStartupLocation.CenterOwner, WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent, Owner = this };
        // The Surface brush is looked up once with FindResource, so it stays fixed while the
        // dialog is open. The other brushes use SetResourceReference and follow later changes to
        // their resources.
        var border = new Border { CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Background = FindBrush("Surface"), Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 20, ShadowDepth = 0, Opacity = 0.5 } };
        border.SetResourceReference(Border.BorderBrushProperty, "Border");
        var sp = new StackPanel { Margin = new Thickness(16) };
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var title = new TextBlock { Text = "🔎 Search Commits", FontSize = 14, FontWeight = FontWeights.Bold };
        title.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
        header.Children.Add(title);
        var close = new TextBlock { Text = "✕", FontSize = 13, Cursor = System.Windows.Input.Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Right };
        close.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
        close.MouseLeftButtonDown += (_, _) => w.Close();
        // The title is added first and takes the default Left dock. As the last child, the close
        // glyph fills the remaining width, and its Right alignment pins it to the far edge.
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        sp.Children.Add(header);

        TextBox MakeInput(string placeholder)
        {
            var tb = new TextBox { FontSize = 11, Padding = new Thickness(8, 5, 8, 5), Margin = new Thickness(0, 2, 0, 6) };
            tb.SetResourceReference(BackgroundProperty, "Card"); tb.SetResourceReference(ForegroundProperty, "TextPrimary"); tb.SetResourceReference(BorderBrushProperty, "Border");
            return tb;
        }
        var lblAuthor = new TextBlock { Text = "Author (name or email):", FontSize = NR };
        lblAuthor.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
        sp.Children.Add(lblAuthor);
        // Each box is recovered as the last child just added to the panel, so each Add must come
        // directly before its lookup.
        sp.Children.Add(MakeInput("")); var txtAuthor = (TextBox)sp.Children[sp.Children.Count - 1];
        var lblMessage = new TextBlock { Text = "Message contains:", FontSize = NR };
        lblMessage.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
        sp.Children.Add(lblMessage);
        sp.Children.Add(MakeInput("")); var txtMessage = (TextBox)sp.Children[sp.Children.Count - 1];
        var lblFile = new TextBlock { Text = "File path contains:", FontSize = NR };
        lblFile.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
        sp.Children.Add(lblFile);
        sp.Children.Add(MakeInput("")); var txtFile = (TextBox)sp.Children[sp.Children.Count - 1];

        var resultsList = new ListBox { MaxHeight = 180, Margin = new Thickness(0, 8, 0, 0) };
        resultsList.SetResourceReference(BackgroundProperty, "Card");
        resultsList.SetResourceReference(BorderBrushProperty, "Border");

        var searchBtn = new Button { Content = "🔎 Search", Padding = new Thickness(16, 6, 16, 6), Cursor = System.Windows.Input.Cursors.Hand, Margin = new Thickness(0, 4, 0, 0), FontWeight = FontWeights.SemiBold };
        searchBtn.SetResourceReference(BackgroundProperty, "Accent"); searchBtn.Foreground = Brushes.White;
        // Blank or whitespace-only fields become null, so searching with all three empty passes
        // nulls for every filter. The two middle arguments are always null, and at most 50 commits
        // are requested.
        searchBtn.Click += (_, _) =>
        {
            var results = _git.SearchCommitsAdvanced(
                string.IsNullOrWhiteSpace(txtAuthor.Text) ? null : txtAuthor.Text,
                string.IsNullOrWhiteSpace(txtMessage.Text) ? null : txtMessage.Text,
                null, null,
                string.IsNullOrWhiteSpace(txtFile.Text) ? null : txtFile.Text,
                50);
            // Old rows are cleared so that each search replaces the list instead of adding to it.
            resultsList.Items.Clear();
            foreach (var c in results)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2) };
                // The fixed width of 55 lines up the message column across rows; MaxWidth 280 with
                // ellipsis trimming keeps long subjects from pushing the author off the row.
                var shaText = new TextBlock { Text = c.ShortSha, FontSize = NR, FontFamily = new FontFamily("Consolas"), Width = 55 };
                shaText.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
                row.Children.Add(shaText);
                var msgText = new TextBlock { Text = c.MessageShort, FontSize = 10.5, MaxWidth = 280, TextTrimming = TextTrimming.CharacterEllipsis };
                msgText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
                row.Children.Add(msgText);
                var authorText = new TextBlock { Text = "  " + c.AuthorName, FontSize = 9, Margin = new Thickness(6, 0, 0, 0) };
                authorText.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
                row.Children.Add(authorText);
                var item = new ListBoxItem { Content = row, Tag = c };
                // Each row's handler captures its own commit c. On a double-click it closes the
                // dialog, then walks only the ListViewItem entries of lvCommits and selects and
                // scrolls to the first one whose Tag is a CommitModel with the same Sha. If no row
                // matches, the selection is left unchanged.
                item.MouseDoubleClick += (_, _) =>
                {
                    w.Close();
                    foreach (var li in lvCommits.Items.OfType<ListViewItem>())
                        if ((li.Tag as CommitModel)?.Sha == c.Sha) { lvCommits.SelectedItem = li; lvCommits.ScrollIntoView(li); break; }
                };
                resultsList.Items.Add(item);
            }
            // The placeholder row has no Tag and no double-click handler, so activating it does
            // nothing.
            if (results.Count == 0) resultsList.Items.Add(new ListBoxItem { Content = "No results found." });
        };
        sp.Children.Add(searchBtn); sp.Children.Add(resultsList);
        border.Child = sp; w.Content = border;
        w.PreviewKeyDown += (_, ke) => { if (ke.Key == Key.Escape) w.Close(); };
        // DragMove throws when the left button is no longer pressed; the empty catch keeps such a
        // click from raising an error.
        w.MouseLeftButtonDown += (_, _) => { try { w.DragMove(); } catch { } };
        w.ShowDialog();
    }

    #endregion

    #region GitFlow Actions

    /// <summary>
    /// Prompts for a branch name, then dispatches on the type and action strings. For example, type
    /// "release" with action "start" shows "New release name:" and calls GitFlowStartRelease. Any
    /// action other than "start" is worded "Finish" in the prompt.
    /// </summary>
    private void GitFlowAction(string type, string action)
    {
        if (!_git.IsOpen) return;
        var name = Ask($"{(action == "start" ? "New" : "Finish")} {type} name:", $"GitFlow {action} {type}", "");
        // A null answer from Ask ends the action before any GitFlow call, toast or refresh.
        if (name == null) return;
        Do(() =>
        {
            // A type outside feature, release and hotfix, or an action outside start and finish,
            // matches no call. The toast and Refresh after the switch still run inside Do.
            switch (type)
            {
                case "feature":
                    if (action == "start") _git.GitFlowStartFeature(name);
                    else if (action == "finish") _git.GitFlowFinishFeature(name);
                    break;
                case "release":
                    if (action == "start") _git.GitFlowStartRelease(name);
                    else if (action == "finish") _git.GitFlowFinishRelease(name);
                    break;
                case "hotfix":
                    if (action == "start") _git.GitFlowStartHotfix(name);
                    else if (action == "finish") _git.GitFlowFinishHotfix(name);
                    break;
            }
            ToastService.Show($"GitFlow: {action} {type}/{name} complete", ToastType.Success);
            Refresh();
        });
    }

    #endregion

    #region Undo History (Reflog)

    /// <summary>
    /// Lists up to 40 reflog entries, fetched once when the dialog opens. Double-clicking an entry
    /// hard-resets to its SHA after confirmation.
    /// </summary>
    private void ShowUndoHistory()
    {
        if (!_git.IsOpen) return;
        var entries = _git.GetReflog(40);
        var w = new Window { Title = "Undo History (Reflog)", Width = 550, Height = 420, WindowStartupLocation = WindowStartupLocation.CenterOwner, WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent, Owner = this };
        var border = new Border { CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Background = FindBrush("Surface"), Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 20, ShadowDepth = 0, Opacity = 0.5 } };
        border.SetResourceReference(Border.BorderBrushProperty, "Border");
        var dp = new DockPanel { Margin = new Thickness(16) };
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var title = new TextBlock { Text = "🕓 Undo History — Click to revert", FontSize = 13, FontWeight = FontWeights.Bold };
        title.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
        header.Children.Add(title);
        var close = new TextBlock { Text = "✕", FontSize = 13, Cursor = System.Windows.Input.Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Right };
        close.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
        close.MouseLeftButtonDown += (_, _) => w.Close();
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        // The header docks to the top, so the list added after it, as the last child, fills the
        // rest of the panel.
        DockPanel.SetDock(header, Dock.Top);
        dp.Children.Add(header);
        var lv = new ListView { BorderThickness = new Thickness(0) };
        lv.SetResourceReference(BackgroundProperty, "Card");
        // The first tuple element is not shown in the row; only the SHA, the action text and the
        // time appear.
        foreach (var (idx, action, sha, time) in entries)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 3, 4, 3) };
            var shaText = new TextBlock { Text = sha, FontSize = NR, FontFamily = new FontFamily("Consolas"), Width = 55 };
            shaText.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
            row.Children.Add(shaText);
            var actionText = new TextBlock { Text = action, FontSize = 10.5, MaxWidth = 320, TextTrimming = TextTrimming.CharacterEllipsis };
            actionText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            row.Children.Add(actionText);
            // Only the hour and minute are shown, so entries from different days can display the
            // same time.
            var timeText = new TextBlock { Text = time.ToString("HH:mm"), FontSize = 9, Margin = new Thickness(8, 0, 0, 0) };
            timeText.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
            row.Children.Add(timeText);
            var item = new ListViewItem
            {
                Content = row,
                Tag = sha, Cursor = System.Windows.Input.Cursors.Hand
            };
            item.MouseDoubleClick += (_, _) =>
            {
                // Nothing happens unless the user confirms. On confirmation the dialog closes
                // first, then the reset, Refresh and success toast run in that order inside Do.
                if (ThemedDialog.Confirm("Reset to " + sha + "?\nThis will hard-reset your working directory.", "Undo"))
                {
                    w.Close();
                    Do(() => { _git.ResetToReflog(sha); Refresh(); ToastService.Show("Reset to " + sha, ToastType.Success); });
                }
            };
            lv.Items.Add(item);
        }
        dp.Children.Add(lv);
        border.Child = dp; w.Content = border;
        w.PreviewKeyDown += (_, ke) => { if (ke.Key == Key.Escape) w.Close(); };
        w.MouseLeftButtonDown += (_, _) => { try { w.DragMove(); } catch { } };
        w.ShowDialog();
    }

    #endregion

    #region Bisect UI

    /// <summary>
    /// Requires an open repository with at least two loaded commits, because the good-commit
    /// default reads a later entry than the bad-commit default.
    /// </summary>
    private void ShowBisect()
    {
        if (!_git.IsOpen || _commits.Count < 2) return;
        var w = new Window { Title = "Git Bisect", Width = 480, Height = 340, WindowStartupLocation = WindowStartupLocation.CenterOwner, WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent, Owner = this };
        var border = new Border { CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Background = FindBrush("Surface"), Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 20, ShadowDepth = 0, Opacity = 0.5 } };
        border.SetResourceReference(Border.BorderBrushProperty, "Border");
        var sp = new StackPanel { Margin = new Thickness(20) };
        var title = new TextBlock { Text = "🐛 Git Bisect — Find Bug-Introducing Commit", FontSize = 14, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, NR) };
        title.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
        sp.Children.Add(title);
        var description = new TextBlock { Text = "Bisect performs a binary search through commits to find when a bug was introduced. Select a known good and bad commit.", FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        description.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
        sp.Children.Add(description);

        TextBox txtBad = null!; TextBox txtGood = null!;
        // The out parameter hands back each new TextBox, so the Start handler can read the text
        // the user typed later.
        void AddField(string label, string val, out TextBox tb)
        {
            var lbl = new TextBlock { Text = label, FontSize = 11, Margin = new Thickness(0, 0, 0, 4) };
            lbl.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            sp.Children.Add(lbl);
            tb = new TextBox { Text = val, FontFamily = new FontFamily("Consolas"), FontSize = 12, Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 2, 0, 0) };
            tb.SetResourceReference(BackgroundProperty, "Card"); tb.SetResourceReference(ForegroundProperty, "TextPrimary"); tb.SetResourceReference(BorderBrushProperty, "Border");
            sp.Children.Add(tb);
        }
        // Bad defaults to the first loaded commit. Good defaults to index min(20, Count − 1): with
        // 100 commits that is index 20, and with 2 commits it is index 1.
        AddField("Bad commit (has the bug) — SHA:", _commits[0].ShortSha, out txtBad);
        AddField("Good commit (before the bug) — SHA:", _commits[Math.Min(20, _commits.Count - 1)].ShortSha, out txtGood);

        // The status text is always drawn in the Green brush, including when it shows a failure
        // message from BisectStart.
        var statusTb = new TextBlock { FontSize = 12, Margin = new Thickness(0, 8, 0, 8) };
        statusTb.SetResourceReference(TextBlock.ForegroundProperty, "Green");
        sp.Children.Add(statusTb);

        // The buttons act as a two-state switch: Start is shown alone until a start succeeds, then
        // Good and Bad replace it until the bisect reports a message without "Testing".
        var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        var btnStart = new Button { Content = "▶ Start Bisect", Padding = new Thickness(14, 6, 14, 6), Cursor = Cursors.Hand, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 8, 0) };
        btnStart.SetResourceReference(BackgroundProperty, "Accent"); btnStart.Foreground = Brushes.White;
        var btnGood = new Button { Content = "✓ Good", Padding = new Thickness(12, 6, 12, 6), Cursor = Cursors.Hand, Visibility = Visibility.Collapsed };
        btnGood.SetResourceReference(BackgroundProperty, "Green"); btnGood.Foreground = Brushes.White;
        var btnBad = new Button { Content = "✕ Bad", Padding = new Thickness(12, 6, 12, 6), Cursor = Cursors.Hand, Visibility = Visibility.Collapsed, Margin = new Thickness(8, 0, 0, 0) };
        btnBad.SetResourceReference(BackgroundProperty, "Red"); btnBad.Foreground = Brushes.White;

        btnStart.Click += (_, __) =>
        {
            Do(() =>
            {
                // On failure, Start stays visible and the result message is shown, so the user can
                // correct the SHAs and try again.
                var result = _git.BisectStart(txtBad.Text, txtGood.Text);
                statusTb.Text = result.Success ? "✓ Bisect started — test then click Good or Bad" : result.Message;
                if (result.Success) { btnStart.Visibility = Visibility.Collapsed; btnGood.Visibility = Visibility.Visible; btnBad.Visibility = Visibility.Visible; }
            });
        };
        btnGood.Click += (_, __) =>
        {
            Do(() =>
            {
                // Whether Good or Bad was clicked, any message containing "Testing" keeps both
                // buttons up for the next step. Any other message collapses them and shows Start
                // again; the success flag is not consulted.
                var (success, msg) = _git.BisectGood();
                statusTb.Text = msg;
                if (!msg.Contains("Testing")) { btnGood.Visibility = btnBad.Visibility = Visibility.Collapsed; btnStart.Visibility = Visibility.Visible; }
            });
        };
        btnBad.Click += (_, __) =>
        {
            Do(() =>
            {
                // The same visibility rule as Good applies, so both handlers must change together
                // if the service's message wording changes.
                var (success, msg) = _git.BisectBad();
                statusTb.Text = msg;
                if (!msg.Contains("Testing")) { btnGood.Visibility = btnBad.Visibility = Visibility.Collapsed; btnStart.Visibility = Visibility.Visible; }
            });
        };
        btnPanel.Children.Add(btnStart); btnPanel.Children.Add(btnGood); btnPanel.Children.Add(btnBad);
        sp.Children.Add(btnPanel);

        // The bisect dialog shares the Escape and drag behaviour of the other dialogs. Closing it
        // does not call any bisect method, so the state left on the _git side is not touched here.
        border.Child = sp; w.Content = border;
        w.PreviewKeyDown += (_, ke) => { if (ke.Key == Key.Escape) w.Close(); };
        w.MouseLeftButtonDown += (_, _) => { try { w.DragMove(); } catch { } };
        w.ShowDialog();
    }

    #endregion
}
