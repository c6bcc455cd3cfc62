/*
 * Builds the hub's modal WPF dialogs: confirm and info prompts, an About panel, a settings editor
 * and an uninstall prompt. Each window comes from NewWindow, which applies the shared style and
 * the owner and centring rules, and is filled with a StackPanel of Text blocks and buttons. The
 * Build methods return a window that has not been shown, and the matching public methods call
 * ShowDialog on it and then read the outcome. Outcomes come back through captured locals (Show,
 * BuildUninstall), through DialogResult (Settings), or through the window's Tag, which Settings
 * checks after the window closes to decide whether to run the uninstall-all callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LORVARELStudios.Shared;

namespace RallaDex;

public static class Dialogs
{
    /// <summary>Yes/No prompt; `danger` makes the Yes button red.</summary>
    public static bool Confirm(Window? owner, string title, string text, string yesLabel,
                               bool danger = false)
        => Show(owner, title, text, yesLabel, "CANCEL", danger);

    /// <summary>Plain message with a single OK button.</summary>
    public static void Info(Window? owner, string title, string text)
        => Show(owner, title, text, "OK", null, false);

    /// <summary>
    /// Width is fixed by the caller, and height follows the content through SizeToContent.Height.
    /// The window cannot be resized and gets no taskbar entry, so it behaves as a child of whatever
    /// it opens over.
    /// </summary>
    static Window NewWindow(Window? owner, string title, double width)
    {
        var window = new Window
        {
            Title = title,
            Width = width,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = owner?.IsVisible == true
                ? WindowStartupLocation.CenterOwner
                : WindowStartupLocation.CenterScreen,
            Style = Ui.Style("LorvarelWindow"),
            Background = Ui.Res("Panel"),
        };
        // Owner is assigned only when there is one and it is visible: WPF rejects an owner that
        // hasn't been shown, and CenterOwner needs one to centre on.
        if (owner?.IsVisible == true) window.Owner = owner;
        // Called on the window before it is shown, so the title-bar change is in place from the
        // first frame the caller displays.
        Native.DarkTitleBar(window);
        return window;
    }

    /// <summary>
    /// Shared label factory: the brush is a resource key resolved through Ui.Res, text always wraps
    /// and is never trimmed, and only the top margin is set, so callers space rows by passing
    /// `top`. Weight defaults to Normal when none is given.
    /// </summary>
    static TextBlock Text(string text, string brush, double size, double top,
                          FontWeight? weight = null)
        => new()
        {
            Text = text,
            FontSize = size,
            FontWeight = weight ?? FontWeights.Normal,
            Foreground = Ui.Res(brush),
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.None,
            Margin = new(0, top, 0, 0),
        };

    /// <summary>
    /// Blocks until the About window closes. BuildAbout is kept separate so the window can be
    /// constructed without being shown.
    /// </summary>
    public static void About(Window? owner) => BuildAbout(owner).ShowDialog();

    public static Window BuildAbout(Window? owner)
    {
        var window = NewWindow(owner, "About LORVAREL Tools Hub", 380);
        var stack = new StackPanel { Margin = new(28, 28, 28, 24) };

        // The hub's own icon: the largest size in the file rather than whichever
        // one WPF happens to pick, with smoothing on the downscale.
        var icon = new Image
        {
            Source = System.Windows.Media.Imaging.BitmapDecoder.Create(
                new Uri("pack://application:,,,/ralladex.ico"),
                System.Windows.Media.Imaging.BitmapCreateOptions.None,
                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad)
                .Frames.OrderByDescending(f => f.PixelWidth).First(),
            Width = 64, Height = 64, HorizontalAlignment = HorizontalAlignment.Center,
        };
        // The icon above is decoded with BitmapCacheOption.OnLoad, so its frames are fully loaded
        // when the decoder is created. First() throws if the icon resource has no frames.
        RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
        stack.Children.Add(icon);
        // Mutates the TextBlock it is given and returns the same instance, so it can wrap a Text
        // call inline. HorizontalAlignment centres the block in the stack, and TextAlignment
        // centres each wrapped line inside it.
        TextBlock Centre(TextBlock x)
        {
            x.HorizontalAlignment = HorizontalAlignment.Center;
            x.TextAlignment = TextAlignment.Center;
            return x;
        }
        // Text takes no font parameter, so the display font is set on the heading after it is
        // created.
        var heading = Centre(Text("LORVAREL Tools Hub", "Text", 24, 14, FontWeights.SemiBold));
        heading.FontFamily = Ui.Font("UiDisplay");
        stack.Children.Add(heading);
        stack.Children.Add(Centre(Text("Get and run every LORVAREL Studios tool", "Text2", 12.5, 4)));
        stack.Children.Add(Centre(Text($"Version {App.VersionText}", "Text", 13, 20)));
        stack.Children.Add(Centre(Text("By Sam Ellery", "Text2", 13, 4)));
        stack.Children.Add(Centre(Text("LORVAREL Studios", "Dim", 12, 4)));

        var btnWeb = new Button
        {
            Content = "Visit lorvarel-studios.example", Style = Ui.Style("PrimaryButton"),
            Height = 36, Margin = new(0, 22, 0, 0), ToolTip = "https://lorvarel-studios.example",
        };
        // Each link button opens its target through Native.Open when clicked, and its tooltip
        // shows that same target.
        btnWeb.Click += (_, _) => Native.Open("https://lorvarel-studios.example");
        stack.Children.Add(btnWeb);

        var btnDiscord = new Button
        {
            Content = "Join the Discord", Height = 36, Margin = new(0, 8, 0, 0),
            ToolTip = "https://discord.gg/example",
        };
        btnDiscord.Click += (_, _) => Native.Open("https://discord.gg/example");
        stack.Children.Add(btnDiscord);

        var btnKofi = new Button
        {
            Content = "☕ Support on Ko-fi", Height = 36, Margin = new(0, 8, 0, 0),
            ToolTip = "https://ko-fi.com/example",
        };
        btnKofi.Click += (_, _) => Native.Open("https://ko-fi.com/example");
        stack.Children.Add(btnKofi);

        var btnEula = new Button { Content = "License agreement", Height = 36, Margin = new(0, 8, 0, 0) };
        // The About window is passed as the owner, so the license window opens over the About
        // window rather than over the main window.
        btnEula.Click += (_, _) => LorvarelEulaWindow.ShowReadOnly(window, "LORVAREL Tools Hub");
        stack.Children.Add(btnEula);

        // Has no Click handler. IsCancel makes clicking it, or pressing Esc, close the modal About
        // window.
        var btnClose = new Button
        {
            Content = "Close", Height = 36, Margin = new(0, 8, 0, 0),
            IsCancel = true,
        };
        stack.Children.Add(btnClose);

        window.Content = stack;
        return window;
    }

    /// <summary>Settings: the catalog source, shortcuts and uninstall-all live
    /// here.</summary>
    public static bool Settings(Window? owner, HubState state, Action? uninstallAll = null)
    {
        // `uninstallAll` runs only once this modal has closed.
        var window = BuildSettings(owner, state, uninstallAll);
        // True only when the Save handler set DialogResult to true. Cancel, Esc, the close box and
        // the uninstall-all button all give false.
        bool saved = window.ShowDialog() == true;
        // Tag is an object, so Equals compares the string value. On this path DialogResult was
        // false, so any edits to the catalog source or shortcut settings are discarded and never
        // saved.
        if (Equals(window.Tag, "uninstall-all") && uninstallAll != null)
            uninstallAll();
        return saved;
    }

    public static Window BuildSettings(Window? owner, HubState state,
                                       Action? uninstallAll = null)
    {
        var window = NewWindow(owner, "Settings", 560);
        var stack = new StackPanel { Margin = new(26, 22, 26, 22) };
        stack.Children.Add(Text("Settings", "Text", 18, 0, FontWeights.SemiBold));

        stack.Children.Add(Text("Tool catalog", "Text", 13.5, 20, FontWeights.SemiBold));
        stack.Children.Add(Text("Where the Hub reads its list of tools. Leave it on the website " +
                                "unless you're testing a new release.",
                                "Text2", 12.5, 4));
        // An empty or whitespace CatalogSource is shown as the default website catalog. The Save
        // handler turns that default back into null.
        var source = new TextBox
        {
            Text = string.IsNullOrWhiteSpace(state.CatalogSource)
                ? "https://lorvarel-studios.example/tools/catalog.json"
                : state.CatalogSource,
            Margin = new(0, 10, 0, 0),
        };
        stack.Children.Add(source);
        var pickRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new(0, 8, 0, 0),
        };
        var useSite = new Button { Content = "Use the website", Height = 30 };
        // Only the text box changes here. The value reaches state only through Save, where the
        // default URL is stored as null.
        useSite.Click += (_, _) =>
            source.Text = "https://lorvarel-studios.example/tools/catalog.json";
        var pick = new Button
        {
            Content = "Pick a catalog.json…", Height = 30,
            Margin = new(6, 0, 0, 0),
        };
        pick.Click += (_, _) =>
        {
            // The filter accepts a file named catalog.json or any .json file.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Tool catalog|catalog.json;*.json",
                Title = "Pick a catalog.json",
            };
            // The dialog is owned by the settings window. If it is cancelled, the source text
            // stays unchanged.
            if (dialog.ShowDialog(window) == true)
                source.Text = dialog.FileName;
        };
        pickRow.Children.Add(useSite);
        pickRow.Children.Add(pick);
        stack.Children.Add(pickRow);

        stack.Children.Add(Text("Shortcuts", "Text", 13.5, 22, FontWeights.SemiBold));
        // The label is a wrapping TextBlock, so the long sentence wraps within the 560-wide window
        // instead of being clipped.
        var shortcuts = new CheckBox
        {
            Content = new TextBlock
            {
                Text = "Put a desktop shortcut down for every tool I install",
                TextWrapping = TextWrapping.Wrap,
            },
            IsChecked = state.DesktopShortcuts,
            Margin = new(0, 10, 0, 0),
        };
        stack.Children.Add(shortcuts);

        var hubShortcut = new Button
        {
            Content = "Put a LORVAREL Tools Hub shortcut on the desktop",
            Height = 30, Margin = new(0, 12, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // Runs immediately, not on Save, so Cancel does not undo a shortcut that was already made.
        hubShortcut.Click += (_, _) =>
        {
            // MakeHubShortcut returning non-null counts as success. The button is disabled
            // afterwards either way, which allows one attempt each time the dialog is opened.
            var made = Installer.MakeHubShortcut() != null;
            hubShortcut.Content = made ? "Done: it's on your desktop" : "Couldn't make the shortcut";
            hubShortcut.IsEnabled = false;
        };
        stack.Children.Add(hubShortcut);

        stack.Children.Add(Text("Where tools go", "Text", 13.5, 22, FontWeights.SemiBold));
        var pathRow = new DockPanel { Margin = new(0, 6, 0, 0) };
        var open = new Button { Content = "Open", Height = 28, Margin = new(10, 0, 0, 0) };
        open.Click += (_, _) =>
        {
            // Makes sure the tools folder exists before opening it. CreateDirectory does nothing
            // if the folder is already there.
            Directory.CreateDirectory(Installer.ToolsRoot);
            Native.Open(Installer.ToolsRoot);
        };
        // The Open button is docked right and added first, so the path text, added last, fills the
        // remaining width of the DockPanel.
        DockPanel.SetDock(open, Dock.Right);
        pathRow.Children.Add(open);
        var path = Text(Installer.ToolsRoot, "Text2", 12.5, 0);
        path.VerticalAlignment = VerticalAlignment.Center;
        pathRow.Children.Add(path);
        stack.Children.Add(pathRow);

        stack.Children.Add(Text("Uninstall", "Text", 13.5, 22, FontWeights.SemiBold));
        // The count picks the wording. For example, 0 gives the "nothing yet" line, 1 gives the
        // singular sentence, and 3 gives "Remove all 3 tools…".
        int count = state.Installed.Count;
        stack.Children.Add(Text(
            count switch
            {
                0 => "The Hub hasn't installed anything yet.",
                1 => "Remove the tool the Hub put on this PC. " +
                     "(To remove one tool, use Uninstall on its card.)",
                _ => $"Remove all {count} tools the Hub put on this PC in one go. " +
                     "To remove just one, use Uninstall on its card.",
            },
            "Text2", 12.5, 4));
        // Disabled when nothing is installed or when no callback was supplied, since without a
        // callback the button would only close the window.
        var btnUninstallAll = new Button
        {
            Content = "Uninstall all tools…", Height = 30,
            Margin = new(0, 10, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Style = Ui.Style("DangerButton"),
            IsEnabled = count > 0 && uninstallAll != null,
        };
        btnUninstallAll.Click += (_, _) =>
        {
            // Tag must be set before DialogResult, because assigning DialogResult closes the
            // window at once and Settings reads the Tag after ShowDialog returns.
            window.Tag = "uninstall-all";
            window.DialogResult = false;          // close; the caller runs the wipe
        };
        stack.Children.Add(btnUninstallAll);

        stack.Children.Add(Text(
            "The Hub itself is one file, RallaDex.exe: when the tools are gone, " +
            "just delete it.",
            "Dim", 12, 8));

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new(0, 26, 0, 0),
        };
        // IsCancel closes the modal with DialogResult false, which makes Settings return false.
        var btnCancel = new Button { Content = "Cancel", MinWidth = 100, IsCancel = true };
        var btnSave = new Button
        {
            Content = "Save", MinWidth = 110, IsDefault = true,
            Margin = new(8, 0, 0, 0), Style = Ui.Style("PrimaryButton"),
        };
        btnSave.Click += (_, _) =>
        {
            var entered = source.Text.Trim();
            state.CatalogSource = entered.Length == 0
                                  || entered == "https://lorvarel-studios.example/tools/catalog.json"
                ? null : entered;
            state.DesktopShortcuts = shortcuts.IsChecked == true;
            // State is saved before DialogResult is set. Setting DialogResult to true then closes
            // the window and makes Settings return true.
            state.Save();
            window.DialogResult = true;
        };
        buttons.Children.Add(btnCancel);
        buttons.Children.Add(btnSave);
        stack.Children.Add(buttons);

        window.Content = stack;
        return window;
    }

    /// <summary>Uninstall dialog: a checkbox for the tool's settings folder, so
    /// the default removes the program and leaves your settings alone.</summary>
    public static (bool Yes, bool Purge) Uninstall(
        Window owner, string name, IReadOnlyList<string> leftovers, int count = 1)
    {
        // `result` is read only after ShowDialog returns, so it reflects the final button and
        // checkbox state.
        var window = BuildUninstall(owner, name, leftovers, count, out var result);
        window.ShowDialog();
        return result();
    }

    /// <summary>Builds the dialog without showing it.</summary>
    public static Window BuildUninstall(
        Window? owner, string name, IReadOnlyList<string> leftovers, int count,
        out Func<(bool Yes, bool Purge)> result)
    {
        // `yes` and `purge` are captured by the Yes handler and by the `result` closure. Calling
        // `result` reads their values at call time, not at build time.
        bool yes = false;
        CheckBox? purge = null;
        var window = NewWindow(owner, "LORVAREL Tools Hub", 500);
        var stack = new StackPanel { Margin = new(26, 22, 26, 20) };
        stack.Children.Add(Text(
            count > 1 ? $"Uninstall all {count} tools?" : "Uninstall " + name + "?",
            "Text", 16, 0, FontWeights.SemiBold));
        var body = Text(count > 1
            ? "This deletes every tool the Hub installed. Linked tools are only " +
              "unlinked; nothing of theirs is deleted. Tools that are open right now " +
              "are skipped."
            : "This deletes " + name + "'s program from the Hub's tools folder. " +
              "You can get it again any time.", "Text2", 13, 12);
        body.LineHeight = 20;
        stack.Children.Add(body);

        // The purge checkbox exists only when there are leftovers. Otherwise `purge` stays null
        // and Purge comes back false.
        if (leftovers.Count > 0)
        {
            purge = new CheckBox {
                Content = new TextBlock
                {
                    Text = count > 1 ? "Also delete their settings, shortcuts and start-with-Windows entries"
                                     : "Also delete its settings, shortcuts and start-with-Windows entry",
                    TextWrapping = TextWrapping.Wrap,
                },
                Margin = new(0, 18, 0, 0),
            };
            stack.Children.Add(purge);

            // The leftover list is drawn at 0.55 opacity and goes to full opacity while the
            // checkbox is checked.
            var list = new StackPanel { Margin = new(28, 8, 0, 0), Opacity = 0.55 };
            foreach (var p in leftovers)
                list.Children.Add(Text("•  " + p, "Text2", 12, 3));
            list.Children.Add(Text("Leave this off to keep your settings for next time.", "Dim", 12, 8));
            purge.Checked += (_, _) => list.Opacity = 1;
            purge.Unchecked += (_, _) => list.Opacity = 0.55;
            stack.Children.Add(list);
        }

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new(0, 22, 0, 0),
        };

        var btnCancel = new Button { Content = "Cancel", MinWidth = 100, IsCancel = true };
        var btnYes = new Button
        {
            Content = count > 1 ? "Uninstall all" : "Uninstall",
            MinWidth = 110, Margin = new(8, 0, 0, 0),
            Style = Ui.Style("DangerButton"),
        };
        // Only this click sets `yes`. Closing through Cancel, Esc or the close box leaves it
        // false. The button is not IsDefault, so Enter does not press it.
        btnYes.Click += (_, _) => { yes = true; window.Close(); };

        buttons.Children.Add(btnCancel);
        buttons.Children.Add(btnYes);
        stack.Children.Add(buttons);

        window.Content = stack;
        // A null, unchecked or indeterminate checkbox all give Purge false.
        result = () => (yes, purge?.IsChecked == true);
        return window;
    }

    /// <summary>
    /// Builds the prompt and shows it modally before returning. The return value is true only when
    /// the Yes button was clicked.
    /// </summary>
    static bool Show(Window? owner, string title, string text,
                     string yesLabel, string? noLabel, bool danger)
    {
        var window = NewWindow(owner, "LORVAREL Tools Hub", 460);
        var stack = new StackPanel { Margin = new(26, 22, 26, 20) };
        stack.Children.Add(Text(title, "Text", 16, 0, FontWeights.SemiBold));
        var body = Text(text, "Text2", 13, 12);
        body.LineHeight = 20;
        stack.Children.Add(body);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new(0, 22, 0, 0),
        };
        bool result = false;
        // Info passes null for noLabel, so its dialog has a single button.
        if (noLabel != null)
            buttons.Children.Add(new Button { Content = Title(noLabel), MinWidth = 100,
                                              IsCancel = true });

        // With `danger`, the Yes button is not the default button, so Enter does not press it.
        // When there is no No button, the single button also becomes the cancel button, so Esc
        // works on it. Labels go through Title, so "OK" is shown as "Ok".
        var btnYes = new Button
        {
            Content = Title(yesLabel), MinWidth = 110, Margin = new(8, 0, 0, 0),
            IsDefault = !danger,
            IsCancel = noLabel == null,
            Style = Ui.Style(danger ? "DangerButton" : "PrimaryButton"),
        };
        btnYes.Click += (_, _) => { result = true; window.Close(); };
        buttons.Children.Add(btnYes);

        stack.Children.Add(buttons);
        window.Content = stack;
        // Blocks until the window closes. `result` was set by the Yes handler, or stayed false.
        window.ShowDialog();
        return result;
    }

    // Sentence case for button labels: "CANCEL" becomes "Cancel".
    static string Title(string s)
        => s.Length == 0 ? s : char.ToUpper(s[0]) + s[1..].ToLowerInvariant();
}
