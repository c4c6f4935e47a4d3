/*
 * Borderless about dialog that shows the current version from UpdateService and the license tier
 * from LicenseService, and closes on Escape, the ✕ mark or the Close button.
 */
using System.Windows;
using System.Windows.Input;
using NeuroGit.Services;

namespace NeuroGit.Views
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
            txtVersion.Text = "Version " + UpdateService.CurrentVersion;
            txtLicense.Text = $"License: {LicenseService.Current.Tier}";
        }

        /// <summary>
        /// The window has no system title bar, so dragging the header border moves it through
        /// DragMove.
        /// </summary>
        private void Drag(object s, MouseButtonEventArgs e) { if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed) DragMove(); }
        private void Close_Click(object s, RoutedEventArgs e) => Close();
        private void CloseX_Click(object s, MouseButtonEventArgs e) => Close();
    }
}
