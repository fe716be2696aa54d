/*
 * Runs MailStore end to end against a real database file in a temporary folder. Each test adds
 * messages built by the shared Message helper, then checks how the store groups them by person,
 * threads them into conversations, refuses duplicates, searches, hides, splits and merges, and
 * relearns. Each test gets a fresh store with one account created in the constructor, and Dispose
 * closes everything afterwards. Dates are offsets from the helper's Day, so the thresholds tested
 * here depend only on those offsets.
 */
using ThreadWeaver.Core;
using Xunit;
using static ThreadWeaver.Tests.Core.Mail;

namespace ThreadWeaver.Tests.Core;

/// <summary>
/// xUnit builds a new instance for every test, so the folder, store and account are never shared
/// between tests.
/// </summary>
public sealed class MailStoreTests : IDisposable
{
    private readonly TempFolder _dir = new();
    private readonly MailStore _store;
    /// <summary>
    /// Id returned by AddAccount; Msg and ConvOf both use it, so everything added through Msg
    /// belongs to this account.
    /// </summary>
    private readonly long _account;

    public MailStoreTests()
    {
        _store = new MailStore(_dir.File("mail.db"));
        // The last argument is the account's own address; mail sent from it shows as FromMe in the
        // assertions below.
        _account = _store.AddAccount("files", "Files", "me@x.test");
    }

    /// <summary>
    /// The store is disposed before the folder, so its database file is closed before the folder is
    /// removed.
    /// </summary>
    public void Dispose() { _store.Dispose(); _dir.Dispose(); }

    /// <summary>
    /// Lets tests name only what they vary: the account is always _account and the folder defaults
    /// to Inbox.
    /// </summary>
    private IncomingMessage Msg(string id, string from, string to, string subject, string body = "Hello there.",
        DateTime? date = null, string? inReplyTo = null, string? folder = "Inbox") =>
        Message(id, from, to, subject, body, date, inReplyTo, _account, folder);

    /// <summary>
    /// Id of the conversation that currently holds the message with this Message-ID; comparing two
    /// results shows whether they share a thread.
    /// </summary>
    private long ConvOf(string id) => _store.ConversationOf(_account, id);

    [Fact]
    public void Mail_is_grouped_by_person_then_conversation()
    {
        _store.Add(Msg("a1", "Ann Lee <ann@x.test>", "me@x.test", "Budget for spring", "Numbers attached."));
        _store.Add(Msg("a2", "me@x.test", "ann@x.test", "Re: Budget for spring", "Thanks, looks fine.", Day.AddHours(2), "a1"));
        _store.Add(Msg("b1", "Bob <bob@x.test>", "me@x.test", "Garden party", "Saturday?", Day.AddDays(1)));

        var groups = _store.Groups();
        // Group keys are bare addresses with display names dropped. The second sender's mail is a
        // day later than the first thread, so that key comes first.
        Assert.Equal(new[] { "bob@x.test", "ann@x.test" }, groups.Select(g => g.Key));
        var convs = _store.ConversationsInGroup(_account, "ann@x.test");
        var conv = Assert.Single(convs);
        // The topic drops the reply prefix, and the snippet comes from the latest message, the
        // reply two hours later.
        Assert.Equal("Budget for spring", conv.Topic);
        Assert.Equal(2, conv.MessageCount);
        Assert.Equal("Thanks, looks fine.", conv.Snippet);

        var detail = _store.LoadConversation(conv.Id);
        Assert.Equal(new[] { false, true }, detail.Messages.Select(m => m.FromMe));
        // The display name is taken from the "Name <address>" form of the sender.
        Assert.Equal("Ann Lee", _store.People()["ann@x.test"].DisplayName);
    }

