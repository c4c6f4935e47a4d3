/*
 * Edits a shared AppSettings instance through a borderless dialog: the constructor copies every
 * setting into the controls, the sign-in handlers write account results straight into the settings
 * object, and Save_Click reads the controls back, applies the theme and persists everything. Two
 * status routines share one text block. UpdateAuthStatus picks a provider-specific line, while
 * UpdateAuthUI runs last in the constructor and after sign-out, overwrites that line and toggles
 * the Sign Out button. The GitLab and Bitbucket handlers and sign-out persist at once; the GitHub
 * and Google handlers change only the in-memory settings. Clicking a recent repository hands its
 * path to OnOpenRepo and closes without saving.
 */
using System.Windows;
using System.Windows.Input;
using NeuroGit.Models;
using NeuroGit.Services;
using NeuroGit.Views.Controls;

namespace NeuroGit.Views
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Owned by the caller and changed in place, so edits made by the sign-in handlers reach
        /// the caller's object even when the dialog is closed without saving.
        /// </summary>
        private readonly AppSettings _settings;
        /// <summary>
        /// Set only by Save_Click; closing through Escape, the close button, Cancel or a
        /// recent-repository row leaves it false.
        /// </summary>
        public bool Saved { get; private set; }
        /// <summary>Set by Sign Out, so the main window forgets the credentials it holds.</summary>
        public bool SignedOut { get; private set; }
        /// <summary>
        /// Receives the path of a clicked recent repository; when unset, the click only closes the
        /// dialog.
        /// </summary>
        public Action<string>? OnOpenRepo;

        public SettingsWindow(AppSettings settings)
        {
            InitializeComponent();
            // Escape closes without calling Save_Click, so edits in the controls are dropped.
            PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
            _settings = settings;
            LoadSettings();
            // Runs after LoadSettings, so its status text replaces the line UpdateAuthStatus just
            // wrote, and it decides whether Sign Out is shown.
            UpdateAuthUI();
        }

        /// <summary>
        /// The window has no system title bar, so the header border calls this; DragMove is
        /// attempted only while the left button is down.
        /// </summary>
        private void Drag(object s, MouseButtonEventArgs e) { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); }
        private void Close_Click(object s, RoutedEventArgs e) => Close();

        private void LoadSettings()
        {
            // A theme name matching none of these cases leaves every radio button unchecked, which
            // Save_Click then maps to MidnightEmber.
            switch (_settings.Theme)
            {
                case "MidnightEmber": rbEmber.IsChecked = true; break;
                case "Dark": rbDark.IsChecked = true; break;
                case "Light": rbLight.IsChecked = true; break;
            }

            // Null credentials show as empty fields; Save_Click turns empty or whitespace-only
            // fields back into null.
            txtUser.Text = _settings.GitUser ?? "";
            txtToken.Password = _settings.GitToken ?? "";
            txtEmail.Text = _settings.GitEmail ?? "";
            txtSshKey.Text = _settings.SshKeyPath ?? "";
            UpdateAuthStatus();

            txtDefaultBranch.Text = _settings.DefaultBranch;
            txtMaxCommits.Text = _settings.MaxCommits.ToString();
            chkAutoFetch.IsChecked = _settings.AutoFetch;
            chkShowRemotes.IsChecked = _settings.ShowRemoteBranches;
            chkAutoPush.IsChecked = _settings.AutoPush;
            chkAutoStage.IsChecked = _settings.AutoStageBeforeCommit;

            txtEditor.Text = _settings.ExternalEditor;
            txtAiKey.Password = _settings.AiApiKey;
            // Selects the item whose Tag equals the stored provider; with no match nothing is
            // selected and Save_Click falls back to anthropic.
            foreach (System.Windows.Controls.ComboBoxItem item in cmbAiProvider.Items)
                if ((string)item.Tag == _settings.AiProvider) { cmbAiProvider.SelectedItem = item; break; }
            txtDiffTool.Text = _settings.ExternalDiffTool;

            // Cleared first so running LoadSettings again does not duplicate the rows.
            pnlRecent.Children.Clear();
            foreach (var repo in _settings.RecentRepos)
            {
                var row = new System.Windows.Controls.Border
                {
                    Padding = new Thickness(0, 3, 0, 3),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                // The hover brush is looked up by key on every enter, so it follows the active
                // theme.
                row.MouseEnter += (_, _) => row.Background = (System.Windows.Media.Brush)FindResource("RowHover");
                row.MouseLeave += (_, _) => row.Background = System.Windows.Media.Brushes.Transparent;
                var sp = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                sp.Children.Add(new System.Windows.Controls.TextBlock { Text = "📁 ", FontSize = 9 });
                sp.Children.Add(new System.Windows.Controls.TextBlock { Text = repo, FontSize = 9.5, Foreground = (System.Windows.Media.Brush)FindResource("TextSecondary"), FontFamily = new System.Windows.Media.FontFamily("Consolas") });
                row.Child = sp;
                var path = repo;
                // Opening a repository closes the dialog without saving, so Saved stays false and
                // unsaved field edits are lost.
                row.MouseLeftButtonDown += (_, _) => { OnOpenRepo?.Invoke(path); Close(); };
                pnlRecent.Children.Add(row);
            }
        }

        /// <summary>
        /// Picks the first account found in the order GitHub user, Google email, plain Git user.
        /// For example, with GitHubUser empty and GoogleEmail set, the Google line wins even if
        /// GitUser is also set.
        /// </summary>
        private void UpdateAuthStatus()
        {
            if (!string.IsNullOrEmpty(_settings.GitHubUser))
                txtAuthStatus.Text = $"✓ Signed in as {_settings.GitHubUser} (GitHub)";
            else if (!string.IsNullOrEmpty(_settings.GoogleEmail))
                txtAuthStatus.Text = $"✓ Signed in as {_settings.GoogleEmail} (Google)";
            else if (!string.IsNullOrEmpty(_settings.GitUser))
                txtAuthStatus.Text = $"✓ Using PAT for {_settings.GitUser}";
            else
                txtAuthStatus.Text = "Not signed in";
        }

        /// <summary>
        /// Uses the browser OAuth flow when a GitHub client ID is configured; otherwise it
        /// validates the token typed into the password box.
        /// </summary>
        private async void GitHubLogin_Click(object s, RoutedEventArgs e)
        {
            // Try OAuth first if client ID is configured
            if (!string.IsNullOrEmpty(OAuthService.GitHubClientId))
            {
                txtAuthStatus.Text = "Opening browser for GitHub login...";
                // A null user means the login failed or was cancelled, and the settings are then
                // left unchanged.
                var (user, token) = await OAuthService.LoginGitHub();
                if (user != null)
                {
                    // Fills both the GitHub-specific fields and the generic Git credentials with
                    // the same user and token; nothing is persisted here.
                    _settings.GitHubUser = user;
                    _settings.GitHubToken = token;
                    _settings.GitUser = user;
                    _settings.GitToken = token;
                    _settings.AuthMethod = "github";
                    // The boxes are filled too, so Save_Click writes back the new user and token.
                    txtUser.Text = user;
                    txtToken.Password = token ?? "";
                    UpdateAuthStatus();
                }
                else
                    txtAuthStatus.Text = "GitHub login failed or cancelled.";
            }
            else
            {
                // Fallback: validate PAT from the token field
                if (string.IsNullOrEmpty(txtToken.Password))
                {
                    // With no token to validate, the handler stops here and leaves the status text
                    // untouched.
                    Controls.ThemedDialog.Alert("Enter a Personal Access Token first, then click 'Sign in with GitHub' to validate it.", "GitHub PAT", "info", null);
                    return;
                }
                txtAuthStatus.Text = "Validating PAT...";
                var user = await OAuthService.ValidateGitHubPAT(txtToken.Password);
                if (user != null)
                {
                    // Copied into the username box so that Save_Click, which reads credentials
                    // from the controls, keeps the validated user.
                    txtUser.Text = user;
                    _settings.GitHubUser = user;
                    _settings.GitUser = user;
                    _settings.GitToken = txtToken.Password;
                    _settings.AuthMethod = "pat";
                    UpdateAuthStatus();
                    // Replaces the GitHub line that UpdateAuthStatus just set with a message
                    // confirming the PAT.
                    txtAuthStatus.Text = $"✓ PAT validated for {user}";
                }
                else
                    txtAuthStatus.Text = "Invalid PAT or network error.";
            }
        }

        private async void GoogleLogin_Click(object s, RoutedEventArgs e)
        {
            // Google sign-in sets the commit email and its own token but leaves GitUser and
            // GitToken untouched.
            if (!string.IsNullOrEmpty(OAuthService.GoogleClientId))
            {
                txtAuthStatus.Text = "Opening browser for Google login...";
                var (email, token) = await OAuthService.LoginGoogle();
                if (email != null)
                {
                    _settings.GoogleEmail = email;
                    _settings.GoogleAccessToken = token;
                    _settings.GitEmail = email;
                    txtEmail.Text = email;
                    _settings.AuthMethod = "google";
                    UpdateAuthStatus();
                }
                else
                    txtAuthStatus.Text = "Google login failed or cancelled.";
            }
            else
            {
                // Reached only when no Google client ID is configured.
                Controls.ThemedDialog.Alert("Google Sign-In failed to initialize.\n\nPlease try again or use GitHub PAT authentication instead.", "Google OAuth", "info", null);
            }
        }

        private async void GitLabLogin_Click(object s, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(OAuthService.GitLabClientId))
            {
                txtAuthStatus.Text = "Opening browser for GitLab login...";
                // Unlike the GitHub and Google handlers, this one catches exceptions from the
                // login call and shows their message in the status line.
                try
                {
                    var (user, token) = await OAuthService.LoginGitLab();
                    if (user != null)
                    {
                        _settings.GitUser = user;
                        _settings.GitToken = token;
                        _settings.AuthMethod = "gitlab";
                        // Persisted immediately, so the login survives even if the dialog is then
                        // cancelled.
                        _settings.Save();
                        // The controls are updated as well, so a later Save_Click writes back the
                        // same user and token instead of the old field values; a null token shows
                        // as an empty box and is saved as null.
                        txtUser.Text = user;
                        txtToken.Password = token ?? "";
                        UpdateAuthStatus();
                    }
                    else
                        txtAuthStatus.Text = "GitLab login failed or cancelled.";
                }
                catch (Exception ex)
                {
                    txtAuthStatus.Text = $"GitLab error: {ex.Message}";
                }
            }
            else
            {
                txtAuthStatus.Text = "GitLab OAuth not yet configured.";
            }
        }

        private async void BitbucketLogin_Click(object s, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(OAuthService.BitbucketClientId))
            {
                txtAuthStatus.Text = "Opening browser for Bitbucket login...";
                try
                {
                    // Follows the same steps as the GitLab handler, including the immediate save
                    // and the control updates.
                    var (user, token) = await OAuthService.LoginBitbucket();
                    if (user != null)
                    {
                        _settings.GitUser = user;
                        _settings.GitToken = token;
                        _settings.AuthMethod = "bitbucket";
                        _settings.Save();
                        txtUser.Text = user;
                        txtToken.Password = token ?? "";
                        UpdateAuthStatus();
                    }
                    else
                        txtAuthStatus.Text = "Bitbucket login failed or cancelled.";
                }
                catch (Exception ex)
                {
                    txtAuthStatus.Text = $"Bitbucket error: {ex.Message}";
                }
            }
            else
            {
                txtAuthStatus.Text = "Bitbucket OAuth not yet configured.";
            }
        }

        private void BrowseSSH_Click(object s, RoutedEventArgs e)
        {
            // Starts in the .ssh folder under the user profile; cancelling the file dialog leaves
            // the current path unchanged.
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select SSH Private Key",
                Filter = "All files (*.*)|*.*",
                InitialDirectory = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh")
            };
            if (dlg.ShowDialog() == true)
                txtSshKey.Text = dlg.FileName;
        }

        private void Save_Click(object s, RoutedEventArgs e)
        {
            // Light takes precedence, then Dark; anything else, including no selection at all,
            // becomes MidnightEmber.
            _settings.Theme = rbLight.IsChecked == true ? "Light"
                            : rbDark.IsChecked == true ? "Dark"
                            : "MidnightEmber";
            // Applied to the running app here, before any of the settings are written.
            ThemeService.Apply(_settings.Theme);

            // Empty or whitespace-only fields become null. The token is stored untrimmed, while
            // user, email and key path are trimmed.
            _settings.GitUser = string.IsNullOrWhiteSpace(txtUser.Text) ? null : txtUser.Text.Trim();
            _settings.GitToken = string.IsNullOrWhiteSpace(txtToken.Password) ? null : txtToken.Password;
            _settings.GitEmail = string.IsNullOrWhiteSpace(txtEmail.Text) ? null : txtEmail.Text.Trim();
            _settings.SshKeyPath = string.IsNullOrWhiteSpace(txtSshKey.Text) ? null : txtSshKey.Text.Trim();

            // Auto-detect auth method
            if (!string.IsNullOrEmpty(_settings.GitToken) && _settings.AuthMethod == "none")
                _settings.AuthMethod = "pat";

            // Stored as typed after trimming, so an empty box saves an empty branch name.
            _settings.DefaultBranch = txtDefaultBranch.Text.Trim();
            // Text that does not parse as an integer keeps the previous MaxCommits. For example,
            // "500" saves 500, while "abc" or an empty box changes nothing.
            if (int.TryParse(txtMaxCommits.Text, out var mc))
                _settings.MaxCommits = mc;

            // IsChecked is nullable; comparing it with true turns an indeterminate box into false.
            _settings.AutoFetch = chkAutoFetch.IsChecked == true;
            _settings.ShowRemoteBranches = chkShowRemotes.IsChecked == true;
            _settings.AutoPush = chkAutoPush.IsChecked == true;
            _settings.AutoStageBeforeCommit = chkAutoStage.IsChecked == true;

            _settings.ExternalEditor = txtEditor.Text.Trim();
            // The API key is stored exactly as typed, without trimming or turning an empty value
            // into null.
            _settings.AiApiKey = txtAiKey.Password;
            // Reads the Tag of the selected item; with nothing selected the provider defaults to
            // anthropic.
            _settings.AiProvider = (cmbAiProvider.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "anthropic";
            _settings.ExternalDiffTool = txtDiffTool.Text.Trim();

            // Saved is set only after the write, and then the dialog closes.
            _settings.Save();
            Saved = true;
            Close();
        }

        private void SignOut_Click(object s, RoutedEventArgs e)
        {
            // Declining the confirmation leaves everything as it was.
            if (!Controls.ThemedDialog.Confirm("Sign out and clear all saved credentials?", "Sign Out", "question", null)) return;
            // Persisted at once, independent of Save_Click.
            _settings.ClearCredentials();
            SignedOut = true;
            txtUser.Text = "";
            txtToken.Password = "";
            // With AuthMethod now none, UpdateAuthUI shows Not signed in and hides the Sign Out
            // button.
            UpdateAuthUI();
            Controls.ThemedDialog.Alert("Signed out successfully.", "Sign Out", "info", null);
        }

        /// <summary>
        /// Shows the stored AuthMethod string itself. For example, AuthMethod gitlab with GitUser
        /// dev gives "✓ Signed in via gitlab as dev". To count as signed in, the method must be
        /// other than none and a user must be non-empty, taken from GitUser or else GoogleEmail.
        /// </summary>
        private void UpdateAuthUI()
        {
            var method = _settings.AuthMethod ?? "none";
            var displayUser = _settings.GitUser ?? _settings.GoogleEmail ?? "";

            if (method != "none" && !string.IsNullOrEmpty(displayUser))
            {
                txtAuthStatus.Text = $"✓ Signed in via {method} as {displayUser}";
                // Uses the theme's Green brush, or LimeGreen when that resource is not a Brush;
                // this fixed value replaces the dynamic reference set in XAML.
                txtAuthStatus.Foreground = FindResource("Green") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.LimeGreen;
                btnSignOut.Visibility = Visibility.Visible;
            }
            else
            {
                txtAuthStatus.Text = "Not signed in";
                // Restores a dynamic resource reference so the grey text follows later theme
                // changes, undoing the fixed brush set in the signed-in branch.
                txtAuthStatus.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextSecondary");
                btnSignOut.Visibility = Visibility.Collapsed;
            }
        }
    }
}
