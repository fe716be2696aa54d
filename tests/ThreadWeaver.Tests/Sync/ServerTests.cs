/*
 * Runs the sync and send code against live IMAP, POP3 and SMTP servers reached through the Servers
 * helper, which seeds mailboxes with messages built by Eml.Message. Each test gets its own
 * MailStore database in a fresh temporary folder, and xUnit builds a new instance per test, so
 * store contents never carry over between tests. The IMAP and POP3 tests sync twice to show that
 * the second run reads only mail appended after the first, then fetch a stored message back from
 * the server by its SourceRef. The SMTP test checks delivery on the server side and the copy filed
 * in Sent over IMAP.
 */
using MimeKit;
using ThreadWeaver.Core;
using ThreadWeaver.Sync;
using Xunit;
using static ThreadWeaver.Tests.Sync.Eml;

namespace ThreadWeaver.Tests.Sync;

/// <summary>IMAP, POP3 and SMTP against the real servers the test run starts.</summary>
public sealed class ServerTests : IDisposable
{
    /// <summary>
    /// Fixed base time; later messages add hours to it, so their order within a conversation is
    /// known in advance.
    /// </summary>
    private static readonly DateTime Day = new(2026, 12, 1, 9, 0, 0);
    private readonly TempFolder _dir = new();
    private readonly MailStore _store;

    public ServerTests() { _store = new MailStore(_dir.File("threadweaver.db")); }

    /// <summary>
    /// The store is disposed before the folder holding its database file is deleted.
    /// </summary>
    public void Dispose() { _store.Dispose(); _dir.Dispose(); }

    [Fact]
    public void Imap_reads_every_mail_folder_threads_across_them_and_then_takes_only_what_is_new()
    {
        var s = Servers.Settings("imap");
        Servers.Append("imap", "INBOX", Message("i1@t", "Ann <ann@example.test>", "imap@example.test", "Garden plans", "Roses?", Day));
        Servers.Append("imap", "Sent", Message("i2@t", "imap@example.test", "Ann <ann@example.test>", "Re: Garden plans", "Yes.", Day.AddHours(1), "i1@t"));
        // Drafts is seeded so the test can show it is skipped: Test lists only INBOX and Sent, and
        // the first sync counts two folders.
        Servers.Append("imap", "Drafts", Message("i9@t", "imap@example.test", "ann@example.test", "Unsent", "Draft.", Day));

        Assert.Equal(new[] { "INBOX", "Sent" }, ImapSyncer.Test(s, Servers.Password, CancellationToken.None).OrderBy(f => f));
        long account = _store.AddAccount("imap", "imap@example.test", "imap@example.test");
        // i2 replies to i1, so the two land in one conversation even though they were read from
        // different server folders.
        var first = ImapSyncer.Sync(_store, account, s, Servers.Password, null, CancellationToken.None);
        Assert.Equal((2, 2, 2), (first.Folders, first.Read, first.Added));
        var conv = _store.LoadConversation(_store.ConversationOf(account, "i1@t"))!;
        // The server folder INBOX is stored as Inbox, and only the Sent message from the account's
        // own address counts as FromMe.
        Assert.Equal(new[] { "Inbox", "Sent" }, conv.Messages.Select(m => m.FolderPath));
        Assert.Equal(new[] { false, true }, conv.Messages.Select(m => m.FromMe));

        // i3 replies to i2 and carries an attachment, so the later Fetch can check more than
        // headers.
        Servers.Append("imap", "INBOX", Message("i3@t", "Ann <ann@example.test>", "imap@example.test", "Re: Garden plans", "Ordered.", Day.AddHours(2), "i2@t", "prices.txt"));
        var second = ImapSyncer.Sync(_store, account, s, Servers.Password, null, CancellationToken.None);
        // Only i3 is read on the second run; the two messages already stored are not read again.
        Assert.Equal((1, 1), (second.Read, second.Added));
        var last = _store.LoadConversation(conv.Id)!.Messages.Last();
        Assert.StartsWith("imap:", last.SourceRef);

        // Fetch goes back to the server and returns the whole message that the stored SourceRef
        // names, attachment included.
        var fetched = ImapSyncer.Fetch(s, Servers.Password, last.SourceRef, CancellationToken.None);
        Assert.Equal(("i3@t", "prices.txt"), (fetched.MessageId, fetched.Attachments.Single().ContentDisposition.FileName));
        // A wrong password reaches the caller as MailKit's AuthenticationException.
        Assert.ThrowsAny<MailKit.Security.AuthenticationException>(() => ImapSyncer.Test(s, "wrong", CancellationToken.None));
    }

