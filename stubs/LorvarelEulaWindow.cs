using System.Windows;
using System.Windows.Controls;

namespace LORVARELStudios.Shared;

/// <summary>
/// STAND-IN for the licence window of the maker's shared library, which is not to be had here.
/// It shows a plain read-only window over its owner with a Close button; the real agreement text
/// comes with that library.
/// </summary>
public static class LorvarelEulaWindow
{
    public static void ShowReadOnly(Window owner, string productName)
    {
        var close = new Button { Content = "Close", IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 100, Margin = new(0, 18, 0, 0) };
        var text = new TextBox
        {
            Text = "The licence agreement for " + productName + " comes with LORVAREL Studios' shared library.",
            IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Height = 240,
        };
        var stack = new StackPanel { Margin = new(24) };
        stack.Children.Add(text);
        stack.Children.Add(close);
        var window = new Window
        {
            Title = productName, Owner = owner, Width = 480, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false, Content = stack,
        };
        window.ShowDialog();
    }
}
