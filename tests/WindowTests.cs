/*
 * Headless Avalonia tests of the language dialog, the installer window and the uninstall window,
 * driven through named controls by Click and ChooseLanguage. Dispatcher.UIThread.RunJobs runs
 * queued UI work, so InstallerWindow's awaited dialog continuation finishes before the asserts.
 * The retry test starts a real install with nothing prepared for it, then polls until the button
 * is enabled again.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using NLauncher.Installer;
using static NLauncher.Installer.Tests.TestSupport;

namespace NLauncher.Installer.Tests;

public class WindowTests
{
    [AvaloniaFact]
    public void LanguageWindowListsNativeNamesAndRelabelsOnAChoice()
    {
        InstallerLocalization.SetLanguage("en_us");
        var dialog = new LanguageSelectWindow();
        dialog.Show();

        var list = dialog.FindControl<ComboBox>("LanguageComboBox")!;
        // The items display native names, whatever the current language is.
        Assert.Equal(["English", "Deutsch"], list.Items.Select(item => item!.ToString()).Distinct());
        ChooseLanguage(dialog, "de_de");
        // A choice relabels the dialog at once, before Continue.
        Assert.Equal("Weiter", dialog.FindControl<Button>("ContinueButton")!.Content);

        Click(dialog, "ContinueButton");
        Assert.True(dialog.Continued);
        Assert.Equal("de_de", dialog.SelectedLanguageCode);
    }

    [AvaloniaFact]
    public void LanguageWindowCloseDoesNotContinue()
    {
        var dialog = new LanguageSelectWindow();
        dialog.Show();
        Click(dialog, "CloseButton");
        Assert.False(dialog.Continued);
        // Close leaves no language code.
        Assert.Null(dialog.SelectedLanguageCode);
    }

    [AvaloniaFact]
    public void InstallerWindowShowsTheDetectedInstallInTheLanguageChosenInItsDialog()
    {
        var home = NewHome();
        var installPath = Path.Combine(home, ".local", "share", "NLauncher");
        // The executable alone, at HOME/.local/share/NLauncher, is enough for the window to detect
        // an existing install.
        CreateEmptyFiles(Path.Combine(installPath, InstallConstants.ExecutableName));
        InstallerLocalization.SetLanguage("en_us");

        var window = new InstallerWindow();
        window.Show();
        // Show raised Opened, so the language dialog is the only owned window.
        var dialog = Assert.IsType<LanguageSelectWindow>(Assert.Single(window.OwnedWindows));
        ChooseLanguage(dialog, "de_de");
        Click(dialog, "ContinueButton");
        // Lets the awaited ShowDialog in OnOpened resume, apply German and relabel.
        Dispatcher.UIThread.RunJobs();

        Assert.True(window.IsVisible);
        Assert.Equal(installPath, window.FindControl<TextBox>("InstallPathBox")!.Text);
        Assert.Equal("Installieren", window.FindControl<Button>("InstallButton")!.Content);
        Assert.Equal(InstallerLocalization.Get("installer.existing_install"),
                     window.FindControl<TextBlock>("ExistingInstallText")!.Text);
    }

    [AvaloniaFact]
    public void ClosingTheLanguageDialogEndsTheInstaller()
    {
        NewHome();
        var window = new InstallerWindow();
        window.Show();
        // Close in the dialog closes the installer window once the queued continuation runs.
        Click(Assert.IsType<LanguageSelectWindow>(Assert.Single(window.OwnedWindows)), "CloseButton");
        Dispatcher.UIThread.RunJobs();
        Assert.False(window.IsVisible);
    }

    [AvaloniaFact]
    public async Task AnInstallThatCannotReachTheReleaseServerShowsTheErrorAndCanBeRetried()
    {
        NewHome();
        InstallerLocalization.SetLanguage("en_us");
        var window = new InstallerWindow();
        window.Show();
        Click(Assert.IsType<LanguageSelectWindow>(Assert.Single(window.OwnedWindows)), "ContinueButton");

        var install = window.FindControl<Button>("InstallButton")!;
        Click(window, "InstallButton");
        Assert.False(install.IsEnabled);
        // Waits up to 600 × 50 ms = 30 s for the failed install to enable the button again.
        for (var i = 0; i < 600 && !install.IsEnabled; i++)
            await Task.Delay(50);

        Assert.True(install.IsEnabled);
        // Formatting with "" gives the message's fixed prefix, since the exception text varies.
        Assert.StartsWith(InstallerLocalization.Get("installer.install_failed", ""),
                          window.FindControl<TextBlock>("StatusText")!.Text);
    }

    [AvaloniaFact]
    public void UninstallWindowRemovesTheDesktopFilesAndSaysSo()
    {
        var home = NewHome();
        CreateEmptyFiles(DesktopEntry(home), MimePackage(home));

        // The window's 2 s exit timer dies with this test's dispatcher, so it can't end the run.
        var window = new UninstallWindow();
        window.Show();
        // The files are already gone right after the click.
        Click(window, "UninstallButton");

        Assert.False(File.Exists(DesktopEntry(home)));
        Assert.False(File.Exists(MimePackage(home)));
        Assert.Equal("NLauncher has been uninstalled. This window will close shortly.",
                     window.FindControl<TextBlock>("StatusText")!.Text);
    }
}
