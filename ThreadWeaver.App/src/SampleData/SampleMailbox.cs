/*
 * Turns the sample conversations from SampleMail into two mbox files in the given folder: messages
 * Mark sends go to "Sent Items.mbox" and everything else to "Inbox.mbox". Each conversation is
 * walked in date order. Every message gets a predictable Message-Id and links back to the earlier
 * messages in its conversation. Its body quotes the previous message under an Outlook-style
 * header, so later replies carry the whole earlier chain. Two bulk messages are added to the
 * inbox. WriteMbox then writes each list sorted by date with LF line endings.
 */
using System.Globalization;
using System.Text;
using MimeKit;

namespace ThreadWeaver.App.SampleData;

/// <summary>
/// Writes the fictional base (<see cref="SampleMail"/>) as real mbox files:
/// <c>Inbox.mbox</c> and "Sent Items.mbox", with each conversation threaded through
/// Message-Id, In-Reply-To and References headers.
/// </summary>
public static class SampleMailbox
{
    private const string Banner = "CAUTION: This email originated from outside of the organisation.";

    /// <summary>
    /// Creates the folder if needed and replaces both mbox files on every call.
    /// </summary>
    public static void Write(string folder)
    {
        Directory.CreateDirectory(folder);
        var inbox = new List<MimeMessage>();
        var sent = new List<MimeMessage>();
        var me = new MailboxAddress(SampleMail.MeName, SampleMail.MeAddress);

        int convIndex = 0;
        foreach (var conv in SampleMail.Build())
        {
            convIndex++;
            // Reset per conversation, so threading and quoting never cross conversations.
            var references = new List<string>();
            MimeMessage? previous = null;
            string? previousBody = null;

            int n = 0;
            foreach (var m in conv.Messages.OrderBy(x => x.Date))
            {
                n++;
                // A null sender means the message is Mark's own.
                bool fromMark = m.From is null;
                var message = new MimeMessage
                {
                    MessageId = $"c{convIndex}.m{n}@sample.threadweaver",
                    Date = new DateTimeOffset(m.Date),
                    Subject = (n == 1 ? "" : "RE: ") + conv.Topic,
                };
                message.From.Add(fromMark ? me : Box(m.From!));
                // Mark's messages go to every participant; replies to Mark go to him plus the
                // other participants, leaving out the sender.
                if (fromMark) foreach (var p in conv.With) message.To.Add(Box(p));
                else
                {
                    message.To.Add(me);
                    foreach (var p in conv.With.Where(p => p != m.From)) message.To.Add(Box(p));
                }
                foreach (var p in conv.Cc) message.Cc.Add(Box(p));
                // The first message has no threading headers. Each later one replies to the
                // message just before it and lists every earlier Id in References.
                if (references.Count > 0)
                {
                    message.InReplyTo = references[^1];
                    foreach (var r in references) message.References.Add(r);
                }

                string body = Body(m, previous, previousBody);
                var text = new TextPart("plain") { Text = body };
                // With no attachments the plain text is the whole body. Otherwise the text is the
                // first part of a multipart/mixed, followed by one small base64 part per file
                // name.
                if (m.Attachments.Length == 0)
                    message.Body = text;
                else
                {
                    var multipart = new Multipart("mixed") { text };
                    foreach (var name in m.Attachments)
                        multipart.Add(new MimePart("application", "octet-stream")
                        {
                            Content = new MimeContent(new MemoryStream(Encoding.UTF8.GetBytes("ThreadWeaver sample attachment: " + name + "\n"))),
                            ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                            ContentTransferEncoding = ContentEncoding.Base64,
                            FileName = name,
                        });
                    message.Body = multipart;
                }

                (fromMark ? sent : inbox).Add(message);
                // Recorded only after the message is built, so it never references itself.
                references.Add(message.MessageId);
                previous = message;
                previousBody = body;
            }
        }

        // Two pieces of bulk mail.
        inbox.Add(Bulk("n1", "TechNews Weekly", "newsletter@technews.example", "This week: AI in practice management", "Five tools changing small accounting firms, plus our reader survey.", new DateTime(2026, 10, 12, 7, 0, 0), listHeader: true));
        // Only the newsletter above gets a List-Unsubscribe header; this invoice notice is left
        // without one.
        inbox.Add(Bulk("n2", "Invoicing", "noreply@billing.example", "Invoice INV-0042 has been paid", "Hughes Builders Ltd paid INV-0042 (£1,850.00).", new DateTime(2026, 10, 13, 16, 20, 0), listHeader: false));

        WriteMbox(Path.Combine(folder, "Inbox.mbox"), inbox);
        WriteMbox(Path.Combine(folder, "Sent Items.mbox"), sent);
    }

