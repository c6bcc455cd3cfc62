using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace RallaDex;

/// <summary>
/// The Hub's one window: a card per tool, the selected one in the panel beside them, and each
/// ToolCommand carried out through the Installer. Cards are drawn once, so every change redraws
/// them all.
/// </summary>
public partial class MainWindow : Window
{
    readonly HubState _state = HubState.Load();
    readonly Dictionary<string, ToolJob> _jobs = [];
    readonly Dictionary<string, ToolCard> _cards = [];
    Catalog? _catalog;
    string? _selected;

    public MainWindow()
    {
        InitializeComponent();
        Native.DarkTitleBar(this);
        // Whether a tool is running goes stale while the person is elsewhere.
        Activated += (_, _) => Refresh();
        Loaded += async (_, _) =>
        {
            // The Hub's own shortcut is put back only where one exists but opens another copy.
            if (File.Exists(Installer.HubShortcutPath) && !Installer.HubShortcutCurrent()) Installer.MakeHubShortcut();
            await LoadCatalogAsync();
        };
    }

    async Task LoadCatalogAsync()
    {
        try
        {
            _catalog = await Catalogs.LoadAsync(_state.CatalogSource);
            Notice.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // The installed tools still show, from Hub.json alone.
            _catalog = null;
            Notice.Text = "Couldn't read the tool catalog from " + (_state.CatalogSource ?? Catalogs.Website) + ": " + ex.Message;
            Notice.Visibility = Visibility.Visible;
        }
        Refresh();
    }

    void Refresh()
    {
        var views = ToolView.All(_catalog, _state, _jobs);
        _selected ??= views.FirstOrDefault()?.Id;
        Cards.Children.Clear();
        _cards.Clear();
        foreach (var v in views)
        {
            var card = new ToolCard(v, v.Id == _selected, x => { _selected = x.Id; Refresh(); }, Command);
            _cards[v.Id] = card;
            Cards.Children.Add(card);
        }
        ShowDetails(views.FirstOrDefault(v => v.Id == _selected));
    }

    /// The selected tool, larger: its wash and logo, name, tagline, the card's grey line and the big button.
    void ShowDetails(ToolView? v)
    {
        if (v == null) { Details.Child = null; return; }
        var header = new Grid { Height = 170, Background = Ui.HeaderWash(v.Accent, 1.4) };
        var pic = Ui.Picture(v, 96);
        pic.HorizontalAlignment = HorizontalAlignment.Left;
        pic.VerticalAlignment = VerticalAlignment.Bottom;
        pic.Margin = new Thickness(24, 0, 0, 12);
        header.Children.Add(pic);

        var body = new StackPanel { Margin = new Thickness(24, 16, 24, 24) };
        body.Children.Add(new TextBlock { Text = v.Name, FontFamily = Ui.Font("UiDisplay"), FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = Ui.Res("Text"), TextWrapping = TextWrapping.Wrap });
        body.Children.Add(new TextBlock { Text = v.Info?.Tagline ?? "", FontSize = 13.5, Foreground = Ui.Res("Text2"), TextWrapping = TextWrapping.Wrap, LineHeight = 20, Margin = new Thickness(0, 8, 0, 0) });
        body.Children.Add(new TextBlock { Text = Ui.Meta(v), FontSize = 12, Foreground = Ui.Res("Dim"), Margin = new Thickness(0, 12, 0, 0) });
        var action = Ui.ActionButton(v, x => Command(x, ToolCommand.Action), big: true);
        action.HorizontalAlignment = HorizontalAlignment.Left;
        action.Margin = new Thickness(0, 20, 0, 0);
        body.Children.Add(action);

        var stack = new StackPanel();
        stack.Children.Add(header);
        stack.Children.Add(body);
        Details.Child = stack;
    }

