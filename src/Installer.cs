/*
 * Installs the launcher and undoes that install. The install first obtains the archive hash from a
 * signature check, then downloads the archive, checks it against that hash and extracts it. It
 * then writes desktop integration: on Windows an uninstall registry entry, a .npack file
 * association and two shortcuts; on Linux a .desktop entry and a MIME package file. Uninstaller
 * removes those same keys, shortcut paths and files, then hands deletion of the install folder to
 * a detached script that waits two seconds so the running process can exit first. The registry
 * paths and file names are written out separately in each class, so both sides must be changed
 * together. Optional components run only after the launcher is in place, and their failures only
 * lower the returned flag.
 */
using System.Diagnostics;

namespace NLauncher.Installer;

/// <summary>
/// Installs or updates the launcher: the signed release payload names the archive's hash, the
/// archive is checked against it before anything is extracted, and the desktop integration written
/// here is what <see cref="Uninstaller"/> removes.
/// </summary>
public sealed class LauncherInstaller
{
   /// <summary>
   /// Uninstaller.GetInstallPath and RemoveRegistryEntry spell this path out again, and
   /// GetInstallPath reads back the InstallLocation value written under it.
   /// </summary>
   private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\NLauncher";
   /// <summary>
   /// Used by both the .desktop MimeType line and the MIME package XML, so the association and the
   /// glob definition name the same type.
   /// </summary>
   private const string MimeType = "application/x-npack";

   private readonly HttpClient httpClient;

   public LauncherInstaller(HttpClient httpClient)
   {
      this.httpClient = httpClient;
   }

   /// <summary>
   /// Returns false when a ticked optional component failed; any failure of the launcher itself
   /// throws.
   /// </summary>
   public async Task<bool> InstallAsync(InstallChannel channel, string installPath, bool jsIntelliSense, bool glfw,
                                        IProgress<(string step, double progress)> progress)
   {
      progress.Report((InstallerLocalization.Get("installer.verifying"), 0.0));
      // The hash is fetched before anything is downloaded, so the check at the archive uses only
      // the value that came out of the signature check.
      var archiveHash = await new ReleaseVerifier(httpClient).GetVerifiedArchiveHashAsync(channel);
      return await InstallVerifiedAsync(archiveHash, channel, installPath, jsIntelliSense, glfw, progress);
   }

   /// <summary>The install after the signature check, given the archive hash that it verified.</summary>
   public async Task<bool> InstallVerifiedAsync(string archiveHash, InstallChannel channel, string installPath,
                                                bool jsIntelliSense, bool glfw,
                                                IProgress<(string step, double progress)> progress)
   {
      // GetTempFileName creates an empty file, which the download then overwrites; the finally
      // block removes it whether the steps succeed or throw.
      var archivePath = Path.GetTempFileName();
      try
      {
         var url = InstallConstants.GetBaseDownloadUrl(channel) + "/" + InstallConstants.GetDownloadFileName();
         progress.Report((InstallerLocalization.Get("installer.downloading"), 0.05));
         // Download progress p (0 to 1) maps onto 0.05 to 0.65 of the overall bar; for example p =
         // 0.5 reports 0.35. Extraction then jumps to 0.7.
         await OptionalComponentsInstaller.DownloadFileAsync(httpClient, url, archivePath,
            p => progress.Report((InstallerLocalization.Get("installer.downloading"), 0.05 + p * 0.6)));

         // Nothing is extracted until the archive matches the signed hash.
         await ReleaseVerifier.VerifyFileHashAsync(archivePath, archiveHash);

         progress.Report((InstallerLocalization.Get("installer.extracting"), 0.7));
         Directory.CreateDirectory(installPath);
         await OptionalComponentsInstaller.ExtractArchiveAsync(archivePath, installPath);
      }
      finally
      {
         // This runs even when the hash check throws, so a rejected archive is deleted while the
         // exception still propagates to the caller.
         File.Delete(archivePath);
      }

      var executablePath = Path.Combine(installPath, InstallConstants.ExecutableName);
      // If the archive held no executable, marking it is skipped, but the shortcuts and
      // associations below still point at that path.
      if (File.Exists(executablePath))
      {
         await OptionalComponentsInstaller.SetExecutableAsync(executablePath);
      }

      progress.Report((InstallerLocalization.Get("installer.desktop_integration"), 0.9));
      AddDesktopIntegration(installPath, executablePath);
      // 1.0 is reported before optional components, which then report their own steps through the
      // same progress sink.
      progress.Report((InstallerLocalization.Get("installer.install_complete"), 1.0));

      var componentsInstalled = true;
      if (jsIntelliSense)
      {
         // The non-short-circuiting & means the second component still runs after the first fails.
         // For example, JS fails and GLFW succeeds: true & false & true gives false.
         componentsInstalled &= await OptionalComponentsInstaller.InstallJsIntelliSenseAsync(progress);
      }
      if (glfw)
      {
         componentsInstalled &= await OptionalComponentsInstaller.InstallGlfwAsync(progress);
      }
      return componentsInstalled;
   }

