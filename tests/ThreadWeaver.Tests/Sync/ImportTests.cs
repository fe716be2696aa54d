using MimeKit;
using ThreadWeaver.Core;
using ThreadWeaver.Sync;
using Xunit;
using static ThreadWeaver.Tests.Sync.Eml;

namespace ThreadWeaver.Tests.Sync;

/// <summary>Saved mail and Outlook files, imported and fetched back the way MailService does it.</summary>
public sealed class ImportTests : IDisposable
{
    private static readonly DateTime Day = new(2024, 2, 1, 10, 0, 0);
    private readonly TempFolder _dir = new();
    private readonly MailStore _store;

    public ImportTests() { _store = new MailStore(_dir.File("data/threadweaver.db")); }

    public void Dispose() { _store.Dispose(); _dir.Dispose(); }

    /// <summary>
    /// Mail lives under "mail" and the database under "data", so importing the mail root never
    /// scans the database file.
    /// </summary>
    private string Mail(string relative) => _dir.File(Path.Combine("mail", relative));

    [Fact]
    public void A_folder_of_eml_and_mbox_files_is_imported_with_folder_labels_and_an_owner()
    {
        Write(Mail("Work/2020/a.eml"), Message("a@x", "ann@x.test", "me@x.test", "Quarterly plan", "Plan attached.", Day, attachment: "plan.txt"));
        Write(Mail("b.eml"), Message("b@x", "me@x.test", "ann@x.test", "Re: Quarterly plan", "Thanks!", Day.AddHours(1), "a@x"));
        Write(Mail("Inbox.mbox"),
            Message("c@x", "bob@x.test", "me@x.test", "Ski trip", "Who is in?", Day.AddDays(1)),
            Message("d@x", "me@x.test", "bob@x.test", "Re: Ski trip", "Me!", Day.AddDays(2), "c@x"));
        // An empty .eml is expected to count as one failure, while the .txt file is neither read
        // nor failed.
        File.WriteAllText(Mail("broken.eml"), "");
        File.WriteAllText(Mail("notes.txt"), "not mail");

        var stages = new List<string>();
        var result = FileImporter.Import(_store, Mail(""), new Progress(p => stages.Add(p.Stage)), CancellationToken.None);

        // 4 read = a.eml, b.eml and the two messages in Inbox.mbox; the 1 failure is broken.eml.
        Assert.Equal((4, 4, 1), (result.Read, result.Added, result.Failed));
        Assert.Equal(new[] { "me@x.test" }, result.MyAddresses);
        var account = _store.Account(result.AccountId);
        // The account is named after the imported folder, "mail".
        Assert.Equal(("file", "mail", "me@x.test"), (account.Kind, account.Name, account.Address));
        // Groups are keyed by the other party, never the owner; Bob's thread holds the latest
        // message (Day + 2 days) and is listed first.
        Assert.Equal(new[] { "bob@x.test", "ann@x.test" }, _store.Groups().Select(g => g.Key));

        var plan = _store.LoadConversation(_store.ConversationOf(result.AccountId, "a@x"));
        // Subfolders keep their relative path with forward slashes, and a file at the import root
        // gets "Imported".
        Assert.Equal(new[] { "Work/2020", "Imported" }, plan.Messages.Select(m => m.FolderPath));
        Assert.True(plan.Messages[0].HasAttachments);
        // A message from an mbox takes the file name without its extension as its folder.
        Assert.Equal("Inbox", _store.LoadConversation(_store.ConversationOf(result.AccountId, "d@x")).Messages[1].FolderPath);
        // Stages repeat for each progress report, so only their distinct order is checked.
        Assert.Equal(new[] { "Looking for your address", "Tidying up", "Done" }, stages.Distinct());

        // Importing the same folder again reuses its account and adds nothing.
        var again = FileImporter.Import(_store, Mail(""), null, CancellationToken.None);
        // The account is found again by its folder, so nothing is duplicated.
        Assert.Equal((result.AccountId, 0), (again.AccountId, again.Added));
        Assert.Single(_store.Accounts());
    }

    [Fact]
    public void A_single_eml_and_its_full_download_with_attachments()
    {
        Write(Mail("one.eml"), Message("one@x", "ann@x.test", "me@x.test", "Contract", "See attached.", Day, attachment: "contract.txt"));
        var result = FileImporter.Import(_store, Mail("one.eml"), null, CancellationToken.None);
        Assert.Equal(1, result.Added);

        var conv = _store.LoadConversation(_store.ConversationOf(result.AccountId, "one@x"));
        var message = conv.Messages.Single();
        Assert.True(FullMessageFetcher.CanFetch(message.SourceRef));
        var full = FullMessageFetcher.Fetch(_store, conv.Code, message);

        var attachment = Assert.Single(full.Attachments);
        Assert.Equal("contract.txt", attachment.Name);
        Assert.Equal("contents of contract.txt", File.ReadAllText(attachment.CachePath!));
        // The full download is cached under the store's cache folder.
        Assert.StartsWith(FullMessageFetcher.CacheFolder(_store), full.EmlPath);
        Assert.Equal("one@x", MimeMessage.Load(full.EmlPath).MessageId);
        var stored = _store.LoadConversation(conv.Id).Messages.Single();
        // The fetched paths are written back to the store, not just returned.
        Assert.Equal((full.EmlPath, attachment.CachePath), (stored.FullPath, stored.Attachments.Single().CachePath));

        Assert.False(FullMessageFetcher.CanFetch("other:1"));
        // Only sources the fetcher can read are accepted; an IMAP source reference is refused.
        Assert.Throws<NotSupportedException>(() => FullMessageFetcher.Fetch(_store, conv.Code, new MessageDetail { SourceRef = "imap:1:2:INBOX" }));
    }