    [Fact]
    public void Replies_thread_by_message_ids_in_any_order_and_join_conversations_they_bridge()
    {
        // The reply arrives before the message it answers.
        _store.Add(Msg("r1", "me@x.test", "ann@x.test", "Re: Lunch", "Yes please.", Day.AddHours(1), "o1"));
        // Adding the original after its reply still joins them, so threading must link in both
        // directions: a reply to a stored id, and a new id to replies already waiting for it.
        _store.Add(Msg("o1", "ann@x.test", "me@x.test", "Lunch", "Lunch on Friday?"));
        Assert.Equal(ConvOf("o1"), ConvOf("r1"));

        // Two unrelated conversations, then one email that refers to both.
        _store.Add(Msg("p1", "ann@x.test", "me@x.test", "Invoice 4411", "Attached.", Day.AddDays(2)));
        Assert.NotEqual(ConvOf("o1"), ConvOf("p1"));
        // This message replies to one conversation and references the other, so it links two
        // existing conversations.
        var bridge = Msg("q1", "ann@x.test", "me@x.test", "Both", "About both.", Day.AddDays(3), "p1");
        // The reference is added in angle brackets while the ids were given bare, yet it still
        // links.
        bridge.References.Add("<o1>");
        _store.Add(bridge);
        Assert.Equal(ConvOf("p1"), ConvOf("q1"));
        Assert.Equal(ConvOf("o1"), ConvOf("q1"));
        _store.Counts(out int conversations, out int messages);
        // After the bridge, all four messages sit in one conversation.
        Assert.Equal((1, 4), (conversations, messages));
    }

    [Fact]
    public void Subject_joins_need_a_shared_person_an_answer_within_two_weeks_and_a_specific_topic()
    {
        _store.Add(Msg("s1", "ann@x.test", "me@x.test", "Kitchen renovation quote"));
        // The uppercase prefix is stripped as well, and the reply goes to the same person two days
        // later, so the subject join applies.
        _store.Add(Msg("s2", "me@x.test", "ann@x.test", "RE: Kitchen renovation quote", date: Day.AddDays(2)));
        Assert.Equal(ConvOf("s1"), ConvOf("s2"));

        // Forty days is outside the two-week window, so the same subject does not join.
        _store.Add(Msg("s3", "me@x.test", "ann@x.test", "Re: Kitchen renovation quote", date: Day.AddDays(40)));
        Assert.NotEqual(ConvOf("s1"), ConvOf("s3"));
        // Same subject within three days, but the recipient took no part in the first email, so
        // there is no join.
        _store.Add(Msg("s4", "me@x.test", "bob@x.test", "Re: Kitchen renovation quote", date: Day.AddDays(3)));
        Assert.NotEqual(ConvOf("s1"), ConvOf("s4"));

        _store.Add(Msg("g1", "ann@x.test", "me@x.test", "Hello"));
        _store.Add(Msg("g2", "me@x.test", "ann@x.test", "Re: Hello", date: Day.AddHours(1)));
        // A short, common topic is not specific enough to join, even one hour later between the
        // same people.
        Assert.NotEqual(ConvOf("g1"), ConvOf("g2"));

        var inspection = _store.Inspect(ConvOf("s2"));
        // Inspect records why each email was placed: the first starts the conversation, the second
        // joined by subject.
        Assert.Equal(new[] { JoinKind.Start, JoinKind.Subject }, inspection.Emails.Select(e => e.Kind));
    }

    [Fact]
    public void A_duplicate_is_refused_but_its_new_location_is_kept()
    {
        // Add returns true when the message is stored and false when it is refused as a duplicate.
        Assert.True(_store.Add(Msg("d1", "ann@x.test", "me@x.test", "Tickets")));
        var again = Msg("d1", "ann@x.test", "me@x.test", "Tickets", folder: "Archive");
        // Same Message-ID, but a new folder and source reference; the copy is refused, yet the
        // stored message takes the new location, checked below.
        again.SourceRef = "test:moved";
        Assert.False(_store.Add(again));

        // Without a Message-ID, sender, date and subject identify the copy.
        var bare = Msg("", "bob@x.test", "me@x.test", "No id here");
        Assert.True(_store.Add(bare));
        Assert.False(_store.Add(Msg("", "bob@x.test", "me@x.test", "No id here")));

        _store.Counts(out _, out int messages);
        // Only the first ticket mail and the first id-less mail are stored.
        Assert.Equal(2, messages);
        var stored = _store.LoadConversation(ConvOf("d1")).Messages.Single();
        Assert.Equal(("test:moved", "Archive"), (stored.SourceRef, stored.FolderPath));
    }

