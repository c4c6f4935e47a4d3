/*
 * Runs a five-step first-run wizard that rebuilds its content panel in code on every step change.
 * RenderStep clears the panel, redraws the progress dots and dispatches on _step to one Render
 * method. That method fills pnlContent and keeps any text boxes it creates in fields. Next and
 * Back first call SaveCurrent, which copies those fields into the shared AppSettings and saves,
 * then move _step and re-render, while the sign-in buttons and theme cards save or apply their
 * results at once. Skip, Escape and the ✕ mark onboarding done and close without calling
 * SaveCurrent.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NeuroGit.Services;
using NeuroGit.Models;

namespace NeuroGit.Views
{
    public partial class OnboardingWindow : Window
    {
        /// <summary>
        /// Shared with the caller and written through Save after nearly every action, so whatever
        /// was saved before closing stays in it however the window closes.
        /// </summary>
        private readonly AppSettings _settings;
        /// <summary>
        /// Zero-based step index from 0 to TotalSteps - 1; index 0 is the welcome page, so the page
        /// titled "Step 1" is index 1.
        /// </summary>
        private int _step = 0;
        private const int TotalSteps = 5;
        /// <summary>
        /// Each holds the box created by the latest render of its step and stays null until that
        /// step has been shown; SaveCurrent reads a box only while _step is its step.
        /// </summary>
        private TextBox? _txtName, _txtEmail, _txtSshPath, _txtDefaultBranch;
        /// <summary>
        /// Created on the sign-in step before its buttons, whose handlers write progress and error
        /// text into it.
        /// </summary>
        private TextBlock? _authStatus;

        /// <summary>
        /// Set to true only by Finish on the last step; Skip, Escape and the ✕ leave it false even
        /// though they also set OnboardingDone.
        /// </summary>
        public bool Completed { get; private set; }

        // Selected theme preview
        private string _selectedTheme = "MidnightEmber";

        public OnboardingWindow(AppSettings settings)
        {
            InitializeComponent();
            _settings = settings;
            // Escape acts like Skip: it marks onboarding done, saves and closes without reading
            // the current page's inputs.
            PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) { _settings.OnboardingDone = true; _settings.Save(); Close(); } };
            // DragMove throws when the left button is no longer pressed, so a failed drag is
            // ignored instead of surfacing.
            MouseLeftButtonDown += (_, __) => { try { DragMove(); } catch { } };
            // If the first render fails, the error is logged and the window closes at once,
            // leaving Completed false.
            try { RenderStep(); }
            catch (Exception ex) { LogService.Error(ex.Message, "Onboarding.Init"); Close(); }
        }

        private void CloseX_Click(object s, System.Windows.Input.MouseButtonEventArgs e) { _settings.OnboardingDone = true; _settings.Save(); Close(); }

        private void RenderStep()
        {
            // Both panels are rebuilt from nothing on every call, so controls from the previous
            // step are detached here, including text boxes still referenced by fields.
            pnlContent.Children.Clear();
            pnlDots.Children.Clear();

            // Dots
            for (int i = 0; i < TotalSteps; i++)
            {
                var dot = new System.Windows.Shapes.Ellipse { Width = 10, Height = 10, Margin = new Thickness(0, 0, 6, 0) };
                // FindResource reads the brush once, so the dots and the selected theme border
                // only pick up a new theme because theme clicks call RenderStep again. Example: on
                // _step 2 the third dot gets Accent and the other four get Border.
                dot.Fill = i == _step ? (System.Windows.Media.Brush)FindResource("Accent") : (System.Windows.Media.Brush)FindResource("Border");
                pnlDots.Children.Add(dot);
            }

            btnBack.Visibility = _step > 0 ? Visibility.Visible : Visibility.Collapsed;
            // With TotalSteps at 5, the label switches to Finish at index 4, the SSH page.
            btnNext.Content = _step == TotalSteps - 1 ? "Finish ✓" : "Next →";

            // There is no default case, so an index outside 0..4 would show only the dots and an
            // empty content panel.
            switch (_step)
            {
                case 0: RenderWelcome(); break;
                case 1: RenderGitIdentity(); break;
                case 2: RenderGitHubAuth(); break;
                case 3: RenderTheme(); break;
                case 4: RenderSSH(); break;
            }
        }

        private void RenderWelcome()
        {
            txtStepTitle.Text = "Welcome to NeuroGit";
            txtStepDesc.Text = "A professional Git client built for developers. Let's configure your environment.";

            AddLabel("NeuroGit helps you manage repositories with a beautiful visual interface, AI-powered code review, and powerful branching tools.");
            AddLabel("");
            AddLabel("This wizard will help you set up:\n• Your Git identity (name & email)\n• Connect to GitHub, GitLab, Bitbucket or Google\n• Your preferred theme\n• SSH key configuration");
        }

        private void RenderGitIdentity()
        {
            txtStepTitle.Text = "Step 1 — Git Identity";
            txtStepDesc.Text = "Configure the name and email that will appear on your commits.";

            AddLabel("Full Name:");
            _txtName = AddInput(_settings.GitUser ?? "");
            AddLabel("Email Address:");
            _txtEmail = AddInput(_settings.GitEmail ?? "");
            AddLabel("Default Branch Name:");
            // The "main" fallback applies only to a null value; an empty stored string stays
            // empty.
            _txtDefaultBranch = AddInput(_settings.DefaultBranch ?? "main");
        }

        private void RenderGitHubAuth()
        {
            txtStepTitle.Text = "Step 2 — Connect Your Account";
            txtStepDesc.Text = "Sign in to push, pull and access your repositories. You can skip this and configure later in Settings.";

            _authStatus = new TextBlock { FontSize = 11, Margin = new Thickness(0, 0, 0, 12), TextWrapping = TextWrapping.Wrap };
            _authStatus.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            // An AuthMethod of "none" is treated the same as an unset one.
            if (!string.IsNullOrEmpty(_settings.AuthMethod) && _settings.AuthMethod != "none")
                _authStatus.Text = $"✓ Signed in via {_settings.AuthMethod}" + (!string.IsNullOrEmpty(_settings.GitUser) ? $" as {_settings.GitUser}" : "");
            else
                _authStatus.Text = "Not signed in yet.";
            pnlContent.Children.Add(_authStatus);

            // GitHub button
            AddOAuthButton("🐙 Sign in with GitHub", "#24292E", async () =>
            {
                _authStatus.Text = "Opening browser for GitHub...";
                try
                {
                    // A null login means the sign-in was cancelled; on success the login and token
                    // are saved immediately instead of waiting for Next.
                    var (login, token) = await NeuroGit.Services.OAuthService.LoginGitHub();
                    if (login != null)
                    {
                        _settings.GitUser = login; _settings.GitToken = token;
                        _settings.AuthMethod = "github"; _settings.Save();
                        _authStatus.Text = $"✓ Signed in as {login} (GitHub)";
                        // Pre-fill identity
                        _txtName?.SetCurrentValue(TextBox.TextProperty, login);
                    }
                    else _authStatus.Text = "GitHub login cancelled.";
                }
                catch (Exception ex) { _authStatus.Text = "Error: " + ex.Message; }
            });

            // GitLab button
            AddOAuthButton("🦊 Sign in with GitLab", "#6B4FBB", async () =>
            {
                _authStatus.Text = "Opening browser for GitLab...";
                try
                {
                    // Follows the GitHub flow, but the step-1 name box is not prefilled.
                    var (login, token) = await NeuroGit.Services.OAuthService.LoginGitLab();
                    if (login != null)
                    {
                        _settings.GitUser = login; _settings.GitToken = token;
                        _settings.AuthMethod = "gitlab"; _settings.Save();
                        _authStatus.Text = $"✓ Signed in as {login} (GitLab)";
                    }
                    else _authStatus.Text = "GitLab login cancelled.";
                }
                catch (Exception ex) { _authStatus.Text = "Error: " + ex.Message; }
            });

            // Google button
            AddOAuthButton("🔵 Sign in with Google", "#4285F4", async () =>
            {
                _authStatus.Text = "Opening browser for Google...";
                try
                {
                    // Only the email is kept. Google sign-in fills GoogleEmail and GitEmail and
                    // leaves GitUser and GitToken as they were, though AuthMethod still becomes
                    // google.
                    var (email, _) = await NeuroGit.Services.OAuthService.LoginGoogle();
                    if (email != null)
                    {
                        _settings.GoogleEmail = email;
                        _settings.GitEmail = email;
                        _settings.AuthMethod = "google"; _settings.Save();
                        _authStatus.Text = $"✓ Signed in as {email} (Google)";
                    }
                    else _authStatus.Text = "Google login cancelled.";
                }
                catch (Exception ex) { _authStatus.Text = "Error: " + ex.Message; }
            });

            // Bitbucket button
            AddOAuthButton("🪣 Sign in with Bitbucket", "#0052CC", async () =>
            {
                _authStatus.Text = "Opening browser for Bitbucket...";
                try
                {
                    var (login, token) = await NeuroGit.Services.OAuthService.LoginBitbucket();
                    if (login != null)
                    {
                        _settings.GitUser = login; _settings.GitToken = token;
                        _settings.AuthMethod = "bitbucket"; _settings.Save();
                        _authStatus.Text = $"✓ Signed in as {login} (Bitbucket)";
                    }
                    else _authStatus.Text = "Bitbucket login cancelled.";
                }
                catch (Exception ex) { _authStatus.Text = "Error: " + ex.Message; }
            });

            AddLabel("\n💡 Tip: GitHub/GitLab/Bitbucket sign-in gives you direct push/pull access. Google sign-in provides identity only — you'll still need a PAT for Git operations.");
        }

        /// <summary>
        /// Builds a full-width coloured button and runs action on click; the action itself reports
        /// progress and results in the status line.
        /// </summary>
        private void AddOAuthButton(string label, string bgHex, Func<Task> action)
        {
            var btn = new Button
            {
                Content = label,
                Padding = new Thickness(14, 9, 14, 9),
                Cursor = System.Windows.Input.Cursors.Hand,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 6),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
            };
            // ConvertFromString returns object and throws on a malformed string, so bgHex must be
            // a valid WPF colour literal such as "#24292E".
            btn.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(bgHex));
            // The template parsed next replaces the default button chrome. Its TemplateBindings
            // are what carry the Background and Padding set here into the rounded Border.
            btn.Foreground = System.Windows.Media.Brushes.White;
            // Style: rounded, full width
            btn.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                @"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>
                    <Border Background='{TemplateBinding Background}' CornerRadius='5' Padding='{TemplateBinding Padding}'>
                        <ContentPresenter HorizontalAlignment='Center'/>
                    </Border>
                  </ControlTemplate>");
            // Click handlers here are async void, so an exception escaping action would reach the
            // dispatcher; this catch shows it in the status line instead, with a null check
            // because _authStatus is set only on the sign-in step.
            btn.Click += async (_, __) => { try { await action(); } catch (Exception ex) { if (_authStatus != null) _authStatus.Text = $"Error: {ex.Message}"; } };
            pnlContent.Children.Add(btn);
        }

        /// <summary>
        /// An empty text still adds a TextBlock, and with its margins it acts as a spacer, as on
        /// the welcome page.
        /// </summary>
        private void AddLabel(string text)
        {
            var lbl = new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 2) };
            // SetResourceReference keeps the brush tied to the resource key, so a theme change
            // recolours the label without a re-render.
            lbl.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            pnlContent.Children.Add(lbl);
        }

        /// <summary>
        /// Appends a themed text box to the content panel and returns it, so the caller can keep it
        /// in a field for SaveCurrent.
        /// </summary>
        private TextBox AddInput(string value)
        {
            var tb = new TextBox { Text = value, FontSize = 12, Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 2, 0, 8) };
            tb.SetResourceReference(Control.BackgroundProperty, "Card");
            tb.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
            tb.SetResourceReference(Control.BorderBrushProperty, "Border");
            pnlContent.Children.Add(tb);
            return tb;
        }

        private void RenderTheme()
        {
            txtStepTitle.Text = "Step 3 — Choose Your Theme";
            txtStepDesc.Text = "Select a visual theme that suits your workflow.";

            // The first argument is the value stored in _selectedTheme and passed to
            // ThemeService.Apply and to the Theme setting.
            AddThemeButton("MidnightEmber", "Dark background with warm orange accents", "#1a1a2e", "#ff6b35");
            AddThemeButton("Dark", "Classic dark theme with blue accents", "#1e1e2e", "#00b4d8");
            AddThemeButton("Light", "Clean light theme for daytime coding", "#f5f5f5", "#6C63FF");
        }

        private void AddThemeButton(string name, string desc, string bgHex, string accentHex)
        {
            // The highlight compares against the wizard's own _selectedTheme, which starts as
            // MidnightEmber rather than the stored Theme setting.
            bool isSelected = _selectedTheme == name;
            var btn = new Border
            {
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 4, 0, 4),
                CornerRadius = new CornerRadius(6),
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new Thickness(2),
                BorderBrush = isSelected ? (System.Windows.Media.Brush)FindResource("Accent") : System.Windows.Media.Brushes.Transparent
            };
            // Preview colours are fixed per card, so each card looks the same whatever theme is
            // active.
            btn.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(bgHex));

            var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var dot = new System.Windows.Shapes.Ellipse
            {
                Width = 14, Height = 14,
                Fill = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(accentHex)),
                Margin = new Thickness(0, 0, 10, 0)
            };
            sp.Children.Add(dot);
            var textStack = new StackPanel();
            bool isLight = name == "Light";
            var nameFg = isLight ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.White;
            // Alpha 180 of 255 gives the description about 71 percent opacity over the card
            // colour.
            var descFg = isLight ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(180, 0, 0, 0))
                                 : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(180, 255, 255, 255));
            textStack.Children.Add(new TextBlock { Text = name, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = nameFg });
            textStack.Children.Add(new TextBlock { Text = desc, FontSize = 10, Foreground = descFg });
            sp.Children.Add(textStack);
            btn.Child = sp;

            // Applies the theme at once and re-renders so the Accent border moves to the clicked
            // card. _settings.Theme is written only when SaveCurrent runs on this step, which
            // happens on Next or Back.
            btn.MouseLeftButtonDown += (_, __) => { _selectedTheme = name; ThemeService.Apply(name); RenderStep(); };
            pnlContent.Children.Add(btn);
        }

        private void RenderSSH()
        {
            txtStepTitle.Text = "Step 4 — SSH Key (Optional)";
            txtStepDesc.Text = "If you use SSH authentication, provide the path to your private key.";

            AddLabel("SSH Private Key Path:");
            _txtSshPath = AddInput(_settings.SshKeyPath ?? "");

            var browse = new Button { Content = "Browse...", Margin = new Thickness(0, 4, 0, 12), Padding = new Thickness(12, 4, 12, 4), Cursor = System.Windows.Input.Cursors.Hand };
            browse.SetResourceReference(Control.BackgroundProperty, "Card");
            browse.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
            browse.Click += (_, __) =>
            {
                var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Select SSH Private Key", Filter = "All Files|*.*" };
                // ShowDialog returns bool?, so only an explicit true copies the chosen path;
                // cancelling leaves the box unchanged.
                if (dlg.ShowDialog() == true && _txtSshPath != null)
                    _txtSshPath.Text = dlg.FileName;
            };
            pnlContent.Children.Add(browse);

            // The typical-location hint is fixed text; the path box is free input and is stored as
            // typed.
            AddLabel("💡 Typical locations:\n• C:\\Users\\YourName\\.ssh\\id_rsa\n• C:\\Users\\YourName\\.ssh\\id_ed25519");
        }

        private void Next_Click(object s, RoutedEventArgs e)
        {
            try
            {
                // SaveCurrent runs before _step changes because it uses the current index to
                // choose which inputs to read; in the other order it would read the next page's
                // fields instead of the page being left.
                SaveCurrent();
                if (_step < TotalSteps - 1) { _step++; RenderStep(); }
                else
                {
                    // By this point SaveCurrent has already stored the SSH path, and this branch
                    // is the only place Completed becomes true.
                    Completed = true;
                    _settings.OnboardingDone = true;
                    _settings.Save();
                    Close();
                }
            }
            catch (Exception ex) { LogService.Error(ex.Message, "Onboarding.Next"); }
        }

        private void Back_Click(object s, RoutedEventArgs e)
        {
            try
            {
                // Back also saves, so edits on a page survive a round trip. The _step > 0 guard
                // only matters on step 0, where the button is hidden anyway.
                SaveCurrent();
                if (_step > 0) { _step--; RenderStep(); }
            }
            catch (Exception ex) { LogService.Error(ex.Message, "Onboarding.Back"); }
        }

        private void Skip_Click(object s, RoutedEventArgs e)
        {
            // Unlike Next and Back, Skip does not call SaveCurrent, so values typed on the current
            // page are not copied into settings.
            _settings.OnboardingDone = true;
            _settings.Save();
            Close();
        }

        private void SaveCurrent()
        {
            // Copies the current page's inputs into settings by step index. Steps 0 and 2 have
            // nothing to read, since the sign-in handlers save their own results, yet Save still
            // runs below.
            switch (_step)
            {
                case 1:
                    // Name and branch are copied even when blank, but email only when it holds
                    // non-whitespace text, so clearing the email box keeps the stored email.
                    if (_txtName != null) _settings.GitUser = _txtName.Text;
                    if (_txtEmail != null && !string.IsNullOrWhiteSpace(_txtEmail.Text)) _settings.GitEmail = _txtEmail.Text;
                    if (_txtDefaultBranch != null) _settings.DefaultBranch = _txtDefaultBranch.Text;
                    break;
                case 3:
                    _settings.Theme = _selectedTheme;
                    break;
                case 4:
                    if (_txtSshPath != null) _settings.SshKeyPath = _txtSshPath.Text;
                    break;
            }
            _settings.Save();
        }
    }
}