   private static void AddDesktopIntegration(string installPath, string executablePath)
   {
      if (OperatingSystem.IsWindows())
      {
         // CreateSubKey opens an existing key or creates it, so a reinstall overwrites these
         // values in place.
         using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(UninstallKey))
         {
            key.SetValue("DisplayName", "NLauncher");
            key.SetValue("InstallLocation", installPath);
            key.SetValue("UninstallString", $"\"{Path.Combine(installPath, InstallConstants.GetInstallerExeName())}\" --uninstall");
         }

         using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\.npack"))
         {
            // The default value of .npack names the NLauncher.npack class, whose open command
            // below passes the clicked file as a quoted %1.
            key.SetValue("", "NLauncher.npack");
         }

         using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\NLauncher.npack\shell\open\command"))
         {
            key.SetValue("", $"\"{executablePath}\" \"%1\"");
         }

         CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "NLauncher.lnk"), executablePath);
         CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "NLauncher.lnk"), executablePath);
      }
      else if (OperatingSystem.IsLinux())
      {
         // With HOME unset, the paths below become relative (".local/share/...") and resolve
         // against the current directory.
         var home = Environment.GetEnvironmentVariable("HOME") ?? "";

         var applicationsPath = Path.Combine(home, ".local", "share", "applications");
         Directory.CreateDirectory(applicationsPath);
         // ReplaceLineEndings("\n") forces LF line endings whatever line endings the source file
         // uses.
         File.WriteAllText(Path.Combine(applicationsPath, "nlauncher.desktop"), $"""
[Desktop Entry]
Type=Application
Name=NLauncher
Exec="{executablePath}" %f
Terminal=false
Categories=Game;
MimeType={MimeType};

""".ReplaceLineEndings("\n"));

         var mimePackagesPath = Path.Combine(home, ".local", "share", "mime", "packages");
         Directory.CreateDirectory(mimePackagesPath);
         File.WriteAllText(Path.Combine(mimePackagesPath, "nlauncher.xml"), $"""
<?xml version="1.0" encoding="UTF-8"?>
<mime-info xmlns="http://www.freedesktop.org/standards/shared-mime-info">
  <mime-type type="{MimeType}">
    <comment>NLauncher package</comment>
    <glob pattern="*.npack"/>
  </mime-type>
</mime-info>

""".ReplaceLineEndings("\n"));

         // Rebuilds the user MIME cache so the new *.npack glob takes effect.
         Uninstaller.UpdateMimeDatabase(home);
      }
   }

   [System.Runtime.Versioning.SupportedOSPlatform("windows")]
   private static void CreateShortcut(string shortcutPath, string targetPath)
   {
      // The Programs folder under the Start Menu may not exist yet.
      Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath)!);
      // Late-bound COM through dynamic; throwOnError makes a missing ProgID throw instead of
      // returning null.
      dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", throwOnError: true)!)!;
      dynamic shortcut = shell.CreateShortcut(shortcutPath);
      shortcut.TargetPath = targetPath;
      shortcut.WorkingDirectory = Path.GetDirectoryName(targetPath);
      shortcut.Save();
   }
}

public static class Uninstaller
{
   /// <summary>
   /// Terminates the process with exit code 0 on success, or 1 if any step throws. The deletion
   /// script's two-second wait relies on this exit happening promptly.
   /// </summary>
   public static void RunSilent()
   {
      try
      {
         var installPath = GetInstallPath();

         RemoveShortcuts();
         RemoveRegistryEntry();
         ScheduleDelete(installPath);

         Environment.Exit(0);
      }
      catch
      {
         Environment.Exit(1);
      }
   }

   /// <summary>
   /// Unlike RunSilent this returns, so the caller must exit within the script's two-second wait
   /// for the folder delete to succeed.
   /// </summary>
   public static void Run(string installPath)
   {
      RemoveShortcuts();
      RemoveRegistryEntry();
      ScheduleDelete(installPath);
   }

   /// <summary>
   /// Falls back to the default path off Windows, or when the key or value is missing or empty, or
   /// when reading it throws.
   /// </summary>
   public static string GetInstallPath()
   {
      if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
      {
         try
         {
            const string uninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\NLauncher";
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(uninstallKey);
            var path = key?.GetValue("InstallLocation") as string;
            if (!string.IsNullOrEmpty(path))
            {
               return path;
            }
         }
         catch
         {
         }
      }

      return InstallConstants.GetDefaultInstallPath();
   }

