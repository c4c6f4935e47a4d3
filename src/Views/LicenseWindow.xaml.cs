/*
 * Shows the license from LicenseService.Current and lets the user activate a key, deactivate it or
 * start a trial. Each action ends by calling RefreshUI, which reads the license again and rewrites
 * tier, status, fields and button visibility. ShowMsg sets the feedback line in green or red. The
 * tier is tested before the trial flag everywhere, so a paid tier wins over an active trial.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using NeuroGit.Services;

namespace NeuroGit.Views
{

    public partial class LicenseWindow : Window
    {
        public LicenseWindow()
        {
            InitializeComponent();
            PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
            // A failure while filling the fields is logged rather than thrown, so the window still
            // opens with whatever was set before the error.
            try { RefreshUI(); }
            catch (Exception ex) { LogService.Error(ex.Message, "LicenseWindow.Init"); }
        }

        private void RefreshUI()
        {
            var lic = LicenseService.Current;

            txtTier.Text = lic.DisplayTier;
            if (lic.Tier != LicenseTier.Free)
                txtTier.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
            else if (lic.IsTrialActive)
                txtTier.Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11));
            else
                txtTier.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));

            if (lic.Tier != LicenseTier.Free)
                txtStatus.Text = $"Licensed to: {lic.Name} ({lic.Email})\nExpires: {lic.ExpiresAt:yyyy-MM-dd}";
            else if (lic.IsTrialActive)
                txtStatus.Text = $"Trial active — {lic.TrialDaysLeft} days remaining.\nAll Pro features are unlocked.";
            else
                txtStatus.Text = "Enter a license key to unlock Pro features:\n• AI commit messages & code review\n• Pull request integration\n• CI/CD pipeline status";

            txtMachine.Text = $"Machine ID: {lic.MachineId}";
            txtName.Text = lic.Name;
            txtEmail.Text = lic.Email;
            txtKey.Text = lic.Key;

            // Start Trial shows only for a free tier with no running trial, and Deactivate only
            // for a paid tier, so both are hidden during a trial.
            btnTrial.Visibility = (lic.Tier == LicenseTier.Free && !lic.IsTrialActive) ? Visibility.Visible : Visibility.Collapsed;
            btnDeactivate.Visibility = lic.Tier != LicenseTier.Free ? Visibility.Visible : Visibility.Collapsed;
            txtMessage.Text = "";
        }

        private void ShowMsg(string text, bool success)
        {
            txtMessage.Text = text;
            txtMessage.Foreground = new SolidColorBrush(success
                ? Color.FromRgb(16, 185, 129) : Color.FromRgb(239, 68, 68));
        }

        private async void Activate_Click(object s, RoutedEventArgs e)
        {
            // Name is trimmed but not required; only key and email are checked below.
            var key = txtKey.Text.Trim();
            var name = txtName.Text.Trim();
            var email = txtEmail.Text.Trim();

            if (string.IsNullOrEmpty(key)) { ShowMsg("Please enter a serial key.", false); return; }
            if (string.IsNullOrEmpty(email)) { ShowMsg("Please enter your email.", false); return; }

            // The button stays disabled while the await runs, so repeated clicks cannot start
            // overlapping activations.
            btnActivate.IsEnabled = false;
            btnActivate.Content = "Verifying...";
            ShowMsg("", true);

            var (ok, msg) = await LicenseService.ActivateAsync(key, name, email);

            btnActivate.Content = "Activate";
            btnActivate.IsEnabled = true;
            ShowMsg(msg, ok);

            // On failure the form is left as typed, because RefreshUI would overwrite the name,
            // email and key with the stored license values.
            if (ok) RefreshUI();
        }

        private async void Deactivate_Click(object s, RoutedEventArgs e)
        {
            if (!NeuroGit.Views.Controls.ThemedDialog.Confirm(
                "Deactivate your license?\n\nThe serial key will be freed and can be used on another machine.",
                "Deactivate License", "question")) return;

            var (ok, msg) = await LicenseService.DeactivateAsync();
            ShowMsg(msg, ok);
            // Refreshes even when deactivation fails, so the view matches whatever state the
            // service now holds.
            RefreshUI();
        }

        private void Trial_Click(object s, RoutedEventArgs e)
        {
            LicenseService.StartTrial();
            ShowMsg("14-day trial started! All Pro features unlocked.", true);
            RefreshUI();
        }
    }
}
