/*
 * Builds four modal popups for the main window entirely in code: repository statistics drawn as
 * bar charts, a list of open issues fetched from the GitHub REST API, a form that posts a new
 * gist, and a commit-log export to CSV or Markdown. Each entry point runs its body through Safe
 * and passes its own method name as a label. Each popup comes from MakePopup, is filled with a
 * StackPanel, and is shown with ShowDialog, which blocks until the dialog closes. Colors are bound
 * through theme resource references, and any network work runs in async handlers attached before
 * the dialog is shown.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Timers;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NeuroGit.Models;
using NeuroGit.Services;

namespace NeuroGit.Views;

public partial class MainWindow
{
    // ============================================================
    // Repository Statistics Card
    // ============================================================
    private void ShowRepoStatistics()
    {
        // Analysis runs synchronously between ShowProgress and HideProgress. The dialog is built
        // only after every statistic is ready, so the charts below read a finished result.
        Safe(() =>
        {
            if (!_git.IsOpen) return;
            ShowProgress("Analyzing repository...", "");
            var stats = RepoStatsService.Analyze(_git);
            HideProgress();

            var popup = MakePopup("Repository Statistics", 600, 520);
            var sp = new StackPanel { Margin = new Thickness(20) };

            // Stats cards
            var cards = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
            AddStatCard(cards, stats.TotalCommits.ToString(), "Commits");
            AddStatCard(cards, stats.TotalContributors.ToString(), "Contributors");
            AddStatCard(cards, stats.TotalBranches.ToString(), "Branches");
            AddStatCard(cards, stats.TotalTags.ToString(), "Tags");
            AddStatCard(cards, stats.TotalFiles.ToString(), "Files");
            // Integer division truncates to whole decimal megabytes: 2,499,999 bytes shows as
            // "2MB", and anything under one million bytes shows as "0MB".
            AddStatCard(cards, $"{stats.RepoSizeBytes / 1_000_000}MB", "Size");
            sp.Children.Add(cards);

            // Top contributors bar chart
            var chartTitle = new TextBlock { Text = "Top Contributors", FontSize = 12,
                FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 6) };
            chartTitle.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            sp.Children.Add(chartTitle);

            // Only the first eight entries are taken, in the order TopContributors already has;
            // nothing here sorts them.
            foreach (var (name, count) in stats.TopContributors.Take(8))
            {
                var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
                // Each bar is the contributor's share of all commits scaled to 200 px, with a 4 px
                // floor so tiny shares stay visible. For example, 50 of 400 commits gives 0.125 ×
                // 200 = 25 px. The zero check keeps pct at 0 rather than dividing by zero.
                double pct = stats.TotalCommits > 0 ? (double)count / stats.TotalCommits : 0;
                var bar = new Border { Width = Math.Max(4, pct * 200), Height = 14, CornerRadius = new CornerRadius(3),
                    Margin = new Thickness(0, 0, 8, 0) };
                bar.SetResourceReference(Border.BackgroundProperty, "Accent");
                bar.Child = new TextBlock { Text = $" {count}", FontSize = 8, Foreground = Brushes.White,
                    VerticalAlignment = VerticalAlignment.Center };
                row.Children.Add(bar);
                var nameBlock = new TextBlock { Text = name, FontSize = 10, VerticalAlignment = VerticalAlignment.Center };
                nameBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
                row.Children.Add(nameBlock);
                sp.Children.Add(row);
            }

            // Language breakdown
            if (stats.LanguageBreakdown.Count > 0)
            {
                var langTitle = new TextBlock { Text = "Languages", FontSize = 12, FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 12, 0, 6) };
                langTitle.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
                sp.Children.Add(langTitle);

                // The palette is cycled by ci in loop order, so the largest language always gets
                // the first color. With Take(8), the last two entries are never reached.
                string[] colors = ["#e34c26", "#f1e05a", "#3178c6", "#239120", "#3572A5", "#00ADD8", "#DEA584",
                    "#89e051", "#563d7c", "#b07219"];
                int ci = 0;
                // Languages are sorted by file count, largest first, and each bar is measured
                // against TotalFiles. For example, 30 of 120 files gives 0.25 × 200 = 50 px.
                foreach (var (ext, fileCount) in stats.LanguageBreakdown.OrderByDescending(kv => kv.Value).Take(8))
                {
                    double pct = stats.TotalFiles > 0 ? (double)fileCount / stats.TotalFiles : 0;
                    var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
                    var bar = new Border { Width = Math.Max(4, pct * 200), Height = 12, CornerRadius = new CornerRadius(3),
                        Margin = new Thickness(0, 0, 8, 0), Background = new SolidColorBrush(
                            (Color)ColorConverter.ConvertFromString(colors[ci++ % colors.Length])) };
                    row.Children.Add(bar);
                    var langName = new TextBlock { Text = $"{ext} ({fileCount})", FontSize = 9,
                        VerticalAlignment = VerticalAlignment.Center };
                    langName.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
                    row.Children.Add(langName);
                    sp.Children.Add(row);
                }
            }

            ((DockPanel)popup.Tag).Children.Add(new ScrollViewer { Content = sp });
            // The dialog is modal, so this call returns only after the user closes the statistics
            // window.
            popup.ShowDialog();
        }, "ShowRepoStatistics");
    }

    // ============================================================
    // GitHub Issues / PRs Viewer
    // ============================================================
    private void ShowGitHubIssues()
    {
        Safe(() =>
        {
            if (!_git.IsOpen) return;
            // A null origin means no owner/repo pair was found. The user gets a warning toast and
            // no popup is created.
            var origin = _git.GetGitHubOrigin();
            if (origin == null) { ToastService.Show("Not a GitHub repository", ToastType.Warning, 3500); return; }

            var popup = MakePopup($"Issues — {origin.Value.Owner}/{origin.Value.Repo}", 650, 500);
            var sp = new StackPanel { Margin = new Thickness(16) };
            var loading = new TextBlock { Text = "Loading issues...", FontSize = 12 };
            loading.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            sp.Children.Add(loading);
            ((DockPanel)popup.Tag).Children.Add(new ScrollViewer { Content = sp });

            // The request is deferred to Loaded, so the dialog first appears showing the loading
            // text. The handler must be attached before ShowDialog, because that call blocks.
            // Awaits inside it resume on the WPF dispatcher, which is why the StackPanel can be
            // changed directly after them.
            popup.Loaded += async (_, _) =>
            {
                try
                {
                    using var http = new HttpClient();
                    http.DefaultRequestHeaders.UserAgent.ParseAdd("NeuroGit/2.0");
                    var token = _settings.GitToken;
                    // The token is optional here. Without it, the request is sent unauthenticated.
                    if (!string.IsNullOrEmpty(token))
                        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

                    // One page of at most 30 open issues is requested, and no further pages are
                    // fetched.
                    var url = $"{CiCdService.ApiBase}/repos/{origin.Value.Owner}/{origin.Value.Repo}/issues?state=open&per_page=30";
                    var json = await http.GetStringAsync(url);
                    var doc = JsonSerializer.Deserialize<JsonElement>(json);

                    sp.Children.Remove(loading);
                    foreach (var issue in doc.EnumerateArray())
                    {
                        // The issues endpoint also returns pull requests, which carry a
                        // pull_request property. Skipping them means the list can show fewer than
                        // 30 cards.
                        if (issue.TryGetProperty("pull_request", out _)) continue; // skip PRs in issues
                        // GetProperty throws if a field is missing. That exception lands in the
                        // catch below, which ends the listing at that point.
                        var title = issue.GetProperty("title").GetString()!;
                        var number = issue.GetProperty("number").GetInt32();
                        var user = issue.GetProperty("user").GetProperty("login").GetString()!;

                        var card = new Border { Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 2, 0, 2),
                            CornerRadius = new CornerRadius(4), Cursor = Cursors.Hand };
                        card.SetResourceReference(Border.BackgroundProperty, "Card");

                        var inner = new DockPanel();
                        var titleBlock = new TextBlock { Text = $"🟢 #{number}  {title}", FontSize = 11,
                            FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
                        titleBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
                        inner.Children.Add(titleBlock);
                        var authorBlock = new TextBlock { Text = user, FontSize = 9, HorizontalAlignment = HorizontalAlignment.Right };
                        authorBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
                        // The author name is docked to the right, so it sits at the card's right
                        // edge beside the trimmed title.
                        DockPanel.SetDock(authorBlock, Dock.Right);
                        inner.Children.Add(authorBlock);
                        card.Child = inner;

                        // Each card captures its own URL and opens it in the default browser
                        // through shell execution. A card whose URL is null ignores clicks.
                        var issueUrl = issue.GetProperty("html_url").GetString();
                        card.MouseLeftButtonDown += (_, _) =>
                        {
                            if (issueUrl != null) Process.Start(new ProcessStartInfo(issueUrl) { UseShellExecute = true });
                        };
                        sp.Children.Add(card);
                    }
                }
                catch (Exception ex)
                {
                    // On failure, the loading text is replaced by the red error message. Any cards
                    // added before the failure stay in the list.
                    sp.Children.Remove(loading);
                    sp.Children.Add(new TextBlock { Text = $"Error: {ex.Message}", Foreground = Brushes.Red, TextWrapping = TextWrapping.Wrap });
                }
            };

            popup.ShowDialog();
        }, "ShowGitHubIssues");
    }

    // ============================================================
    // Create Gist
    // ============================================================
    private void ShowGistCreate(string? content = null)
    {
        // The optional content pre-fills the snippet box. Unlike the other popups, no open
        // repository is required.
        Safe(() =>
        {
            var popup = MakePopup("Create GitHub Gist", 550, 400);
            var sp = new StackPanel { Margin = new Thickness(16) };

            var tl = new TextBlock { Text = "Filename:", FontSize = 11 };
            tl.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            sp.Children.Add(tl);
            var tbName = new TextBox { Text = "snippet.cs", FontSize = 11, Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 4, 0, 8) };
            tbName.SetResourceReference(Control.BackgroundProperty, "Card");
            tbName.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
            sp.Children.Add(tbName);

            var dl = new TextBlock { Text = "Description:", FontSize = 11 };
            dl.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            sp.Children.Add(dl);
            var tbDesc = new TextBox { FontSize = 11, Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 4, 0, 8) };
            tbDesc.SetResourceReference(Control.BackgroundProperty, "Card");
            tbDesc.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
            sp.Children.Add(tbDesc);

            var contentBox = new TextBox { Text = content ?? "", AcceptsReturn = true, FontFamily = new FontFamily("Consolas"),
                FontSize = 10, Height = 180, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(0, 0, 0, 8) };
            contentBox.SetResourceReference(Control.BackgroundProperty, "Bg");
            contentBox.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
            sp.Children.Add(contentBox);

            // Gists default to secret; only an explicit check makes them public.
            var chkPublic = new CheckBox { Content = "Public gist", FontSize = 10, IsChecked = false };
            chkPublic.SetResourceReference(Control.ForegroundProperty, "TextSecondary");
            sp.Children.Add(chkPublic);

            var btnCreate = new Button { Content = "Create Gist", Padding = new Thickness(16, 6, 16, 6),
                Margin = new Thickness(0, 8, 0, 0), Cursor = Cursors.Hand, FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Right };
            btnCreate.SetResourceReference(Control.BackgroundProperty, "Accent");
            btnCreate.Foreground = Brushes.White;
            btnCreate.Click += async (_, _) =>
            {
                // The token is read when the button is clicked, not when the popup opens. A token
                // saved in Settings while the popup is open is therefore used, and an empty token
                // stops the request with a warning.
                var token = _settings.GitToken;
                if (string.IsNullOrEmpty(token)) { ToastService.Show("Set GitHub token in Settings first", ToastType.Warning, 3500); return; }
                using var http = new HttpClient();
                http.DefaultRequestHeaders.UserAgent.ParseAdd("NeuroGit/2.0");
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

                // The @ prefix lets the C# keyword become the JSON property "public". The files
                // map is keyed by the filename text box, with the snippet as that file's content.
                var payload = new
                {
                    description = tbDesc.Text,
                    @public = chkPublic.IsChecked == true,
                    files = new System.Collections.Generic.Dictionary<string, object>
                    {
                        [tbName.Text] = new { content = contentBox.Text }
                    }
                };
                try
                {
                    var resp = await http.PostAsync($"{CiCdService.ApiBase}/gists",
                        new StringContent(JsonSerializer.Serialize(payload), System.Text.Encoding.UTF8, "application/json"));
                    // On success, the reply's html_url is opened in the browser and the popup closes.
                    // On failure, or when the request throws, only a toast is shown, so the form
                    // stays filled for another attempt.
                    if (resp.IsSuccessStatusCode)
                    {
                        var json = await resp.Content.ReadAsStringAsync();
                        var doc = JsonSerializer.Deserialize<JsonElement>(json);
                        var urlStr = doc.GetProperty("html_url").GetString();
                        ToastService.Show("Gist created!", ToastType.Success, 3500);
                        if (urlStr != null) Process.Start(new ProcessStartInfo(urlStr) { UseShellExecute = true });
                        popup.Close();
                    }
                    else ToastService.Show("Failed to create gist", ToastType.Error, 3500);
                }
                catch (Exception ex) { LogService.Error(ex, "Gist"); ToastService.Show("Failed to create gist: " + ex.Message, ToastType.Error, 3500); }
            };
            sp.Children.Add(btnCreate);

            ((DockPanel)popup.Tag).Children.Add(new ScrollViewer { Content = sp });
            popup.ShowDialog();
        }, "ShowGistCreate");
    }

    // ============================================================
    // Export Commit Log as Markdown/CSV
    // ============================================================
    private void ShowExportLog()
    {
        Safe(() =>
        {
            if (!_git.IsOpen) return;
            var popup = MakePopup("Export Commit Log", 400, 200);
            var sp = new StackPanel { Margin = new Thickness(20) };

            // This helper builds a themed, full-width button. Its click runs the action and then
            // always closes the popup, including when the save dialog inside the action was
            // cancelled and returned early.
            Func<string, Action, Button> btn = (label, action) =>
            {
                var b = new Button { Content = label, Padding = new Thickness(16, 8, 16, 8),
                    Margin = new Thickness(0, 4, 0, 4), Cursor = Cursors.Hand,
                    HorizontalAlignment = HorizontalAlignment.Stretch, FontSize = 12 };
                b.SetResourceReference(Control.BackgroundProperty, "Card");
                b.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
                b.Click += (_, _) => { action(); popup.Close(); };
                return b;
            };

            sp.Children.Add(btn("📊 Export as CSV", () =>
            {
                var sfd = new Microsoft.Win32.SaveFileDialog { Filter = "CSV|*.csv", FileName = "commits.csv" };
                // ShowDialog returns a nullable bool, so both false and null count as cancel and
                // nothing is written.
                if (sfd.ShowDialog() != true) return;
                // The whole export string is built first and then written in one call, replacing
                // any existing file at that path. The second argument passed here is 500, while
                // the Markdown export passes 200.
                File.WriteAllText(sfd.FileName, ExportService.ExportCsv(_git, 500));
                ToastService.Show("CSV exported!", ToastType.Success, 3500);
            }));

            sp.Children.Add(btn("📝 Export as Markdown", () =>
            {
                var sfd = new Microsoft.Win32.SaveFileDialog { Filter = "Markdown|*.md", FileName = "commits.md" };
                if (sfd.ShowDialog() != true) return;
                File.WriteAllText(sfd.FileName, ExportService.ExportMarkdown(_git, 200));
                ToastService.Show("Markdown exported!", ToastType.Success, 3500);
            }));

            // No ScrollViewer is used here, unlike the other popups. The content is just two fixed
            // buttons.
            ((DockPanel)popup.Tag).Children.Add(sp);
            popup.ShowDialog();
        }, "ShowExportLog");
    }
}