    async void Command(ToolView v, ToolCommand command)
    {
        var installed = v.Installed;
        try
        {
            switch (command)
            {
                // Get, Update and Repair: the same labels Ui.ActionButton chose.
                case ToolCommand.Action when v.Status is ToolStatus.Get or ToolStatus.Update
                        || v.Status == ToolStatus.Broken && installed is { Linked: false } && v.Info?.Downloadable == true:
                    await InstallAsync(v);
                    break;
                // "Run" and "Open again". A no to Windows' own question needs no word from us.
                case ToolCommand.Action when v.Status == ToolStatus.Installed:
                    Installer.Launch(installed!);
                    break;
                // "Link my copy…", "Find it…" and "Change link…".
                case ToolCommand.Action when v.Status is ToolStatus.Link or ToolStatus.Broken:
                case ToolCommand.Relink:
                    if (PickProgram(v.Name) is { } file) Installer.Link(InfoOf(v), file, _state);
                    break;
                case ToolCommand.Cancel:
                    if (_jobs.TryGetValue(v.Id, out var job)) job.Cancel.Cancel();
                    break;
                case ToolCommand.OpenFolder:
                    Native.Open(installed!.Folder);
                    break;
                case ToolCommand.Shortcut:
                    if (installed!.Shortcut != null && File.Exists(installed.Shortcut)) { File.Delete(installed.Shortcut); installed.Shortcut = null; }
                    else if ((installed.Shortcut = Installer.MakeShortcut(installed)) == null)
                        Dialogs.Info(this, "No shortcut", "Windows wouldn't make a desktop shortcut for " + installed.Name + ".");
                    _state.Save();
                    break;
                case ToolCommand.Remove when installed!.Linked:
                    if (Dialogs.Confirm(this, "Unlink " + installed.Name + "?",
                            "The Hub forgets where " + installed.Name + " is. The program itself stays on this PC.", "Unlink"))
                        Installer.Uninstall(installed, _state);
                    break;
                case ToolCommand.Remove:
                    var (yes, purge) = Dialogs.Uninstall(this, installed.Name, Installer.FindLeftovers(installed).Select(l => l.Description).ToList());
                    if (yes) ShowStuck(Installer.Uninstall(installed, _state, purge));
                    break;
            }
        }
        catch (Exception ex)
        {
            Dialogs.Info(this, "That didn't work", ex.Message);
        }
        Refresh();
    }

    /// Runs as the tool's job: its card shows the progress, and Cancel on it ends the job quietly.
    async Task InstallAsync(ToolView v)
    {
        var job = new ToolJob();
        _jobs[v.Id] = job;
        Refresh();
        var progress = new Progress<InstallProgress>(p =>
        {
            job.Progress = p;
            if (_cards.TryGetValue(v.Id, out var card)) card.ShowProgress(p);
        });
        try { await Installer.InstallAsync(_catalog!, v.Info!, _state, progress, job.Cancel.Token); }
        catch (OperationCanceledException) when (job.Cancel.IsCancellationRequested) { }
        finally
        {
            _jobs.Remove(v.Id);
            job.Cancel.Dispose();
        }
    }

    string? PickProgram(string name)
    {
        var dialog = new OpenFileDialog { Title = "Where is " + name + "?", Filter = "Programs|*.exe" };
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    /// A tool gone from the catalog is linked again under what its record knows.
    static ToolInfo InfoOf(ToolView v) =>
        v.Info ?? new ToolInfo { Id = v.Id, Name = v.Name, Accent = v.Installed!.Accent, Leftovers = v.Installed.Leftovers };

    void ShowStuck(List<string> stuck)
    {
        if (stuck.Count > 0) Dialogs.Info(this, "Some things couldn't be removed", string.Join("\n", stuck));
    }

    /// From Settings: every tool at once, skipping those that are open.
    void UninstallAll()
    {
        var tools = _state.Installed.Values.ToList();
        var leftovers = tools.SelectMany(Installer.FindLeftovers).Select(l => l.Description).ToList();
        var (yes, purge) = Dialogs.Uninstall(this, tools[0].Name, leftovers, tools.Count);
        if (!yes) return;
        var stuck = new List<string>();
        foreach (var tool in tools.Where(t => !Installer.IsRunning(t)))
        {
            try { stuck.AddRange(Installer.Uninstall(tool, _state, purge)); }
            catch (Exception ex) { stuck.Add(tool.Name + ": " + ex.Message); }
        }
        ShowStuck(stuck);
        Refresh();
    }

    async void Settings_Click(object sender, RoutedEventArgs e)
    {
        // The catalog's source may have changed.
        if (Dialogs.Settings(this, _state, UninstallAll)) await LoadCatalogAsync();
    }

    void About_Click(object sender, RoutedEventArgs e) => Dialogs.About(this);
}
