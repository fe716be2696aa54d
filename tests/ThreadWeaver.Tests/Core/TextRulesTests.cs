using ThreadWeaver.Core;
using Xunit;

namespace ThreadWeaver.Tests.Core;

/// <summary>The text rules threading, cleaning and search rest on.</summary>
public sealed class TextRulesTests
{
    [Theory]
    [InlineData("Re: Fwd: RE[2]:  Spring   budget ", "Spring budget")]
    [InlineData("Reading list", "Reading list")]
    [InlineData(null, "")]
    public void Topics_lose_reply_and_forward_prefixes(string? subject, string topic)
    {
        // Reply and forward prefixes, counted forms like RE[2], repeats and extra spaces are
        // removed. Null gives "".
        Assert.Equal(topic, TextCleaner.CleanTopic(subject));
    }

    [Fact]
    public void Forwards_are_told_by_their_first_prefix()
    {
        Assert.True(TextCleaner.IsForwardSubject("Fwd: Tickets"));
        Assert.True(TextCleaner.IsForwardSubject(" FW: Tickets"));
        // Only the first prefix decides, so a reply to a forward is not a forward. Leading spaces
        // are ignored.
        Assert.False(TextCleaner.IsForwardSubject("Re: Fwd: Tickets"));
        Assert.False(TextCleaner.IsForwardSubject(null));
    }

    [Fact]
    public void Quoted_history_is_dropped_from_replies_but_kept_in_forwards()
    {
        // The quote header is wrapped over two lines and must still be found.
        const string gmail = "Sounds good.\r\n\r\nOn Mon, 4 Mar 2024 at 09:00, Ann Lee <ann@x.test>\r\nwrote:\r\n> Lunch?\r\n>> Earlier\r\n";
        Assert.Equal("Sounds good.", TextCleaner.StripQuoted(gmail, false));

        const string outlook = "Yes, Friday.\n\nFrom: Ann Lee <ann@x.test>\nSent: Monday, 4 March 2024 09:00\nTo: Me\nSubject: Lunch\n\nLunch?";
        Assert.Equal("Yes, Friday.", TextCleaner.StripQuoted(outlook, false));
        Assert.Equal("Yes.", TextCleaner.StripQuoted("Yes.\n-----Original Message-----\nLunch?", false));
        // Quote lines are dropped even when the answer comes after them.
        Assert.Equal("Interleaved answer", TextCleaner.StripQuoted("> question\nInterleaved answer", false));
        // A From: line without the rest of a header block is kept.
        Assert.Equal("From: the top of my head\nthis is fine", TextCleaner.StripQuoted("From: the top of my head\nthis is fine", false));

        // Forwards keep their history and are only tidied.
        Assert.Equal(TextCleaner.Tidy(outlook), TextCleaner.StripQuoted(outlook, true));
        // If dropping quotes would leave nothing, the text is kept.
        Assert.Equal("> only a quote", TextCleaner.StripQuoted("> only a quote", false));
        Assert.Equal("", TextCleaner.StripQuoted(null, false));
    }

    [Fact]
    public void Lines_are_keyed_tidied_and_normalised()
    {
        // LineKey lower-cases, collapses spaces and drops punctuation. A signature separator keys
        // to "".
        Assert.Equal("kind regards", TextCleaner.LineKey("  Kind   Regards, "));
        Assert.Equal("tel 020 7946 0000", TextCleaner.LineKey("Tel: +(020) 7946-0000"));
        Assert.Equal("", TextCleaner.LineKey("-- "));

        // Trailing spaces and blank lines at both ends go, and runs of blank lines become one.
        // Leading spaces stay.
        Assert.Equal(" a\n\nb", TextCleaner.Tidy("\n\n a  \n\n\n\nb\t\n\n"));
        Assert.Equal("", TextCleaner.Tidy(" \n \t\n"));
        // A non-breaking space becomes a space. CRLF and a lone CR become LF.
        Assert.Equal("a b\nc\nd", TextCleaner.Normalise("a\u00A0b\r\nc\rd"));
    }

    [Fact]
    public void Search_text_parses_into_terms_phrases_and_a_sender()
    {
        var q = SearchQuery.Parse("Budget budget \"Spring   Plan\" from:\"Ann Lee\" x");
        // Terms are lower-cased and de-duplicated, and the one-letter "x" is dropped.
        Assert.Equal(new[] { "budget" }, q.Terms);
        Assert.Equal(new[] { "spring plan" }, q.Phrases);
        Assert.Equal("Ann Lee", q.From);
        // Terms become prefix matches and phrases exact ones. The sender's words match as prefixes
        // in the sender column.
        Assert.Equal("\"budget\"* AND \"spring plan\" AND sender : (\"ann\"* AND \"lee\"*)", q.ToFtsMatch());

        // An unclosed quote still yields a phrase.
        Assert.Equal("\"open ended\"", SearchQuery.Parse("\"open ended").ToFtsMatch());
        Assert.True(SearchQuery.Parse("  ").IsEmpty);
        // No usable words gives null, not an empty match.
        Assert.Null(SearchQuery.Parse("- !").ToFtsMatch());

        string text = new string('a', 100) + " needle " + new string('b', 300);
        // "needle" starts at index 101. The snippet starts 60 characters before it and runs 170
        // characters, with an ellipsis at both ends.
        Assert.Equal("…" + text.Substring(41, 170) + "…", SearchText.Snippet(text, SearchQuery.Parse("needle")));
        Assert.True(SearchText.Recency(DateTime.Now, DateTime.Now) > SearchText.Recency(DateTime.Now.AddDays(-200), DateTime.Now));
    }

    [Fact]
    public void Group_keys_leave_out_your_own_addresses()
    {
        var me = new HashSet<string> { "me@x.test" };
        var ann = new MailAddress("Ann", "Ann@X.test");
        var bob = new MailAddress("", "bob@x.test");
        var mine = new MailAddress("", "me@x.test");
        // From someone else, the key is that sender alone and Cc is ignored. From me, it is the
        // other recipients, sorted and joined with '|', and Cc counts when To holds only me.
        Assert.Equal("ann@x.test", Grouping.GroupKey(ann, new[] { mine }, new[] { bob }, me));
        Assert.Equal("ann@x.test|bob@x.test", Grouping.GroupKey(mine, new[] { bob, ann }, null, me));
        Assert.Equal("bob@x.test", Grouping.GroupKey(mine, new[] { mine }, new[] { bob }, me));
        Assert.True(Grouping.IsGenericTopic("Hi!!"));
        Assert.False(Grouping.IsGenericTopic("Kitchen quote"));
    }
}
