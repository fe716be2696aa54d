/*
 * Turns a parsed MimeMessage into the IncomingMessage record, choosing a plain-text body, a date,
 * a sender, a folder and a thread key. ToIncoming does the work and calls the helpers for
 * attachment names, address lists, the thread id and the Gmail label folder. It passes
 * BulkDetector a header lookup. No state is shared between calls.
 */
using MimeKit;
using ThreadWeaver.Core;

namespace ThreadWeaver.Sync;

public static class MimeConverter {
    public const int MaxBodyChars = 30000;

    public static IncomingMessage ToIncoming(MimeMessage message, long accountId, string folderPath, string sourceRef, DateTime fallbackDate) {
        var body = message.TextBody;
        // The plain-text part is preferred, and HTML is converted only when that part is blank.
        // Whatever results is cut to the first MaxBodyChars (30000) characters.
        if (string.IsNullOrWhiteSpace(body) && !string.IsNullOrEmpty(message.HtmlBody))
            body = HtmlText.ToPlain(message.HtmlBody);
        body ??= "";
        if (body.Length > MaxBodyChars) body = body[..MaxBodyChars];

        var attachments = message.Attachments.Select(AttachmentName).ToList();
        // A message without a usable Date header gives MinValue here, so the caller's fallback
        // date is used instead.
        var date = message.Date == DateTimeOffset.MinValue ? fallbackDate : message.Date.LocalDateTime;
        // The first From mailbox wins, and the Sender header is used only when From has no
        // mailbox.
        var sender = message.From.Mailboxes.FirstOrDefault() ?? message.Sender;
        return new IncomingMessage {
            AccountId = accountId,
            FolderPath = GmailFolder(message) ?? folderPath,
            SourceRef = sourceRef,
            InternetMessageId = message.MessageId,
            InReplyTo = message.InReplyTo,
            References = message.References.ToList(),
            SourceThreadId = ThreadId(message),
            Date = date,
            From = sender == null ? null : new MailAddress(sender.Name, sender.Address),
            To = Addresses(message.To),
            Cc = Addresses(message.Cc),
            Subject = message.Subject ?? "",
            Body = body,
            HasAttachments = attachments.Count > 0,
            AttachmentNames = attachments,
            IsBulk = BulkDetector.FromHeaders(h => message.Headers[h])
        };
    }

    public static string AttachmentName(MimeEntity entity) {
        var name = (entity as MimePart)?.FileName ?? entity.ContentType?.Name;
        // An attached message with no file name is named after its subject: "Invoice" gives
        // "Invoice.eml", and no subject gives "message.eml".
        if (string.IsNullOrWhiteSpace(name) && entity is MessagePart mp)
            name = (mp.Message?.Subject ?? "message") + ".eml";
        return string.IsNullOrWhiteSpace(name) ? "attachment" : name.Trim();
    }

    public static List<MailAddress> Addresses(InternetAddressList list)
        => list.Mailboxes.Where(m => !string.IsNullOrEmpty(m.Address)).Select(m => new MailAddress(m.Name, m.Address)).ToList();

    // Gmail exposes a stable thread id over IMAP. Failing that, a Thread-Index
    // header is the next best cross-client signal; otherwise the result is null.
    public static string ThreadId(MimeMessage message) {
        var thrid = message.Headers["X-GM-THRID"];
        // The Gmail id is checked first, and the "gm:" and "ti:" prefixes keep the two kinds of
        // key from colliding.
        if (!string.IsNullOrWhiteSpace(thrid)) return "gm:" + thrid.Trim();
        var threadIndex = message.Headers["Thread-Index"];
        if (!string.IsNullOrWhiteSpace(threadIndex)) {
            try {
                var bytes = Convert.FromBase64String(threadIndex.Trim());
                // Headers that decode to fewer than 22 bytes or are not valid base64 give null.
                // Longer headers sharing the same leading 22 bytes give the same key.
                if (bytes.Length >= 22) return "ti:" + Convert.ToBase64String(bytes, 0, 22); // 22 bytes = one thread
            } catch (FormatException) { }
        }
        return null;
    }

    // Gmail also reports labels; pick the first user label so the message shows up
    // in a familiar folder instead of "All Mail".
    private static string GmailFolder(MimeMessage message) {
        var raw = message.Headers["X-Gmail-Labels"];
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // The first label left after trimming quotes wins, skipping Important, Opened and
        // "Category " labels. For example, "Important", "Work" gives Work. If nothing is left, the
        // result is null and ToIncoming keeps folderPath.
        return raw.Split(',').Select(l => l.Trim().Trim('"'))
                  .FirstOrDefault(l => l.Length > 0
                        && !l.Equals("Important", StringComparison.OrdinalIgnoreCase)
                        && !l.Equals("Opened", StringComparison.OrdinalIgnoreCase)
                        && !l.StartsWith("Category ", StringComparison.OrdinalIgnoreCase));
    }
}
