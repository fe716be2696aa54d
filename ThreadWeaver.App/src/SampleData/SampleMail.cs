/*
 * Builds an in-memory set of fictional accounting-firm email as plain objects: people, messages
 * and the conversations that group them. Build creates four people with fixed colour indexes and
 * three reusable signature strings. It then returns eight conversations, each with messages made
 * through the Msg helper. In every listed message a null sender is filed under "Sent Items" and
 * stands for the mailbox owner named by MeName and MeAddress, while named senders go to "Inbox".
 * Each message keeps the sender's words in Text and puts the trailing signature, with the
 * outside-origin banner in front for some senders, in Removed.
 */
namespace ThreadWeaver.App.SampleData;

/// <summary>One person who appears in the fictional accounting firm's email.</summary>
public sealed class SamplePerson
{
    /// <summary>
    /// Required, so every object initializer must set it, and Build does so for each person.
    /// </summary>
    public required string Name { get; init; }
    /// <summary>
    /// Required like Name; the sample addresses all use the reserved .example domain.
    /// </summary>
    public required string Address { get; init; }

    /// <summary>Deterministic per-person signature colour (0-7).</summary>
    public int Colour { get; init; }
}

/// <summary>A single message within a conversation (always intended to thread together).</summary>
public sealed class SampleMessage
{
    /// <summary>null means Mark sent it (mailed to <see cref="SampleConversation.With"/>).</summary>
    public SamplePerson? From { get; init; }
    /// <summary>
    /// Msg always builds this with seconds set to zero and no DateTimeKind, so the Kind is
    /// Unspecified rather than local or UTC.
    /// </summary>
    public required DateTime Date { get; init; }
    /// <summary>
    /// The "Inbox" default applies only when an initializer leaves Folder out; Msg always passes a
    /// folder, so the default matters only for direct construction.
    /// </summary>
    public string Folder { get; init; } = "Inbox";
    /// <summary>The message's own words, without any quoted history of the previous message.</summary>
    public required string Text { get; init; }
    /// <summary>
    /// Defaults to an empty array rather than null; Msg passes its params array, which is also
    /// empty when no attachment names are given.
    /// </summary>
    public string[] Attachments { get; init; } = [];
    /// <summary>Signature block (and any banner) that follows the sender's own words.</summary>
    public string? Removed { get; init; }
}

/// <summary>A fictional conversation between Mark and one or more other people.</summary>
public sealed class SampleConversation
{
    /// <summary>
    /// Required label for the conversation; Build gives each of its conversations a different
    /// topic.
    /// </summary>
    public required string Topic { get; init; }
    /// <summary>The people on the other end (addressee, or the first reply-all recipient).</summary>
    public List<SamplePerson> With { get; init; } = [];
    /// <summary>
    /// Starts as an empty list instead of null, so Build's collection-initializer syntax `Cc = {
    /// ... }` adds to this list; that syntax would throw if the list were null. With works the same
    /// way.
    /// </summary>
    public List<SamplePerson> Cc { get; init; } = [];
    /// <summary>
    /// Optional; in Build only the first conversation sets a summary, and all the others leave it
    /// null.
    /// </summary>
    public string? Summary { get; init; }
    /// <summary>Ordered chronologically.</summary>
    public required List<SampleMessage> Messages { get; init; }
}

/// <summary>Builds the fictional accounting firm's mail base: "Mark Smith, a partner at an accountancy firm".</summary>
public static class SampleMail
{
    /// <summary>
    /// Identity that a message with a null From is treated as coming from.
    /// </summary>
    public const string MeName = "Mark Smith";
    /// <summary>
    /// Paired with MeName to give the sender address for owner messages, which carry no
    /// SamplePerson of their own.
    /// </summary>
    public const string MeAddress = "mark@example-accountants.example";

    /// <summary>
    /// Prepended to the Removed text of some incoming messages, followed by a blank line and the
    /// signature, so it never appears in Text.
    /// </summary>
    private const string Banner = "CAUTION: This email originated from outside of the organisation. Do not click links or open attachments unless you recognise the sender.";

