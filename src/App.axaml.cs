/*
 * Boots the Avalonia application by loading its XAML, setting up the installer strings, and then
 * opening either the uninstall window or the install window, depending on the mode taken from the
 * command line.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace NLauncher.Installer;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Loads the string tables before either window is constructed.
        InstallerLocalization.Initialize();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            if (Program.UninstallMode)
                desktop.MainWindow = new UninstallWindow();
            else
                desktop.MainWindow = new InstallerWindow();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
