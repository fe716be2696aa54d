using Microsoft.Identity.Client;
using MimeKit;
using ThreadWeaver.Core;
using ThreadWeaver.Sync;
using Xunit;

namespace ThreadWeaver.Tests.Sync;

/// <summary>Microsoft 365 mail through Graph, against the stand-in the test run starts.</summary>
public sealed class GraphTests : IDisposable
{
    private static readonly DateTime Day = new(2026, 12, 1, 9, 0, 0, DateTimeKind.Utc);
    private readonly TempFolder _dir = new();
    private readonly MailStore _store;
    /// <summary>
    /// A random user per test keeps the mailboxes of different tests apart.
    /// </summary>
    private readonly string _user = "g" + Guid.NewGuid().ToString("N")[..8] + "@example.test", _token;
    private readonly long _account;

    public GraphTests()
    {
        // The token belongs to this user, and every client below uses it.
        _token = GraphStub.Token(_user);
        _store = new MailStore(_dir.File("threadweaver.db"));
        _account = _store.AddAccount("graph", _user, _user);
    }

    public void Dispose() { _store.Dispose(); _dir.Dispose(); }

    /// <summary>
    /// Blocks on the async sync, with no progress callback.
    /// </summary>
    private SyncResult Sync() => GraphSyncer.SyncAsync(_store, _account, GraphStub.Client(_token), null, CancellationToken.None).Result;

    [Fact]
    public void Sync_reads_the_mail_folders_threads_by_conversation_marks_bulk_and_then_takes_only_the_delta()
    {
        GraphStub.Add(_token, "inbox", "ann@example.test", "Roof repair", "Can you come Monday?", Day, "c1");
        GraphStub.Add(_token, "sentitems", _user, "RE: Roof repair", "Monday works.", Day.AddHours(1), "c1");
        GraphStub.Add(_token, GraphStub.AddFolder(_token, "inbox", "Projects"), "bob@example.test", "Kitchen plans", "Drawings attached.", Day);
        // The "other" classification is what sends this mail to the bulk stream.
        GraphStub.Add(_token, "inbox", "deals@shop.example", "Winter sale", "Everything half price.", Day, classification: "other");
        GraphStub.Add(_token, "junkemail", "spam@x.example", "You won", "Claim now.", Day);

        var first = Sync();
        // Four of the five messages are read. The junk one is never stored, so search can't find
        // it.
        Assert.Equal((4, 4, 4), (first.Folders, first.Read, first.Added));
        var roof = _store.LoadConversation(_store.ConversationsForAccount(_account, "roof", 5).Single().Id)!;
        // Conversation id c1 joins the inbox mail and the sent reply. Paths use folder names, with
        // child folders joined by '/'.
        Assert.Equal(new[] { "Inbox", "Sent Items" }, roof.Messages.Select(m => m.FolderPath));
        Assert.Equal("Inbox/Projects", _store.ConversationsForAccount(_account, "kitchen", 5).Select(h => _store.LoadConversation(h.Id)!.Messages[0].FolderPath).Single());
        Assert.Equal(new[] { "Winter sale" }, _store.BulkConversations(_account).Select(h => h.Topic));
        Assert.Empty(_store.ConversationsForAccount(_account, "claim", 5));

        for (int i = 0; i < 4; i++) GraphStub.Add(_token, "inbox", "ann@example.test", "RE: Roof repair", "Update " + i, Day.AddDays(1 + i), "c1");
        var second = Sync();
        // Later syncs read only what changed: the four new messages, then nothing.
        Assert.Equal((4, 4), (second.Read, second.Added));
        Assert.Equal(6, _store.LoadConversation(roof.Id)!.Messages.Count);
        Assert.Equal(0, Sync().Read);
    }

    [Fact]
    public async Task A_full_message_is_fetched_as_mime_with_its_attachments()
    {
        GraphStub.Add(_token, "inbox", "ann@example.test", "Quote", "Quote attached.", Day, attachment: "quote.txt");
        Sync();
        var conv = _store.LoadConversation(_store.ConversationsForAccount(_account, "", 5).Single().Id)!;
        var message = conv.Messages.Single();
        Assert.StartsWith("graph:", message.SourceRef);

        var g = GraphStub.Client(_token);
        var mime = await GraphSyncer.FetchAsync(g, message.SourceRef, CancellationToken.None);
        Assert.Equal(message.InternetMessageId, mime.MessageId);
        // The full fetch saves attachments to disk, and CachePath points at the saved file.
        var full = FullMessageFetcher.Fetch(_store, conv.Code, message, m => GraphSyncer.FetchAsync(g, m.SourceRef, CancellationToken.None).Result);
        Assert.Equal("contents of ", File.ReadAllText(full.Attachments.Single().CachePath!));
    }

    [Fact]
    public async Task A_reply_to_a_message_graph_no_longer_has_is_an_error()
    {
        // Replying to an id Graph doesn't know throws GraphException.
        await Assert.ThrowsAsync<GraphException>(() => MailSender.SendGraphAsync(GraphStub.Client(_token), new OutgoingReply
        {
            From = new MailAddress("", _user), To = { new MailAddress("", "ann@example.test") }, Text = "x", GraphReplyToId = "gone",
        }, CancellationToken.None));
    }

    [Fact]
    public void Sign_in_failures_are_explained_in_plain_words()
    {
        // Timeout and cancellation give the same text.
        Assert.Equal("Sign-in timed out or was cancelled.", GraphAuth.Explain(new OperationCanceledException()));
        Assert.Equal("Sign-in was cancelled.", GraphAuth.Explain(new MsalClientException("authentication_canceled", "User canceled")));
        // Known AADSTS codes get specific advice. An unknown one falls back to a general line that
        // keeps only the message's first line.
        Assert.StartsWith("Your organisation needs an administrator",
            GraphAuth.Explain(new MsalServiceException("invalid_grant", "AADSTS65001: The user or administrator has not consented.")));
        Assert.StartsWith("This client ID isn't registered",
            GraphAuth.Explain(new MsalServiceException("unauthorized_client", "AADSTS700016: Application not found.")));
        Assert.StartsWith("The app registration only allows one organisation",
            GraphAuth.Explain(new MsalServiceException("invalid_request", "AADSTS50020: User account from identity provider does not exist.")));
        Assert.Equal("Microsoft sign-in failed: AADSTS90002: Tenant not found.",
            GraphAuth.Explain(new MsalServiceException("invalid_request", "AADSTS90002: Tenant not found.\nTrace ID: 1")));
        // Other exceptions pass their message through unchanged.
        Assert.Equal("No network.", GraphAuth.Explain(new HttpRequestException("No network.")));
    }
}
