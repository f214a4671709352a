/*
 * Holds the install facts that differ by platform: the download endpoints for each release
 * channel, the launcher executable name, default install folders, archive names and the
 * installer's own file name. Each method picks its answer from the OS the process runs on.
 * DetectExistingInstall first reads the per-user uninstall registry entry on Windows, then checks
 * the default folder. It reports a folder as installed only when the executable is actually
 * present there.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace NLauncher.Installer;

/// <summary>Shared constants and helpers for both installer and updater.</summary>
public static class InstallConstants
{
    public static readonly string StableDownloadUrl = "https://ixrerex.example/launcher";
    public static readonly string CanaryDownloadUrl = "https://ixrerex.example/launcher/canary";

    /// <summary>
    /// Resolved once at type initialization, so the executable has no extension outside Windows.
    /// </summary>
    public static readonly string ExecutableName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
        ? "NLauncher.exe"
        : "NLauncher";

    /// <summary>Public key (base64 DER SubjectPublicKeyInfo) for verifying update signatures.</summary>
    public const string UpdateSigningPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEVz/9O/nCcuVaq3JMyM8bBbtLTzkw7iPv9LQ9mEzdPfYkrfy7d6ztxE6o2aXbwzkfh8d1A0A1mN6Z5TkF0QeT7Q==";

    /// <summary>
    /// Any channel other than Canary maps to the stable URL.
    /// </summary>
    public static string GetBaseDownloadUrl(InstallChannel channel)
        => channel == InstallChannel.Canary ? CanaryDownloadUrl : StableDownloadUrl;

    /// <summary>URL for the update JSON payload.</summary>
    public static string GetUpdatePayloadUrl(InstallChannel channel)
        => channel == InstallChannel.Canary
            ? CanaryDownloadUrl + "/canary_update.json"
            : StableDownloadUrl + "/launcher_update.json";

    public static string GetDefaultInstallPath()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "NLauncher"
            );
        // If HOME is missing on macOS or Linux, the first segment is empty, so the result becomes
        // a relative path such as Applications/NLauncher.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return Path.Combine(
                Environment.GetEnvironmentVariable("HOME") ?? "",
                "Applications",
                "NLauncher"
            );
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return Path.Combine(
                Environment.GetEnvironmentVariable("HOME") ?? "",
                ".local",
                "share",
                "NLauncher"
            );
        // Other platforms fall back to a folder under the current working directory.
        return Path.Combine(Environment.CurrentDirectory, "NLauncher");
    }

    public static (bool exists, string installPath) DetectExistingInstall()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Registry errors are swallowed so detection falls through to the default-path check.
            try
            {
                // Check registry first
                const string regPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\NLauncher";
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(regPath);
                var installDir = key?.GetValue("InstallLocation") as string;
                // A recorded location counts only if the executable still exists in it.
                if (!string.IsNullOrEmpty(installDir) && File.Exists(Path.Combine(installDir, ExecutableName)))
                    return (true, installDir);
            }
            catch { }
        }

        var defaultPath = GetDefaultInstallPath();
        if (File.Exists(Path.Combine(defaultPath, ExecutableName)))
            return (true, defaultPath);

        // For the OSX .app bundle structure, also check Contents/MacOS/NLauncher
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // When only the bundle executable is found, the returned path is still the default
            // folder, not the bundle path.
            var appExe = Path.Combine(defaultPath, "NLauncher.app", "Contents", "MacOS", "NLauncher");
            if (File.Exists(appExe))
                return (true, defaultPath);
        }

        // Even when nothing is found, the default path is returned alongside false.
        return (false, defaultPath);
    }

    public static string GetDownloadFileName()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return "win-x64/NLauncher-win-x64.zip";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // Only macOS distinguishes Arm64. On an Arm64 Mac this yields
            // osx-arm64/NLauncher-osx-arm64.tar.gz, while Windows and Linux always get x64
            // archives.
            var arch = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";
            return $"osx-{arch}/NLauncher-osx-{arch}.tar.gz";
        }
        return "linux-x64/NLauncher-linux-x64.tar.gz";
    }

    public static string GetInstallerExeName()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return "NLauncher-Setup.exe";
        return "NLauncher-Setup";
    }
}
