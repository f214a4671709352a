/*
 * Tests LauncherInstaller against files written under DOWNLOAD_SERVER_FILES, each in a fresh HOME
 * from NewHome. ServeLauncher packs a one-file archive and returns its SHA-256, which
 * InstallVerified passes as the expected hash. One test calls InstallAsync instead, to reach the
 * signature check. The checks cover the executable bit, desktop and MIME files, hash mismatch, a
 * bad or missing signature, the Node.js/npm component and the GLFW library.
 */
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Avalonia.Headless.XUnit;
using NLauncher.Installer;
using static NLauncher.Installer.Tests.TestSupport;

namespace NLauncher.Installer.Tests;

// These run through stubs/with-download-server: what a test writes into DOWNLOAD_SERVER_FILES is
// what the download servers answer.
public class InstallTests
{
    /// <summary>
    /// The stable-channel archive URL; a launcher archive served anywhere else would not be what
    /// the install fetches.
    /// </summary>
    private static readonly string LauncherUrl =
        InstallConstants.GetBaseDownloadUrl(InstallChannel.Stable) + "/" + InstallConstants.GetDownloadFileName();

    private static string ServedFile(string url)
    {
        var files = Environment.GetEnvironmentVariable("DOWNLOAD_SERVER_FILES")
                    ?? throw new InvalidOperationException("Run the tests through stubs/with-download-server.");
        var uri = new Uri(url);
        return Path.Combine(files, uri.Host, uri.AbsolutePath.TrimStart('/'));
    }