    [Fact]
    public void Search_finds_words_prefixes_phrases_and_senders()
    {
        _store.Add(Msg("w1", "Ann Lee <ann@x.test>", "me@x.test", "Spring budget", "The spring budget is ready for review."));
        _store.Add(Msg("w2", "Bob <bob@x.test>", "me@x.test", "Garden", "Budget for the garden is spring-loaded."));

        // Parses the query, asks for at most ten hits and sorts the topics so ranking order does
        // not affect the assertions.
        List<string> Find(string text) => _store.Search(SearchQuery.Parse(text), 10).Select(h => h.Topic).OrderBy(t => t).ToList();

        Assert.Equal(new[] { "Garden", "Spring budget" }, Find("budget"));
        // A word prefix matches like the whole word.
        Assert.Equal(new[] { "Garden", "Spring budget" }, Find("budg"));
        // A quoted phrase needs the words next to each other in order; the other mail has both
        // words but apart.
        Assert.Equal(new[] { "Spring budget" }, Find("\"spring budget\""));
        // A from: term narrows the word matches to one sender.
        Assert.Equal(new[] { "Garden" }, Find("budget from:bob"));
        Assert.Equal(new[] { "Spring budget" }, Find("from:\"Ann Lee\""));
        Assert.Empty(Find("nothing-like-this"));
        // A query of punctuation only returns no hits rather than every conversation.
        Assert.Empty(Find("!!"));

        var hit = _store.Search(SearchQuery.Parse("review"), 10).Single();
        Assert.Contains("review", hit.Snippet);
        // An empty filter lists every conversation in the account; a word narrows the list.
        Assert.Equal(2, _store.ConversationsForAccount(_account, "", 50).Count);
        Assert.Single(_store.ConversationsForAccount(_account, "garden", 50));
    }

    [Fact]
    public void Split_keeps_conversations_apart_and_merge_puts_them_back()
    {
        _store.Add(Msg("m1", "ann@x.test", "me@x.test", "Move dates", "When do we move?"));
        _store.Add(Msg("m2", "me@x.test", "ann@x.test", "Re: Move dates", "In May.", Day.AddHours(1), "m1"));
        _store.Add(Msg("m3", "ann@x.test", "me@x.test", "Re: Move dates", "Great.", Day.AddHours(2), "m2"));
        long conv = ConvOf("m1");
        // The summary is saved before the split so the assertion below can show that splitting
        // discards it.
        _store.SaveSummary(conv, "test", "model", "They agree on May.", 3);

        var messages = _store.LoadConversation(conv).Messages;
        // Splitting at the first message is refused, since it would leave the original
        // conversation empty.
        Assert.Throws<InvalidOperationException>(() => _store.SplitConversation(conv, messages[0].Id));
        // The split moves the chosen message and the ones after it into a new conversation and
        // returns its id.
        long split = _store.SplitConversation(conv, messages[1].Id);
        Assert.Equal((conv, split, split), (ConvOf("m1"), ConvOf("m2"), ConvOf("m3")));
        Assert.Null(_store.GetSummary(conv));
        Assert.Contains(_store.Inspect(conv).Notes, n => n.Contains("split it apart"));

        // A later reply to both halves goes to the one it answers; the split holds.
        var later = Msg("m4", "ann@x.test", "me@x.test", "Re: Move dates", "One more thing.", Day.AddHours(3), "m1");
        // This reply answers the first half and references the second; it goes to the half holding
        // its in-reply-to message, and the two halves stay apart.
        later.References.Add("m3");
        _store.Add(later);
        Assert.Equal(conv, ConvOf("m4"));
        Assert.Equal(split, ConvOf("m3"));

        // Merging moves every message into the second conversation and removes the first one, so
        // its header is gone.
        _store.MergeConversations(split, conv);
        Assert.Equal(conv, ConvOf("m3"));
        Assert.Null(_store.Header(split));
        var kinds = _store.Inspect(conv).Emails.Select(e => e.Kind).ToList();
        // Messages that were reply-linked stay Linked after the merge rather than being marked as
        // forced.
        Assert.Equal(new[] { JoinKind.Start, JoinKind.Linked, JoinKind.Linked, JoinKind.Linked }, kinds);

        long other = _store.AddAccount("files", "Other", "me2@x.test");
        _store.Add(Message("o1", "ann@x.test", "me2@x.test", "Elsewhere", "Hi.", account: other));
        // Conversations from different accounts cannot be merged.
        Assert.Throws<InvalidOperationException>(() => _store.MergeConversations(_store.ConversationOf(other, "o1"), conv));
    }

