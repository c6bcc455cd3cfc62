/*
 * Builds one clickable tile for a tool from a ToolView. The tile has a tinted header with the logo
 * and status chip, the tool's name and tagline, and a bottom row. That row shows download progress
 * while a job runs, and otherwise the meta text and an action button. Clicking the tile calls
 * onSelect, while buttons and menu items pass a ToolCommand to the command callback so the caller
 * does the work. The whole tree is built once in the constructor; during a job, ShowProgress
 * updates the bar and its text in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Brush = System.Windows.Media.Brush;

namespace RallaDex;

/// What someone wants done with a card – by its main button or from its menu.
public enum ToolCommand { Action, Cancel, OpenFolder, Shortcut, Remove, Relink }

public sealed class ToolCard : Border
{
    private readonly Action<ToolView> _onSelect;
    private readonly Action<ToolView, ToolCommand> _command;
    /// <summary>
    /// Set only when the card was built with a running job; otherwise both stay null and
    /// ShowProgress does nothing.
    /// </summary>
    private ProgressBar? _bar;
    private TextBlock? _barText;
    /// <summary>
    /// Fixed when the card is constructed; PaintBorder reads it again each time the mouse enters or
    /// leaves.
    /// </summary>
    private bool _selected;
    private ToolView _view;
    public string Id => _view.Id;

    public ToolCard(ToolView view, bool selected, Action<ToolView> onSelect, Action<ToolView, ToolCommand> command)
    {
        _view = view;
        _onSelect = onSelect;
        _command = command;
        _selected = selected;
        Width = 300; Height = 236; Margin = new Thickness(6);
        CornerRadius = new CornerRadius(12);
        Background = Ui.Res("Panel");
        BorderThickness = new Thickness(1.5);
        Cursor = System.Windows.Input.Cursors.Hand;
        SnapsToDevicePixels = true;
        Effect = (Effect)System.Windows.Application.Current.Resources["CardShadow"];
        MouseLeftButtonUp += (_, _) => _onSelect(_view);
        // The event is marked handled only when a menu actually opens, so right clicks on tools
        // that are not installed, or are busy, keep bubbling.
        MouseRightButtonUp += (_, e) =>
        {
            var menu = BuildMenu();
            if (menu == null) return;
            e.Handled = true;
            menu.PlacementTarget = this;
            // Opens at the cursor, unlike the "more" button, which opens its menu below the
            // button.
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            menu.IsOpen = true;
        };
        MouseEnter += (_, _) => PaintBorder();
        MouseLeave += (_, _) => PaintBorder();
        Build();
    }

    private void PaintBorder()
    {
        // Selection wins over hover. The accent at 0.9 opacity becomes alpha 230 through
        // WithAlpha's rounding of 229.5.
        BorderBrush = _selected ? new SolidColorBrush(Ui.WithAlpha(_view.Accent, 0.9))
                     : IsMouseOver ? Ui.Res("LineHi") : Ui.Res("Line");
    }

    private void Build()
    {
        var v = _view;
        PaintBorder();

        var grid = new Grid();
        // Three rows: a fixed 104 header, a star row that takes whatever height the 236-high card
        // leaves, and an auto-sized bottom row.
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(104) });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // The tool's own colors, soft and seamless behind its logo.
        var header = new Grid { Background = Ui.HeaderWash(v.Accent) };
        var pic = Ui.Picture(v, 64);
        pic.HorizontalAlignment = HorizontalAlignment.Left;
        pic.VerticalAlignment = VerticalAlignment.Bottom;
        pic.Margin = new Thickness(20, 0, 0, 4);
        header.Children.Add(pic);
        var chip = Ui.Chip(v);
        if (chip != null)
        {
            chip.HorizontalAlignment = HorizontalAlignment.Right;
            chip.Margin = new Thickness(0, 14, 14, 0);
            header.Children.Add(chip);
        }
        var headerHost = new Border { CornerRadius = new CornerRadius(11, 11, 0, 0), Child = header, ClipToBounds = true };
        headerHost.Background = System.Windows.Media.Brushes.Transparent;
        grid.Children.Add(headerHost);

        // Name and a line about what it does.
        var text = new StackPanel { Margin = new Thickness(20, 12, 20, 0) };
        text.Children.Add(new TextBlock { Text = v.Name, FontFamily = Ui.Font("UiDisplay"), FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = Ui.Res("Text") });
        text.Children.Add(new TextBlock
        {
            Text = v.Info?.Tagline ?? "",
            FontSize = 12.5, Foreground = Ui.Res("Text2"), TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxHeight = 36, LineHeight = 18, Margin = new Thickness(0, 4, 0, 0),
        });
        Grid.SetRow(text, 1);
        grid.Children.Add(text);

        // Bottom: size / version on the left, action on the right.
        FrameworkElement bottom;
        // A running job replaces the meta text, the action button and the "more" button, so the
        // only control left on the card is Cancel.
        if (v.Job != null)
        {
            var p = new StackPanel { Margin = new Thickness(20, 0, 16, 18) };
            var nameRow = new Grid();
            _barText = new TextBlock { FontSize = 12, Foreground = Ui.Res("Text2"), VerticalAlignment = VerticalAlignment.Center };
            nameRow.Children.Add(_barText);
            var cancel = new Button { Content = "Cancel", Style = Ui.Style("LinkButton"), FontSize = 12, HorizontalAlignment = HorizontalAlignment.Right };
            cancel.Click += (_, e) => { e.Handled = true; _command(_view, ToolCommand.Cancel); };
            nameRow.Children.Add(cancel);
            p.Children.Add(nameRow);
            _bar = new ProgressBar { Margin = new Thickness(0, 6, 4, 0), Foreground = new SolidColorBrush(v.Accent) };
            p.Children.Add(_bar);
            bottom = p;
            // Fills the bar from the job's current state so it is correct before the first outside
            // update arrives.
            ShowProgress(v.Job.Progress);
        }
        else
        {
            var row = new Grid { Margin = new Thickness(20, 0, 16, 16) };
            row.Children.Add(new TextBlock
            {
                Text = Ui.Meta(v), FontSize = 12, Foreground = Ui.Res("Dim"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 100, 0),
            });
            var right = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // The "more" button appears only for installed tools, the same case in which BuildMenu
            // returns a menu.
            if (v.Installed != null)
            {
                var more = new Button { Content = "\uE712", Style = Ui.Style("IconButton"), Width = 32, Height = 32, Margin = new Thickness(0, 0, 6, 0), ToolTip = "More: open folder, shortcut, uninstall" };
                more.Click += (_, e) =>
                {
                    e.Handled = true;
                    var menu = BuildMenu();
                    if (menu == null) return;
                    menu.PlacementTarget = more;
                    menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                    menu.IsOpen = true;
                };
                right.Children.Add(more);
            }
            right.Children.Add(Ui.ActionButton(v, x => _command(x, ToolCommand.Action)));
            row.Children.Add(right);
            bottom = row;
        }
        Grid.SetRow(bottom, 2);
        grid.Children.Add(bottom);
        Child = grid;
    }

    /// Everything you can do to a tool that is in your folder.
    private ContextMenu? BuildMenu()
    {
        var v = _view;
        var installed = v.Installed;
        // Returns null when the tool is not installed or a job is running; both menu openers then
        // show nothing.
        if (installed == null || v.Job != null) return null;
        var menu = new ContextMenu();
        void Add(string label, ToolCommand cmd, bool enabled = true)
        {
            var item = new MenuItem { Header = label, IsEnabled = enabled };
            item.Click += (_, _) => _command(v, cmd);
            menu.Items.Add(item);
        }
        // Every main label sends Action. For Broken, a linked copy, or a tool not marked
        // Downloadable, gives "Find it…", and a downloaded copy of a downloadable tool gives
        // "Repair". Any status other than Update or Broken gives "Run".
        var main = v.Status switch { ToolStatus.Update => "Update", ToolStatus.Broken => (installed.Linked || v.Info?.Downloadable != true) ? "Find it…" : "Repair", _ => "Run" };
        Add(main, ToolCommand.Action);
        menu.Items.Add(new Separator());
        // Disabled, not hidden, when the install folder no longer exists on disk.
        Add("Open folder", ToolCommand.OpenFolder, Directory.Exists(installed.Folder));
        // Offered only when Installer.Exists is true for the install. The label depends on whether
        // the stored shortcut path exists as a file, and both labels send Shortcut.
        if (Installer.Exists(installed)) Add(installed.Shortcut != null && File.Exists(installed.Shortcut) ? "Remove desktop shortcut" : "Add desktop shortcut", ToolCommand.Shortcut);
        if (installed.Linked) Add("Change link…", ToolCommand.Relink);
        menu.Items.Add(new Separator());
        // Both labels send Remove; only the wording differs between linked copies and installed
        // ones.
        Add(installed.Linked ? "Unlink" : "Uninstall…", ToolCommand.Remove);
        return menu;
    }

    /// Update this card while it is downloading (no full re-draw on every step).
    public void ShowProgress(InstallProgress p)
    {
        if (_bar == null || _barText == null) return;
        // Keeps the text before the first "  ·  " separator, so "Downloading 42%  ·  x of y" shows
        // just "Downloading 42%". Stages other than downloading have no separator and show whole.
        _barText.Text = Ui.ProgressText(p).Split("  ·  ")[0];
        // A negative Fraction means the total is unknown, so the bar animates instead of showing a
        // value.
        if (p.Fraction < 0) { _bar.IsIndeterminate = true; return; }
        _bar.IsIndeterminate = false;
        // With Maximum 1, Fraction maps directly to the fill: 0.42 fills 42% of the bar.
        _bar.Maximum = 1;
        _bar.Value = p.Fraction;
    }
}
