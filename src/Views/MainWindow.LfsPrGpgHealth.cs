/*
 * Builds four modal dialogs on the main window, each run inside Safe under its method name and
 * each returning early when no repository is open. Every dialog is assembled in code as a
 * StackPanel of controls, most colored through theme resource keys, then placed in a window from
 * MakePopup and shown with ShowDialog. The LFS and GPG dialogs read the current state from _git
 * and write changes back through it from button handlers. The pull request dialog fetches from the
 * GitHub REST API once its window has loaded. The health dialog only displays a report from
 * RepoHealthService.Analyze.
 */
using Microsoft.Win32;
using NeuroGit.Models;
using NeuroGit.Services;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

using System.Diagnostics;


using System.Linq;

using System.Windows;
using System.Windows.Controls;


using System.Windows.Input;
using System.Windows.Media;

namespace NeuroGit.Views;

public partial class MainWindow
{

	// ═══════════════════════════════════════════════════════════════════
	//  GIT LFS MANAGER
	// ═══════════════════════════════════════════════════════════════════

	private void ShowLfsManager()
	{
		Safe(() =>
		{
			// With no open repository the method returns silently, with no window and no message.
			if (!_git.IsOpen) return;

			var win = MakePopup("Git LFS Manager", 600, 450);
			var panel = new StackPanel { Margin = new Thickness(16) };

			// Installation is checked once when the dialog opens; when it is false only the red
			// status line is built, and none of the track, untrack or status controls exist.
			bool installed = _git.IsLfsInstalled();
			var statusText = new TextBlock
			{
				Text = installed ? "✓ Git LFS is installed" : "✗ Git LFS is not installed",
				FontSize = 12,
				FontWeight = FontWeights.SemiBold,
				Margin = new Thickness(0, 0, 0, 12),
				Foreground = installed ? Brushes.LimeGreen : Brushes.Red
			};
			panel.Children.Add(statusText);

			if (installed)
			{
				// Tracked patterns
				var patterns = _git.LfsTrackedPatterns();
				var patternLabel = new TextBlock
				{
					Text = "Tracked patterns:",
					FontSize = 11,
					Margin = new Thickness(0, 0, 0, 4)
				};
				// SetResourceReference looks the key up dynamically, so the control follows the
				// resource if it is replaced while the dialog is open.
				patternLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
				panel.Children.Add(patternLabel);

				var list = new ListBox
				{
					MaxHeight = 160,
					Margin = new Thickness(0, 0, 0, 8)
				};
				list.SetResourceReference(Control.BackgroundProperty, "Card");
				list.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
				// The list is filled once from LfsTrackedPatterns; after that the click handlers
				// edit it directly rather than rereading the patterns from _git.
				foreach (var p in patterns) list.Items.Add(p);
				panel.Children.Add(list);

				// Add pattern
				var addRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 8) };
				var tbPattern = new TextBox { Width = 200, FontSize = 11, Padding = new Thickness(6, 4, 6, 4) };
				tbPattern.SetResourceReference(Control.BackgroundProperty, "Card");
				tbPattern.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
				addRow.Children.Add(tbPattern);

				var btnTrack = new Button
				{
					Content = "Track Pattern",
					Padding = new Thickness(8, 4, 8, 4),
					Margin = new Thickness(8, 0, 0, 0),
					Cursor = Cursors.Hand
				};
				btnTrack.SetResourceReference(Control.BackgroundProperty, "Accent");
				btnTrack.Foreground = Brushes.White;
				btnTrack.Click += (_, _) =>
				{
					// Whitespace-only input is ignored. The trimmed text is both passed to
					// LfsTrack and appended to the list, so "  *.psd " becomes "*.psd". Nothing
					// checks for an existing entry, so the same pattern can appear twice.
					if (!string.IsNullOrWhiteSpace(tbPattern.Text))
					{
						_git.LfsTrack(tbPattern.Text.Trim());
						list.Items.Add(tbPattern.Text.Trim());
						tbPattern.Text = "";
						ToastService.Show("LFS pattern added", ToastType.Success, 3500);
					}
				};
				addRow.Children.Add(btnTrack);

				var btnUntrack = new Button
				{
					Content = "Untrack Selected",
					Padding = new Thickness(8, 4, 8, 4),
					Margin = new Thickness(8, 0, 0, 0),
					Cursor = Cursors.Hand
				};
				btnUntrack.SetResourceReference(Control.BackgroundProperty, "Card");
				btnUntrack.SetResourceReference(Control.ForegroundProperty, "Red");
				btnUntrack.Click += (_, _) =>
				{
					// A click with no selection does nothing. Items.Remove drops only the first
					// matching entry.
					if (list.SelectedItem is string sel && !string.IsNullOrEmpty(sel)) { _git.LfsUntrack(sel); list.Items.Remove(sel); ToastService.Show($"Untracked: {sel}", ToastType.Info, 3500); }
				};
				addRow.Children.Add(btnUntrack);
				panel.Children.Add(addRow);

				// Show status
				var btnStatus = new Button
				{
					Content = "Show LFS Status",
					Padding = new Thickness(8, 4, 8, 4),
					Cursor = Cursors.Hand,
					Margin = new Thickness(0, 4, 0, 0)
				};
				btnStatus.SetResourceReference(Control.BackgroundProperty, "Card");
				btnStatus.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
				// The output box stays collapsed until the first status request; each click
				// replaces its text with a fresh LfsStatus result.
				var statusResult = new TextBox
				{
					FontFamily = new FontFamily("Consolas"), FontSize = NR,
					IsReadOnly = true, MaxHeight = 120, TextWrapping = TextWrapping.Wrap,
					Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed
				};
				statusResult.SetResourceReference(Control.BackgroundProperty, "Bg");
				statusResult.SetResourceReference(Control.ForegroundProperty, "TextSecondary");
				btnStatus.Click += (_, _) =>
				{
					statusResult.Text = _git.LfsStatus();
					statusResult.Visibility = Visibility.Visible;
				};
				panel.Children.Add(btnStatus);
				panel.Children.Add(statusResult);
			}

			// The ScrollViewer lets long pattern lists and status output scroll inside the fixed
			// 600 by 450 popup.
			((DockPanel)win.Tag).Children.Add(new ScrollViewer { Content = panel });
			win.ShowDialog();
		}, nameof(ShowLfsManager));
	}

	// ═══════════════════════════════════════════════════════════════════
	//  GITHUB PULL REQUEST VIEWER
	// ═══════════════════════════════════════════════════════════════════

	private void ShowPrViewer()
	{
		Safe(() =>
		{
			if (!_git.IsOpen) return;
			var origin = _git.GetGitHubOrigin();
			// A null origin ends the method here with a warning, before any window is created.
			if (origin is null) { ToastService.Show("Not a GitHub repository", ToastType.Warning, 3500); return; }

			var win = MakePopup($"Pull Requests — {origin.Value.Owner}/{origin.Value.Repo}", 700, 500);
			var panel = new StackPanel { Margin = new Thickness(16) };

			var loading = new TextBlock
			{
				Text = "Loading pull requests...",
				FontSize = 12
			};
			loading.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
			panel.Children.Add(loading);
			// Only the placeholder is set now; the request runs in Loaded, so the window appears
			// first. Continuations after await return to the UI thread, which is why the handler
			// can edit panel directly.
			((DockPanel)win.Tag).Children.Add(new ScrollViewer { Content = panel });

			// Load PRs async
			win.Loaded += async (_, _) =>
			{
				try
				{
					// A new client is created each time the dialog opens and is disposed when the
					// handler ends. GitHub's API rejects requests without a User-Agent. Without a
					// token the request goes out anonymously.
					using var http = new System.Net.Http.HttpClient();
					http.DefaultRequestHeaders.UserAgent.ParseAdd("NeuroGit/2.0");
					var token = _settings.GitToken;
					if (!string.IsNullOrEmpty(token))
						http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

					// state=all includes both open and closed requests, and per_page=25 limits the
					// list to the first page of at most 25.
					var url = $"{CiCdService.ApiBase}/repos/{origin.Value.Owner}/{origin.Value.Repo}/pulls?state=all&per_page=25";
					var json = await http.GetStringAsync(url);
					var doc = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(json);

					// The placeholder is removed only after the body has been fetched and parsed;
					// on failure the catch removes it.
					panel.Children.Remove(loading);

					// EnumerateArray throws if the response is not a JSON array, and GetProperty
					// throws if a field is missing. A failure partway through keeps the rows
					// already added, and the error text follows them.
					foreach (var pr in doc.EnumerateArray())
					{
						var state = pr.GetProperty("state").GetString();
						var title = pr.GetProperty("title").GetString();
						var prNum = pr.GetProperty("number").GetInt32();
						var user = pr.GetProperty("user").GetProperty("login").GetString();
						var created = pr.GetProperty("created_at").GetDateTime();
						// Every state other than "open" gets the dark icon; merged requests report
						// "closed", so they look the same as closed ones.
						var isOpen = state == "open";

						var border = new Border
						{
							Padding = new Thickness(NR, 6, NR, 6),
							Margin = new Thickness(0, 2, 0, 2),
							CornerRadius = new CornerRadius(4),
							Cursor = Cursors.Hand
						};
						border.SetResourceReference(Border.BackgroundProperty, "Card");

						var sp = new DockPanel();
						var stateIcon = isOpen ? "🟢" : "⚫";

						var titleBlock = new TextBlock
						{
							Text = $"{stateIcon} #{prNum}  {title}",
							FontSize = 11, FontWeight = FontWeights.SemiBold,
							TextTrimming = TextTrimming.CharacterEllipsis
						};
						titleBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
						sp.Children.Add(titleBlock);

						// The creation time is shown as abbreviated month and two-digit day, with
						// no year.
						var meta = new TextBlock
						{
							Text = $"{user} · {created:MMM dd}",
							FontSize = 9,
							HorizontalAlignment = HorizontalAlignment.Right
						};
						meta.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
						// The title takes the DockPanel's default left dock. This block is added
						// last, so it fills the remaining width and right-aligns its text.
						DockPanel.SetDock(meta, Dock.Right);
						sp.Children.Add(meta);
						border.Child = sp;

						// Click to open in browser
						var prUrl = pr.GetProperty("html_url").GetString();
						border.MouseLeftButtonDown += (_, _) =>
						{
							// Each row captures its own URL. Shell execute opens it with the
							// system's default handler, usually the browser; a null URL makes the
							// click do nothing.
							if (prUrl != null) Process.Start(new ProcessStartInfo(prUrl) { UseShellExecute = true });
						};

						panel.Children.Add(border);
					}

					// The array is enumerated again here; an empty array adds no rows, so this
					// message is the only content.
					if (!doc.EnumerateArray().Any())
						panel.Children.Add(new TextBlock { Text = "No pull requests found.", Foreground = FindBrush("TextDim") });
				}
				catch (Exception ex)
				{
					// Network errors, HTTP error statuses from GetStringAsync and malformed JSON
					// all appear as this red message inside the dialog, and the dialog stays open.
					panel.Children.Remove(loading);
					panel.Children.Add(new TextBlock
					{
						Text = $"Error: {ex.Message}",
						Foreground = Brushes.Red,
						TextWrapping = TextWrapping.Wrap
					});
				}
			};

			win.ShowDialog();
		}, nameof(ShowPrViewer));
	}

	// ═══════════════════════════════════════════════════════════════════
	//  GPG KEY SETTINGS
	// ═══════════════════════════════════════════════════════════════════

	private void ShowGpgSettings()
	{
		Safe(() =>
		{
			if (!_git.IsOpen) return;

			var win = MakePopup("GPG Commit Signing", 450, 250);
			var panel = new StackPanel { Margin = new Thickness(16) };

			bool enabled = _git.IsGpgSigningEnabled();
			// A null key ID shows as an empty box rather than failing.
			var currentKey = _git.GetGpgKeyId() ?? "";

			var chk = new CheckBox
			{
				Content = "Enable GPG commit signing",
				IsChecked = enabled,
				FontSize = 12,
				Margin = new Thickness(0, 0, 0, NR)
			};
			chk.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
			panel.Children.Add(chk);

			var keyLabel = new TextBlock
			{
				Text = "GPG Key ID:",
				FontSize = 11,
				Margin = new Thickness(0, 0, 0, 4)
			};
			keyLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
			panel.Children.Add(keyLabel);

			var tbKey = new TextBox
			{
				Text = currentKey,
				FontSize = 11,
				Padding = new Thickness(6, 4, 6, 4),
				FontFamily = new FontFamily("Consolas")
			};
			tbKey.SetResourceReference(Control.BackgroundProperty, "Card");
			tbKey.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
			panel.Children.Add(tbKey);

			var btnSave = new Button
			{
				Content = "Save",
				Padding = new Thickness(16, 6, 16, 6),
				Margin = new Thickness(0, 12, 0, 0),
				HorizontalAlignment = HorizontalAlignment.Right,
				Cursor = Cursors.Hand
			};
			btnSave.SetResourceReference(Control.BackgroundProperty, "Accent");
			btnSave.Foreground = Brushes.White;
			btnSave.Click += (_, _) =>
			{
				// Signing is enabled only when the box is checked and a non-blank key is given,
				// and the trimmed key is used. Unchecked, or checked with a blank key, both call
				// DisableGpgSigning. The toast and close follow in either case.
				if (chk.IsChecked == true && !string.IsNullOrWhiteSpace(tbKey.Text))
					_git.EnableGpgSigning(tbKey.Text.Trim());
				else
					_git.DisableGpgSigning();
				ToastService.Show("GPG settings saved", ToastType.Success, 3500);
				win.Close();
			};
			panel.Children.Add(btnSave);

			((DockPanel)win.Tag).Children.Add(panel);
			win.ShowDialog();
		}, nameof(ShowGpgSettings));
	}

	// ═══════════════════════════════════════════════════════════════════
	//  REPO HEALTH SCORE
	// ═══════════════════════════════════════════════════════════════════

	private void ShowRepoHealth()
	{
		Safe(() =>
		{
			if (!_git.IsOpen) return;
			// The analysis runs synchronously before any UI is built, so the popup appears only
			// after it finishes.
			var report = RepoHealthService.Analyze(_git);

			var win = MakePopup("Repo Health Score", 520, 520);
			var panel = new StackPanel { Margin = new Thickness(20) };

			// Score circle
			var scorePanel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 16) };
			// A corner radius of half the 80-unit size turns the border into a circle.
			var circle = new Border
			{
				Width = 80, Height = 80, CornerRadius = new CornerRadius(40),
				HorizontalAlignment = HorizontalAlignment.Center,
				Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(report.GradeColor))
			};
			circle.Child = new TextBlock
			{
				Text = report.Grade, FontSize = 36, FontWeight = FontWeights.Bold,
				Foreground = Brushes.White,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center
			};
			scorePanel.Children.Add(circle);
			scorePanel.Children.Add(new TextBlock
			{
				Text = $"Score: {report.Score}/100",
				FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center,
				Foreground = FindBrush("TextSecondary"),
				Margin = new Thickness(0, 6, 0, 0)
			});
			panel.Children.Add(scorePanel);

			// Stats grid
			var statsGrid = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 12) };
			// Each stat takes a fixed 140-wide cell with a 4-unit margin, 148 in total. After the
			// 20-unit margins the 520-wide popup leaves roughly 480, so three cells fit per row
			// and the five stats show as three then two.
			void AddStat(string label, string val, string color)
			{
				var sp = new StackPanel { Width = 140, Margin = new Thickness(4) };
				var valText = new TextBlock { Text = val, FontSize = 18, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)), HorizontalAlignment = HorizontalAlignment.Center };
				var lblText = new TextBlock { Text = label, FontSize = 9, HorizontalAlignment = HorizontalAlignment.Center };
				lblText.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
				sp.Children.Add(valText);
				sp.Children.Add(lblText);
				statsGrid.Children.Add(sp);
			}
			AddStat("Branches", report.TotalBranches.ToString(), "#58a6ff");
			// Stale branches and large files turn red and amber when the count is above zero, and
			// green at zero.
			AddStat("Stale", report.StaleBranches.ToString(), report.StaleBranches > 0 ? "#f85149" : "#2ea043");
			AddStat("Large Files", report.LargeFiles.ToString(), report.LargeFiles > 0 ? "#d29922" : "#2ea043");
			AddStat(".gitignore", report.HasGitignore ? "✓" : "✗", report.HasGitignore ? "#2ea043" : "#f85149");
			AddStat("README", report.HasReadme ? "✓" : "✗", report.HasReadme ? "#2ea043" : "#f85149");
			panel.Children.Add(statsGrid);

			// Recommendations
			var recLabel = new TextBlock { Text = "Recommendations", FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 6) };
			recLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
			panel.Children.Add(recLabel);

			// Recommendations appear in report order; an empty list leaves only the heading.
			foreach (var rec in report.Recommendations)
			{
				var tb = new TextBlock { Text = rec, FontSize = 11, Margin = new Thickness(0, 2, 0, 2), TextWrapping = TextWrapping.Wrap };
				tb.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
				panel.Children.Add(tb);
			}

			((DockPanel)win.Tag).Children.Add(new ScrollViewer { Content = panel });
			win.ShowDialog();
		}, nameof(ShowRepoHealth));
	}
}