    [Fact]
    public void Inspect_explains_each_email_and_where_the_conversation_is_filed()
    {
        _store.Add(Msg("i1", "Ann Lee <ann@x.test>", "me@x.test", "Boat trip", "Shall we?"));
        _store.Add(Msg("i2", "me@x.test", "ann@x.test", "Re: Boat trip", "Yes!", Day.AddHours(1), "i1"));
        _store.Add(Msg("x1", "ann@x.test", "me@x.test", "Unrelated matter", "Other.", Day.AddHours(2)));
        // These messages share neither ids nor a subject, so only the manual merge joins them.
        _store.MergeConversations(ConvOf("x1"), ConvOf("i1"));

        var inspection = _store.Inspect(ConvOf("i1"));
        // The manually merged email is labelled Forced, unlike the reply beside it.
        Assert.Equal(new[] { JoinKind.First, JoinKind.Linked, JoinKind.Forced }, inspection.Emails.Select(e => e.Kind));
        Assert.StartsWith("A reply to Ann Lee’s email", inspection.Emails[1].Reason);
        Assert.Contains("So it's under Ann Lee", inspection.Placement);
        // An unknown conversation id gives null rather than throwing.
        Assert.Null(_store.Inspect(999));
    }

    [Fact]
    public void Hidden_people_and_domains_leave_the_lists_until_unhidden()
    {
        _store.Add(Msg("h1", "ann@corp.test", "me@x.test", "Offer"));
        _store.Add(Msg("h2", "bob@other.test", "me@x.test", "Party"));

        // The value is trimmed and lowercased before storing, so it matches the sender's stored
        // key.
        _store.Hide("address", " Ann@Corp.test ");
        Assert.Equal(new[] { "bob@other.test" }, _store.Groups().Select(g => g.Key));
        Assert.Equal(1, _store.HiddenGroupCount);
        // Hidden senders also disappear from search results.
        Assert.Empty(_store.Search(SearchQuery.Parse("offer"), 10));

        // A leading at sign and upper case are removed from a domain.
        _store.Hide("domain", "@Other.test");
        Assert.Empty(_store.Groups());
        // HiddenEntries returns the normalised kind and value pairs in this order.
        Assert.Equal(new[] { new KeyValuePair<string, string>("address", "ann@corp.test"), new("domain", "other.test") },
            _store.HiddenEntries());

        _store.Unhide("address", "ann@corp.test");
        _store.Unhide("domain", "other.test");
        Assert.Equal(2, _store.Groups().Count);
        Assert.Empty(_store.HiddenEntries());
    }

    [Fact]
    public void Bulk_mail_goes_to_the_newsletter_stream_unless_you_wrote_in_it()
    {
        // The sender's address alone marks this as bulk mail.
        _store.Add(Msg("n1", "newsletter@shop.test", "me@x.test", "Spring sale"));
        var listed = Msg("n2", "ann@club.test", "me@x.test", "Club digest");
        // The caller sets IsBulk itself, as it would after checking the headers.
        listed.IsBulk = true;
        _store.Add(listed);
        _store.Add(Msg("n3", "noreply@bank.test", "me@x.test", "Your statement", date: Day.AddDays(1)));
        // Replying to a bulk sender keeps that conversation among the person groups.
        _store.Add(Msg("n4", "me@x.test", "noreply@bank.test", "Re: Your statement", date: Day.AddDays(2), inReplyTo: "n3"));

        Assert.Equal(new[] { "noreply@bank.test" }, _store.Groups().Select(g => g.Key));
        Assert.Equal(new[] { "Club digest", "Spring sale" }, _store.BulkConversations(_account).Select(h => h.Topic).OrderBy(t => t));
        // BulkCounts is keyed by account id; it counts the two bulk conversations.
        Assert.Equal(2, _store.BulkCounts()[_account]);

        // Sender checks ignore case in the local part.
        Assert.True(BulkDetector.FromSender("No-Reply@x.test"));
        Assert.True(BulkDetector.FromSender("offers@news.mailchimp.com"));
        Assert.False(BulkDetector.FromSender("info@x.test"));
        Assert.True(BulkDetector.FromHeaders(h => h == "List-Id" ? "<club.x.test>" : null));
        // Header values are trimmed and compared without case.
        Assert.True(BulkDetector.FromHeaders(h => h == "Precedence" ? " Bulk " : null));
        // An Auto-Submitted value of no does not count as bulk.
        Assert.False(BulkDetector.FromHeaders(h => h == "Auto-Submitted" ? "no" : null));
    }

