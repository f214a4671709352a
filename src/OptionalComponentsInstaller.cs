/*
 * Installs two optional add-ons into a per-user data folder chosen by OS: a Node.js runtime with a
 * TypeScript package added through npm, and, on Linux only, a single GLFW shared library. Both
 * public installers follow the same shape: create the target folder, stream a download through
 * DownloadFileAsync while mapping byte progress onto an overall 0–1 scale, post-process the file
 * (extract, flatten, mark executable), then report a final step. Exceptions raised inside their
 * try blocks are logged to the console, reported with progress -1 and turned into a false return
 * instead of propagating. The class keeps no mutable state, so the two installers can run in
 * either order.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace NLauncher.Installer
{
    /// <summary>
    /// Handles installation of optional components after main installation:
    /// - JS IntelliSense (TypeScript + type declarations)
    /// - GLFW library (Linux only)
    /// </summary>
    public static class OptionalComponentsInstaller
    {
        #region Paths and URLs

        /// <summary>
        /// Resolves the root folder from environment variables: %appdata%\.nlauncher on Windows,
        /// ~/Library/Application Support/nlauncher on macOS, and ~/.nlauncher on every other OS.
        /// </summary>
        private static string GetNLauncherDataPath()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // A missing variable becomes an empty string, so Path.Combine yields a relative
                // path such as ".nlauncher", resolved against the current working directory.
                var appData = Environment.GetEnvironmentVariable("appdata") ?? "";
                return Path.Combine(appData, ".nlauncher");
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                var home = Environment.GetEnvironmentVariable("HOME") ?? "";
                return Path.Combine(home, "Library", "Application Support", "nlauncher");
            }
            else
            {
                var home = Environment.GetEnvironmentVariable("HOME") ?? "";
                return Path.Combine(home, ".nlauncher");
            }
        }

        // JS IntelliSense URLs
        private static readonly string NodeVersion = "20.11.1";
        /// <summary>
        /// NodeVersion also determines the name of the folder that extraction produces, because the
        /// extracted folder name is rebuilt from it further down.
        /// </summary>
        private static readonly string TypeScriptVersion = "5.3.3";

        // GLFW URLs (Linux only)
        private static readonly string GlfwDownloadUrl = "https://downloads.example/launcher/libglfw.so";
        #endregion

        #region JS IntelliSense Installation

        /// <summary>
        /// Progress runs 0.1 at start, 0.1–0.5 while downloading, 0.5 while extracting, 0.7 while
        /// npm runs and 1.0 when finished; a failure reports -1 and returns false.
        /// </summary>
        public static async Task<bool> InstallJsIntelliSenseAsync(IProgress<(string step, double progress)> progress)
        {
            string installPath = System.IO.Path.Combine(GetNLauncherDataPath(), "node");
            Directory.CreateDirectory(installPath);

            string platform = GetPlatformString();
            // The same Windows check in ExtractArchiveAsync picks the matching extractor, so the
            // extension and the extractor always agree on one machine.
            string ext = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "zip" : "tar.gz";

            try
            {
                progress.Report(("Downloading Node.js...", 0.1));

                // Download Node.js
                string archivePath = Path.Combine(installPath, $"node.{ext}");
                string nodeUrl = $"https://nodejs.org/dist/v{NodeVersion}/node-v{NodeVersion}-{platform}.{ext}";
                
                using (HttpClient httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromMinutes(10);
                    
                    // Download fraction p is scaled into 0.1–0.5; at p = 0.5 the step text reads
                    // "Downloading Node.js... 50%" and the overall value is 0.1 + 0.5 × 0.4 = 0.3.
                    await DownloadFileAsync(httpClient, nodeUrl, archivePath, 
                        p => progress.Report(($"Downloading Node.js... {(int)(p * 100)}%", 0.1 + p * 0.4)));

                    progress.Report(("Extracting Node.js...", 0.5));

                    string extractedDirName = $"node-v{NodeVersion}-{platform}";

                    await ExtractArchiveAsync(archivePath, installPath);

                    var extractedDir = Path.Combine(installPath, extractedDirName);
                    // The archive unpacks into a versioned subfolder; its contents are copied up
                    // so node sits directly under installPath, which the executable and npm-cli
                    // paths below assume. If the subfolder is absent, this flattening is skipped.
                    if (Directory.Exists(extractedDir))
                    {
                        CopyDirectory(extractedDir, installPath);
                        Directory.Delete(extractedDir, recursive: true);
                    }

                    File.Delete(archivePath);

                    // On non-Windows systems the node and npm launchers under bin receive execute
                    // permission before node is started below.
                    if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        var nodeExe = Path.Combine(installPath, "bin", "node");
                        if (File.Exists(nodeExe)) await SetExecutableAsync(nodeExe);

                        var npmExe = Path.Combine(installPath, "bin", "npm");
                        if (File.Exists(npmExe)) await SetExecutableAsync(npmExe);
                    }

                    progress.Report(("Installing TypeScript...", 0.7));

                    var nodeExecutable = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                        ? Path.Combine(installPath, "node.exe")
                        : Path.Combine(installPath, "bin", "node");

                    // npm is run by handing npm-cli.js to the node binary, so no shell or PATH
                    // lookup is involved; the script lives under node_modules on Windows and
                    // lib/node_modules elsewhere.
                    var npmCliPath = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                        ? Path.Combine(installPath, "node_modules", "npm", "bin", "npm-cli.js")
                        : Path.Combine(installPath, "lib", "node_modules", "npm", "bin", "npm-cli.js");

                    // --prefix installs TypeScript under installPath/node_modules; ArgumentList
                    // passes each item as a separate argument, so paths containing spaces need no
                    // quoting.
                    var npmCommand = new ProcessStartInfo
                    {
                        FileName = nodeExecutable,
                        ArgumentList = { npmCliPath, "install", $"typescript@{TypeScriptVersion}", "--prefix", installPath },
                        WorkingDirectory = installPath,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };

                    using (var npmProcess = Process.Start(npmCommand))
                    {
                        if (npmProcess != null)
                        {
                            await npmProcess.WaitForExitAsync();
                            // A non-zero npm exit code becomes an exception that the catch below
                            // turns into a -1 report and a false result.
                            if (npmProcess.ExitCode != 0)
                                throw new Exception($"npm exited with code {npmProcess.ExitCode}");
                        }

                        progress.Report(("JS IntelliSense installed!", 1.0));
                        return true;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Console.WriteLine($"Failed to install JS IntelliSense: {ex.Message}");
                progress.Report(("Failed: " + ex.Message, -1));
                return false;
            }
        }

        #endregion

        #region GLFW Installation (Linux)

        /// <summary>
        /// Returns false at once on any OS other than Linux, without reporting progress; otherwise
        /// the download is mapped to 0.1–0.9 before the final 1.0 report.
        /// </summary>
        public static async Task<bool> InstallGlfwAsync(IProgress<(string step, double progress)> progress)
        {
            // GLFW is Linux only
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return false;
            }

            string libsPath = Path.Combine(GetNLauncherDataPath(), "libs");
            // The library is saved as libs/libglfw.so under the data root, replacing any earlier
            // copy.
            Directory.CreateDirectory(libsPath);
            string glfwPath = Path.Combine(libsPath, "libglfw.so");

            try
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromMinutes(5);
                    httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("NLauncher/1.0");

                    // Download GLFW directly from our mirror
                    await DownloadFileAsync(httpClient, GlfwDownloadUrl, glfwPath,
                        p => progress.Report(($"Downloading GLFW... {(int)(p * 100)}%", 0.1 + p * 0.8)));

                    // Make executable
                    await SetExecutableAsync(glfwPath);

                    progress.Report(("GLFW library installed!", 1.0));
                    return true;
                }
            }
            catch (System.Exception ex)
            {
                Console.WriteLine($"Failed to install GLFW: {ex.Message}");
                progress.Report(("Failed: " + ex.Message, -1));
                return false;
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Builds the OS-architecture suffix used in Node archive names. Any architecture other
        /// than Arm64, x86 included, maps to x64, and any OS that is neither Windows nor macOS maps
        /// to linux.
        /// </summary>
        private static string GetPlatformString()
        {
            var arch = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return $"win-{arch}";
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return $"darwin-{arch}";
            return $"linux-{arch}";
        }

        /// <summary>
        /// Streams the response body to targetPath in 8 KB chunks; ResponseHeadersRead lets copying
        /// start before the whole body is buffered. A non-success status throws
        /// HttpRequestException, and FileMode.Create overwrites an existing file.
        /// </summary>
        internal static async Task DownloadFileAsync(HttpClient client, string url, string targetPath, Action<double> onProgress)
        {
            using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                var totalBytes = response.Content.Headers.ContentLength ?? -1L;
                using (var contentStream = await response.Content.ReadAsStreamAsync())
                using (var fileStream = new System.IO.FileStream(targetPath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None, bufferSize: 8192))
                {
                    var buffer = new byte[8192];
                    var totalRead = 0L;
                    int bytesRead;
                    while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, bytesRead);
                        totalRead += bytesRead;
                        // Progress is reported only when the server sends a positive
                        // Content-Length; without it no callbacks occur. With 1,000,000 bytes
                        // expected and 250,000 read, onProgress receives 0.25.
                        if (totalBytes > 0)
                            onProgress((double)totalRead / totalBytes);
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing on Windows. Otherwise it sets mode rwxr-xr-x (0755) directly and, if that
        /// throws, falls back to running chmod +x on the file.
        /// </summary>
        internal static async Task SetExecutableAsync(string filePath)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return;

            try
            {
                System.IO.File.SetUnixFileMode(filePath, 
                    UnixFileMode.OtherExecute | UnixFileMode.OtherRead |
                    UnixFileMode.GroupExecute | UnixFileMode.GroupRead |
                    UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
            }
            catch
            {
                var chmodInfo = new ProcessStartInfo
                {
                    FileName = "chmod",
                    ArgumentList = { "+x", filePath },
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (var process = Process.Start(chmodInfo))
                {
                    if (process != null)
                        await process.WaitForExitAsync();
                }
            }
        }

        /// <summary>Extracts a zip on Windows and a tar.gz elsewhere into the given folder.</summary>
        internal static async Task ExtractArchiveAsync(string archivePath, string installPath)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // overwriteFiles lets a repeated install extract over the files of an earlier one.
                System.IO.Compression.ZipFile.ExtractToDirectory(archivePath, installPath, overwriteFiles: true);
            }
            else
            {
                // -xzf extracts a gzip-compressed tar, and -C makes tar write into installPath.
                var tarInfo = new ProcessStartInfo
                {
                    FileName = "tar",
                    ArgumentList = { "-xzf", archivePath, "-C", installPath },
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (var tarProcess = Process.Start(tarInfo))
                {
                    if (tarProcess != null)
                        await tarProcess.WaitForExitAsync();
                }
            }
        }

        /// <summary>
        /// Recursively merges sourceDir into destDir: files with the same name are overwritten,
        /// while files that exist only in the destination are left in place.
        /// </summary>
        private static void CopyDirectory(string sourceDir, string destDir)
        {
            Directory.CreateDirectory(destDir);

            foreach (var file in Directory.GetFiles(sourceDir))
            {
                string fileName = Path.GetFileName(file);
                string destFile = System.IO.Path.Combine(destDir, fileName);
                File.Copy(file, destFile, overwrite: true);
            }

            foreach (var subDir in Directory.GetDirectories(sourceDir))
            {
                string dirName = Path.GetFileName(subDir);
                string destSubDir = Path.Combine(destDir, dirName);
                CopyDirectory(subDir, destSubDir);
            }
        }

        #endregion
    }
}
