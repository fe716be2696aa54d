using ThreadWeaver.Core;
using Xunit;

namespace ThreadWeaver.Tests.Core;

/// <summary>The older Outlook-style index, its page renderer and archive planning.</summary>
public sealed class ConversationStoreTests : IDisposable
{
    private readonly TempFolder _dir = new();
    private readonly ConversationStore _store;

    /// <summary>
    /// Each test gets a fresh index file in its own temp folder. The store id and name given here
    /// are what ReadStoreInfo reads back from the file.
    /// </summary>
    public ConversationStoreTests() { _store = new ConversationStore(_dir.File("index.db"), "store-1", "Work"); }

    public void Dispose() { _store.Dispose(); _dir.Dispose(); }

    /// <summary>
    /// Every message built here lists plan.pdf as an attachment, so a search for that name finds it
    /// though no body mentions it. Sent copies get the Sent Items folder and the "Me" sender.
    /// </summary>
    private static RawMessage Raw(string imid, string entry, string subject, string body, bool sent = false, string conv = "C1") => new()
    {
        InternetMessageId = imid, EntryId = entry, ConversationId = conv, Subject = subject, Body = body, InSentItems = sent,
        FolderPath = sent ? @"\Sent Items" : @"\Inbox", FromName = sent ? "Me" : "Ann Lee", FromAddress = sent ? "me@x.test" : "ann@x.test",
        To = "me@x.test", Date = new DateTime(2024, 5, 1, 10, 0, 0), Attachments = { "plan.pdf" }
    };

    [Fact]
    public void Mail_and_notes_are_indexed_searched_and_loaded()
    {
        // A new record returns true. Upserting the same Message-ID again returns false, and the
        // loaded text is the body with its quoted part dropped.
        Assert.True(_store.Upsert(Raw("<a@x>", "E1", "Re: Site plan", "The site plan is attached.\n\n> old quote")));
        Assert.False(_store.Upsert(Raw("<a@x>", "E1", "Re: Site plan", "The site plan is attached.")));
        // Notes are keyed by EntryId. The second upsert returns false but its text replaces the
        // first ("Called Ann" is what loads).
        Assert.True(_store.Upsert(new RawMessage { Kind = MessageKind.Notes, ConversationId = "C1", EntryId = "N1", Body = "Call Ann\r\n\r\n\r\nabout it", Date = DateTime.Now }));
        Assert.False(_store.Upsert(new RawMessage { Kind = MessageKind.Notes, ConversationId = "C1", EntryId = "N1", Body = "Called Ann", Date = DateTime.Now }));

        long id = _store.FindConversation("C1");
        var conv = _store.LoadConversation(id);
        // The topic loses its "Re:" prefix.
        Assert.Equal("Site plan", conv.Topic);
        Assert.Equal("The site plan is attached.", Assert.Single(conv.Messages).Text);
        Assert.Equal("Called Ann", conv.Notes.Text);
        Assert.Equal(new[] { "Ann Lee" }, conv.Participants);
        _store.Counts(out int conversations, out int messages);
        // Notes don't count as a message: one conversation, one message.
        Assert.Equal((1, 1), (conversations, messages));

        var hit = Assert.Single(_store.Search(SearchQuery.Parse("plan.pdf"), 10));
        Assert.Equal(("C1", "Ann Lee"), (hit.ConversationId, hit.SnippetFrom));
        // An empty query still returns the conversation.
        Assert.Single(_store.Search(new SearchQuery(), 10));
        Assert.True(ConversationStore.ReadStoreInfo(_store.FilePath, out string storeId, out string name));
        Assert.Equal(("store-1", "Work"), (storeId, name));
    }

    [Fact]
    public void An_inbox_copy_does_not_overwrite_the_record_of_having_sent_it()
    {
        _store.Upsert(Raw("<s@x>", "SENT-1", "Quote", "Here is the quote.", sent: true));
        _store.Upsert(Raw("<s@x>", "INBOX-1", "Quote", "Here is the quote.", sent: false));
        // The sent copy arrived first, and the inbox copy must not replace its folder or flag.
        var m = _store.LoadConversation(_store.FindConversation("C1")).Messages.Single();
        Assert.True(m.InSentItems);
        Assert.Equal(@"\Sent Items", m.FolderPath);

        // The other way round, the sent copy is the one recorded.
        _store.Upsert(Raw("<t@x>", "INBOX-2", "Other", "Text.", sent: false, conv: "C2"));
        _store.Upsert(Raw("<t@x>", "SENT-2", "Other", "Text.", sent: true, conv: "C2"));
        Assert.True(_store.LoadConversation(_store.FindConversation("C2")).Messages.Single().InSentItems);
    }

