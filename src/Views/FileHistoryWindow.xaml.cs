/*
 * Fills a borderless window with one hand-built Grid row per commit returned by
 * GitService.GetFileHistory for the given path, capped at 100. Each row places id, message, author
 * and relative date in four columns coloured from theme resources. Any exception while fetching or
 * building rows becomes a red error item.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NeuroGit.Services;

namespace NeuroGit.Views
{
    public partial class FileHistoryWindow : Window
    {
        public FileHistoryWindow(GitService git, string filePath)
        {
            InitializeComponent();
            // PreviewKeyDown tunnels down from the window, so Escape closes it even while the
            // ListView holds keyboard focus.
            PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
            txtTitle.Text = $"History — {filePath}";

            try
            {
                // Enumerating inside the try means a failure midway keeps the rows already added
                // and appends the error after them.
                foreach (var c in git.GetFileHistory(filePath, 100))
                {
                    var row = new Grid { Margin = new Thickness(0,0,0,0) };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(65) });
                    // Only the message column is star-sized, so it takes all width left after
                    // 65+120+80 = 265 fixed pixels and trims with an ellipsis. This depends on the
                    // ListView stretching item content.
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });

                    var sha = new TextBlock { Text = c.ShortSha, FontFamily = new FontFamily("Consolas"),
                        FontSize = 10, Foreground = (Brush)FindResource("Accent"), VerticalAlignment = VerticalAlignment.Center };
                    var msg = new TextBlock { Text = c.MessageShort, FontSize = 11,
                        Foreground = (Brush)FindResource("TextPrimary"), TextTrimming = TextTrimming.CharacterEllipsis,
                        VerticalAlignment = VerticalAlignment.Center };
                    var author = new TextBlock { Text = c.AuthorName, FontSize = 9.5,
                        Foreground = (Brush)FindResource("TextSecondary"), VerticalAlignment = VerticalAlignment.Center };
                    var date = new TextBlock { Text = c.RelativeDate, FontSize = 9,
                        FontFamily = new FontFamily("Consolas"), Foreground = (Brush)FindResource("TextDim"),
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };

                    Grid.SetColumn(sha, 0); Grid.SetColumn(msg, 1);
                    Grid.SetColumn(author, 2); Grid.SetColumn(date, 3);
                    row.Children.Add(sha); row.Children.Add(msg);
                    row.Children.Add(author); row.Children.Add(date);
                    // Rows are added as ready-made UI elements, so the ListView shows them
                    // directly with no item template or binding.
                    lvHistory.Items.Add(row);
                }
            }
            catch (Exception ex)
            {
                lvHistory.Items.Add(new TextBlock { Text = $"Error: {ex.Message}", Foreground = (Brush)FindResource("Red") });
            }
        }

        /// <summary>
        /// DragMove is only valid while the left button is down, which the check ensures; the XAML
        /// header Border uses this to drag a window that has no system title bar under WindowStyle
        /// None.
        /// </summary>
        private void Drag(object s, MouseButtonEventArgs e) { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); }
        private void Close_Click(object s, RoutedEventArgs e) => Close();
    }
}
