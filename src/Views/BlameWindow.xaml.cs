/*
 * Builds a per-line blame view of one file. GitService.GetBlame returns a hash, author, date and
 * content for each line, and each becomes a four-column Grid row in the list. Consecutive lines
 * from the same commit share a background color. The color moves to the next of four shades
 * whenever the hash changes. If GetBlame or row building throws, a single red error line is shown
 * instead of the rows.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NeuroGit.Services;

namespace NeuroGit.Views
{
    public partial class BlameWindow : Window
    {
        public BlameWindow(GitService git, string filePath)
        {
            InitializeComponent();
            PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
            txtTitle.Text = $"Blame — {filePath}";

            try
            {
                var lines = git.GetBlame(filePath);
                // Four background shades cycled per commit run; the comments name each shade.
                var colors = new[] {
                    Color.FromRgb(30, 29, 38),    // bg1
                    Color.FromRgb(37, 36, 50),    // bg3
                    Color.FromRgb(26, 26, 48),    // blueish
                    Color.FromRgb(32, 32, 58),    // lighter
                };
                // Despite its name, this holds the previous line's commit hash, not an author; it
                // starts empty so the first line always counts as a change.
                string lastAuthor = "";
                int colorIdx = 0;

                foreach (var (hash, author, date, content) in lines)
                {
                    // The index advances before the first row, so rows start at shade 1. For
                    // example, hashes A, A, B, A get shades 1, 1, 2, 3, and a fifth run wraps back
                    // to 0.
                    if (hash != lastAuthor) { colorIdx = (colorIdx + 1) % colors.Length; lastAuthor = hash; }

                    var row = new Grid();
                    // Fixed widths for short hash, author and date keep the columns aligned across
                    // rows, because each row is its own Grid rather than a shared table.
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.Background = new SolidColorBrush(colors[colorIdx]);

                    var hashTb = new TextBlock
                    {
                        Text = hash.Substring(0, Math.Min(7, hash.Length)),
                        Foreground = (Brush)FindResource("Accent"),
                        FontSize = 9,
                        Padding = new Thickness(6, 1, 4, 1)
                    };
                    var authorTb = new TextBlock
                    {
                        Text = author,
                        Foreground = (Brush)FindResource("TextSecondary"),
                        FontSize = 9,
                        Padding = new Thickness(2, 1, 4, 1),
                        TextTrimming = TextTrimming.CharacterEllipsis
                    };
                    var dateTb = new TextBlock
                    {
                        Text = date.ToString("yyyy-MM-dd"),
                        Foreground = (Brush)FindResource("TextDim"),
                        FontSize = 9,
                        Padding = new Thickness(2, 1, 4, 1)
                    };
                    var contentTb = new TextBlock
                    {
                        Text = content,
                        Foreground = (Brush)FindResource("TextPrimary"),
                        FontSize = 10.5,
                        Padding = new Thickness(6, 1, 4, 1)
                    };

                    Grid.SetColumn(hashTb, 0); Grid.SetColumn(authorTb, 1);
                    Grid.SetColumn(dateTb, 2); Grid.SetColumn(contentTb, 3);
                    row.Children.Add(hashTb); row.Children.Add(authorTb);
                    row.Children.Add(dateTb); row.Children.Add(contentTb);
                    lvBlame.Items.Add(row);
                }
            }
            catch (Exception ex)
            {
                // Rows already added before the failure stay in the list, and the error line is
                // appended after them.
                lvBlame.Items.Add(new TextBlock { Text = "Error: " + ex.Message, Foreground = (Brush)FindResource("Red") });
            }
        }

        private void Drag(object s, MouseButtonEventArgs e) { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); }
        private void Close_Click(object s, RoutedEventArgs e) => Close();
    }
}
