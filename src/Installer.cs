using System.Diagnostics;
using Avalonia;

namespace NLauncher.Installer;

internal sealed class Program
{
   public static bool UninstallMode { get; private set; }
   public static bool QuietMode { get; private set; }

   [STAThread]
   public static void Main(string[] args)
   {
      UninstallMode = args.Contains("--uninstall");
      QuietMode = args.Contains("--quiet");

      // A windowless uninstall needs both flags; any other combination starts the UI.
      if (UninstallMode && QuietMode)
      {
         Uninstaller.RunSilent();
         return;
      }

      BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
   }

   public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
                                                            .UsePlatformDetect()
                                                            .WithInterFont()
                                                            .LogToTrace();
}

public static class Uninstaller
{
   public static void RunSilent()
   {
      try
      {
         // Read the path before RemoveRegistryEntry deletes the key that holds InstallLocation;
         // reading it afterwards would always fall back to the default.
         var installPath = GetInstallPath();

         RemoveShortcuts();
         RemoveRegistryEntry();
         ScheduleDelete(installPath);

         // The exit code reports the result: 0 once the delete is scheduled, 1 if any step threw.
         Environment.Exit(0);
      }
      catch
      {
         Environment.Exit(1);
      }
   }

   public static void Run(string installPath)
   {
      RemoveShortcuts();
      RemoveRegistryEntry();
      ScheduleDelete(installPath);
   }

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

      // Used when the key or value is missing, empty, or unreadable.
      return InstallConstants.GetDefaultInstallPath();
   }

   private static void RemoveShortcuts()
   {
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

         try
         {
            var psi = new ProcessStartInfo
            {
               FileName = "update-mime-database",
               Arguments = Path.Combine(home, ".local", "share", "mime"),
               UseShellExecute = false,
               CreateNoWindow = true
            };
            // Refreshes the user MIME cache after its package file is removed, waiting at most 5
            // seconds; a missing tool is ignored.
            Process.Start(psi)?.WaitForExit(5000);
         }
         catch
         {
         }
      }
   }

   [System.Runtime.Versioning.SupportedOSPlatform("windows")]
   private static void RemoveRegistryEntry()
   {
      if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
      {
         return;
      }

      try
      {
         const string uninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\NLauncher";
         // A missing key is not an error, so uninstalling twice succeeds.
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
         // Batch files expand %NAME%, so each % is doubled to stay literal; for example C:\a%b
         // becomes C:\a%%b.
         var batchInstallPath = installPath.Replace("%", "%%");
         // The script waits 2 seconds so this process can exit and release files in the install
         // folder before rmdir, then deletes itself through %~f0.
         var batchContent = $"""
@echo off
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
         Process.Start(psi);
      }
      else
      {
         var scriptPath = Path.Combine(Path.GetTempPath(), "nlauncher_uninstall.sh");
         var appPath = Path.Combine(installPath, "NLauncher.app");
         // Line endings are forced to LF because bash would treat a trailing CR as part of each
         // command.
         var scriptContent = $"""
#!/bin/bash
sleep 2
rm -rf '{ShellEscape(appPath)}'
rm -rf '{ShellEscape(installPath)}'
rm -f '{ShellEscape(scriptPath)}'
""".ReplaceLineEndings("\n");
         File.WriteAllText(scriptPath, scriptContent);
         // This mode replaces all bits, so only the owner can read, write or run the script.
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
   /// Ends the single-quoted string, adds an escaped quote and reopens it, so O'Neil is written as
   /// 'O'\''Neil'.
   /// </summary>
   private static string ShellEscape(string value) => value.Replace("'", "'\\''");

   private static void TryDelete(string path)
   {
      try
      {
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