    [Fact]
    public void A_message_in_an_mbox_is_fetched_back_from_its_offset()
    {
        Write(Mail("Archive.mbox"),
            Message("m1@x", "ann@x.test", "me@x.test", "First", "One.", Day),
            Message("m2@x", "ann@x.test", "me@x.test", "Second", "Two.", Day.AddDays(1), attachment: "two.txt"));
        var result = FileImporter.Import(_store, Mail("Archive.mbox"), null, CancellationToken.None);
        var conv = _store.LoadConversation(_store.ConversationOf(result.AccountId, "m2@x"));

        // m2 comes second in the mbox, so this reads from a non-zero offset and must not return
        // m1.
        var full = FullMessageFetcher.Fetch(_store, conv.Code, conv.Messages.Single());
        Assert.Equal("m2@x", MimeMessage.Load(full.EmlPath).MessageId);
        Assert.Equal("two.txt", full.Attachments.Single().Name);
    }

    [Fact]
    public void An_outlook_file_is_imported_through_readpst_and_its_messages_fetched_back()
    {
        var pst = TestData.EnronPst;
        Assert.True(PstImporter.IsPst(pst));
        Assert.False(PstImporter.IsPst(Mail("a.mbox")));

        var result = PstImporter.Import(_store, pst, null, CancellationToken.None);
        Assert.Equal((71, 0), (result.Read, result.Failed));
        Assert.True(result.Added > 60);
        var account = _store.Account(result.AccountId);
        Assert.Equal(("pst", "enron"), (account.Kind, account.Name));
        Assert.True(_store.Groups().Count > 5);

        var sent = _store.Search(SearchQuery.Parse("\"Cirque du Soleil\""), 5).First();
        var conv = _store.LoadConversation(sent.Id);
        var message = conv.Messages.First(m => m.FolderPath.EndsWith("Sent Items"));
        Assert.Equal("lokay-m/MLOKAY (Non-Privileged)/Sent Items", message.FolderPath);
        // The source reference is "pst:", the absolute file path, then "|" and the part that
        // locates the message.
        Assert.StartsWith("pst:" + Path.GetFullPath(pst) + "|", message.SourceRef);

        var fetched = PstImporter.Fetch(message.SourceRef);
        Assert.Equal(message.InternetMessageId, fetched.MessageId);
        Assert.NotNull(FullMessageFetcher.Fetch(_store, conv.Code, message).EmlPath);

        // Re-importing the same file reuses its account and adds nothing.
        Assert.Equal(0, PstImporter.Import(_store, pst, null, CancellationToken.None).Added);
        Assert.Single(_store.Accounts());
    }

    [Fact]
    public void Html_only_mail_is_stored_as_text_and_list_headers_mark_it_bulk()
    {
        var m = new MimeMessage { MessageId = "h@x", Subject = "News", Date = Day };
        m.From.Add(MailboxAddress.Parse("Club <club@x.test>"));
        m.Headers.Add("List-Id", "<club.x.test>");
        // 27 bytes = a 22-byte conversation header plus one 5-byte reply block.
        m.Headers.Add("Thread-Index", Convert.ToBase64String(Enumerable.Range(1, 27).Select(i => (byte)i).ToArray()));
        m.Body = new TextPart("html")
        {
            Text = "<html><head><title>T</title><style>p{}</style></head><body><p>Hello&nbsp;<b>all</b>,</p>" +
                   "<ul><li>one</li><li>two &amp; three</li></ul><script>x()</script>Bye<br>Club</body></html>"
        };
        var incoming = MimeConverter.ToIncoming(m, 1, "Inbox", "file:x", DateTime.MinValue);

        // Head, style and script are dropped, entities decoded, and list items and line breaks
        // become separate lines.
        Assert.Equal("Hello all,\none\ntwo & three\nBye\nClub", incoming.Body);
        Assert.True(incoming.IsBulk);
        // Only the 22-byte header is kept, so every reply in the conversation shares this id.
        Assert.Equal("ti:" + Convert.ToBase64String(Enumerable.Range(1, 22).Select(i => (byte)i).ToArray()), incoming.SourceThreadId);
        Assert.Equal(("Club", "club@x.test"), (incoming.From.Name, incoming.From.Address));
    }

    /// <summary>
    /// Reports run synchronously, unlike Progress&lt;T&gt;, which posts them to the captured
    /// context, so every stage is recorded before the asserts run.
    /// </summary>
    private sealed class Progress(Action<ImportProgress> report) : IProgress<ImportProgress>
    {
        public void Report(ImportProgress value) => report(value);
    }
}
