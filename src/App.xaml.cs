namespace RallaDex;

/// The Hub's own folder and version. No WPF here: App.xaml brings the Application side, and
/// the tests compile this file on its own.
public partial class App
{
    /// <summary>
    /// %LOCALAPPDATA%\LORVAREL Studios\Tools Hub: Hub.json, the tools and the downloads. It sits
    /// inside the maker's folder, which is why Installer's purge guard keeps away from it.
    /// </summary>
    public static string DataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LORVAREL Studios", "Tools Hub");

    /// "1.0.0", from the Version in RallaDex.csproj.
    public static string VersionText => typeof(App).Assembly.GetName().Version?.ToString(3) ?? "";
}
