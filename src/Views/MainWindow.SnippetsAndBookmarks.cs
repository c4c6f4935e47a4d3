/*
 * Builds the main window's small modal dialogs and settings toggles in code, and every change is
 * written back through the shared _settings object with an immediate Save call. Each dialog method
 * wraps its body in Safe, creates a window with MakePopup and fills a StackPanel with controls.
 * Their colours come from resource keys such as "Card" and "Accent", and the method then blocks on
 * ShowDialog until the window closes. Snippets, bookmarks and webhook addresses are read from
 * _settings when a dialog opens, and each click handler updates both the stored data and the
 * visible controls so they stay matching. Commit notes go through _git and GitNotesService instead
 * of _settings.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;


namespace NeuroGit.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// NR sets the horizontal padding of the snippet add button and the bookmark rows, and also the
    /// font size of the bookmark delete mark, so changing it alters all three.
    /// </summary>
    private const double NR = 10;



    /// <summary>
    /// The list box is filled once from SavedSnippets; after that, the add and delete handlers
    /// change the stored list and the list box item together, which avoids any reload.
    /// </summary>
    private void ShowSnippetLibrary()   => Safe(() => {
        var win = MakePopup("Snippet Library", 500, 350);
        var sp = new StackPanel{Margin=new Thickness(16)};
        var list = new ListBox{MaxHeight=200,Margin=new Thickness(0,0,0,8)};
        list.SetResourceReference(Control.BackgroundProperty,"Card");
        list.SetResourceReference(Control.ForegroundProperty,"TextPrimary");
        foreach(var s in _settings.SavedSnippets) list.Items.Add(new ListBoxItem{Content=s,FontFamily=new FontFamily("Consolas"),FontSize=10.5});
        sp.Children.Add(list);
        var addRow=new DockPanel{Margin=new Thickness(0,4,0,4)};
        var tbNew=new TextBox{FontFamily=new FontFamily("Consolas"),FontSize=10.5,Padding=new Thickness(6,4,6,4)};
        tbNew.SetResourceReference(Control.BackgroundProperty,"Bg");
        tbNew.SetResourceReference(Control.ForegroundProperty,"TextPrimary");
        addRow.Children.Add(tbNew);
        var addBtn=new Button{Content="+",Padding=new Thickness(NR,4,NR,4),Margin=new Thickness(6,0,0,0),Cursor=System.Windows.Input.Cursors.Hand};
        addBtn.SetResourceReference(Control.BackgroundProperty,"Accent");addBtn.Foreground=Brushes.White;
        DockPanel.SetDock(addBtn,Dock.Right);
        // The text is trimmed before storing, so "  git status " is saved and shown as "git
        // status"; whitespace-only input is ignored, and the box is cleared only after a
        // successful add.
        addBtn.Click+=(_,_)=>{ if(!string.IsNullOrWhiteSpace(tbNew.Text)){_settings.SavedSnippets.Add(tbNew.Text.Trim());_settings.Save();list.Items.Add(new ListBoxItem{Content=tbNew.Text.Trim(),FontFamily=new FontFamily("Consolas"),FontSize=10.5});tbNew.Text="";}};
        addRow.Children.Add(addBtn); sp.Children.Add(addRow);
        var btnRow=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right,Margin=new Thickness(0,4,0,0)};
        var runBtn=new Button{Content="▶ Run in Terminal",Padding=new Thickness(12,5,12,5),Cursor=System.Windows.Input.Cursors.Hand,Margin=new Thickness(0,0,6,0)};
        runBtn.SetResourceReference(Control.BackgroundProperty,"Green");runBtn.Foreground=Brushes.White;
        // The handler copies the selected snippet text to the clipboard and shows a toast naming
        // it; with nothing selected, nothing happens.
        runBtn.Click+=(_,_)=>{ if(list.SelectedItem is ListBoxItem li){var cmd=li.Content.ToString();Clipboard.SetText(cmd??"");Services.ToastService.Show("Copied: "+cmd);}};
        btnRow.Children.Add(runBtn);
        var delBtn=new Button{Content="Delete",Padding=new Thickness(12,5,12,5),Cursor=System.Windows.Input.Cursors.Hand};delBtn.SetResourceReference(Control.BackgroundProperty,"Card");delBtn.SetResourceReference(Control.ForegroundProperty,"Red");
        // The stored entry is matched by the item's content text, and the settings are saved
        // before the visible item is removed.
        delBtn.Click+=(_,_)=>{ if(list.SelectedItem is ListBoxItem li){_settings.SavedSnippets.Remove(li.Content.ToString()!);_settings.Save();list.Items.Remove(li);}};
        btnRow.Children.Add(delBtn);
        sp.Children.Add(btnRow);
        ((DockPanel)win.Tag).Children.Add(sp); win.ShowDialog();
    });
    /// <summary>
    /// Flips whether the given hash is in BookmarkedCommits, shows a toast for the direction taken
    /// and saves in both cases, so calling it twice with the same hash restores the original state.
    /// </summary>
    private void ToggleBookmark(string sha)
    {
        if(_settings.BookmarkedCommits.Contains(sha)) {_settings.BookmarkedCommits.Remove(sha);Services.ToastService.Show("Bookmark removed");}
        else {_settings.BookmarkedCommits.Add(sha);Services.ToastService.Show("Commit bookmarked ⭐",Services.ToastType.Success);}
        _settings.Save();
    }
    private void ShowBookmarks()        => Safe(() => {
        var win = MakePopup("Bookmarked Commits", 500, 350);
        var sp  = new StackPanel { Margin=new Thickness(16) };
        // An empty bookmark list shows only a hint text, with no rows.
        if(_settings.BookmarkedCommits.Count==0) { var e=new TextBlock{Text="No bookmarked commits yet.\nRight-click a commit → Bookmark to save it here.",FontSize=11,TextWrapping=TextWrapping.Wrap};e.SetResourceReference(TextBlock.ForegroundProperty,"TextDim");sp.Children.Add(e); }
        else foreach(var sha in _settings.BookmarkedCommits.ToList()) {
            // Each row stands for one bookmark from the snapshot that ToList took when the dialog
            // opened.
            var row=new Border{Padding=new Thickness(NR,5,NR,5),Margin=new Thickness(0,2,0,2),CornerRadius=new CornerRadius(4),Cursor=System.Windows.Input.Cursors.Hand};row.SetResourceReference(Border.BackgroundProperty,"Card");
            var dp=new DockPanel();
            // At most seven characters are shown: a 40-character hash is cut to 7, while a
            // 5-character string is shown whole because of Math.Min.
            var t=new TextBlock{Text="⭐ "+sha[..Math.Min(7,sha.Length)],FontFamily=new FontFamily("Consolas"),FontSize=11};t.SetResourceReference(TextBlock.ForegroundProperty,"Accent");dp.Children.Add(t);
            var del=new TextBlock{Text="✕",FontSize=NR,Cursor=System.Windows.Input.Cursors.Hand,HorizontalAlignment=System.Windows.HorizontalAlignment.Right};del.SetResourceReference(TextBlock.ForegroundProperty,"Red");
            // sha2 holds this row's hash for the handler; clicking the mark calls ToggleBookmark,
            // which removes the hash because it is present, and then collapses the row instead of
            // rebuilding the list.
            var sha2=sha;del.MouseLeftButtonDown+=(_,_)=>{ToggleBookmark(sha2);row.Visibility=Visibility.Collapsed;};
            DockPanel.SetDock(del,Dock.Right);dp.Children.Add(del);row.Child=dp;sp.Children.Add(row);
        }
        // The ScrollViewer lets a long bookmark list scroll inside the fixed 500 by 350 window.
        ((DockPanel)win.Tag).Children.Add(new ScrollViewer{Content=sp});win.ShowDialog();
    });
    private void ShowWebhookSettings()  => Safe(() => {
        var win = MakePopup("Notification Webhooks", 500, 350);
        var sp  = new StackPanel { Margin=new Thickness(16) };
        var note=new TextBlock{Text="Get notified in Slack, Discord, or Teams when you push, commit, or merge.",FontSize=11,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,12)};note.SetResourceReference(TextBlock.ForegroundProperty,"TextSecondary");sp.Children.Add(note);
        // Each field starts from the stored address, and nothing is written back until Save is
        // clicked, so closing the window any other way discards edits.
        var slack=AddDlgTb(sp,"Slack Webhook URL",_settings.SlackWebhookUrl);
        var discord=AddDlgTb(sp,"Discord Webhook URL",_settings.DiscordWebhookUrl);
        var teams=AddDlgTb(sp,"Teams Webhook URL",_settings.TeamsWebhookUrl);
        var save=new Button{Content="Save",Padding=new Thickness(16,6,16,6),Margin=new Thickness(0,12,0,0),HorizontalAlignment=System.Windows.HorizontalAlignment.Right,Cursor=System.Windows.Input.Cursors.Hand,FontWeight=System.Windows.FontWeights.SemiBold};save.SetResourceReference(Control.BackgroundProperty,"Accent");save.Foreground=Brushes.White;
        // All three addresses are trimmed and stored together, with an empty field stored as an
        // empty string, and one Save call persists them before the window closes.
        save.Click+=(_,_)=>{_settings.SlackWebhookUrl=slack.Text.Trim();_settings.DiscordWebhookUrl=discord.Text.Trim();_settings.TeamsWebhookUrl=teams.Text.Trim();_settings.Save();Services.ToastService.Show("Webhooks saved",Services.ToastType.Success);win.Close();};
        sp.Children.Add(save);((DockPanel)win.Tag).Children.Add(sp);win.ShowDialog();
    });

    /// <summary>
    /// Inverts FocusMode, saves it at once and reports the new state in a toast.
    /// </summary>
    private void ToggleFocusMode()
    {
        _settings.FocusMode=!_settings.FocusMode;_settings.Save();ApplyFocusMode();
        Services.ToastService.Show(_settings.FocusMode?"Focus Mode ON — only staging visible":"Focus Mode OFF");
    }
    /// <summary>
    /// Returns early when SoundEffects is off; otherwise it plays the system asterisk sound, and
    /// any exception from playback is caught so that a sound failure never reaches the caller.
    /// </summary>
    private void PlaySound(string action)
    {
        if(!_settings.SoundEffects) return;
        try
        {
            System.Media.SystemSounds.Asterisk.Play();
        }
        catch {}
    }
    private void ShowGitNotes(string sha) => Safe(() => {
        // Returns before opening any window when no repository is open, so the notes service is
        // only called while one is open.
        if(!_git.IsOpen) return;
        // The existing note fills the editor, so saving replaces it with the edited text.
        var note=Services.GitNotesService.GetNote(_git,sha);
        var win=MakePopup("Git Notes — "+sha[..7],450,250);
        var sp=new StackPanel{Margin=new Thickness(16)};
        var editor=new TextBox{Text=note,AcceptsReturn=true,FontFamily=new FontFamily("Consolas"),FontSize=11,Height=120,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};editor.SetResourceReference(Control.BackgroundProperty,"Card");editor.SetResourceReference(Control.ForegroundProperty,"TextPrimary");editor.SetResourceReference(TextBoxBase.CaretBrushProperty,"Accent");
        sp.Children.Add(editor);
        var row=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right,Margin=new Thickness(0,8,0,0)};
        var saveBtn=new Button{Content="Save Note",Padding=new Thickness(12,5,12,5),Cursor=System.Windows.Input.Cursors.Hand};saveBtn.SetResourceReference(Control.BackgroundProperty,"Accent");saveBtn.Foreground=Brushes.White;
        // Non-blank text is stored with AddNote, while blank or whitespace-only text calls
        // RemoveNote, so clearing the editor deletes the note; the same success toast appears in
        // both cases before the window closes.
        saveBtn.Click+=(_,_)=>{ if(!string.IsNullOrWhiteSpace(editor.Text)) Services.GitNotesService.AddNote(_git,sha,editor.Text); else Services.GitNotesService.RemoveNote(_git,sha); Services.ToastService.Show("Note saved",Services.ToastType.Success); win.Close(); };
        row.Children.Add(saveBtn);sp.Children.Add(row);
        ((DockPanel)win.Tag).Children.Add(sp);win.ShowDialog();
    });
    /// <summary>
    /// Creates a menu item with the given header, attaches the click handler and returns the item
    /// for the caller to place in a menu.
    /// </summary>
    private static MenuItem MakeMenuItem(string header, RoutedEventHandler click) { var m=new MenuItem{Header=header}; m.Click+=click; return m; }
}
