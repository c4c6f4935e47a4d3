/*
 * Runs the main window's short modal interactions: a progress panel, a text prompt, a sign-in
 * dialog and a squash command. SafeAsync wraps an awaited operation between ShowProgress and
 * HideProgress and passes any exception through FriendlyGitError into an alert, so callers see no
 * exception. GetCreds shares _savedUser and _savedPass with every login path. It returns that pair
 * when set, otherwise loads it from _settings, and only then builds a sign-in dialog whose buttons
 * fill the pair and may persist it. SquashCommits uses Ask twice, once for a count and once for a
 * message, before calling into _git and refreshing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NeuroGit.Models;
using NeuroGit.Services;
using NeuroGit.Views.Controls;

namespace NeuroGit.Views
{
    public partial class MainWindow : Window
    {
        // ── Helpers ──
        private void ShowProgress(string msg, string detail = "")
        {
            // Shows the panel and overwrites both texts, so passing no detail clears any detail
            // left from an earlier call.
            pnlProgress.Visibility = System.Windows.Visibility.Visible;
            txtProgressMsg.Text = msg;
            txtProgressDetail.Text = detail;
        }

        /// <summary>
        /// Collapses the panel and clears only the detail line; the main message stays in
        /// txtProgressMsg until the next ShowProgress replaces it.
        /// </summary>
        private void HideProgress()
        {
            pnlProgress.Visibility = System.Windows.Visibility.Collapsed;
            txtProgressDetail.Text = "";
        }

        /// <summary>
        /// Runs one awaited operation with the progress panel up and does not rethrow its
        /// exception, so a caller cannot tell success from failure by catching. For label "Push", a
        /// failure shows an alert titled "Push Failed" and sets the status bar to "Push failed".
        /// </summary>
        private async Task SafeAsync(string label, Func<Task> action)
        {
            // Shown before the awaited call so the panel is up for the whole operation, including
            // any synchronous part of action.
            ShowProgress(label);
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                // The alert title appends " Failed" to label, and the body is the mapped message
                // rather than the raw exception.
                NeuroGit.Views.Controls.ThemedDialog.Alert(FriendlyGitError(ex), label + " Failed", "info");
                txtStatus.Text = label + " failed";
            }
            finally
            {
                // In finally so the panel is collapsed on both the success and failure paths;
                // without it, a thrown operation would leave the panel visible.
                HideProgress();
            }
        }

        /// <summary>
        /// Maps an exception to a user message by substring tests on its Message in a fixed order,
        /// returning the first match or else the raw message. Order decides overlaps: a message
        /// containing both "401" and "404" gets the authentication text. string.Contains compares
        /// ordinally and case-sensitively, so "Authentication" with a capital A does not match the
        /// second test.
        /// </summary>
        private string FriendlyGitError(Exception ex)
        {
            var msg = ex.Message;
            if (msg.Contains("401") || msg.Contains("authentication"))
                return "Authentication failed. Check your username and PAT.";
            if (msg.Contains("403"))
                return "Permission denied (403). Your PAT may lack the 'repo' scope.\n\nGo to GitHub → Settings → Developer Settings → Personal Access Tokens and ensure 'repo' (or Contents: Read & Write for fine-grained) is enabled.";
            if (msg.Contains("404"))
                return "Repository not found (404). Check the remote URL or your access permissions.";
            if (msg.Contains("too many redirects"))
                return "Authentication failed — too many redirects. Check that your username and PAT are in the correct fields (username separate from token).";
            // Anything unmatched, including an empty message, passes through unchanged.
            return msg;
        }

        /// <summary>
        /// Builds a modal prompt owned by this window and blocks until it closes. Returns the box
        /// text, possibly empty, when OK is clicked or Enter is pressed, since OK is the default
        /// button. Returns null for Cancel, Esc or closing the window, because only the OK handler
        /// assigns result.
        /// </summary>
        private string? Ask(string prompt, string title, string def = "")
        {
            var win = new Window
            {
                Title = title,
                Width = 420,
                Height = 160,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                WindowStyle = WindowStyle.ToolWindow,
                Background = FindBrush("Surface"),
                ResizeMode = ResizeMode.NoResize
            };
            var sp = new StackPanel { Margin = new Thickness(16) };
            sp.Children.Add(new TextBlock { Text = prompt, Foreground = FindBrush("TextPrimary"), FontSize = 11, Margin = new Thickness(0, 0, 0, 8) });
            // The box starts with def; with def "2" the prompt opens showing 2.
            var tb = new TextBox { Text = def, Padding = new Thickness(6, 4, 6, 4), FontSize = 11, Background = FindBrush("Card"), Foreground = FindBrush("TextPrimary"), BorderBrush = FindBrush("Border"), CaretBrush = FindBrush("Accent") };
            sp.Children.Add(tb);
            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            // Captured by the OK handler's closure; it stays null unless that handler runs.
            string? result = null;
            var ok = new Button { Content = "OK", Width = 75, Padding = new Thickness(0, 4, 0, 4), IsDefault = true, Background = FindBrush("Accent"), Foreground = Brushes.White, FontWeight = System.Windows.FontWeights.Bold };
            var cancel = new Button { Content = "Cancel", Width = 75, Padding = new Thickness(0, 4, 0, 4), Margin = new Thickness(6, 0, 0, 0), IsCancel = true, Background = FindBrush("Card"), Foreground = FindBrush("TextPrimary"), BorderBrush = FindBrush("Border") };
            // The handler stores the text before closing, so the value is in place by the time
            // ShowDialog returns.
            ok.Click += (_, _) => { result = tb.Text; win.Close(); };
            cancel.Click += (_, _) => win.Close();
            panel.Children.Add(ok);
            panel.Children.Add(cancel);
            sp.Children.Add(panel);
            win.Content = sp;
            // Focus and SelectAll run once the window is loaded, since a box not yet shown cannot take
            // focus, so the default text is preselected and typing replaces it.
            win.Loaded += (_, _) => { tb.Focus(); tb.SelectAll(); };
            // Blocks here until a handler closes the window, so result is final when read on the
            // next line.
            win.ShowDialog();
            return result;
        }

        // ── Auth State ──
        private (string? user, string? pass) GetCreds()
        {
            // Lookup order is the in-memory pair, then GitUser/GitToken from _settings, then the
            // older pair. Each step needs both values non-empty, so a user without a token falls
            // through. A pair found in settings is copied into the in-memory fields so later calls
            // stop at this first test.
            if (!string.IsNullOrEmpty(_savedUser) && !string.IsNullOrEmpty(_savedPass))
                return (_savedUser, _savedPass);
            if (!string.IsNullOrEmpty(_settings.GitUser) && !string.IsNullOrEmpty(_settings.GitToken))
            {
                _savedUser = _settings.GitUser;
                _savedPass = _settings.GitToken;
                return (_savedUser, _savedPass);
            }
            // Legacy fallback
            if (!string.IsNullOrEmpty(_settings.GitHubUser) && !string.IsNullOrEmpty(_settings.GitHubToken))
            {
                _savedUser = _settings.GitHubUser;
                _savedPass = _settings.GitHubToken;
                return (_savedUser, _savedPass);
            }

            // Show themed multi-provider login dialog
            string? user = null, pass = null;

            // Borderless and transparent so outerBorder can draw its own rounded corners and
            // shadow. With no system chrome, the dialog needs the Esc handling, close glyph and
            // drag support below.
            var win = new Window
            {
                Title = "Authentication",
                Width = 440,
                Height = 450,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowInTaskbar = false
            };

            // Handled in the preview phase at window level, so Esc closes the dialog whichever
            // control has focus.
            win.PreviewKeyDown += (_, ke) =>
            {
                if (ke.Key == Key.Escape) win.Close();
            };

            // DragMove can throw when the left button is no longer pressed; the empty catch keeps
            // such a click from failing the dialog.
            win.MouseLeftButtonDown += (_, _) => { try { win.DragMove(); } catch { } };

            var outerBorder = new Border
            {
                CornerRadius = new CornerRadius(NR),
                BorderThickness = new Thickness(1),
                Background = FindBrush("Surface"),
                Padding = new System.Windows.Thickness(20),
            };
            // SetResourceReference keeps these brushes tied to the named resources, so they follow
            // a resource change while the dialog is open. Brushes assigned directly from FindBrush
            // or FindResource are fixed when the dialog is built.
            outerBorder.SetResourceReference(Border.BorderBrushProperty, "Border");
            outerBorder.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 20, ShadowDepth = 0, Opacity = 0.5
            };

            var sp = new StackPanel();

            // Title bar
            var titleBar = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var titleTb = new TextBlock { Text = "Sign In", FontSize = 14, FontWeight = FontWeights.Bold };
            titleTb.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
            titleBar.Children.Add(titleTb);
            var closeTb = new TextBlock { Text = "✕", FontSize = 13, Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Right, ToolTip = "Close (Esc)" };
            closeTb.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
            closeTb.MouseLeftButtonDown += (_, _) => win.Close();
            DockPanel.SetDock(closeTb, Dock.Right);
            titleBar.Children.Add(closeTb);
            sp.Children.Add(titleBar);

            var descTb = new TextBlock
            {
                Text = "Sign in to push, pull and access your repositories.",
                FontSize = NR,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12),
            };
            descTb.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            sp.Children.Add(descTb);

            // Provider buttons
            var providerPanel = new WrapPanel { Margin = new Thickness(0, 0, 0, 0) };

            var btnGitHub = new Button
            {
                Content = "🐙 GitHub",
                Padding = new Thickness(NR, 8, NR, 8),
                Cursor = Cursors.Hand,
                FontSize = NR,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 6, 6),
            };
            btnGitHub.SetResourceReference(Button.BackgroundProperty, "Card");
            btnGitHub.SetResourceReference(Button.ForegroundProperty, "TextPrimary");
            btnGitHub.SetResourceReference(Button.BorderBrushProperty, "Border");
            // The handler is asynchronous, so the dialog stays responsive while the browser login
            // is awaited; progress and errors are reported only through descTb.
            btnGitHub.Click += async (_, _) =>
            {
                // An empty client ID skips the browser flow and only points the user to Settings
                // or to the token fields.
                if (!string.IsNullOrEmpty(OAuthService.GitHubClientId))
                {
                    descTb.Text = "Opening browser for GitHub login...";
                    try
                    {
                        var (email, token) = await OAuthService.LoginGitHub();
                        // A null email means no login, and only then does the dialog stay open
                        // with a failure note.
                        if (email != null)
                        {
                            // A successful login fills the returned pair, the in-memory cache and
                            // the saved settings, then closes the dialog so ShowDialog returns
                            // with credentials.
                            user = email;
                            pass = token;
                            _savedUser = user;
                            _savedPass = pass;
                            _settings.GitUser = user;
                            _settings.GitToken = pass;
                            _settings.AuthMethod = "github";
                            _settings.Save();
                            win.Close();
                        }
                        else
                            descTb.Text = "GitHub login failed or was cancelled.";
                    }
                    catch (Exception ex)
                    {
                        descTb.Text = "GitHub error: " + ex.Message;
                    }
                }
                else
                {
                    descTb.Text = "GitHub OAuth not configured. Set Client ID in Settings, or use PAT below.";
                }
            };
            providerPanel.Children.Add(btnGitHub);

            var btnGoogle = new Button
            {
                Content = "🔵 Google",
                Padding = new Thickness(NR, 8, NR, 8),
                Cursor = Cursors.Hand,
                FontSize = NR,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 6, 6),
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1a, 0x73, 0xe8)),
                Foreground = Brushes.White,
            };
            // This handler sets neither the returned pair nor the in-memory cache and does not
            // close the dialog. It stores the Google account and token in their own settings, sets
            // GitEmail, and leaves the user to enter a token below.
            btnGoogle.Click += async (_, _) =>
            {
                descTb.Text = "Opening browser for Google login...";
                try
                {
                    var (email, token) = await OAuthService.LoginGoogle();
                    if (email != null)
                    {
                        _settings.GoogleEmail = email;
                        _settings.GoogleAccessToken = token;
                        _settings.GitEmail = email;
                        _settings.AuthMethod = "google";
                        _settings.Save();
                        descTb.Text = "✓ Signed in as " + email + ". Enter GitHub PAT below to push/pull.";
                        // Also announces the sign-in outside the dialog, which stays open.
                        ToastService.Show("Google: " + email, ToastType.Success, 3500);
                    }
                    else
                        descTb.Text = "Google login failed or was cancelled.";
                }
                catch (Exception ex)
                {
                    descTb.Text = "Google error: " + ex.Message;
                }
            };
            providerPanel.Children.Add(btnGoogle);

            var btnGitLab = new Button
            {
                Content = "🦊 GitLab",
                Padding = new Thickness(NR, 8, NR, 8),
                Cursor = Cursors.Hand,
                FontSize = NR,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 6, 6),
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x6b, 0x4f, 0xbb)),
                Foreground = Brushes.White,
            };
            // Same flow as the GitHub button but without a client-ID check: on success the pair is
            // saved under AuthMethod "gitlab" and the dialog closes.
            btnGitLab.Click += async (_, _) =>
            {
                descTb.Text = "Opening browser for GitLab login...";
                try
                {
                    var (email, token) = await OAuthService.LoginGitLab();
                    if (email != null)
                    {
                        user = email;
                        pass = token;
                        _savedUser = user;
                        _savedPass = pass;
                        _settings.GitUser = user;
                        _settings.GitToken = pass;
                        _settings.AuthMethod = "gitlab";
                        _settings.Save();
                        win.Close();
                    }
                    else
                        descTb.Text = "GitLab login failed or was cancelled.";
                }
                catch (Exception ex)
                {
                    descTb.Text = "GitLab error: " + ex.Message;
                }
            };
            providerPanel.Children.Add(btnGitLab);

            var btnBit = new Button
            {
                Content = "🪣 Bitbucket",
                Padding = new Thickness(NR, 8, NR, 8),
                Cursor = Cursors.Hand,
                FontSize = NR,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 6, 6),
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00, 0x52, 0xcc)),
                Foreground = Brushes.White,
            };
            // Same flow again, saved under AuthMethod "bitbucket".
            btnBit.Click += async (_, _) =>
            {
                descTb.Text = "Opening browser for Bitbucket login...";
                try
                {
                    var (email, token) = await OAuthService.LoginBitbucket();
                    if (email != null)
                    {
                        user = email;
                        pass = token;
                        _savedUser = user;
                        _savedPass = pass;
                        _settings.GitUser = user;
                        _settings.GitToken = pass;
                        _settings.AuthMethod = "bitbucket";
                        _settings.Save();
                        win.Close();
                    }
                    else
                        descTb.Text = "Bitbucket login failed or was cancelled.";
                }
                catch (Exception ex)
                {
                    descTb.Text = "Bitbucket error: " + ex.Message;
                }
            };
            providerPanel.Children.Add(btnBit);

            sp.Children.Add(providerPanel);

            // Divider
            var divTb = new TextBlock
            {
                Text = "— or use Personal Access Token —",
                FontSize = 9,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, NR, 0, NR),
            };
            divTb.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
            sp.Children.Add(divTb);

            // Username field
            var label1 = new TextBlock { Text = "Username:", FontSize = NR, Margin = new Thickness(0, 0, 0, 4) };
            label1.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            sp.Children.Add(label1);
            // Prefills from the current setting, falling back to the older one; ?? falls through
            // only on null, so an empty but non-null GitUser is shown as is.
            var tbUser = new TextBox
            {
                Text = _settings.GitUser ?? _settings.GitHubUser ?? "",
                Padding = new Thickness(6, 3, 6, 3),
                FontSize = NR,
                Background = FindBrush("Card"),
                Foreground = FindBrush("TextPrimary"),
                BorderBrush = FindBrush("Border"),
                CaretBrush = FindBrush("Accent"),
            };
            sp.Children.Add(tbUser);

            // PAT field
            var label2 = new TextBlock { Text = "Personal Access Token (PAT):", FontSize = NR, Margin = new Thickness(0, 8, 0, 4) };
            label2.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            sp.Children.Add(label2);
            // Masks the token, which the OK handler reads back through Password.
            var tbPass = new PasswordBox
            {
                Password = _settings.GitToken ?? _settings.GitHubToken ?? "",
                Padding = new Thickness(6, 3, 6, 3),
                FontSize = NR,
                Background = FindBrush("Card"),
                Foreground = FindBrush("TextPrimary"),
                BorderBrush = FindBrush("Border"),
            };
            sp.Children.Add(tbPass);

            // Buttons - Remember, then OK and Cancel
            var btnPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
            // Checked by default, so OK persists the pair unless the user unticks it; either way
            // the pair is cached for later GetCreds calls.
            var chk = new CheckBox { Content = "Remember", IsChecked = true, FontSize = 9, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            chk.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
            btnPanel.Children.Add(chk);

            var ok = new Button { Content = "OK", Width = 75, Padding = new Thickness(0, 5, 0, 5), IsDefault = true, Background = FindBrush("Accent"), Foreground = Brushes.White, FontWeight = System.Windows.FontWeights.Bold };
            var cancel = new Button { Content = "Cancel", Width = 75, Padding = new Thickness(0, 5, 0, 5), Margin = new Thickness(6, 0, 0, 0), IsCancel = true };
            cancel.SetResourceReference(Control.BackgroundProperty, "Card");
            cancel.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
            cancel.SetResourceReference(Control.BorderBrushProperty, "Border");

            ok.Click += (_, _) =>
            {
                // Trims only the username; the token is taken exactly as typed.
                user = tbUser.Text.Trim();
                pass = tbPass.Password;
                // Accepts "user/token" pasted into the username box. The text is split at the
                // first slash, and the right part replaces whatever is in the token box. For
                // "alice/ghp_abc" the pair becomes user "alice", pass "ghp_abc".
                if (user.Contains("/github_pat_") || user.Contains("/ghp_"))
                {
                    int idx = user.IndexOf('/');
                    pass = user[(idx + 1)..];
                    user = user[..idx];
                }
                else if (string.IsNullOrEmpty(pass))
                {
                    // With the token box empty, a username that looks like a token by prefix, or
                    // by length over 30, becomes the token with user "oauth2". For example,
                    // "glpat-xyz" becomes ("oauth2", "glpat-xyz"). A short plain name leaves pass
                    // empty.
                    if (user.StartsWith("github_pat_") || user.StartsWith("ghp_") || user.StartsWith("glpat-") || user.Length > 30)
                    {
                        pass = user;
                        user = "oauth2";
                    }
                }
                // Cached before the Remember check, so an unticked box still supplies these
                // credentials to later calls without writing settings.
                _savedUser = user;
                _savedPass = pass;
                if (chk.IsChecked == true)
                {
                    _settings.GitUser = user;
                    _settings.GitToken = pass;
                    _settings.Save();
                }
                win.Close();
            };
            cancel.Click += (_, _) => win.Close();
            btnPanel.Children.Add(ok);
            btnPanel.Children.Add(cancel);
            sp.Children.Add(btnPanel);

            outerBorder.Child = sp;
            win.Content = outerBorder;
            // Blocks until a provider handler, OK, Cancel, Esc or the close glyph closes the
            // window; the locals then hold whatever the last handler set.
            win.ShowDialog();
            return (user, pass);
        }

        // ── Commit Tools ──

        private void SquashCommits()
        {
            // Returns silently when no repository is open.
            if (!_git.IsOpen) return;
            var input = Ask("How many recent commits to squash?", "Squash Commits", "2");
            // Cancel, non-numeric text or a count below 2 ends the command without a message; "1"
            // and "abc" both return here.
            if (input == null || !int.TryParse(input, out int count) || count < 2) return;

            // The prompt is prefilled with the message of _commits[0], or left empty when the list
            // is empty. Cancel aborts, while OK on an empty box passes "" through.
            var msg = Ask("New commit message for squashed commit:", "Squash Message", _commits.Count > 0 ? _commits[0].Message : "");
            if (msg == null) return;

            // Runs synchronously on the UI thread without SafeAsync, so no progress panel shows,
            // and failures go to an error toast via FriendlyGitError instead of an alert.
            try
            {
                _git.SquashCommits(count, msg);
                ToastService.Show($"Squashed {count} commits", ToastType.Success, 3500);
                LogService.UserAction("Squash", $"{count} commits → {msg}");
                // Refresh runs only after a successful squash, so the view is not reloaded when
                // SquashCommits throws.
                Refresh();
            }
            catch (Exception ex)
            {
                ToastService.Show(FriendlyGitError(ex), ToastType.Error, 5000);
            }
        }
    }
}
