/*
 * Window code-behind that uninstalls from the install path on click, shows progress in a status
 * text, then exits the process on success or allows a retry on failure.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace NLauncher.Installer;

public partial class UninstallWindow : Window
{
    public UninstallWindow()
    {
        InitializeComponent();
    }

    private void OnUninstallClick(object? sender, RoutedEventArgs e)
    {
        // Disabled first so another click cannot start a second run while this one is underway.
        UninstallButton.IsEnabled = false;
        StatusText.Text = "Uninstalling NLauncher...";

        try
        {
            Uninstaller.Run(Uninstaller.GetInstallPath());
            StatusText.Text = "NLauncher has been uninstalled. This window will close shortly.";

            // Exit waits two seconds on the UI dispatcher so the success message stays readable.
            var timer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            timer.Tick += (_, _) => {
                timer.Stop();
                Environment.Exit(0);
            };
            timer.Start();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Uninstall failed: " + ex.Message;
            UninstallButton.IsEnabled = true;
        }
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
