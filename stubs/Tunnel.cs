// How the app's own requests to https://login.microsoftonline.com and https://graph.microsoft.com reach
// the stand-ins without a change to the app or the machine: an HTTPS proxy (a CONNECT tunnel) that hands
// every connection for those two names to the stand-ins' own HTTPS endpoint, and a self-signed
// certificate for those names, made when the stand-ins start and written as PEM where a run points
// SSL_CERT_FILE at it. A run sets HTTPS_PROXY to the tunnel; .NET, MSAL and curl honour both. Any other
// name is refused, as nothing else can be reached from here.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ThreadWeaver.Stubs;

public static class Tunnel
{
    public static readonly string[] Hosts = { "login.microsoftonline.com", "graph.microsoft.com" };

    /// <summary>A certificate for <see cref="Hosts"/>, signed by itself, with its PEM written to <paramref name="pemFile"/>.</summary>
    public static X509Certificate2 Certificate(string pemFile)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=ThreadWeaver stand-ins", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        foreach (var host in Hosts) names.AddDnsName(host);
        request.CertificateExtensions.Add(names.Build());
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        File.WriteAllText(pemFile, made.ExportCertificatePem() + "\n");
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }

    /// <summary>Answers CONNECT on <paramref name="listen"/>, joining each tunnel for <see cref="Hosts"/> to <paramref name="https"/>.</summary>
    public static async Task Run(IPEndPoint listen, IPEndPoint https)
    {
        var listener = new TcpListener(listen);
        listener.Start();
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    var stream = client.GetStream();
                    var head = await ReadHead(stream);
                    var target = head.Split(' ') is ["CONNECT", var t, ..] ? t : "";
                    if (!Hosts.Any(h => target == h + ":443"))
                    {
                        await stream.WriteAsync("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\n\r\n"u8.ToArray());
                        return;
                    }
                    using var server = new TcpClient();
                    await server.ConnectAsync(https);
                    await stream.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
                    var there = server.GetStream();
                    await Task.WhenAny(stream.CopyToAsync(there), there.CopyToAsync(stream));
                }
            });
        }
    }

    // The proxy request's lines, up to the blank line that ends them.
    private static async Task<string> ReadHead(NetworkStream stream)
    {
        var head = new StringBuilder();
        var one = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1) head.Append((char)one[0]);
        return head.ToString();
    }
}
