/*
 * Lists the files changed in the selected commit, filtered by name, and renders the chosen file's
 * diff into pnlDiff, with stage, unstage and discard buttons on each hunk for working-tree diffs.
 * LoadFiles builds list items whose Tag holds the FileStatusModel. The selection and diff-mode
 * handlers read that model back, fetch a DiffModel from _git and hand it to RenderDiff. RenderDiff
 * shows an image placeholder, delegates to RenderSideBySideDiff, or builds the unified view
 * itself. Shared state: _sel (a null value means no commit, so the working tree is used),
 * _fileFilter, _sideBySideDiff and _diffLanguage, which must be set before rendering because
 * highlighting reads it.
 */
using System;using System.IO;using System.Collections.Generic;using System.Linq;using System.Threading.Tasks;using System.Diagnostics;using System.Windows;using System.Windows.Controls;using System.Windows.Input;using System.Windows.Media;using System.Windows.Media.Imaging;using Microsoft.Win32;using LibGit2Sharp;using NeuroGit.Models;using NeuroGit.Services;using NeuroGit.Views.Controls;
namespace NeuroGit.Views;
public partial class MainWindow
{
    /// <summary>
    /// Every keystroke rebuilds the list; with no commit selected the filter text is only stored.
    /// </summary>
    private void FileFilter_Changed(object s,TextChangedEventArgs e){_fileFilter=((TextBox)s).Text;if(_sel!=null)LoadFiles();}
    void LoadFiles()
    {
        lstFiles.Items.Clear();if(_sel==null)return;
        try{
            var files=_git.GetCommitChangedFiles(_sel.Sha);
            // The filter is a case-insensitive substring match on the whole path, so "views" keeps
            // "NeuroGit.UI/Views/MainWindow.xaml.cs"; an empty filter keeps every file.
            foreach(var f in files){if(!string.IsNullOrEmpty(_fileFilter) && !f.FilePath.Contains(_fileFilter,StringComparison.OrdinalIgnoreCase))continue;
                // Modified, added/untracked and deleted files each get their own colour; every
                // other type, Renamed included, shares the fallback colour.
                var fc=f.ChangeType switch{FileChangeType.Modified=>Color.FromRgb(0xff,0xbe,0x0b),
                    FileChangeType.Added or FileChangeType.Untracked=>Color.FromRgb(0x06,0xd6,0xa0),
                    FileChangeType.Deleted=>Color.FromRgb(0xef,0x47,0x6f),_=>Color.FromRgb(0xb8,0xb8,0xff)};
                var p=new StackPanel{Orientation=Orientation.Horizontal};
                // Types the switch does not name show "?".
                var sym=f.ChangeType switch{FileChangeType.Added or FileChangeType.Untracked=>"+",FileChangeType.Deleted=>"−",FileChangeType.Modified=>"●",FileChangeType.Renamed=>"→",_=>"?"};
                p.Children.Add(new TextBlock{Text=sym+" ",Foreground=new SolidColorBrush(fc),FontSize=11,FontWeight=FontWeights.Bold,Width=16});
                p.Children.Add(new TextBlock{Text=f.FilePath,FontSize=10.5,FontFamily=new FontFamily("Consolas"),Foreground=FindBrush("TextPrimary")});
                // Tag carries the model that File_Selected and the diff-mode handlers read back to
                // fetch the diff.
                var item=new ListBoxItem{Content=p, Tag=f};
                item.ContextMenu=MakeFileDetailMenu(f);
                lstFiles.Items.Add(item);
            }
            // The count uses the unfiltered list, so a commit with 12 files still shows "● 12
            // modified" when the filter leaves 3.
            txtFileStats.Text=files.Count>0?$"● {files.Count} modified":"";
            // The avatar is the upper-cased first character of the author name; an empty name
            // gives "?".
            txtAuthorAvatar.Text=_sel.AuthorName.Length>0?_sel.AuthorName[..1].ToUpper():"?";
        }catch{
            // If reading the commit's files throws, the list falls back to working-tree status;
            // this path skips the name filter and leaves the avatar as it was.
            var v=_git.GetStatus();
            foreach(var f in v){var fc=f.ChangeType switch{FileChangeType.Modified=>Color.FromRgb(0xff,0xbe,0x0b),
                    FileChangeType.Added or FileChangeType.Untracked=>Color.FromRgb(0x06,0xd6,0xa0),
                    FileChangeType.Deleted=>Color.FromRgb(0xef,0x47,0x6f),_=>Color.FromRgb(0xb8,0xb8,0xff)};
                var p=new StackPanel{Orientation=Orientation.Horizontal};
                var sym=f.ChangeType switch{FileChangeType.Added or FileChangeType.Untracked=>"+",FileChangeType.Deleted=>"−",FileChangeType.Modified=>"●",FileChangeType.Renamed=>"→",_=>"?"};
                p.Children.Add(new TextBlock{Text=sym+" ",Foreground=new SolidColorBrush(fc),FontSize=11,FontWeight=FontWeights.Bold,Width=16});
                p.Children.Add(new TextBlock{Text=f.FilePath,FontSize=10.5,FontFamily=new FontFamily("Consolas"),Foreground=FindBrush("TextPrimary")});
                var item=new ListBoxItem{Content=p, Tag=f};item.ContextMenu=MakeFileDetailMenu(f);lstFiles.Items.Add(item);}
            txtFileStats.Text=v.Count>0?$"● {v.Count} modified":"";
        }
    }
    /// <summary>
    /// The mode flag is set before re-rendering so RenderDiff picks the right layout; exceptions
    /// are swallowed, which leaves the last rendered diff in place. Commit diffs are always
    /// rendered as unstaged.
    /// </summary>
    void UnifiedDiff_Click(object s,MouseButtonEventArgs e){_sideBySideDiff=false;if(lstFiles.SelectedItem is ListBoxItem f&&f.Tag is FileStatusModel fm)try{if(_sel!=null)RenderDiff(_git.GetCommitFileDiff(_sel.Sha,fm.FilePath),false);else RenderDiff(_git.GetDiff(fm.FilePath,fm.IsStaged),fm.IsStaged);}catch{}}
    void SideBySideDiff_Click(object s,MouseButtonEventArgs e){_sideBySideDiff=true;if(lstFiles.SelectedItem is ListBoxItem f&&f.Tag is FileStatusModel fm)try{if(_sel!=null)RenderDiff(_git.GetCommitFileDiff(_sel.Sha,fm.FilePath),false);else RenderDiff(_git.GetDiff(fm.FilePath,fm.IsStaged),fm.IsStaged);}catch{}}
    /// <summary>
    /// The language is detected before RenderDiff because its line highlighting reads
    /// _diffLanguage; the two diff-mode handlers above reuse whatever language was last detected.
    /// A diff that cannot be read clears the panel, so the previous file's diff is not left up,
    /// and the error is logged and shown.
    /// </summary>
    void File_Selected(object s,SelectionChangedEventArgs e){if(lstFiles.SelectedItem is ListBoxItem f&&f.Tag is FileStatusModel fm){try{_diffLanguage=SyntaxHighlighter.DetectLanguage(fm.FilePath);if(_sel!=null)RenderDiff(_git.GetCommitFileDiff(_sel.Sha,fm.FilePath),false);else RenderDiff(_git.GetDiff(fm.FilePath,fm.IsStaged),fm.IsStaged);}catch(Exception ex){pnlDiff.Children.Clear();LogService.Error(ex,"Diff");ToastService.Show("Error: "+ex.Message,ToastType.Error,3500);}}}
    private ContextMenu MakeFileDetailMenu(FileStatusModel f){
        var cm=new ContextMenu();
        // Small helper that creates a menu item with a header and wires its click handler; each
        // lambda captures f, so every file's menu acts on its own path.
        Func<string,RoutedEventHandler,MenuItem> m=(h,act)=>{var mi=new MenuItem {Header=h};mi.Click+=act;return mi;};
        cm.Items.Add(m("Copy Path",(_,_)=>{Clipboard.SetText(f.FilePath);}));
        cm.Items.Add(new Separator());
        if(GitService.IsImageFile(f.FilePath))
            cm.Items.Add(m("🖼 Image Diff",(_,_)=>ShowImageDiff(f.FilePath,null)));
        cm.Items.Add(m("Blame",(_,_)=>ShowBlame(f.FilePath)));
        cm.Items.Add(m("File History",(_,_)=>ShowFileHistory(f.FilePath)));
        cm.Items.Add(new Separator());
        // The path is resolved against RepoPath; when RepoPath is null, combining with "" leaves
        // the path relative to the process's current directory. Nothing happens if the file no
        // longer exists, as with a deleted file.
        cm.Items.Add(m("Open in Editor",(_,_)=>{var fp=Path.Combine(_git.RepoPath??"",f.FilePath);if(File.Exists(fp))Process.Start(new ProcessStartInfo(fp){UseShellExecute=true});}));
        // explorer.exe /select opens the folder with the file highlighted; the path is quoted so
        // spaces survive.
        cm.Items.Add(m("Open Containing Folder",(_,_)=>{var fp=Path.Combine(_git.RepoPath??"",f.FilePath);var d=Path.GetDirectoryName(fp);if(d!=null&&Directory.Exists(d))Process.Start(new ProcessStartInfo("explorer.exe","/select,\""+fp+"\""){UseShellExecute=true});}));
        return cm;
    }
    void RenderDiff(DiffModel d, bool isStaged=false)
    {
        // The current file and staged flag are recorded before any branch, so the image and
        // side-by-side paths update them too.
        pnlDiff.Children.Clear();_currentDiffFile=d.FilePath;_currentDiffStaged=isStaged;
        // Image files get a button to open the image diff instead of text hunks.
        if(GitService.IsImageFile(d.FilePath))
        {
            var btn=new Button {Content="🖼 Show Image Diff",Padding=new Thickness(12,6,12,6),FontSize=11,
                Background=FindBrush("Accent"),Foreground=Brushes.White,BorderThickness=new Thickness(0),
                Cursor=Cursors.Hand,Margin=new Thickness(4)};
            btn.Click+=(_,_)=>ShowImageDiff(d.FilePath,null);
            pnlDiff.Children.Add(btn);
            pnlDiff.Children.Add(new TextBlock {Text="Binary image file: "+d.FilePath,
                FontSize=NR,Foreground=FindBrush("TextSecondary"),Margin=new Thickness(4)});
            return;
        }
        // Side-by-side mode returns here, so the header and hunk action buttons below appear only
        // in the unified view.
        if(_sideBySideDiff){RenderSideBySideDiff(d);return;}
        // File header
        var bar=new DockPanel{Margin=new Thickness(4,2,4,2)};
        bar.Children.Add(new TextBlock{Text=d.FilePath,FontSize=11,FontWeight=FontWeights.SemiBold,Foreground=FindBrush("TextPrimary")});
        var st=new StackPanel{Orientation=Orientation.Horizontal};
        st.Children.Add(new TextBlock{Text=$"  +{d.Additions}",FontSize=NR,Foreground=FindBrush("Green")});
        st.Children.Add(new TextBlock{Text=$"  -{d.Deletions}",FontSize=NR,Foreground=FindBrush("Red")});
        DockPanel.SetDock(st,Dock.Right);bar.Children.Add(st);pnlDiff.Children.Add(bar);

        // Hunk actions are offered only when no commit is selected, because only working-tree
        // changes can be staged or discarded.
        bool isWorkingDir=_sel==null;
        foreach(var hunk in d.Hunks)
        {
            // Hunk header with action buttons
            var h=new DockPanel{Background=new SolidColorBrush(Color.FromArgb(0x0f,0x64,0x95,0xed)),Margin=new Thickness(0,4,0,0)};
            h.Children.Add(new TextBlock{Text=hunk.Header,FontSize=NR,Foreground=FindBrush("Blue"),Margin=new Thickness(4,2,0,2),FontFamily=new FontFamily("Consolas"),VerticalAlignment=VerticalAlignment.Center});
            if(isWorkingDir)
            {
                var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};
                DockPanel.SetDock(actions,Dock.Right);
                // Per-hunk copies give each button's closure its own file, hunk and staged values.
                var fp=d.FilePath; var hk=hunk; var staged=isStaged;
                if(!staged)
                {
                    var stageBtn=new Button{Content="Stage Hunk",FontSize=8,Padding=new Thickness(6,1,6,1),Background=Brushes.Transparent,BorderThickness=new Thickness(0),Foreground=FindBrush("Green"),Cursor=Cursors.Hand};
                    // After staging, the staging list is refreshed and the unstaged diff is
                    // reloaded, which rebuilds pnlDiff without the staged hunk.
                    stageBtn.Click+=(_,_)=>Do(()=>{_git.StageHunk(fp,hk);RefreshStaging();RefreshDiffForFile(fp,false);ToastService.Show("Hunk staged",ToastType.Success,1200);});
                    actions.Children.Add(stageBtn);
                    var discBtn=new Button{Content="Discard",FontSize=8,Padding=new Thickness(6,1,6,1),Background=Brushes.Transparent,BorderThickness=new Thickness(0),Foreground=FindBrush("Red"),Cursor=Cursors.Hand,Margin=new Thickness(4,0,0,0)};
                    // Discarding changes the working file and can't be undone, so it runs only
                    // after the user confirms.
                    discBtn.Click+=(_,_)=>{if(ThemedDialog.Confirm("Discard this hunk? Cannot be undone.","Discard Hunk","question",null))Do(()=>{_git.DiscardHunk(fp,hk);RefreshStaging();RefreshDiffForFile(fp,false);ToastService.Show("Hunk discarded",ToastType.Info,1200);});};
                    actions.Children.Add(discBtn);
                }
                else
                {
                    var unstBtn=new Button{Content="Unstage Hunk",FontSize=8,Padding=new Thickness(6,1,6,1),Background=Brushes.Transparent,BorderThickness=new Thickness(0),Foreground=FindBrush("Orange"),Cursor=Cursors.Hand};
                    // Unstaging reloads the staged diff, since this view was showing staged
                    // changes.
                    unstBtn.Click+=(_,_)=>Do(()=>{_git.UnstageHunk(fp,hk);RefreshStaging();RefreshDiffForFile(fp,true);ToastService.Show("Hunk unstaged",ToastType.Info,1200);});
                    actions.Children.Add(unstBtn);
                }
                h.Children.Add(actions);
            }
            pnlDiff.Children.Add(h);
            int OL=hunk.OldStart,NL=hunk.NewStart;
            foreach(var ln in hunk.Lines)
            {
                var row=new DockPanel();
                var bg=ln.Type switch{DiffLineType.Add=>Color.FromArgb(0x14,0x06,0xd6,0xa0),DiffLineType.Delete=>Color.FromArgb(0x14,0xef,0x47,0x6f),_=>Colors.Transparent};
                row.Background=new SolidColorBrush(bg);
                // Each column is four characters wide, so an added line leaves the old column
                // blank and a deleted line leaves the new column blank.
                var nums=ln.Type switch{DiffLineType.Add=>$"   {NL++,4}",DiffLineType.Delete=>$"{OL++,4}   ",_=>$"{OL++,4}{NL++,4}"};
                row.Children.Add(new TextBlock{Text=nums,Width=52,TextAlignment=TextAlignment.Right,FontSize=NR,Foreground=FindBrush("TextDim"),Padding=new Thickness(0,0,4,0),FontFamily=new FontFamily("Consolas")});
                var sym=ln.Type switch{DiffLineType.Add=>"+",DiffLineType.Delete=>"-",_=>" "};
                var fg=ln.Type switch{DiffLineType.Add=>FindBrush("Green"),DiffLineType.Delete=>FindBrush("Red"),_=>FindBrush("TextDim")};
                row.Children.Add(new TextBlock{Text=sym,Width=14,FontSize=NR,Foreground=fg,FontFamily=new FontFamily("Consolas")});
                var tb=new TextBlock{FontSize=11,Foreground=FindBrush("TextPrimary"),FontFamily=new FontFamily("Consolas")};
                // Each line is highlighted on its own, with only its content and the detected
                // language passed in.
                foreach(var inline in SyntaxHighlighter.HighlightLine(ln.Content,_diffLanguage))
                    tb.Inlines.Add(inline);
                row.Children.Add(tb);
                pnlDiff.Children.Add(row);
            }
        }
    }

    /// <summary>
    /// Used after hunk actions; it always reloads the working-tree diff for the given staged side.
    /// Errors are swallowed, leaving the previous panel on screen.
    /// </summary>
    private void RefreshDiffForFile(string filePath, bool staged)
    {
        try
        {
            _diffLanguage=SyntaxHighlighter.DetectLanguage(filePath);
            var d=_git.GetDiff(filePath,staged);RenderDiff(d,staged);
        }
        catch{}
    }
}
