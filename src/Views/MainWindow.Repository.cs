/*
 * Builds the main window's repository and help drop-down menus, opens, clones and initializes
 * repositories, and fills the header and status bar for the loaded one. Each menu is rebuilt on
 * every click, so its items reflect the current `_git` state and active workspace at that moment.
 * Opening goes through `Load`, which reuses an existing tab or calls `AddTab`. `OnLoad` fills the
 * header and user fields and then calls `Refresh`. `Refresh` redraws the sidebar, commit list and
 * staging views, clears the detail pane and selects the newest commit.
 */
using LibGit2Sharp;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;
using NeuroGit.Models;
using NeuroGit.Services;
using NeuroGit.Views.Controls;

namespace NeuroGit.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds a new context menu on each click and opens it at once, so remotes and the
        /// workspace entry are read fresh every time.
        /// </summary>
        private void RepoMenu_Click(object s, MouseButtonEventArgs e)
        {
            var m = new ContextMenu();
            // Small factory that makes a captioned item with one click handler, so each entry
            // below takes a single line.
            Func<string, RoutedEventHandler, MenuItem> mi = (h, c) => { var x = new MenuItem { Header = h }; x.Click += c; return x; };
            // The existing button handlers are reused with null sender and args. The shortcut text
            // is only padded into the caption and creates no key binding here.
            m.Items.Add(mi("Fetch               Ctrl+Shift+F",(_,_)=>Fetch_Click(null,null)));
            m.Items.Add(mi("Pull                 Ctrl+Shift+L",(_,_)=>Pull_Click(null,null)));
            m.Items.Add(mi("Push               Ctrl+Shift+P",(_,_)=>Push_Click(null,null)));
            m.Items.Add(new Separator());
            m.Items.Add(mi("New Branch    Ctrl+Shift+B",(_,_)=>Branch_Click(null,null)));
            m.Items.Add(mi("Merge...", (_, _) => MergeBtn_Click(null, null)));
            m.Items.Add(mi("Rebase...", (_, _) => RebaseBtn_Click(null, null)));
            m.Items.Add(mi("New Tag...", (_, _) => Tag_Click(null, null)));
            m.Items.Add(new Separator());
            m.Items.Add(mi("Stash               Ctrl+Shift+T",(_,_)=>Stash_Click(null,null)));
            m.Items.Add(mi("Pop Stash",(_,_)=>Pop_Click(null,null)));
            m.Items.Add(new Separator());
            var gf = new MenuItem { Header = "Gitflow" };
            gf.Items.Add(mi("Init (create develop)",(_,_)=>GitflowInit()));
            gf.Items.Add(new Separator());
            gf.Items.Add(mi("Start Feature...",(_,_)=>GitflowStartFeature()));
            gf.Items.Add(mi("Finish Feature",(_,_)=>GitflowFinishFeature()));
            gf.Items.Add(new Separator());
            gf.Items.Add(mi("Start Release...",(_,_)=>GitflowStartRelease()));
            gf.Items.Add(mi("Finish Release",(_,_)=>GitflowFinishRelease()));
            gf.Items.Add(new Separator());
            gf.Items.Add(mi("Start Hotfix...",(_,_)=>GitflowStartHotfix()));
            gf.Items.Add(mi("Finish Hotfix",(_,_)=>GitflowFinishHotfix()));
            m.Items.Add(gf);
            m.Items.Add(new Separator());
            // Asks for confirmation first. `Refresh` sits inside the same lambda, so it runs only
            // after `CleanUntracked` returns normally.
            m.Items.Add(mi("Clean Untracked Files",(_,_)=>{ if(ThemedDialog.Confirm("Delete all untracked files?","Clean")) Do(()=>{_git.CleanUntracked();Refresh();}); }));
            m.Items.Add(mi("Update Submodules",(_,_)=>Do(()=>{_git.SubmoduleUpdate();Refresh();})));
            m.Items.Add(new Separator());
            var remotes = new MenuItem { Header = "Remotes" };
            // Remotes are listed only while a repository is open. Otherwise the submenu holds just
            // the separator and the add and remove items. Each item copies its own captured URL to
            // the clipboard.
            if (_git.IsOpen) foreach (var r in _git.GetRemotes()) { var n=r.Name; var u=r.Url; remotes.Items.Add(mi($"{n} — {u}",(_,_)=>System.Windows.Clipboard.SetText(u))); }
            remotes.Items.Add(new Separator());
            // `Ask` yields null on cancel. Cancelling the name prompt skips the URL prompt. The
            // new remote is added without a `Refresh`, unlike removal below.
            remotes.Items.Add(mi("Add Remote...",(_,_)=>{ var n=Ask("Remote name:","Add Remote","origin"); if(n==null)return; var u=Ask("Remote URL:","Add Remote","");if(u!=null)Do(()=>_git.AddRemote(n,u)); }));
            remotes.Items.Add(mi("Remove Remote...",(_,_)=>{ var n=Ask("Remote name to remove:","Remove Remote"); if(n!=null)Do(()=>{_git.RemoveRemote(n);Refresh();}); }));
            m.Items.Add(remotes);
            m.Items.Add(new Separator());
            m.Items.Add(new Separator());
            m.Items.Add(mi("Pull Requests...", (_, _) => OpenPrWindow()));
            m.Items.Add(mi("View CI/CD Status", async (_, _) => await ShowCiCdStatus()));
            m.Items.Add(new Separator());
            // Starts a shell whose working directory is the repository. The null check makes the
            // item do nothing when no path is set.
            m.Items.Add(mi("Open in Terminal",(_,_)=>{ if(_git.RepoPath!=null)System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe"){WorkingDirectory=_git.RepoPath,UseShellExecute=true});}));
            m.Items.Add(mi("Open in Explorer",(_,_)=>{ if(_git.RepoPath!=null)System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe",_git.RepoPath){UseShellExecute=true});}));
            m.Items.Add(new Separator());
            m.Items.Add(mi("📝 Edit .gitignore", (_, _) => ShowGitignoreEditor()));
            m.Items.Add(mi("📦 Git LFS Manager", (_, _) => ShowLfsManager()));
            m.Items.Add(mi("🔐 GPG Signing...", (_, _) => ShowGpgSettings()));
            // Needs an open repository. The base defaults to "main" and the compare side to the
            // current branch, or empty if none is current. Cancelling either prompt skips the
            // comparison.
            m.Items.Add(mi("🔀 Compare Branches...", (_, _) => { if(!_git.IsOpen) return; var from=Ask("From (base):", "Compare Branches", "main"); if(from==null)return; var to=Ask("To (compare):", "Compare Branches", _git.GetBranches().FirstOrDefault(b=>b.IsCurrent)?.Name??""); if(to!=null) ShowBranchCompare(from, to); }));
            m.Items.Add(mi("📋 View Pull Requests", (_, _) => ShowPrViewer()));
            m.Items.Add(new Separator());
            m.Items.Add(mi("🎯 Repo Health Score", (_, _) => ShowRepoHealth()));
            m.Items.Add(mi("📊 Repository Statistics", (_, _) => ShowRepoStatistics()));
            m.Items.Add(mi("🔥 Achievements & Streaks", (_, _) => ShowAchievements()));
            m.Items.Add(mi("⚠ Conflict Predictor", (_, _) => ShowConflictPredictor()));
            m.Items.Add(new Separator());
            m.Items.Add(mi("🪝 Git Hooks Manager", (_, _) => ShowHooksManager()));
            m.Items.Add(mi("📋 GitHub Issues", (_, _) => ShowGitHubIssues()));
            m.Items.Add(mi("📝 Create Gist...", (_, _) => ShowGistCreate(null)));
            m.Items.Add(mi("📤 Export Commit Log", (_, _) => ShowExportLog()));
            m.Items.Add(mi("📌 Snippet Library", (_, _) => ShowSnippetLibrary()));
            m.Items.Add(mi("⭐ Bookmarks", (_, _) => ShowBookmarks()));
            m.Items.Add(mi("🔔 Webhook Settings", (_, _) => ShowWebhookSettings()));
            // The workspace submenu appears only when an active workspace has at least one
            // repository.
            if (_activeWorkspace != null && _activeWorkspace.Repos.Count > 0)
            {
                m.Items.Add(new Separator());
                var ws = new MenuItem { Header = "⚡ Workspace: " + _activeWorkspace.Name };
                ws.Items.Add(mi("📥 Fetch All Repos", (_, _) => MultiRepoOp("Fetch")));
                ws.Items.Add(mi("📥 Pull All Repos", (_, _) => MultiRepoOp("Pull")));
                ws.Items.Add(mi("📤 Push All Repos", (_, _) => MultiRepoOp("Push")));
                ws.Items.Add(new Separator());
                ws.Items.Add(mi("📂 Open All as Tabs", (_, _) => {
                    // Skips folders that no longer exist and paths already open as tabs, compared
                    // case-insensitively. Failures from `AddTab` are swallowed, so one bad
                    // repository does not stop the rest from opening.
                    foreach (var rp in _activeWorkspace.Repos)
                        if (System.IO.Directory.Exists(rp) && !_tabs.Any(t => t.Path.Equals(rp, StringComparison.OrdinalIgnoreCase)))
                            try { AddTab(rp); } catch { }
                }));
                m.Items.Add(ws);
            }
            // Setting `IsOpen` shows the menu directly, without attaching it to the clicked
            // element.
            m.IsOpen = true;
        }

        /// <summary>
        /// Rebuilt on every click like the repository menu, using the same item factory pattern.
        /// </summary>
        private void HelpMenu_Click(object s, MouseButtonEventArgs e)
        {
            var m = new ContextMenu();
            Func<string, RoutedEventHandler, MenuItem> mi = (h, c) => { var x = new MenuItem{Header=h}; x.Click+=c; return x; };
            m.Items.Add(mi("Check for Updates",(_,_)=>UpdateService.CheckForUpdates(false)));
            m.Items.Add(mi("Keyboard Shortcuts    F1",(_,_)=>ShowShortcutOverlay()));
            m.Items.Add(mi("About NeuroGit",About_Click));
            m.Items.Add(mi("License / Activation...",License_Click));
            m.Items.Add(new Separator());
            m.Items.Add(mi("Open Log Folder",(_,_)=>System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(LogService.GetLogPath()){UseShellExecute=true})));
            m.Items.Add(new Separator());
            // Shows a fixed text list in a dialog, separate from the F1 overlay item above. Edits
            // to the bindings must be mirrored here by hand.
            m.Items.Add(mi("Keyboard Shortcuts",(_,_)=>ThemedDialog.Alert("Ctrl+O — Open Repository\nCtrl+Enter — Commit\nCtrl+Shift+P — Push\nCtrl+Shift+L — Pull\nCtrl+Shift+F — Fetch\nCtrl+Shift+S — Stage All\nCtrl+Shift+B — New Branch\nCtrl+Shift+T — Stash\nCtrl+P — Command Palette\nCtrl+F — Filter Sidebar\nCtrl+Z — Undo Last Operation\nCtrl+Y — Redo\nCtrl+, — Settings\nF5 — Refresh","Keyboard Shortcuts")));
            m.IsOpen=true;
        }

        /// <summary>
        /// Uses the Windows Forms folder picker and hands the chosen folder to `Load`, so an
        /// already open repository is focused rather than duplicated.
        /// </summary>
        private void Open_Click(object s, RoutedEventArgs e) {
            var fbd=new System.Windows.Forms.FolderBrowserDialog{Description="Select Git Repository"};
            if(fbd.ShowDialog()==System.Windows.Forms.DialogResult.OK) Load(fbd.SelectedPath);
        }

        private void Clone_Click(object s, RoutedEventArgs e) => CloneRepo();

        /// <summary>
        /// Clones on a worker thread through a temporary `GitService`, leaving the window's `_git`
        /// untouched while the clone runs. After the await, the code continues on the UI thread, so
        /// the controls and `AddTab` are touched there. A neurogit://clone link fills in the URL,
        /// clones its branch and selects its commit. The Shallow clone box starts from the
        /// settings and gives their depth.
        /// </summary>
        internal async void CloneRepo(string? linkUrl=null,string? branch=null,string? sha=null) {
            var win=new CloneWindow(""){Owner=this}; win.chkShallow.IsChecked=_settings.ShallowCloneDefault;
            if(linkUrl!=null)win.txtUrl.Text=linkUrl;
            win.ShowDialog();
            // Stops if the dialog was cancelled or returned no URL or destination.
            if(!win.Confirmed||win.CloneUrl==null||win.CloneDest==null)return;
            var (u,p)=GetCreds(); ShowProgress("Cloning repository...",win.CloneUrl);
            txtStatus.Text="Cloning...";
            try{
                // Copies values into locals so the worker lambda captures plain strings rather
                // than the dialog.
                var url=win.CloneUrl;var dest=win.CloneDest;var depth=win.chkShallow.IsChecked==true?_settings.ShallowCloneDepth:0;
                var tempGit=new GitService();
                await System.Threading.Tasks.Task.Run(()=>tempGit.Clone(url,dest,u,p,depth,branch));
                tempGit.Dispose();
                HideProgress(); txtStatus.Text="Clone complete"; ToastService.Show("Clone complete", ToastType.Success);
                // The new tab is opened only after a successful clone. Any exception lands in the
                // catch, which hides progress and reports the message.
                AddTab(dest);
                if(sha!=null)SelectCommitWithFilter(sha);
            }catch(Exception ex){ HideProgress(); ThemedDialog.Alert(ex.Message,"Clone Failed"); txtStatus.Text="Clone failed"; }
        }

        /// <summary>
        /// Creates the repository with a throwaway `GitService`, then opens the folder as a tab.
        /// Both steps run inside `Do`.
        /// </summary>
        private void Init_Click(object s, RoutedEventArgs e) {
            var dlg=new System.Windows.Forms.FolderBrowserDialog{Description="Init New Repository"};
            if(dlg.ShowDialog()!=System.Windows.Forms.DialogResult.OK)return;
            Do(()=>{var git=new GitService();git.Init(dlg.SelectedPath);git.Dispose();AddTab(dlg.SelectedPath);});
        }

        /// <summary>
        /// A path already open as a tab is just switched to. Because the match ignores case,
        /// "C:\Repo" and "c:\repo" count as the same tab.
        /// </summary>
        private void Load(string p) {
            var tab = _tabs.FirstOrDefault(t => t.Path.Equals(p, StringComparison.OrdinalIgnoreCase));
            if (tab != null) { SwitchTab(tab); return; }
            // With no active workspace, the first saved workspace listing this path is activated
            // before the tab is added.
            if(_activeWorkspace==null){
                var ws=_settings.Workspaces.FirstOrDefault(w=>w.Repos.Any(r=>r.Equals(p,StringComparison.OrdinalIgnoreCase)));
                if(ws!=null)SwitchWorkspace(ws,false);
            }
            AddTab(p);
        }

        /// <summary>
        /// Called after a repository opens. Fills the headers, status sync counts and window title
        /// from the model, then refreshes.
        /// </summary>
        private void OnLoad(RepoModel r) {
            UpdateWelcome();
            txtRepoTab.Text=r.Name; txtRepo.Text=r.Name; txtBranch.Text=r.CurrentBranch;
            txtStatusBranch.Text=r.CurrentBranch; txtStatusSync.Text=$"↑{r.Ahead} ↓{r.Behind}"; Title="NeuroGit — "+r.Name;
            // Renames the active tab's label, which is the first `TextBlock` in its `StackPanel`.
            // The label is left unchanged if the layout differs.
            if(_activeTab?.TabElement?.Child is StackPanel bsp&&bsp.Children.Count>0&&bsp.Children[0]is TextBlock bnTb) bnTb.Text=r.Name;
            try{ var (un, ue) = _git.GetUserConfig(); txtUserName.Text=un; txtUserEmail.Text=ue;
                // The avatar is the upper-cased first letter of the user name, for example "ada"
                // gives "A". An empty name shows "?". Config errors are swallowed and leave the
                // fields unchanged.
                txtAvatar.Text=un.Length>0?un[..1].ToUpper():"?";
                txtAuthorAvatar.Text=txtAvatar.Text;
            }catch{}
            UpdateAuthStatus();
            // Records the path as recent, then refreshes the views before auto-fetch is started.
            _settings.AddRecentRepo(_git.RepoPath); Refresh(); StartAutoFetchIfEnabled();
        }

        /// <summary>
        /// Each view refresh has its own catch and log, so a failing sidebar still lets the commits
        /// and staging redraw.
        /// </summary>
        private void Refresh() {
            if(!_git.IsOpen)return;
            try {
                try { RefreshSidebar(); } catch (Exception ex) { LogService.Error(ex, "RefreshSidebar"); }
                try { RefreshCommits(); } catch (Exception ex) { LogService.Error(ex, "RefreshCommits"); }
                try { RefreshStaging(); } catch (Exception ex) { LogService.Error(ex, "RefreshStaging"); }
                _fileFilter = ""; txtFileSearch.Text = "";
                // Details and the file filter are cleared before the first commit is selected.
                // With no commits, the panes stay empty and `_sel` stays null.
                lstFiles.Items.Clear(); pnlDiff.Children.Clear(); txtSha.Text=""; txtMsg.Text=""; 
                txtMsgBody.Text=""; txtAuthor.Text=""; txtDate.Text=""; txtParent.Text=""; txtFileStats.Text=""; _sel = null;
                if(lvCommits.Items.Count>0){lvCommits.SelectedIndex=0;lvCommits.ScrollIntoView(lvCommits.SelectedItem);} 
                txtStatus.Text = "Ready";
                try {
                    var cb = _git.GetBranches().FirstOrDefault(b => b.IsCurrent);
                    // Adds ahead and behind counts only when either is nonzero. For example, 2
                    // ahead and 0 behind shows "Ready — ↑2 ↓0", while 0 and 0 leaves "Ready".
                    if (cb != null) { var a=cb.AheadBy; var be=cb.BehindBy; if(a>0||be>0) txtStatus.Text=$"Ready — ↑{a} ↓{be}"; }
                } catch {}
            } catch (Exception ex) { LogService.Error(ex, "Refresh"); txtStatus.Text = "Refresh error: " + ex.Message; }
        }
    }
}
