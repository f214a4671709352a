// STAND-IN, not part of the product: it replaces the download servers that the installer reaches
// (the release server in InstallConstants, Node.js's download site and the GLFW mirror in
// OptionalComponentsInstaller), which can't be reached from this machine. It is an HTTPS proxy on
// 127.0.0.1: it takes "CONNECT host:443", answers the TLS with a certificate for that host made
// from a CA that it creates at start and writes as ca.pem into its folder, and serves each GET from
// <folder>/<host>/<path> (200 with the file's bytes, 404 when absent). It has no built-in answers.
//
// Usage: DownloadServer <folder>   (prints the port it listens on as its first line)
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

var folder = Path.GetFullPath(args[0]);
Directory.CreateDirectory(folder);

using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var caRequest = new CertificateRequest("CN=Download server stand-in CA", caKey, HashAlgorithmName.SHA256);
caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
using var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
File.WriteAllText(Path.Combine(folder, "ca.pem"), ca.ExportCertificatePem());

var hostCertificates = new ConcurrentDictionary<string, X509Certificate2>();
var listener = new TcpListener(IPAddress.Loopback, 0);
listener.Start();
Console.WriteLine(((IPEndPoint)listener.LocalEndpoint).Port);

while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(async () =>
    {
        try
        {
            using (client)
            {
                await ServeAsync(client.GetStream());
            }
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(exception.Message);
        }
    });
}

async Task ServeAsync(NetworkStream network)
{
    var connect = await ReadHeadAsync(network);
    var parts = connect.Split(' ');
    if (parts.Length < 2 || parts[0] != "CONNECT")
    {
        await WriteResponseAsync(network, "405 Method Not Allowed", []);
        return;
    }

    var host = parts[1].Split(':')[0];
    await network.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));

    using var tls = new SslStream(network);
    await tls.AuthenticateAsServerAsync(hostCertificates.GetOrAdd(host, CreateHostCertificate));

    // One request per tunnel: each response closes the connection.
    var request = (await ReadHeadAsync(tls)).Split(' ');
    var path = Uri.UnescapeDataString(request[1].Split('?')[0]).TrimStart('/');
    var file = Path.Combine(folder, host, path);
    if (request[0] == "GET" && File.Exists(file))
        await WriteResponseAsync(tls, "200 OK", await File.ReadAllBytesAsync(file));
    else
        await WriteResponseAsync(tls, "404 Not Found", []);
}

X509Certificate2 CreateHostCertificate(string host)
{
    using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    var request = new CertificateRequest($"CN={host}", key, HashAlgorithmName.SHA256);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName(host);
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
    request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
    using var certificate = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30),
                                           RandomNumberGenerator.GetBytes(16));
    return certificate.CopyWithPrivateKey(key);
}

// Reads a request line and its headers up to the blank line; returns the request line.
static async Task<string> ReadHeadAsync(Stream stream)
{
    var head = new List<byte>();
    var one = new byte[1];
    while (!(head.Count >= 4 && head[^4] == '\r' && head[^3] == '\n' && head[^2] == '\r' && head[^1] == '\n'))
    {
        if (await stream.ReadAsync(one) == 0)
            throw new IOException("connection closed before the request ended");
        head.Add(one[0]);
    }
    return Encoding.ASCII.GetString(head.ToArray()).Split("\r\n")[0];
}

static async Task WriteResponseAsync(Stream stream, string status, byte[] body)
{
    var head = $"HTTP/1.1 {status}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
    await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
    await stream.WriteAsync(body);
    await stream.FlushAsync();
}
