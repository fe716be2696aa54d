using MailKit;
using MailKit.Net.Imap;
using MimeKit;
using ThreadWeaver.Sync;

namespace ThreadWeaver.Tests;

/// <summary>The Dovecot and smtp-sink servers tests/servers.sh starts for the test run (see SERVERS in tests/run.sh).</summary>
internal static class Servers
{
    public const string Password = "secret";

    /// <summary>Where smtp-sink writes what it is sent.</summary>
    public static string SinkFolder => Path.Combine(
        Environment.GetEnvironmentVariable("TW_SERVERS_DIR") ?? "/tmp/threadweaver-servers", "sink");

    public static ServerSettings Settings(string user, string kind = "imap") => new()
    {
        Kind = kind, Address = user + "@example.test", UserName = user + "@example.test", Host = "127.0.0.1",
        Port = kind == "pop3" ? 10110 : 10143, Security = ServerSecurity.None,
        SmtpHost = "127.0.0.1", SmtpPort = 10587, SmtpSecurity = ServerSecurity.None,
    };

    /// <summary>Puts mail into a user's folder on the IMAP server, as if it had arrived there.</summary>
    public static void Append(string user, string folder, params MimeMessage[] messages)
    {
        using var imap = Settings(user).ConnectImap(Password, CancellationToken.None);
        var f = folder == "INBOX" ? imap.Inbox : imap.GetFolder(folder);
        foreach (var m in messages) f.Append(m, MessageFlags.None);
        imap.Disconnect(true);
    }

    /// <summary>The messages smtp-sink received that contain a text, waiting a little for them to land.</summary>
    public static List<MimeMessage> Received(string text)
    {
        for (int i = 0; i < 50; i++)
        {
            var found = Directory.Exists(SinkFolder)
                ? Directory.GetFiles(SinkFolder).Where(f => File.ReadAllText(f).Contains(text)).ToList() : new();
            if (found.Count > 0) return found.Select(Load).ToList();
            Thread.Sleep(100);
        }
        return new();
    }

    // smtp-sink writes the envelope's headers first; the message starts at its own first header.
    private static MimeMessage Load(string file)
    {
        var lines = File.ReadAllLines(file).SkipWhile(l => !l.StartsWith("Received:") && !l.StartsWith("From:") && !l.StartsWith("Message-ID:"));
        return MimeMessage.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(string.Join("\r\n", lines))));
    }
}