    [Fact]
    public void Pop3_reads_the_inbox_once_and_fetches_by_uid()
    {
        var s = Servers.Settings("pop", "pop3");
        Servers.Append("pop", "INBOX", Message("p1@t", "bob@example.test", "pop@example.test", "Boat trip", "Saturday?", Day),
            Message("p2@t", "bob@example.test", "pop@example.test", "Re: Boat trip", "10 o'clock.", Day.AddHours(1), "p1@t"));

        // Test reports how many messages are waiting in the inbox, here two.
        Assert.Equal(2, Pop3Syncer.Test(s, Servers.Password, CancellationToken.None));
        long account = _store.AddAccount("pop3", "pop@example.test", "pop@example.test");
        Assert.Equal(2, Pop3Syncer.Sync(_store, account, s, Servers.Password, null!, CancellationToken.None).Added);
        Servers.Append("pop", "INBOX", Message("p3@t", "bob@example.test", "pop@example.test", "Re: Boat trip", "See you.", Day.AddHours(2), "p2@t"));
        // POP3 has only the inbox, yet the second run reads just p3 rather than all three messages
        // again.
        var again = Pop3Syncer.Sync(_store, account, s, Servers.Password, null!, CancellationToken.None);
        Assert.Equal((1, 1), (again.Read, again.Added));

        // p3 replies to p2, which replies to p1, so looking up p3 yields the whole three-message
        // conversation.
        var conv = _store.LoadConversation(_store.ConversationOf(account, "p3@t"))!;
        Assert.Equal(3, conv.Messages.Count);
        Assert.StartsWith("pop3:", conv.Messages[2].SourceRef);
        Assert.Equal("p3@t", Pop3Syncer.Fetch(s, Servers.Password, conv.Messages[2].SourceRef, CancellationToken.None).MessageId);
        // A SourceRef whose uid matches nothing on the server throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => Pop3Syncer.Fetch(s, Servers.Password, "pop3:nothing-here", CancellationToken.None));
    }

    [Fact]
    public void Smtp_sends_through_submission_and_files_a_copy_in_sent()
    {
        var s = Servers.Settings("send");
        // Build turns the reply into a MimeMessage with a generated MessageId, which the checks
        // below use to find it on both servers.
        var reply = MailSender.Build(new OutgoingReply
        {
            From = new MailAddress("Sender", "send@example.test"), To = { new MailAddress("Ann", "ann@example.test") },
            Subject = "Re: Minutes", Text = "Minutes attached soon.", InReplyTo = "m1@t", References = { "m1@t" },
        });
        MailSender.SendSmtp(s, Servers.Password, reply, CancellationToken.None);

        // Exactly one delivered message carries that id.
        var received = Assert.Single(Servers.Received(reply.MessageId));
        Assert.Equal(("Re: Minutes", "m1@t"), (received.Subject, received.InReplyTo));
        using var imap = s.ConnectImap(Servers.Password, CancellationToken.None);
        var sent = imap.GetFolder("Sent");
        sent.Open(MailKit.FolderAccess.ReadOnly);
        // Fetch(0, -1) asks for the envelope of every message in Sent, so the copy is found
        // wherever it sits.
        Assert.Contains(reply.MessageId, sent.Fetch(0, -1, new MailKit.FetchRequest(MailKit.MessageSummaryItems.Envelope)).Select(m => m.Envelope.MessageId));
    }
}