    /// <summary>
    /// Returns a new list and new objects on each call, so callers may change the result without
    /// touching later calls. Conversations appear in listing order, not sorted by date.
    /// </summary>
    public static List<SampleConversation> Build()
    {
        // Colour indexes 0 to 3 are each used once, which keeps every person's colour distinct
        // within the 0-7 range.
        var paul = new SamplePerson { Name = "Paul Hughes", Address = "paul@hughesbuilders.example", Colour = 0 };
        var bob = new SamplePerson { Name = "Bob Turner", Address = "bob@turnerlogistics.example", Colour = 1 };
        var charlie = new SamplePerson { Name = "Charlie Davies", Address = "charlie@daviesdesign.example", Colour = 2 };
        var sarah = new SamplePerson { Name = "Sarah Patel", Address = "sarah@patelstudio.example", Colour = 3 };

        // Signatures use "\n" line breaks and are reused across many messages. They are combined
        // with the banner in interpolated strings such as $"{Banner}\n\n{sigPaul}".
        string sigPaul = "Paul Hughes | Director\nHughes Builders Ltd\nT: 01632 960123";
        string sigBob = "Bob Turner\nOperations Manager, Turner Logistics\nM: 07700 900456";
        // Used on its own as Removed, without the banner, so these messages carry only a
        // signature.
        string sigCharlie = "Charlie Davies\nDavies Design · daviesdesign.example";

        // The collection expression becomes the List<SampleConversation> return type. Each Msg
        // call passes sender, year, month, day, hour, minute, folder, text, removed text and then
        // any attachment names.
        return
        [
            new SampleConversation
            {
                // This conversation is the only one that sets both a Cc list and a Summary, and
                // its first message passes two attachment names through Msg's params array.
                Topic = "Year-end accounts 2026",
                With = { paul }, Cc = { bob },
                Summary = "Paul sent the trial balance and bank statements for the year to 31 August. Mark has queried two unexplained transfers (£4,200 and £1,150) and the van purchase. Paul has explained the van; the transfers are still outstanding. Draft accounts are due to Paul by 24 October.",
                Messages =
                [
                    Msg(paul, 2026, 10, 3, 9, 14, "Inbox", $"Hi Mark,\n\nPlease find attached the trial balance and the bank statements for the year to 31 August. Bob's copied in as he looks after the van and fuel side of things.\n\nCould you let me know when you think the draft accounts will be ready?", $"{Banner}\n\nKind regards\n{sigPaul}",
                        "Trial balance 31-08-2026.xlsx", "Bank statements Sep25-Aug26.pdf"),
                    Msg(null, 2026, 10, 3, 11, 2, "Sent Items", "Thanks Paul, got them.\n\nTwo quick questions before I start:\n1. There are two transfers out in March (£4,200 and £1,150) without a reference. What were they for?\n2. Is the new van on hire purchase or did you buy it outright?\n\nI'm aiming to have the draft over to you by 24 October.", "Mark\n\nMark Smith | Partner\nExample Accountants LLP"),
                    Msg(paul, 2026, 10, 6, 16, 40, "Inbox", "The van's on HP with Close Brothers, agreement attached. I'll have to dig out the March ones, I think one was a loan to my brother-in-law.", $"{Banner}\n\nSent from my iPhone", "HP agreement - Ford Transit.pdf"),
                    Msg(null, 2026, 10, 7, 8, 55, "Sent Items", "Perfect, thanks. If it was a loan we'll want something in writing, even an email from him, so it can sit on the balance sheet properly.", "Mark"),
                    Msg(paul, 2026, 10, 12, 19, 21, "Inbox", "Will chase him this week. Anything else you need from me?", $"{Banner}\n\n{sigPaul}"),
                ],
            },
            new SampleConversation
            {
                Topic = "VAT return Q3",
                With = { paul },
                Messages =
                [
                    Msg(null, 2026, 9, 29, 10, 5, "Sent Items", "Hi Paul,\n\nThe VAT return for the quarter to 30 September is due on 7 November. Can you upload the purchase invoices to the portal when you get a chance?", "Mark"),
                    Msg(paul, 2026, 9, 30, 7, 48, "Inbox", "Done, they're all on there apart from the Travis Perkins ones which I'll do tonight.", $"{Banner}\n\nKind regards\n{sigPaul}"),
                    Msg(null, 2026, 10, 1, 9, 30, "Sent Items", "Great, thanks. I'll submit once those are in and send you the figure.", "Mark"),
                ],
            },
            new SampleConversation
            {
                Topic = "Site office lease renewal",
                With = { paul, bob },
                Messages =
                [
                    Msg(bob, 2026, 10, 8, 14, 12, "Inbox", "Mark, Paul,\n\nThe landlord's sent over the renewal for the site office. Rent's going up 9%. Before we sign, is there anything we should watch for on the tax side? Lease attached.", $"{Banner}\n\n{sigBob}",
                        "Lease renewal - Unit 4 Riverside.pdf"),
                    Msg(paul, 2026, 10, 8, 15, 3, "Inbox", "9% is a bit steep. Mark, does it make any difference if we take a 5 year term instead of 3?", $"{Banner}\n\n{sigPaul}"),
                    Msg(null, 2026, 10, 9, 9, 17, "Sent Items", "Not much for tax: the rent's deductible either way. Watch the dilapidations clause on page 6, though. It makes you responsible for the roof, which is unusual for a unit like that. I'd push back on that before worrying about the term.", "Mark"),
                    Msg(bob, 2026, 10, 10, 11, 46, "Inbox", "Good spot, I'll go back to them on the roof.", $"{Banner}\n\n{sigBob}"),
                ],
            },
            new SampleConversation
            {
                Topic = "Payroll: two new starters",
                With = { bob },
                Messages =
                [
                    Msg(bob, 2026, 10, 1, 13, 20, "Inbox", "Hi Mark, we've got two new drivers starting on the 13th. P45s attached for one of them; the other's never worked in the UK before.", $"{Banner}\n\nThanks\n{sigBob}",
                        "P45 - J Okafor.pdf"),
                    Msg(null, 2026, 10, 1, 15, 2, "Sent Items", "Thanks Bob. For the one without a P45 I'll need a starter checklist filling in. I've attached the HMRC form.", "Mark",
                        "Starter checklist.pdf"),
                    Msg(bob, 2026, 10, 9, 8, 31, "Inbox", "Checklist attached, all filled in.", $"{Banner}\n\n{sigBob}",
                        "Starter checklist - completed.pdf"),
                ],
            },
            new SampleConversation
            {
                Topic = "Fuel card statements",
                With = { bob },
                Messages =
                [
                    Msg(null, 2026, 9, 18, 16, 10, "Sent Items", "Hi Bob, could you send over the fuel card statements for July and August?", "Mark"),
                    Msg(bob, 2026, 9, 19, 9, 2, "Inbox", "Here you go.", $"{Banner}\n\n{sigBob}",
                        "Fuel card Jul 2026.pdf", "Fuel card Aug 2026.pdf"),
                ],
            },
            new SampleConversation
            {
                Topic = "Self assessment 2025/26",
                With = { charlie },
                Messages =
                [
                    Msg(null, 2026, 9, 2, 10, 0, "Sent Items", "Hi Charlie,\n\nTime to start on your 2025/26 tax return. Could you send me your income and expenses for the year, plus any P60 if you had any employment?", "Mark"),
                    Msg(charlie, 2026, 9, 14, 21, 37, "Inbox", "Hi Mark, spreadsheet attached. I didn't have any employment this year, just the freelance work. I did buy a new laptop and a drawing tablet; can those go in?", sigCharlie,
                        "Income and expenses 2025-26.xlsx"),
                    Msg(null, 2026, 9, 15, 9, 12, "Sent Items", "Yes, both qualify for capital allowances as you use them for the business. I'll put them through in full.", "Mark"),
                    Msg(charlie, 2026, 10, 2, 18, 5, "Inbox", "Brilliant, thank you. Let me know what I owe!", sigCharlie),
                ],
            },
            new SampleConversation
            {
                Topic = "Making Tax Digital: what changes for me?",
                With = { charlie },
                Messages =
                [
                    Msg(charlie, 2026, 8, 20, 12, 44, "Inbox", "I keep getting emails about Making Tax Digital. Does it apply to me?", sigCharlie),
                    Msg(null, 2026, 8, 21, 9, 3, "Sent Items", "It will from April 2027 if your turnover's over £30,000, which it is. You'll need to keep digital records and send quarterly updates. We can do that for you from the same software we use now.", "Mark"),
                    Msg(charlie, 2026, 8, 21, 10, 15, "Inbox", "Ok, sounds fine as long as you're doing it 😄", sigCharlie),
                ],
            },
            new SampleConversation
            {
                Topic = "Company formation: Patel Studio Ltd",
                With = { sarah },
                Messages =
                [
                    Msg(sarah, 2026, 10, 11, 17, 2, "Inbox", "Hi Mark, I've decided to go limited. What do you need from me to set the company up?", $"{Banner}\n\nSarah"),
                    Msg(null, 2026, 10, 13, 9, 40, "Sent Items", "Great news. I'll need proof of ID and address for you as director, the registered office address, and how many shares you'd like issued (most people go for 100 at £1).", "Mark"),
                    Msg(sarah, 2026, 10, 14, 8, 15, "Inbox", "Passport and a council tax bill attached. 100 shares is fine, all to me.", $"{Banner}\n\nSarah",
                        "Passport.pdf", "Council tax 2026.pdf"),
                ],
            },
        ];
    }

    /// <summary>
    /// Assembles a message from positional values, which keeps each entry in Build to one call. The
    /// DateTime constructor rejects impossible values, so a day of 31 with month 9 would throw
    /// ArgumentOutOfRangeException when Build runs. With no trailing arguments, attachments is an
    /// empty array rather than null.
    /// </summary>
    private static SampleMessage Msg(SamplePerson? from, int y, int mo, int d, int h, int mi, string folder, string text, string? removed, params string[] attachments) =>
        new()
        {
            From = from,
            Date = new DateTime(y, mo, d, h, mi, 0),
            Folder = folder,
            Text = text,
            Removed = removed,
            Attachments = attachments,
        };
}
