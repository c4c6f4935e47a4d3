/*
 * Builds the start screen's content in code from AppSettings: a collapsible section for each
 * workspace listing its repositories, then the recent repositories that belong to no workspace.
 * Buttons and rows only raise the OnOpen, OnClone, OnInit and OnManageWorkspaces callbacks for the
 * host to handle. Toggling a workspace changes the setting, saves, and rebuilds both lists through
 * Refresh, which the host can also call after settings change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NeuroGit.Models;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NeuroGit.Views;

public partial class WelcomePanel : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Called with the path of the repository to open. The Open button passes an empty string
    /// instead of a path.
    /// </summary>
    public Action<string>? OnOpen;
    public Action? OnClone;
    public Action? OnInit;
    public Action? OnManageWorkspaces;
    private readonly AppSettings _settings;

    public WelcomePanel(AppSettings settings)
    {
        _settings = settings;
        InitializeComponent();

        // Every handler calls a nullable callback, so a click with no subscriber does nothing.
        btnOpen.Click += (_, _) => OnOpen?.Invoke("");
        btnClone.Click += (_, _) => OnClone?.Invoke();
        btnInit.Click += (_, _) => OnInit?.Invoke();
        btnManageWs.MouseLeftButtonDown += (_, _) => OnManageWorkspaces?.Invoke();

        BuildWorkspaces();
        BuildRecentRepos();
    }

    /// <summary>
    /// Both panels are emptied first because the Build methods only append; without this, each
    /// refresh would duplicate every row.
    /// </summary>
    public void Refresh()
    {
        pnlWorkspaces.Children.Clear();
        pnlRecent.Children.Clear();
        BuildWorkspaces();
        BuildRecentRepos();
    }

    /// <summary>
    /// FindResource throws when a key is missing, so the resources must define Border, RowHover,
    /// TextPrimary, TextSecondary and TextDim.
    /// </summary>
    private Brush Br(string key) => (Brush)FindResource(key);

    private void BuildWorkspaces()
    {
        // With no workspaces, a single hint that opens workspace management replaces the whole
        // list.
        if (_settings.Workspaces.Count == 0)
        {
            // Onboarding hint
            var hint = new Border { Padding = new Thickness(12, 10, 12, 10), CornerRadius = new CornerRadius(6), Cursor = Cursors.Hand,
                Background = System.Windows.Media.Brushes.Transparent, BorderBrush = Br("Border"), BorderThickness = new Thickness(1) };
            hint.MouseLeftButtonDown += (_, _) => OnManageWorkspaces?.Invoke();
            hint.MouseEnter += (_, _) => hint.Background = Br("RowHover");
            hint.MouseLeave += (_, _) => hint.Background = System.Windows.Media.Brushes.Transparent;
            var sp = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            sp.Children.Add(new TextBlock { Text = "＋ Create your first workspace", FontSize = 11, Foreground = Br("TextSecondary"), HorizontalAlignment = HorizontalAlignment.Center });
            sp.Children.Add(new TextBlock { Text = "Group repos by client, project, or team", FontSize = 9, Foreground = Br("TextDim"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 0) });
            hint.Child = sp;
            pnlWorkspaces.Children.Add(hint);
            return;
        }

        foreach (var ws in _settings.Workspaces.OrderBy(w => w.SortOrder))
        {
            // Each workspace's Color must be a string that ColorConverter accepts, because the
            // conversion is not caught here. That one colour tints the background, border, badge
            // and text at different opacities.
            var color = (Color)ColorConverter.ConvertFromString(ws.Color);
            var accentBrush = new SolidColorBrush(color);

            // Workspace header
            var header = new Border
            {
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 4, 0, 0),
                CornerRadius = new CornerRadius(6, 6, ws.IsExpanded ? 0 : 6, ws.IsExpanded ? 0 : 6),
                Background = new SolidColorBrush(color) { Opacity = 0.08 },
                BorderBrush = new SolidColorBrush(color) { Opacity = 0.25 },
                BorderThickness = new Thickness(1, 1, 1, ws.IsExpanded ? 0 : 1),
                Cursor = Cursors.Hand,
            };

            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Expand arrow
            var arrow = new TextBlock { Text = ws.IsExpanded ? "▾" : "▸", FontSize = 10, Foreground = accentBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
            Grid.SetColumn(arrow, 0);
            headerGrid.Children.Add(arrow);

            // Name
            var nameText = new TextBlock { Text = $"{ws.Icon} {ws.Name}", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = accentBrush, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(nameText, 1);
            headerGrid.Children.Add(nameText);

            // Count badge
            var badge = new Border
            {
                Background = new SolidColorBrush(color) { Opacity = 0.2 },
                CornerRadius = new CornerRadius(8), Padding = new Thickness(7, 1, 7, 1),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = ws.Repos.Count.ToString(), FontSize = 9, FontWeight = FontWeights.Bold, Foreground = accentBrush }
            };
            Grid.SetColumn(badge, 2);
            headerGrid.Children.Add(badge);

            header.Child = headerGrid;

            // Toggle expand on click
            var capturedWs = ws;
            // Flips the stored flag, saves it and redraws everything. The header's corners and
            // border, and whether the repo list exists, all depend on IsExpanded.
            header.MouseLeftButtonDown += (_, _) =>
            {
                capturedWs.IsExpanded = !capturedWs.IsExpanded;
                _settings.Save();
                Refresh();
            };
            pnlWorkspaces.Children.Add(header);

            // Repos list (if expanded)
            if (ws.IsExpanded)
            {
                // When a workspace is expanded, the header has square bottom corners and no bottom
                // border. This box has no top border and rounds only its bottom corners, so the
                // two draw as one outlined card.
                var reposBorder = new Border
                {
                    BorderBrush = new SolidColorBrush(color) { Opacity = 0.25 },
                    BorderThickness = new Thickness(1, 0, 1, 1),
                    CornerRadius = new CornerRadius(0, 0, 6, 6),
                    Padding = new Thickness(2),
                };

                var reposPanel = new StackPanel();
                if (ws.Repos.Count == 0)
                {
                    reposPanel.Children.Add(new TextBlock { Text = "No repos — click ⚙ Manage to add", FontSize = 9, Foreground = Br("TextDim"), Margin = new Thickness(10, 4, 0, 4) });
                }

                foreach (var repoPath in ws.Repos)
                {
                    var row = MakeRepoRow(repoPath);
                    var capturedPath = repoPath;
                    row.MouseLeftButtonDown += (_, _) =>
                    {
                        // The workspace is recorded as active and saved before OnOpen runs, so the
                        // host's handler already sees the new ActiveWorkspaceId.
                        _settings.ActiveWorkspaceId = capturedWs.Id;
                        _settings.Save();
                        OnOpen?.Invoke(capturedPath);
                    };
                    reposPanel.Children.Add(row);
                }

                reposBorder.Child = reposPanel;
                pnlWorkspaces.Children.Add(reposBorder);
            }
        }
    }

    private void BuildRecentRepos()
    {
        // A recent repo is listed only if no workspace holds it. The match ignores case, so
        // C:\Src\App and c:\src\app count as the same.
        var wsRepos = new HashSet<string>(_settings.Workspaces.SelectMany(w => w.Repos), StringComparer.OrdinalIgnoreCase);
        var unassigned = _settings.RecentRepos.Where(r => !wsRepos.Contains(r)).ToList();

        // The all-assigned note appears only when workspaces exist. With no workspaces and no
        // recent repos, this panel stays empty.
        if (unassigned.Count == 0 && _settings.Workspaces.Count > 0)
        {
            pnlRecent.Children.Add(new TextBlock { Text = "All recent repos are in workspaces ✓", FontSize = 9, Foreground = Br("TextDim"), FontStyle = FontStyles.Italic, Margin = new Thickness(0, 4, 0, 0) });
            return;
        }

        foreach (var repo in unassigned)
        {
            var row = MakeRepoRow(repo);
            var path = repo;
            row.MouseLeftButtonDown += (_, _) => OnOpen?.Invoke(path);
            pnlRecent.Children.Add(row);
        }
    }

    private Border MakeRepoRow(string repoPath)
    {
        var row = new Border
        {
            Padding = new Thickness(10, 5, 10, 5), CornerRadius = new CornerRadius(3), Cursor = Cursors.Hand,
        };
        // The background starts unset; hovering sets RowHover and leaving sets Transparent.
        row.MouseEnter += (_, _) => row.Background = Br("RowHover");
        row.MouseLeave += (_, _) => row.Background = System.Windows.Media.Brushes.Transparent;

        var sp = new StackPanel();
        // Trailing separators are trimmed so a folder path still yields a name: C:\src\app\ gives
        // "app", where GetFileName alone would return an empty string.
        var name = System.IO.Path.GetFileName(repoPath.TrimEnd('\\', '/'));
        // A path whose folder no longer exists is still listed and clickable, with its name shown
        // in orange-red.
        var exists = Directory.Exists(repoPath);
        sp.Children.Add(new TextBlock { Text = name, FontSize = 11, FontWeight = FontWeights.Medium, Foreground = exists ? Br("TextPrimary") : System.Windows.Media.Brushes.OrangeRed });
        sp.Children.Add(new TextBlock { Text = repoPath, FontSize = 9, FontFamily = new FontFamily("Consolas"), Foreground = Br("TextSecondary"), TextTrimming = TextTrimming.CharacterEllipsis });
        row.Child = sp;

        return row;
    }
}
