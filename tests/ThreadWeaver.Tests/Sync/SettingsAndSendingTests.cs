using ThreadWeaver.Core;
using ThreadWeaver.Sync;
using Xunit;

namespace ThreadWeaver.Tests.Sync;

public sealed class SettingsAndSendingTests
{
    [Fact]
    public void Server_settings_round_trip_without_a_password_and_fill_in_the_outgoing_server()
    {
        var s = new ServerSettings
        {
            Kind = "pop3", Address = "me@x.test", Host = "pop.x.test", Port = 995, Security = ServerSecurity.SslOnConnect,
            UserName = "me", SmtpSecurity = ServerSecurity.SslOnConnect,
        };
        var back = ServerSettings.FromJson(s.ToJson());
        Assert.Equal((s.Kind, s.Host, s.Port, s.Security, s.UserName), (back.Kind, back.Host, back.Port, back.Security, back.UserName));
        Assert.True(back.IsPop3);
        Assert.DoesNotContain("IsPop3", s.ToJson());
        Assert.Null(ServerSettings.FromJson(" "));

        back.Outgoing(out var host, out var port, out var security);
        Assert.Equal(("pop.x.test", 465, ServerSecurity.SslOnConnect), (host, port, security));
        back.SmtpHost = "smtp.x.test";
        back.SmtpPort = 2525;
        back.Outgoing(out host, out port, out _);
        Assert.Equal(("smtp.x.test", 2525), (host, port));

        Assert.Equal(new[] { 993, 143, 995, 110, 465, 587 }, new[]
        {
            ServerSettings.DefaultPort("imap", ServerSecurity.SslOnConnect), ServerSettings.DefaultPort("imap", ServerSecurity.StartTls),
            ServerSettings.DefaultPort("pop3", ServerSecurity.SslOnConnect), ServerSettings.DefaultPort("pop3", ServerSecurity.None),
            ServerSettings.DefaultPort("smtp", ServerSecurity.SslOnConnect), ServerSettings.DefaultPort("smtp", ServerSecurity.StartTls),
        });
    }

    [Fact]
    public void Provider_presets_fill_known_servers_guess_unknown_ones_and_block_outlook()
    {
        var gmail = ProviderPresets.For("someone@GMAIL.com ");
        Assert.Equal(("imap.gmail.com", "smtp.gmail.com", ServerSecurity.SslOnConnect), (gmail.ImapHost, gmail.SmtpHost, gmail.SmtpSecurity));
        Assert.Null(ProviderPresets.For("me@icloud.com").Pop3Host);
        var custom = ProviderPresets.For("me@example.org");
        Assert.Equal(("imap.example.org", "pop.example.org", "smtp.example.org"), (custom.ImapHost, custom.Pop3Host, custom.SmtpHost));
        var outlook = ProviderPresets.For("me@outlook.com");
        Assert.True(outlook.Blocked);
        Assert.Null(outlook.ImapHost);
        Assert.Null(ProviderPresets.For("no-domain@"));
        Assert.Null(ProviderPresets.For("nobody"));
    }

    [Fact]
    public void Replies_carry_the_thread_and_recipients_are_checked()
    {
        var reply = new OutgoingReply
        {
            From = new MailAddress("Me", "me@x.test"), To = { new MailAddress("Ann", "ann@x.test") }, Subject = "Plan",
            Text = "Agreed.", InReplyTo = "<b@x>", References = { "<a@x>", "a@x", "", "b@x" },
        };
        var m = MailSender.Build(reply);
        Assert.Equal("b@x", m.InReplyTo);
        Assert.Equal(new[] { "a@x", "b@x" }, m.References);
        Assert.EndsWith("@x.test", m.MessageId);
        Assert.Equal("Agreed.", m.TextBody);
        Assert.Equal("\"Ann\" <ann@x.test>", m.To.ToString());

        var list = MailSender.ParseRecipients("Ann <ann@x.test>; bob@x.test,\nANN@x.test", out var problem);
        Assert.Null(problem);
        Assert.Equal(new[] { "ann@x.test", "bob@x.test" }, list.Select(a => a.Address));
        Assert.Null(MailSender.ParseRecipients("ann@x.test, bob@", out problem));
        Assert.Equal("bob@", problem);
    }

    [Fact]
    public void Secrets_are_saved_read_and_deleted_in_the_keyring()
    {
        const string target = "ThreadWeaver:test:secret";
        SecretStore.Save(target, "me", "pa ss\nword");
        Assert.Equal("pa ss\nword", SecretStore.Load(target));
        SecretStore.Save(target, "me", "second");
        Assert.Equal("second", SecretStore.Load(target));
        SecretStore.Delete(target);
        Assert.Null(SecretStore.Load(target));
        SecretStore.Delete(target);
        Assert.Equal("ThreadWeaver:account:7", SecretStore.TargetFor(7));

        // With no keyring to talk to, the store says so rather than pretending nothing was saved.
        var bus = Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS");
        var display = Environment.GetEnvironmentVariable("DISPLAY");
        try
        {
            Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", "unix:path=/nonexistent/bus");
            Environment.SetEnvironmentVariable("DISPLAY", null);
            Assert.Throws<PlatformNotSupportedException>(() => SecretStore.Load(target));
        }
        finally
        {
            Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", bus);
            Environment.SetEnvironmentVariable("DISPLAY", display);
        }
    }

    [Fact]
    public void The_microsoft_sign_in_cache_opens_on_this_platform()
    {
        using var dir = new TempFolder();
        var auth = new GraphAuth(" ", dir.Path);
        Assert.Equal(GraphAuth.DefaultClientId, auth.ClientId);
    }
}
