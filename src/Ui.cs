using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace RallaDex;

/// Small helpers used while building cards and the details panel. The look itself
/// lives in the XAML resource dictionaries (styles, templates, brushes).
public static class Ui
{
    /// <summary>
    /// A missing key yields null, while a resource of another type throws InvalidCastException.
    /// </summary>
    public static Brush Res(string key) => (Brush)Application.Current.Resources[key];
    public static Style Style(string key) => (Style)Application.Current.Resources[key];
    public static FontFamily Font(string key) => (FontFamily)Application.Current.Resources[key];

    public static Color ParseColor(string hex)
    {
        // Null falls back to the same grey the catch returns for any string the converter rejects.
        try { return (Color)ColorConverter.ConvertFromString(hex ?? "#A8A8B2"); }
        catch { return Color.FromRgb(0xA8, 0xA8, 0xB2); }
    }

    /// Same color at a different opacity.
    public static Color WithAlpha(Color c, double a) =>
        Color.FromArgb((byte)Math.Round(255 * a), c.R, c.G, c.B);

    /// The accent "wash" sweeping across a tool's header – a gradient from a soft
    /// tint fading to nothing.
    public static Brush HeaderWash(Color accent, double strength = 1.0)
    {
        // The wash runs diagonally from the top-left. At strength 1 the alphas are 107, 31 and 0
        // of 255. Keep strength at or below about 2.38 so that 0.42 × strength stays within 1.
        var b = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0), EndPoint = new Point(1, 1),
            GradientStops = new GradientStopCollection
            {
                new GradientStop(WithAlpha(accent, 0.42 * strength), 0),
                new GradientStop(WithAlpha(accent, 0.12 * strength), 0.55),
                new GradientStop(WithAlpha(accent, 0),                1),
            },
        };
        // Once frozen, the brush can't be changed and can be shared across threads.
        b.Freeze();
        return b;
    }

    /// The tool's logo, else its initials in the accent color – at a fixed square size.
    public static FrameworkElement Picture(ToolView v, double size)
    {
        // The shadow scales with the picture: at size 64 the blur is 16 and the depth is about
        // 2.7.
        var shadow = new DropShadowEffect { Color = Colors.Black, BlurRadius = size / 4, ShadowDepth = size / 24, Opacity = 0.5 };
        if (v.Icon != null)
        {
            var img = new Image { Source = v.Icon, Width = size, Height = size, Effect = shadow };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            return img;
        }

        // Skips the word LORVAREL in any case and takes the first letters of the next two words, so
        // "LORVAREL Disk Cleaner" gives "DC". A name with no other word shows "?".
        var initials = string.Concat(v.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => !w.Equals("LORVAREL", StringComparison.OrdinalIgnoreCase))
            .Take(2).Select(w => char.ToUpperInvariant(w[0])));
        // At size 64 the corners are about 14 and the border about 2.3. Below size 42 the border
        // stays at its 1.5 minimum.
        return new Border
        {
            Width = size, Height = size,
            CornerRadius = new CornerRadius(size * 0.22),
            Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x22)),
            BorderBrush = new SolidColorBrush(v.Accent),
            BorderThickness = new Thickness(Math.Max(1.5, size / 28)),
            Effect = shadow,
            Child = new TextBlock
            {
                Text = initials.Length > 0 ? initials : "?",
                FontFamily = Font("UiDisplay"), FontSize = size * 0.36,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(v.Accent),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
    }

    /// The little status label in the corner of the header, or nothing.
    public static FrameworkElement Chip(ToolView v)
    {
        (string text, string fg, string bg)? spec = v.Status switch
        {
            ToolStatus.Update    => ("UPDATE",        "Info",  "InfoSoft"),
            ToolStatus.Broken    => ("MISSING",       "Bad",   "BadSoft"),
            ToolStatus.Link      => ("PC ONLY",       "Warn",  "WarnSoft"),
            ToolStatus.Soon      => ("COMING SOON",  "Text2", "AccentSoft"),
            ToolStatus.Installed =>
                v.Running ? ("RUNNING", "Good", "GoodSoft")
                          : (v.Installed!.Linked ? ("LINKED", "Good", "GoodSoft") : ("INSTALLED", "Good", "GoodSoft")),
            _ => null,
        };
        // Get and Working fall to the null arm, so callers must check before adding the result.
        if (spec is null) return null;
        var (text, fg, bg) = spec.Value;
        return new Border
        {
            Background = Res(bg), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(9, 3, 9, 3),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock { Text = text, FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = Res(fg) },
        };
    }

    /// The button for a tool and what it is in. It sits on both the card and the
    /// details panel (big = that one). onClick asks for ToolCommand.Action.
    public static Button ActionButton(ToolView v, Action<ToolView> onClick, bool big = false)
    {
        // Only Working and the default arm give a disabled button. Broken offers "Repair" only for
        // a non-linked copy whose entry is downloadable. The card menu repeats this choice.
        var (label, key, active) = v.Status switch
        {
            ToolStatus.Get       => ("Get",         "PrimaryButton", true),
            ToolStatus.Installed => (v.Running ? "Open again" : "Run", "RunButton", true),
            ToolStatus.Update    => ("Update",      "UpdateButton", true),
            ToolStatus.Link      => ("Link my copy…", "BaseButton", true),
            ToolStatus.Broken    => (v.Installed is { Linked: false } && v.Info?.Downloadable == true ? "Repair" : "Find it…", "PrimaryButton", true),
            ToolStatus.Working   => ("Working…",    "BaseButton", false),
            _                    => ("Coming soon", "BaseButton", false),
        };
        if (v.Status == ToolStatus.Installed && v.Running && !big) label = "Run"; // panel says "Open again"
        var b = new Button { Content = label, Style = Style(key), IsEnabled = active };
        b.MinWidth = big ? 150 : 88;
        b.Height = big ? 38 : 32;
        b.FontSize = big ? 14 : 13;
        b.Click += (_, e) => { e.Handled = true; onClick(v); };
        return b;
    }

    /// The one-line progress text for a job.
    public static string ProgressText(InstallProgress p) =>
        p.Stage == "Downloading"
            ? p.Total > 0 ? $"Downloading {p.Fraction * 100:0}%  ·  {Catalogs.Size(p.Done)} of {Catalogs.Size(p.Total)}"
                          : $"Downloading… {Catalogs.Size(p.Done)}"
            : p.Stage + "…";

    /// The small grey line on a card – version, size or linked copy.
    public static string Meta(ToolView v)
    {
        var parts = new List<string>();
        // Link and Soon return before any version or size is gathered.
        if (v.Status == ToolStatus.Link) return "Not downloadable yet";
        if (v.Status == ToolStatus.Soon) return "";
        if (v.Installed is { Linked: true }) parts.Add("Linked copy");
        else if (v.Installed != null) parts.Add("v" + v.Installed.Version);
        else if (v.Info != null) parts.Add("v" + v.Info.Version);
        // The size shows only for a tool not on this PC whose download size is known.
        if (v.Installed == null && v.Info?.Download is { Size: > 0 } d) parts.Add(Catalogs.Size(d.Size));
        // Relies on Info being set for Update. For example, 1.2 installed with 1.3 out reads "v1.2
        // ·  v1.3 out".
        if (v.Status == ToolStatus.Update) parts.Add("v" + v.Info!.Version + " out");
        return string.Join("  ·  ", parts);
    }
}
