/*
 * Filters file-system change events, restarts a staging debounce timer for changes that matter,
 * forwards the terminal window's redock event, and builds small themed UI pieces. The three static
 * builders each create a card or image column and append it to a panel or grid the caller
 * supplies. They take brushes from theme resources by key through SetResourceReference, so the
 * pieces follow later theme changes. RepoTab holds one tab's state: owning workspace, folder path,
 * display name, a Git service and the tab's visual element.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NeuroGit.Services;

namespace NeuroGit.Views
{
    public partial class MainWindow : Window
    {
        // ===== TAB MODEL =====
        private class RepoTab
        {
            public string WorkspaceId; // which workspace owns this tab
            public string Path = "";
            public string Name = "";
            /// <summary>
            /// Each tab creates its own GitService instance, so tabs never share one.
            /// </summary>
            public GitService Git = new();
            public Border TabElement = new();
        }

        /// <summary>
        /// The commit graph's lane colours, taken by column: twelve fixed RGB colours held in a
        /// static array shared by all windows.
        /// </summary>
        private static readonly System.Windows.Media.Color[] LaneColors = {
            System.Windows.Media.Color.FromRgb(0x00,0xB4,0xD8), System.Windows.Media.Color.FromRgb(0xFF,0x6B,0x35),
            System.Windows.Media.Color.FromRgb(0xE8,0x55,0xA0), System.Windows.Media.Color.FromRgb(0x06,0xD6,0xA0),
            System.Windows.Media.Color.FromRgb(0xFF,0xBE,0x0B), System.Windows.Media.Color.FromRgb(0xB8,0xB8,0xFF),
            System.Windows.Media.Color.FromRgb(0x11,0x8A,0xB2), System.Windows.Media.Color.FromRgb(0xEF,0x47,0x6F),
            System.Windows.Media.Color.FromRgb(0x9B,0x59,0xB6), System.Windows.Media.Color.FromRgb(0x1A,0xBC,0x9C),
            System.Windows.Media.Color.FromRgb(0xF7,0x76,0x8E), System.Windows.Media.Color.FromRgb(0x45,0xB7,0xD1),
        };

        private void OnFsChanged(object s, FileSystemEventArgs e)
        {
            // A path is ignored when any listed fragment appears anywhere in it. The directory
            // names need separators on both sides, so C:\repo\dist\app.js is skipped while
            // C:\repo\dist.txt still triggers a refresh. Git's index and HEAD are not in the list,
            // so staging and checkout changes inside .git still get through.
            var path = e.FullPath;
            // Skip .git internals, build outputs, node_modules
            if (path.Contains(Path.Combine(".git", "objects")) ||
                path.Contains(Path.Combine(".git", "logs")) ||
                path.Contains(Path.Combine(".git", "refs")) ||
                path.Contains(Path.Combine(".git", "subtree-cache")) ||
                path.Contains($"{Path.DirectorySeparatorChar}node_modules{Path.DirectorySeparatorChar}") ||
                path.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}Debug{Path.DirectorySeparatorChar}") ||
                path.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}Release{Path.DirectorySeparatorChar}") ||
                path.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}") ||
                path.Contains($"{Path.DirectorySeparatorChar}.vs{Path.DirectorySeparatorChar}") ||
                path.Contains($"{Path.DirectorySeparatorChar}__pycache__{Path.DirectorySeparatorChar}") ||
                path.Contains($"{Path.DirectorySeparatorChar}.next{Path.DirectorySeparatorChar}") ||
                path.Contains($"{Path.DirectorySeparatorChar}dist{Path.DirectorySeparatorChar}") ||
                path.Contains($"{Path.DirectorySeparatorChar}.nuget{Path.DirectorySeparatorChar}") ||
                path.EndsWith(".tmp") || path.EndsWith(".lock"))
                return;

            // Debounce: reset the staging timer on every change
            Dispatcher.Invoke(() =>
            {
                // The handler can be called off the UI thread, so Invoke runs these timer calls on
                // the window's dispatcher and blocks the caller until they finish. The
                // null-conditional calls do nothing while the timer is null.
                _stagingDebounce?.Stop();
                _stagingDebounce?.Start();
            });
        }

        private void TerminalWindow_Redock(object sender, EventArgs e)
        {
            // Sender and arguments are ignored; every redock request goes straight to
            // RedockTerminal.
            RedockTerminal();
        }

        private static void AddStat(string label, string value, string color, StackPanel stats)
        {
            var card = new Border { Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(3) };
            card.SetResourceReference(Border.BackgroundProperty, "Card");
            card.CornerRadius = new CornerRadius(6);
            var stack = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            // The color argument must be a string that ColorConverter can parse, such as "#4CAF50"
            // or a named color. The value text gets this fixed brush instead of a theme resource.
            stack.Children.Add(new TextBlock { Text = value, FontSize = 16, FontWeight = FontWeights.Bold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color)) });
            stack.Children.Add(new TextBlock { Text = label, FontSize = 9, HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
            ((TextBlock)stack.Children[1]).SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
            card.Child = stack;
            stats.Children.Add(card);
        }

        private static void AddImgCol(byte[]? data, int col, string label, Grid grid)
        {
            var panel = new StackPanel();
            var lbl = new TextBlock { Text = label, FontSize = 11, FontWeight = FontWeights.SemiBold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 4) };
            lbl.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            panel.Children.Add(lbl);

            if (data != null)
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.StreamSource = new MemoryStream(data);
                // OnLoad decodes the whole image during EndInit, so PixelWidth and PixelHeight are
                // ready on the next lines and the bitmap does not need the stream afterwards.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                panel.Children.Add(new System.Windows.Controls.Image { Source = bmp, MaxHeight = 300, Stretch = Stretch.Uniform });
                // Integer division rounds the size down: 1536 bytes shows as 1KB and anything
                // under 1024 bytes shows as 0KB.
                panel.Children.Add(new TextBlock { Text = $"{bmp.PixelWidth}×{bmp.PixelHeight}  ({data.Length / 1024}KB)", FontSize = 9, HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
                ((TextBlock)panel.Children[2]).SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
            }
            else
            {
                var none = new TextBlock { Text = "(no image)", FontSize = 11, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
                none.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
                panel.Children.Add(none);
            }

            // The grid must already define column col. WPF places an out-of-range index in the
            // last column.
            Grid.SetColumn(panel, col);
            grid.Children.Add(panel);
        }

        private static void AddReviewCard(string val, string label, Panel cards)
        {
            // MinWidth keeps cards with short values the same width, so a row of them lines up.
            var card = new Border { Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(3), MinWidth = 90 };
            card.SetResourceReference(Border.BackgroundProperty, "Card");
            card.CornerRadius = new CornerRadius(6);
            var stack = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            // Unlike AddStat, the value here is larger and takes the theme's Accent brush, not a
            // color passed in by the caller.
            var valBlock = new TextBlock { Text = val, FontSize = 20, FontWeight = FontWeights.Bold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            valBlock.SetResourceReference(TextBlock.ForegroundProperty, "Accent"); stack.Children.Add(valBlock);
            var lblBlock = new TextBlock { Text = label, FontSize = 9, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            lblBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextDim"); stack.Children.Add(lblBlock);
            card.Child = stack;
            cards.Children.Add(card);
        }
    }
}
