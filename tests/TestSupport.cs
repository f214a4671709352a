using System.Formats.Tar;
using System.IO.Compression;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using NLauncher.Installer;

// Tests change HOME and the current language, which are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AvaloniaTestApplication(typeof(NLauncher.Installer.Tests.TestSupport))]

namespace NLauncher.Installer.Tests;

public static class TestSupport
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Points HOME, and with it the install, data and desktop folders, at a new folder.</summary>
    public static string NewHome()
    {
        var home = Directory.CreateTempSubdirectory("nlauncher-home-").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        return home;
    }

    public static string DesktopEntry(string home) => Path.Combine(home, ".local", "share", "applications", "nlauncher.desktop");
    public static string MimePackage(string home) => Path.Combine(home, ".local", "share", "mime", "packages", "nlauncher.xml");

    public static void CreateEmptyFiles(params string[] files)
    {
        foreach (var file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, "");
        }
    }

    public static void Click(Window window, string buttonName)
        => window.FindControl<Button>(buttonName)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Chooses a language in the dialog as a user does, through its list.</summary>
    public static void ChooseLanguage(LanguageSelectWindow dialog, string code)
    {
        var list = dialog.FindControl<ComboBox>("LanguageComboBox")!;
        list.SelectedItem = list.Items.Cast<InstallerLanguage>().First(l => l.Code == code);
    }

    /// <summary>A tar.gz of a folder's contents, as the download servers serve them.</summary>
    public static byte[] TarGz(string folder)
    {
        using var bytes = new MemoryStream();
        using (var gzip = new GZipStream(bytes, CompressionLevel.Fastest))
            TarFile.CreateFromDirectory(folder, gzip, includeBaseDirectory: false);
        return bytes.ToArray();
    }
}

public sealed class ProgressRecorder : IProgress<(string step, double progress)>
{
    public List<(string step, double progress)> Reports { get; } = new();
    public void Report((string step, double progress) value) => Reports.Add(value);
}
