/*
 * Runs the built installer with --uninstall and --quiet or --silent, under a temporary HOME
 * holding an empty install. It then checks exit code 0, removal of both desktop files and the
 * install folder's disappearance.
 */
using System.Diagnostics;
using NLauncher.Installer;
using static NLauncher.Installer.Tests.TestSupport;

namespace NLauncher.Installer.Tests;

public class UninstallTests
{
    // The built program runs as a child process, since RunSilent ends its process.
    [Theory]
    [InlineData("--quiet")]
    [InlineData("--silent")]
    public void WindowlessUninstallRemovesTheInstall(string flag)
    {
        var home = Directory.CreateTempSubdirectory("nlauncher-home-").FullName;
        var installPath = Path.Combine(home, ".local", "share", "NLauncher");
        CreateEmptyFiles(Path.Combine(installPath, InstallConstants.ExecutableName), DesktopEntry(home), MimePackage(home));

        // The installer executable sits beside the test assembly; HOME is set only for the child.
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, InstallConstants.GetInstallerExeName()))
        {
            ArgumentList = { "--uninstall", flag },
            Environment = { ["HOME"] = home },
        };
        using var program = Process.Start(start)!;
        // Fails if the child is still running after 60 s.
        Assert.True(program.WaitForExit(TimeSpan.FromSeconds(60)));

        Assert.Equal(0, program.ExitCode);
        Assert.False(File.Exists(DesktopEntry(home)));
        Assert.False(File.Exists(MimePackage(home)));
        // The scheduled script deletes the folder 2 s after the program ends.
        for (var i = 0; i < 100 && Directory.Exists(installPath); i++)
            Thread.Sleep(100);
        // Polled for up to 100 × 100 ms = 10 s before this assert.
        Assert.False(Directory.Exists(installPath));
    }
}
