using System.Text.Json;
using System.Text.Json.Serialization;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Security;

namespace ThreadWeaver.Sync;

/// <summary>
/// How to reach one IMAP or POP3 mailbox and the server its mail goes out through. Kept as the
/// account's settings; the password is never in here, it goes to the keyring.
/// </summary>
public sealed class ServerSettings
{
    /// <summary>"imap" or "pop3".</summary>
    public string Kind { get; set; } = "imap";
    public string? Address { get; set; }
    public string? Host { get; set; }
    public int Port { get; set; }
    public ServerSecurity Security { get; set; }
    public string? UserName { get; set; }
    public string? SmtpHost { get; set; }
    public int SmtpPort { get; set; }
    public ServerSecurity SmtpSecurity { get; set; } = ServerSecurity.StartTls;

    [JsonIgnore]
    public bool IsPop3 => Kind == "pop3";

    public string ToJson() => JsonSerializer.Serialize(this);

    /// <summary>Null for empty or whitespace JSON, as for an account that has none.</summary>
    public static ServerSettings? FromJson(string? json)
        => string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<ServerSettings>(json);

    /// <summary>The usual port for "imap", "pop3" or "smtp" with that security.</summary>
    public static int DefaultPort(string kind, ServerSecurity security)
    {
        bool tls = security == ServerSecurity.SslOnConnect;
        return kind switch
        {
            "pop3" => tls ? 995 : 110,
            "smtp" => tls ? 465 : 587,
            _ => tls ? 993 : 143,
        };
    }

    /// <summary>The outgoing server: the incoming host when none was given, and the usual port when none was set.</summary>
    public void Outgoing(out string host, out int port, out ServerSecurity security)
    {
        host = string.IsNullOrWhiteSpace(SmtpHost) ? Host ?? "" : SmtpHost;
        security = SmtpSecurity;
        port = SmtpPort > 0 ? SmtpPort : DefaultPort("smtp", SmtpSecurity);
    }

    public ImapClient ConnectImap(string password, CancellationToken cancel)
        => SignIn(new ImapClient(), Host ?? "", Port, Security, password, cancel);

    public Pop3Client ConnectPop3(string password, CancellationToken cancel)
        => SignIn(new Pop3Client(), Host ?? "", Port, Security, password, cancel);

    public SmtpClient ConnectSmtp(string password, CancellationToken cancel)
    {
        Outgoing(out var host, out var port, out var security);
        return SignIn(new SmtpClient(), host, port, security, password, cancel);
    }

    /// <summary>A connected, signed-in client.</summary>
    private T SignIn<T>(T client, string host, int port, ServerSecurity security, string password, CancellationToken cancel)
        where T : MailKit.MailService
    {
        client.Connect(host, port, security switch
        {
            ServerSecurity.SslOnConnect => SecureSocketOptions.SslOnConnect,
            ServerSecurity.StartTls => SecureSocketOptions.StartTls,
            _ => SecureSocketOptions.None,
        }, cancel);
        client.Authenticate(UserName, password, cancel);
        return client;
    }
}