    [Fact]
    public void The_archive_log_undoes_one_batch_at_a_time()
    {
        _store.Upsert(Raw("<a@x>", "E1", "Site plan", "Text."));
        _store.LogArchiveMove("b1", "C1", "<a@x>", "E1-moved", @"\Inbox", @"\Archive\Ann\Site plan");
        _store.SetArchivedTo("C1", @"\Archive\Ann\Site plan");
        // Moves are logged per batch id. LastArchive returns only the newest batch's moves.
        _store.LogArchiveMove("b2", "C1", "<a@x>", "E1-again", @"\Archive\Ann\Site plan", @"\Archive\Ann\Plans");

        var last = Assert.Single(_store.LastArchive("C1"));
        Assert.Equal(("b2", @"\Archive\Ann\Plans"), (last.Batch, last.ToPath));
        // Undoing b2 drops it from LastArchive and sets ArchivedTo back to the path given.
        _store.MarkUndone("b2", "C1", @"\Archive\Ann\Site plan");
        Assert.Equal("b1", Assert.Single(_store.LastArchive("C1")).Batch);
        Assert.Equal(@"\Archive\Ann\Site plan", _store.LoadConversation(_store.FindConversation("C1")).ArchivedTo);
        // Folder paths compare without case. \INBOX matches the folder holding C1, so it holds a
        // conversation other than C2, but none other than C1.
        Assert.True(_store.FolderHoldsOtherConversation(@"\INBOX", "C2"));
        Assert.False(_store.FolderHoldsOtherConversation(@"\Inbox", "C1"));
    }

    [Fact]
    public void A_conversation_renders_as_one_encoded_page_with_its_matches_marked()
    {
        var conv = new ConversationRecord
        {
            Topic = "Budget <draft>", Participants = { "Ann Lee" }, ArchivedTo = @"\Archive\Ann",
            Messages =
            {
                new MessageRecord { Id = 7, FromName = "Ann Lee", Date = "2024-05-01T10:00:00", FolderPath = @"\Inbox", Text = "The budget & the plan" },
                new MessageRecord { Id = 9, FromAddress = "me@x.test", InSentItems = true, Date = "bad", Text = "Budgeting done", Removed = "Me\nPhone" }
            }
        };
        // Message ids map to positions in conv.Messages: id 9 is at index 1.
        var matching = ConversationHtml.IndexesOf(conv, new long[] { 9 });
        // Render escapes the topic and text and marks matches, including prefix matches
        // ("Budgeting"). Hit messages get the "hit" class and the anchor m plus their index, which
        // the page script looks up.
        string html = ConversationHtml.Render(conv, SearchQuery.Parse("budget"), matching);

        Assert.Equal(new[] { 1 }, matching);
        Assert.Contains("<h1>Budget &lt;draft&gt;</h1>", html);
        Assert.Contains("<mark>budget</mark> &amp; the plan", html);
        Assert.Contains("<mark>Budgeting</mark> done", html);
        Assert.Contains("class=\"msg hit mine\" id=\"m1\"", html);
        Assert.Contains("getElementById('m1')", html);
        Assert.Contains("Show in Inbox", html);
        Assert.Contains("Add notes", html);
        // The removed text goes into a title attribute with its newline kept.
        Assert.Contains("title=\"Me\nPhone\"", html);

        Assert.True(ConversationHtml.TryParseLink("app://show/1/", out bool show, out int index));
        Assert.Equal((true, 1), (show, index));
        Assert.False(ConversationHtml.TryParseLink("https://x.test", out _, out _));
        Assert.True(ConversationHtml.IsNotesLink("APP://notes"));
    }

    [Fact]
    public void Archive_plans_name_the_owner_and_a_safe_unique_folder()
    {
        var me = new[] { "me@x.test" };
        // The owner address is trimmed and lower-cased. A bare display name gives null.
        Assert.Equal("ann@x.test", ArchivePlanner.OwnerAddress(" Ann@X.test ", false, null, me));
        Assert.Null(ArchivePlanner.OwnerAddress("Ann Lee", false, null, me));
        // For sent mail the owner is the first recipient that is an address and not one of mine,
        // case ignored. "Bob" has no address and is skipped. With only my own address the result
        // is null.
        Assert.Equal("bob@x.test", ArchivePlanner.OwnerAddress("me@x.test", true, new[] { "ME@x.test", "Bob", "bob@x.test" }, me));
        Assert.Null(ArchivePlanner.OwnerAddress("me@x.test", true, new[] { "me@x.test" }, me));

        // Reply prefixes and the characters : / . are dropped, and spaces are collapsed.
        Assert.Equal("Budget Q1 draft", ArchivePlanner.TopicFolderName("RE: Budget: Q1/draft...", "2024-03-01T09:00:00", false));
        // When uniqueness is asked for, the day of the date is appended. With no date, a counter
        // "(2)" is used instead.
        Assert.Equal("Budget (2024-03-01)", ArchivePlanner.TopicFolderName("Budget", "2024-03-01T09:00:00", true));
        Assert.Equal("Budget (2)", ArchivePlanner.TopicFolderName("Budget", "", true));
        // A 100-character topic is cut so the name, date suffix included, is exactly MaxFolderName
        // long.
        string longName = ArchivePlanner.TopicFolderName(new string('a', 100), "2024-03-01T09:00:00", true);
        Assert.Equal(ArchivePlanner.MaxFolderName, longName.Length);
        Assert.EndsWith(" (2024-03-01)", longName);
        // A name with nothing usable left falls back to "(no subject)".
        Assert.Equal("(no subject)", ArchivePlanner.SafeFolderName("\t//..."));

        // A null part is skipped, and the trailing separator doesn't double.
        Assert.Equal(@"\Archive\Ann\Budget", ArchivePlanner.Combine(@"\Archive\", "Ann", null, "Budget"));
        // Case and a trailing separator are ignored, but whole segments must match, so \Archive2
        // is not under \Archive.
        Assert.True(ArchivePlanner.IsUnder(@"\archive\Ann", @"\Archive\"));
        Assert.False(ArchivePlanner.IsUnder(@"\Archive2\Ann", @"\Archive"));
    }
}
