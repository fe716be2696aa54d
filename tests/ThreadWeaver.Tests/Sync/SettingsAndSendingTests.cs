/*
 * Checks, with no server involved, the presets looked up from an address and how MailSender builds
 * replies and parses recipient lists.
 */
using ThreadWeaver.Core;
using ThreadWeaver.Sync;
using Xunit;

namespace ThreadWeaver.Tests.Sync;

public sealed class SettingsAndSendingTests
{
    [Fact]
    public void Provider_presets_fill_known_servers_guess_unknown_ones_and_block_outlook()
    {
        // An uppercase domain with a trailing space still matches the Gmail preset.
        var gmail = ProviderPresets.For("someone@GMAIL.com ");
        Assert.Equal(("imap.gmail.com", "smtp.gmail.com", ServerSecurity.SslOnConnect), (gmail.ImapHost, gmail.SmtpHost, gmail.SmtpSecurity));
        Assert.Null(ProviderPresets.For("me@icloud.com").Pop3Host);
        // An unknown domain gets guessed hosts: imap., pop. and smtp. placed before the domain.
        var custom = ProviderPresets.For("me@example.org");
        Assert.Equal(("imap.example.org", "pop.example.org", "smtp.example.org"), (custom.ImapHost, custom.Pop3Host, custom.SmtpHost));
        // outlook.com is marked Blocked and given no server hosts.
        var outlook = ProviderPresets.For("me@outlook.com");
        Assert.True(outlook.Blocked);
        Assert.Null(outlook.ImapHost);
        // An address with no domain, or no @ at all, yields no preset.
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
        // The angle brackets around the id are stripped.
        Assert.Equal("b@x", m.InReplyTo);
        // After brackets are stripped, the duplicate a@x and the empty entry are dropped, and
        // order is kept.
        Assert.Equal(new[] { "a@x", "b@x" }, m.References);
        Assert.EndsWith("@x.test", m.MessageId);
        Assert.Equal("Agreed.", m.TextBody);
        Assert.Equal("\"Ann\" <ann@x.test>", m.To.ToString());

        var list = MailSender.ParseRecipients("Ann <ann@x.test>; bob@x.test,\nANN@x.test", out var problem);
        Assert.Null(problem);
        Assert.Equal(new[] { "ann@x.test", "bob@x.test" }, list.Select(a => a.Address));
        // One bad entry fails the whole list, and problem holds that entry's text.
        Assert.Null(MailSender.ParseRecipients("ann@x.test, bob@", out problem));
        Assert.Equal("bob@", problem);
    }
}
