/*
 * Parses command-line switches into static flags. It then either runs a silent uninstall with no
 * UI or starts the Avalonia desktop app, whose App class reads these flags to choose a window.
 */
using Avalonia;
using System;

namespace NLauncher.Installer;

public class Program
{
    public static bool UninstallMode { get; set; }
    public static bool SilentMode { get; set; }
    public static InstallChannel Channel { get; set; } = InstallChannel.Stable;

    [STAThread]
    public static void Main(string[] args)
    {
        // Switches match case-insensitively, unknown arguments are ignored, and --quiet acts the
        // same as --silent.
        foreach (var arg in args)
        {
            if (arg.Equals("--uninstall", StringComparison.OrdinalIgnoreCase))
                UninstallMode = true;
            else if (arg.Equals("--silent", StringComparison.OrdinalIgnoreCase)
                     || arg.Equals("--quiet", StringComparison.OrdinalIgnoreCase))
                SilentMode = true;
            else if (arg.Equals("--canary", StringComparison.OrdinalIgnoreCase))
                Channel = InstallChannel.Canary;
        }

        // Only a silent uninstall bypasses the UI. --silent on its own still opens the installer
        // window.
        if (UninstallMode && SilentMode)
        {
            Uninstaller.RunSilent();
            return;
        }

        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}

public enum InstallChannel
{
    Stable,
    Canary
}
