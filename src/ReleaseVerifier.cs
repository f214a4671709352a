/*
 * Fetches a per-channel release manifest and its detached signature, checks the signature with
 * ECDSA over SHA-256 against the built-in public key, and only then reads the archive hash for the
 * current OS and architecture. The returned string is meant as the expectedHash for
 * VerifyFileHashAsync, which compares it against a downloaded file's SHA-256. Signature and hash
 * failures surface as ReleaseVerificationException carrying a localized message.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace NLauncher.Installer
{
    public class ReleaseVerificationException : Exception
    {
        public ReleaseVerificationException(string message) : base(message) { }
    }

    public class ReleaseVerifier
    {
        private readonly HttpClient httpClient;

        /// <summary>
        /// The HttpClient is supplied by the caller and is never disposed here.
        /// </summary>
        public ReleaseVerifier(HttpClient httpClient)
        {
            this.httpClient = httpClient;
        }

        public async Task<string> GetVerifiedArchiveHashAsync(InstallChannel channel)
        {
            string payloadUrl = InstallConstants.GetUpdatePayloadUrl(channel);
            // Failures of this request propagate as HttpRequestException; only failure to fetch
            // the signature is wrapped.
            string payload = await this.httpClient.GetStringAsync(payloadUrl);

            string? signature;
            try
            {
                // The signature lives at the manifest URL plus ".sig" and is trimmed so that a
                // trailing newline does not break base64 decoding.
                signature = (await this.httpClient.GetStringAsync(payloadUrl + ".sig")).Trim();
            }
            catch (HttpRequestException exception)
            {
                throw new ReleaseVerificationException(InstallerLocalization.Get("installer.signature_unavailable", exception.StatusCode?.ToString() ?? exception.Message));
            }

            // The exact downloaded text is verified before any JSON parsing, so no field is read
            // from an unverified manifest.
            if (!IsSignatureValid(payload, signature))
            {
                throw new ReleaseVerificationException(InstallerLocalization.Get("installer.signature_invalid"));
            }

            using JsonDocument document = JsonDocument.Parse(payload);
            string key = GetArchiveHashKey();
            // The hash property must exist, be a JSON string and be non-blank; otherwise the error
            // names the missing key.
            if (!document.RootElement.TryGetProperty(key, out JsonElement hashElement) || hashElement.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(hashElement.GetString()))
            {
                throw new ReleaseVerificationException(InstallerLocalization.Get("installer.release_hash_missing", key));
            }

            return hashElement.GetString()!;
        }

        public static async Task VerifyFileHashAsync(string filePath, string expectedHash)
        {
            using FileStream stream = File.OpenRead(filePath);
            string actual = Convert.ToHexString(await SHA256.HashDataAsync(stream));
            // Convert.ToHexString yields uppercase hex, and the case-insensitive comparison lets
            // lowercase manifest hashes match.
            if (!actual.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new ReleaseVerificationException(InstallerLocalization.Get("installer.archive_hash_mismatch"));
            }
        }

        /// <summary>
        /// Null or empty signatures, malformed base64 in the key or the signature, and bad keys all
        /// yield false instead of throwing.
        /// </summary>
        private static bool IsSignatureValid(string payload, string? signatureBase64)
        {
            if (string.IsNullOrEmpty(signatureBase64))
            {
                return false;
            }

            try
            {
                using ECDsa verifier = ECDsa.Create();
                verifier.ImportSubjectPublicKeyInfo(Convert.FromBase64String(InstallConstants.UpdateSigningPublicKey), out _);
                // This VerifyData overload hashes the UTF-8 bytes with SHA-256 and expects the
                // fixed-size IEEE P1363 (r‖s) signature encoding.
                return verifier.VerifyData(Encoding.UTF8.GetBytes(payload), Convert.FromBase64String(signatureBase64), HashAlgorithmName.SHA256);
            }
            catch (FormatException)
            {
                return false;
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        /// <summary>
        /// Windows uses one key for every architecture, macOS separates Arm64 from all other
        /// architectures, and every other OS uses the Linux key.
        /// </summary>
        private static string GetArchiveHashKey()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return "archive_hash";
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "archive_hash_macos" : "archive_hash_macos_x64";
            }

            return "archive_hash_linux";
        }
    }
}