    [Fact]
    public void Own_addresses_are_learned_from_the_sent_folder()
    {
        // Marks the folder named Sent with the sent role, so mail filed there counts as mine.
        _store.SetFolderState(_account, "sent-id", "Sent", "sent", "");
        _store.Add(Msg("e1", "me.private@y.test", "ann@x.test", "One", folder: "Sent"));
        _store.Add(Msg("e2", "me.private@y.test", "bob@x.test", "Two", date: Day.AddDays(1), folder: "Sent"));
        _store.Add(Msg("e3", "ann@x.test", "me.private@y.test", "Three", date: Day.AddDays(2)));
        // Before learning, the private address is not one of mine, so the reply is grouped under
        // both addresses joined by a bar.
        Assert.Contains("ann@x.test|me.private@y.test", _store.Groups().Select(g => g.Key));

        // The address that sent from the Sent folder is learned; a second call finds nothing new.
        Assert.Equal(new[] { "me.private@y.test" }, _store.LearnMyAddressesFromSent());
        Assert.Contains("me.private@y.test", _store.MyAddresses);
        Assert.Equal(new[] { "ann@x.test", "bob@x.test" }, _store.Groups().Select(g => g.Key).OrderBy(k => k));
        // Learning a new own address marks the stored grouping as needing a relearn.
        Assert.True(_store.RelearnNeeded);
        Assert.Empty(_store.LearnMyAddressesFromSent());
    }

    [Fact]
    public void Signatures_are_learned_per_sender_then_cleaned_from_older_mail()
    {
        // The same signature block ends every report from one sender.
        const string sig = "\n\n--\nAnn Lee\nHead of Finance, Example Ltd\nTel 020 7946 0000";
        for (int i = 1; i <= 4; i++)
            _store.Add(Msg("sig" + i, "ann@x.test", "me@x.test", "Report " + i, "Report number " + i + " attached." + sig, Day.AddDays(i)));

        string Text(string id) => _store.LoadConversation(ConvOf(id)).Messages.Single().Text;
        Assert.Contains("Head of Finance", Text("sig1"));
        // By the third report the signature has been learned; it is cut from the text and kept in
        // Removed, while the first report keeps it.
        Assert.Equal("Report number 3 attached.", Text("sig3"));
        Assert.Contains("Head of Finance", _store.LoadConversation(ConvOf("sig3")).Messages.Single().Removed);

        // ReCleanAll applies learned signatures to older mail and returns how many messages
        // changed: the first two reports.
        Assert.Equal(2, _store.ReCleanAll());
        Assert.Equal("Report number 1 attached.", Text("sig1"));

        // Changing the set of own addresses also marks a relearn as needed.
        _store.SetMyAddresses(new[] { "me@x.test", "me2@x.test" });
        Assert.True(_store.RelearnNeeded);
        var seen = new List<int>();
        _store.Relearn((done, total) => seen.Add(total));
        Assert.False(_store.RelearnNeeded);
        // The progress callback receives the same total on every call.
        Assert.All(seen, t => Assert.Equal(8, t));
        Assert.Equal("Report number 1 attached.", Text("sig1"));
    }

    [Fact]
    public void Removing_an_account_takes_its_mail_and_keeps_the_rest()
    {
        long other = _store.AddAccount("imap", "Other", "me2@x.test");
        _store.Add(Msg("k1", "ann@x.test", "me@x.test", "Keep me"));
        _store.Add(Message("k2", "bob@x.test", "me2@x.test", "Remove me", "Bye.", account: other));
        _store.Add(Message("k3", "me2@x.test", "bob@x.test", "Re: Remove me", "Bye then.", Day.AddHours(1), "k2", account: other));
        var removing = _store.ConversationOf(other, "k2");
        // A split inside the other account, to show that removing the account removes the split
        // too.
        _store.SplitConversation(removing, _store.LoadConversation(removing).Messages[1].Id);

        // RemoveAccount returns how many conversations it removed: both halves of the split.
        Assert.Equal(2, _store.RemoveAccount(other));
        Assert.Equal(new[] { _account }, _store.Accounts().Select(a => a.Id));
        Assert.Equal(new[] { "Keep me" }, _store.ConversationsForAccount(_account, "", 10).Select(h => h.Topic));
        _store.Counts(out int conversations, out _);
        Assert.Equal(1, conversations);

        // The split went with it: the conversations that come next are not held apart.
        _store.Add(Msg("n1", "cy@x.test", "me@x.test", "Fresh start"));
        _store.Add(Msg("n2", "di@x.test", "me@x.test", "Another start", date: Day.AddDays(2)));
        // New conversations after the removal carry no split note, so the split did not outlive
        // its account.
        Assert.DoesNotContain(_store.Inspect(ConvOf("n1")).Notes, n => n.Contains("split it apart"));
    }
}