    private static MimeMessage Bulk(string id, string name, string address, string subject, string text, DateTime date, bool listHeader)
    {
        var message = new MimeMessage
        {
            MessageId = $"{id}@sample.threadweaver",
            Date = new DateTimeOffset(date),
            Subject = subject,
        };
        message.From.Add(new MailboxAddress(name, address));
        message.To.Add(new MailboxAddress(SampleMail.MeName, SampleMail.MeAddress));
        if (listHeader)
            message.Headers.Add("List-Unsubscribe", $"<mailto:unsubscribe@{address.Split('@')[1]}>");
        message.Body = new TextPart("plain") { Text = text };
        return message;
    }

    private static MailboxAddress Box(SamplePerson p) => new(p.Name, p.Address);

    private static string Body(SampleMessage m, MimeMessage? previous, string? previousBody)
    {
        // Mark's messages get a fixed signature. Other senders use m.Removed, or no signature if
        // it is null.
        string signature = m.From is null ? "Mark\n\nMark Smith | Partner\nExample Accountants LLP\n01632 960999" : m.Removed ?? "";
        string banner = "";
        // When the signature starts with "CAUTION:", its first line is dropped and the standard
        // Banner is put at the top of the body instead. A one-line signature becomes empty.
        if (signature.StartsWith("CAUTION:", StringComparison.Ordinal))
        {
            int cut = signature.IndexOf('\n');
            banner = Banner + "\n\n";
            signature = cut < 0 ? "" : signature[cut..].Trim();
        }

        var body = new StringBuilder();
        body.Append(banner).Append(m.Text);
        if (signature.Length > 0) body.Append("\n\n").Append(signature);
        if (previous is not null)
        {
            body.Append("\n\n________________________________\n");
            body.Append("From: ").Append(previous.From.Mailboxes.First()).Append('\n');
            // Uses the machine's local time zone, so the quoted time can differ between machines.
            body.Append("Sent: ").Append(previous.Date.LocalDateTime.ToString("dd MMMM yyyy HH:mm", CultureInfo.GetCultureInfo("en-GB"))).Append('\n');
            body.Append("To: ").Append(string.Join("; ", previous.To.Mailboxes.Select(x => x.Name))).Append('\n');
            body.Append("Subject: ").Append(previous.Subject).Append("\n\n");
            body.Append(previousBody);
        }
        return body.ToString();
    }

    private static void WriteMbox(string path, IEnumerable<MimeMessage> messages)
    {
        // Cloned so that changing the newline format leaves the shared default options untouched.
        var format = FormatOptions.Default.Clone();
        format.NewLineFormat = NewLineFormat.Unix; // LF, not CRLF
        using var stream = File.Create(path);
        foreach (var m in messages.OrderBy(x => x.Date))
        {
            // Each message starts with an mbox "From " separator line carrying its UTC time.
            var envelope = Encoding.ASCII.GetBytes("From sample@threadweaver " + m.Date.UtcDateTime.ToString("ddd MMM d HH:mm:ss yyyy", CultureInfo.InvariantCulture) + "\n");
            stream.Write(envelope, 0, envelope.Length);
            m.WriteTo(format, stream);
            // The trailing newline leaves a blank line before the next separator.
            stream.WriteByte((byte)'\n');
        }
    }
}
