/*
 * Runs the installer's main window. The constructor detects an existing install and fills the path
 * box and labels; once the window has opened, a modal language dialog either closes this window or
 * sets the language, and the labels are redrawn. Install passes the channel, the path and the two
 * component choices to LauncherInstaller. Progress goes to the status text and the bar, and the
 * install ends as complete, component-failed or failed.
 */
using System.Net.Http;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace NLauncher.Installer;

public partial class InstallerWindow : Window
{
    /// <summary>
    /// Set once in the constructor and read on every relabel, so the existing-install notice
    /// survives a language change.
    /// </summary>
    private readonly bool existingInstall;

    public InstallerWindow()
    {
        InitializeComponent();

        (existingInstall, var installPath) = InstallConstants.DetectExistingInstall();
        InstallPathBox.Text = installPath;
        // InstallGlfwAsync only works on Linux, so the choice is offered nowhere else.
        GlfwCheckBox.IsVisible = OperatingSystem.IsLinux();
        ApplyLocalization();

        // The language dialog waits for Opened, so it appears only once this window is on screen
        // and can be its owner.
        Opened += OnOpened;
    }

    private async void OnOpened(object? sender, EventArgs e)
    {
        var languageWindow = new LanguageSelectWindow();
        await languageWindow.ShowDialog(this);

        // Close in the language dialog ends the program.
        if (!languageWindow.Continued)
        {
            Close();
            return;
        }

        // A null code after Continue keeps the current language, and the labels are redrawn
        // anyway.
        if (languageWindow.SelectedLanguageCode != null)
            InstallerLocalization.SetLanguage(languageWindow.SelectedLanguageCode);
        ApplyLocalization();
    }

    private void ApplyLocalization()
    {
        Title = InstallerLocalization.Get("installer.title");
        TitleText.Text = InstallerLocalization.Get("installer.title");
        DescriptionText.Text = InstallerLocalization.Get("installer.description", Program.Channel);
        InstallPathLabel.Text = InstallerLocalization.Get("installer.install_path");
        // The empty string blanks the notice when no install was detected.
        ExistingInstallText.Text = existingInstall ? InstallerLocalization.Get("installer.existing_install") : "";
        OptionalComponentsLabel.Text = InstallerLocalization.Get("installer.optional_components");
        JsIntelliSenseCheckBox.Content = InstallerLocalization.Get("installer.js_intellisense");
        GlfwCheckBox.Content = InstallerLocalization.Get("installer.glfw");
        InstallButton.Content = InstallerLocalization.Get("installer.install");
        CloseButton.Content = InstallerLocalization.Get("installer.close");
    }

    private async void OnInstallClick(object? sender, RoutedEventArgs e)
    {
        // Blocks a second run during this one; the catch re-enables it so a failed install can be
        // retried.
        InstallButton.IsEnabled = false;
        // Progress created on the UI thread posts each report back to it, so the handler can set
        // controls; a fraction of 0.25 shows as 25 on the bar.
        var progress = new Progress<(string step, double progress)>(report =>
        {
            StatusText.Text = report.step;
            InstallProgress.Value = report.progress * 100;
        });

        try
        {
            // Disposed when the try block ends, after InstallAsync has finished with it.
            using var httpClient = new HttpClient();
            var componentsInstalled = await new LauncherInstaller(httpClient).InstallAsync(
                Program.Channel,
                InstallPathBox.Text ?? "",
                JsIntelliSenseCheckBox.IsChecked == true,
                GlfwCheckBox.IsChecked == true,
                progress);
            // False means an optional component failed. In both outcomes the button stays
            // disabled.
            StatusText.Text = InstallerLocalization.Get(componentsInstalled
                ? "installer.install_complete"
                : "installer.install_component_failed");
        }
        catch (Exception ex)
        {
            StatusText.Text = InstallerLocalization.Get("installer.install_failed", ex.Message);
            InstallButton.IsEnabled = true;
        }
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