    /// <summary>
    /// Overwrites any earlier file, which tests use to change an answer partway through.
    /// </summary>
    private static void Serve(string url, byte[] content)
    {
        var file = ServedFile(url);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, content);
    }

    /// <summary>Serves a launcher archive and returns its SHA-256, as the signed payload would give it.</summary>
    private static string ServeLauncher()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, InstallConstants.ExecutableName), "#!/bin/sh\n");
        var archive = TarGz(folder);
        Serve(LauncherUrl, archive);
        // Uppercase hex, 64 characters.
        return Convert.ToHexString(SHA256.HashData(archive));
    }

    /// <summary>
    /// The install path comes from the HOME that NewHome set, and a fresh recorder is used when
    /// none is given.
    /// </summary>
    private static Task<bool> InstallVerified(string hash, bool jsIntelliSense = false, bool glfw = false,
                                              ProgressRecorder? progress = null)
        => new LauncherInstaller(new HttpClient()).InstallVerifiedAsync(
            hash, InstallChannel.Stable, InstallConstants.GetDefaultInstallPath(), jsIntelliSense, glfw,
            progress ?? new ProgressRecorder());

    /// <summary>
    /// Only the owner's execute bit is checked.
    /// </summary>
    private static bool IsExecutable(string file) => File.GetUnixFileMode(file).HasFlag(UnixFileMode.UserExecute);

    [AvaloniaFact]
    public async Task InstallBehindTheSignatureCheckPutsTheLauncherOnTheDesktop()
    {
        var home = NewHome();
        Assert.True(await InstallVerified(ServeLauncher()));

        var installPath = InstallConstants.GetDefaultInstallPath();
        var executable = Path.Combine(installPath, InstallConstants.ExecutableName);
        Assert.True(IsExecutable(executable));
        var desktopEntry = File.ReadAllText(DesktopEntry(home));
        // The path is quoted, and %f passes the opened file to the launcher.
        Assert.Contains($"Exec=\"{executable}\" %f", desktopEntry);
        Assert.Contains("MimeType=application/x-npack;", desktopEntry);
        var mimePackage = File.ReadAllText(MimePackage(home));
        Assert.Contains("type=\"application/x-npack\"", mimePackage);
        Assert.Contains("<glob pattern=\"*.npack\"/>", mimePackage);
        // The finished install is then detected at the default path.
        Assert.Equal((true, installPath), InstallConstants.DetectExistingInstall());
    }

    [AvaloniaFact]
    public async Task AnArchiveThatDoesNotMatchTheSignedHashIsNotExtracted()
    {
        NewHome();
        ServeLauncher();

        // A hash of the right length that differs from the served archive's.
        var error = await Assert.ThrowsAsync<ReleaseVerificationException>(() => InstallVerified(new string('0', 64)));
        Assert.Equal(InstallerLocalization.Get("installer.archive_hash_mismatch"), error.Message);
        // Nothing is extracted after a mismatch.
        Assert.False(File.Exists(Path.Combine(InstallConstants.GetDefaultInstallPath(), InstallConstants.ExecutableName)));
    }

    [AvaloniaFact]
    public async Task TheInstallRefusesAPayloadThatIsNotSignedWithTheBuiltInKey()
    {
        NewHome();
        InstallerLocalization.SetLanguage("en_us");
        var payloadUrl = InstallConstants.GetUpdatePayloadUrl(InstallChannel.Stable);
        // A payload carrying the real archive hash, so only the signature can fail.
        var payload = Encoding.UTF8.GetBytes($"{{\"archive_hash_linux\":\"{ServeLauncher()}\"}}");
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Serve(payloadUrl, payload);
        // A well-formed base64 signature, made with a freshly created key.
        Serve(payloadUrl + ".sig", Encoding.ASCII.GetBytes(Convert.ToBase64String(otherKey.SignData(payload, HashAlgorithmName.SHA256))));
        var installer = new LauncherInstaller(new HttpClient());
        // A local function, so the same install can run twice under different served files.
        Task Install() => installer.InstallAsync(InstallChannel.Stable, InstallConstants.GetDefaultInstallPath(), false, false, new ProgressRecorder());

        var error = await Assert.ThrowsAsync<ReleaseVerificationException>(Install);
        Assert.Equal(InstallerLocalization.Get("installer.signature_invalid"), error.Message);

        // Without the .sig file the request gets a 404, so the message carries NotFound.
        File.Delete(ServedFile(payloadUrl + ".sig"));
        error = await Assert.ThrowsAsync<ReleaseVerificationException>(Install);
        Assert.Equal(InstallerLocalization.Get("installer.signature_unavailable", HttpStatusCode.NotFound), error.Message);
        // Neither refusal creates the install folder.
        Assert.False(Directory.Exists(InstallConstants.GetDefaultInstallPath()));
    }

    [AvaloniaFact]
    public async Task JsIntelliSenseInstallsNodeAndRunsNpmForTypeScript()
    {
        var home = NewHome();
        var hash = ServeLauncher();
        // Any architecture other than Arm64 is served the x64 archive.
        var platform = "linux-" + (RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64");
        var nodeUrl = $"https://nodejs.org/dist/v20.11.1/node-v20.11.1-{platform}.tar.gz";
        var source = Directory.CreateTempSubdirectory().FullName;
        // The archive wraps bin in a versioned top folder; the asserts below expect that folder
        // flattened into nodePath.
        var bin = Directory.CreateDirectory(Path.Combine(source, $"node-v20.11.1-{platform}", "bin")).FullName;
        // This node records the arguments it is started with.
        File.WriteAllText(Path.Combine(bin, "node"), "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$(dirname \"$0\")/../arguments\"\n");
        Serve(nodeUrl, TarGz(source));

        Assert.True(await InstallVerified(hash, jsIntelliSense: true));

        var nodePath = Path.Combine(home, ".nlauncher", "node");
        Assert.True(IsExecutable(Path.Combine(nodePath, "bin", "node")));
        Assert.False(Directory.Exists(Path.Combine(nodePath, $"node-v20.11.1-{platform}")));
        Assert.False(File.Exists(Path.Combine(nodePath, "node.tar.gz")));
        Assert.Equal([Path.Combine(nodePath, "lib", "node_modules", "npm", "bin", "npm-cli.js"),
                      "install", "typescript@5.3.3", "--prefix", nodePath],
                     File.ReadAllLines(Path.Combine(nodePath, "arguments")));

        // An npm that fails, and then no Node.js archive at all, each end as a failed component.
        File.WriteAllText(Path.Combine(bin, "node"), "#!/bin/sh\nexit 1\n");
        // Repacked so that the served archive holds the failing node.
        Serve(nodeUrl, TarGz(source));
        await AssertJsIntelliSenseFails(hash);
        File.Delete(ServedFile(nodeUrl));
        // With the archive gone the download gets a 404, which must also end as a failed
        // component.
        await AssertJsIntelliSenseFails(hash);
    }

    private static async Task AssertJsIntelliSenseFails(string hash)
    {
        var progress = new ProgressRecorder();
        Assert.False(await InstallVerified(hash, jsIntelliSense: true, progress: progress));
        // A failed component ends with a report whose progress is -1.
        Assert.Equal(-1, progress.Reports[^1].progress);
    }

    [AvaloniaFact]
    public async Task GlfwLandsInTheDataFolder()
    {
        var home = NewHome();
        var hash = ServeLauncher();
        // Three known bytes, so the test can compare the installed copy exactly.
        Serve("https://downloads.example/launcher/libglfw.so", [1, 2, 3]);

        Assert.True(await InstallVerified(hash, glfw: true));

        var library = Path.Combine(home, ".nlauncher", "libs", "libglfw.so");
        Assert.Equal([1, 2, 3], File.ReadAllBytes(library));
        Assert.True(IsExecutable(library));
    }
}
