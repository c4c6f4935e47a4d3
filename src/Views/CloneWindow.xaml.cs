/*
 * Clone dialog that collects a repository URL, a destination folder and a folder name. It fills
 * the name from the URL as the user types and previews the combined path. The caller reads
 * Confirmed, CloneUrl and CloneDest after the window closes. Only Clone_Click sets them, after
 * checking that all three fields are filled.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using NeuroGit.Views.Controls;

namespace NeuroGit.Views
{
    public partial class CloneWindow : Window
    {
        public string CloneUrl { get; private set; } = "";
        public string CloneDest { get; private set; } = "";
        /// <summary>
        /// Stays false when the window is closed by Escape, ✕ or Cancel, so the caller can tell a
        /// confirmed clone from a dismissal.
        /// </summary>
        public bool Confirmed { get; private set; }

        public CloneWindow(string defaultPath = "")
        {
            InitializeComponent();
            PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
            // With no default given, the destination starts at the user profile's source\repos
            // folder.
            txtDest.Text = string.IsNullOrEmpty(defaultPath)
                ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "source", "repos")
                : defaultPath;
            txtUrl.Focus();
        }

        private void Drag(object s, MouseButtonEventArgs e) { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); }

        private void Url_Changed(object s, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Auto-fill name from URL
            var url = txtUrl.Text;
            var name = ExtractName(url);
            // Every URL edit overwrites the name box, replacing any name typed earlier.
            txtName.Text = name;
            UpdateFullPath();
        }

        private void UpdateFullPath()
        {
            var dest = txtDest.Text.Trim();
            var name = txtName.Text.Trim();
            txtFullPath.Text = !string.IsNullOrEmpty(dest) && !string.IsNullOrEmpty(name)
                ? System.IO.Path.Combine(dest, name) : "";
        }

        private void Browse_Click(object s, RoutedEventArgs e)
        {
            var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select destination folder"
            };
            // The browser starts at the current destination only if that folder already exists.
            if (!string.IsNullOrEmpty(txtDest.Text) && System.IO.Directory.Exists(txtDest.Text))
                dlg.SelectedPath = txtDest.Text;
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                txtDest.Text = dlg.SelectedPath;
                UpdateFullPath();
            }
        }

        private void Clone_Click(object s, RoutedEventArgs e)
        {
            // Checks run in order URL, destination, name, and the first empty field stops with an
            // alert.
            if (string.IsNullOrWhiteSpace(txtUrl.Text))
            {
                ThemedDialog.Alert("Please enter a repository URL.", title: "Clone");
                return;
            }
            if (string.IsNullOrWhiteSpace(txtDest.Text))
            {
                ThemedDialog.Alert("Please select a destination.", title: "Clone");
                return;
            }
            if (string.IsNullOrWhiteSpace(txtName.Text))
            {
                ThemedDialog.Alert("Please enter a repository name.", title: "Clone");
                return;
            }
            CloneUrl = txtUrl.Text.Trim();
            // CloneDest is the full target folder, destination joined with name, not the parent
            // folder.
            CloneDest = System.IO.Path.Combine(txtDest.Text.Trim(), txtName.Text.Trim());
            Confirmed = true;
            Close();
        }

        private void Cancel_Click(object s, RoutedEventArgs e) => Close();

        private static string ExtractName(string url)
        {
            var name = url.Trim().TrimEnd('/');
            // For a URL ending in /team/app.git/, the trailing slash is trimmed first, then ".git"
            // is dropped, leaving ".../team/app".
            if (name.EndsWith(".git")) name = name[..^4];
            // Splitting on ':' as well as '/' also handles scp-style host:team/app.git forms; with
            // neither character the whole trimmed text is returned.
            var lastSlash = name.LastIndexOfAny(new[] { '/', ':' });
            return lastSlash >= 0 ? name[(lastSlash + 1)..] : name;
        }
    }
}