   private static void RemoveShortcuts()
   {
      // Both shortcut deletions go through TryDelete, so a missing or locked file is skipped
      // silently.
      if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
      {
         var desktopPath = Path.Combine(
             Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
             "NLauncher.lnk");
         TryDelete(desktopPath);

         var startMenuPath = Path.Combine(
             Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
             "Programs",
             "NLauncher.lnk");
         TryDelete(startMenuPath);
      }
      else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
      {
         var home = Environment.GetEnvironmentVariable("HOME") ?? "";

         var desktopFile = Path.Combine(home, ".local", "share", "applications", "nlauncher.desktop");
         TryDelete(desktopFile);

         var mimeFile = Path.Combine(home, ".local", "share", "mime", "packages", "nlauncher.xml");
         TryDelete(mimeFile);

         // Runs after the package file is gone, so the cache drops the .npack type.
         UpdateMimeDatabase(home);
      }
   }

   internal static void UpdateMimeDatabase(string home)
   {
      try
      {
         var psi = new ProcessStartInfo
         {
            FileName = "update-mime-database",
            Arguments = Path.Combine(home, ".local", "share", "mime"),
            UseShellExecute = false,
            CreateNoWindow = true
         };
         // Refreshes the user MIME cache after its package file is added or removed, waiting at
         // most 5 seconds; a missing tool is ignored.
         Process.Start(psi)?.WaitForExit(5000);
      }
      catch
      {
      }
   }

   [System.Runtime.Versioning.SupportedOSPlatform("windows")]
   private static void RemoveRegistryEntry()
   {
      // The attribute only annotates the method; this runtime check is what makes calls from other
      // platforms a no-op.
      if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
      {
         return;
      }

      try
      {
         const string uninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\NLauncher";
         // Missing keys are tolerated, so repeated uninstalls do not fail; any other registry
         // error is swallowed.
         Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(uninstallKey, throwOnMissingSubKey: false);

         Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\.npack", throwOnMissingSubKey: false);
         Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\NLauncher.npack", throwOnMissingSubKey: false);
      }
      catch
      {
      }
   }

   private static void ScheduleDelete(string installPath)
   {
      if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
      {
         var batchPath = Path.Combine(Path.GetTempPath(), "nlauncher_uninstall.bat");
         // Doubling % stops cmd expanding variables inside the path; for example, C:\a%b becomes
         // C:\a%%b.
         var batchInstallPath = installPath.Replace("%", "%%");
         // The file is UTF-8, so chcp 65001 makes cmd read the lines after it, and with them
         // non-ASCII letters in the path, as UTF-8 rather than in the OEM code page.
         // The script waits 2 seconds so this process can exit and release files in the install
         // folder before rmdir, then deletes itself through %~f0.
         var batchContent = $"""
@echo off
chcp 65001 >nul
timeout /t 2 /nobreak >nul
rmdir /s /q "{batchInstallPath}"
del "%~f0"
""";
         File.WriteAllText(batchPath, batchContent);

         var psi = new ProcessStartInfo
         {
            FileName = "cmd.exe",
            Arguments = $"/c \"{batchPath}\"",
            UseShellExecute = true,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
         };
         // The process is not awaited and keeps running after this process exits.
         Process.Start(psi);
      }
      else
      {
         var scriptPath = Path.Combine(Path.GetTempPath(), "nlauncher_uninstall.sh");
         var appPath = Path.Combine(installPath, "NLauncher.app");
         var scriptContent = $"""
#!/bin/bash
sleep 2
rm -rf '{ShellEscape(appPath)}'
rm -rf '{ShellEscape(installPath)}'
rm -f '{ShellEscape(scriptPath)}'
""".ReplaceLineEndings("\n");
         File.WriteAllText(scriptPath, scriptContent);
         // Owner read/write/execute only (0700).
         File.SetUnixFileMode(scriptPath, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);

         var psi = new ProcessStartInfo
         {
            FileName = "/bin/bash",
            Arguments = $"\"{scriptPath}\"",
            UseShellExecute = false,
            CreateNoWindow = true
         };
         Process.Start(psi);
      }
   }

   /// <summary>
   /// Each ' becomes '\'' (close the quote, add an escaped quote, reopen it), so a path such as
   /// it's stays a single word inside the single quotes of the script.
   /// </summary>
   private static string ShellEscape(string value) => value.Replace("'", "'\\''");

   private static void TryDelete(string path)
   {
      try
      {
         // The existence check makes a missing file a silent no-op; other errors are swallowed by
         // the catch.
         if (File.Exists(path))
         {
            File.Delete(path);
         }
      }
      catch
      {
      }
   }
}
