using MimeKit;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using System.Net.Http;
using System.Text.Json;
using ThreadWeaver.Core;

namespace ThreadWeaver.Sync;

public static class MailSender {
    // One "Name <address>" per entry, separated by commas, semicolons or newlines.
    public static List<MailAddress> ParseRecipients(string text, out string problem) {
        problem = null;
        var list = new List<MailAddress>();
        // Empty and whitespace-only entries are dropped, so null or blank text yields an empty
        // list with no problem set.
        foreach (var part in (text ?? "").Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).Where(p => p.Length > 0)) {
            // The first bad entry stops parsing; the caller gets null and the offending text in
            // problem, never a partial list.
            if (!MailboxAddress.TryParse(part, out var mailbox) || !mailbox.Address.Contains("@") || mailbox.Address.EndsWith("@")) {
                problem = part;
                return null;
            }
            // Duplicates are compared by normalised key, so the same address typed twice keeps
            // only its first name and spelling.
            if (!list.Any(a => a.Key == MailAddress.Normalise(mailbox.Address)))
                list.Add(new MailAddress(mailbox.Name, mailbox.Address));
        }
        return list;
    }

    public static MimeMessage Build(OutgoingReply r) {
        var message = new MimeMessage();
        message.From.Add(new MailboxAddress(r.From.Name ?? "", r.From.Address));
        foreach (var to in r.To) message.To.Add(new MailboxAddress(to.Name ?? "", to.Address));
        message.Subject = r.Subject ?? "";
        message.Date = DateTimeOffset.Now;
        // Message-IDs take the sender's domain; an address with no "@" falls back to a fixed local
        // domain so an ID is still generated.
        var domain = r.From.Address.Contains("@") ? r.From.Address[(r.From.Address.IndexOf('@') + 1)..] : "threadweaver.local";
        message.MessageId = MimeKit.Utils.MimeUtils.GenerateMessageId(domain);
        // Ids are stored without angle brackets; MimeKit adds them when the header is written.
        if (!string.IsNullOrEmpty(r.InReplyTo)) message.InReplyTo = r.InReplyTo.Trim('<', '>');
        // Empty and repeated references are dropped after bracket stripping, so "<a>" and "a"
        // count as one.
        foreach (var reference in r.References.Select(x => x.Trim('<', '>')).Where(x => x.Length > 0).Distinct())
            message.References.Add(reference);
        message.Body = new TextPart("plain") { Text = r.Text ?? "" };
        return message;
    }

    // Sends through SMTP and, on IMAP accounts, files a copy in the mailbox's Sent
    // folder so the mail client shows it in the thread. Gmail keeps its own sent
    // copy, and POP3 accounts have no Sent folder to write to.
    public static void SendSmtp(ServerSettings s, string password, MimeMessage message, CancellationToken cancel) {
        // The send completes and the connection closes before IMAP is touched, so a Sent-folder
        // failure can never undo a delivered message.
        using (var smtp = s.ConnectSmtp(password, cancel)) {
            smtp.Send(message, cancel);
            smtp.Disconnect(true, cancel);
        }
        if (s.IsPop3 || IsGmail(s)) return;
        try {
            using (var imap = s.ConnectImap(password, cancel)) {
                var sent = SentFolder(imap, cancel);
                // The copy is flagged Seen so it does not show as unread in the user's own Sent
                // folder.
                if (sent != null) sent.Append(message, MessageFlags.Seen, cancel);
                imap.Disconnect(true, cancel);
            }
        } catch (Exception) {
            // The email has been delivered; a missing sent copy is not worth
            // reporting as a failed send.
        }
    }

    private static bool IsGmail(ServerSettings s)
        => (s.Host ?? "").EndsWith("gmail.com", StringComparison.OrdinalIgnoreCase) ||
           (s.Host ?? "").EndsWith("googlemail.com", StringComparison.OrdinalIgnoreCase);

    // Find the Sent folder. Preference order: the server's \Sent attribute, then
    // the usual English names at the top level and under INBOX (Courier-style).
    private static IMailFolder SentFolder(ImapClient imap, CancellationToken cancel) {
        // GetFolder(SpecialFolder.Sent) only works when the server advertises SPECIAL-USE or
        // XLIST; any error there falls through to the name search.
        if ((imap.Capabilities & (ImapCapabilities.SpecialUse | ImapCapabilities.XList)) != 0) {
            try {
                var folder = imap.GetFolder(SpecialFolder.Sent);
                if (folder != null) return folder;
            } catch (Exception) { }
        }
        var names = new[] { "Sent", "Sent Items", "Sent Messages", "Sent Mail", "INBOX.Sent", "INBOX/Sent" };
        // Only the first personal namespace is listed, non-recursively, so both full names like
        // "INBOX.Sent" and leaf names are checked.
        foreach (var folder in imap.GetFolders(imap.PersonalNamespaces[0], false, cancel))
            if (names.Any(n => string.Equals(folder.FullName, n, StringComparison.OrdinalIgnoreCase) ||
                               string.Equals(folder.Name, n, StringComparison.OrdinalIgnoreCase)))
                return folder;
        return null;
    }

    // Graph can reply in place, which keeps the conversation on the Microsoft side.
    public static Task SendGraphAsync(GraphClient g, OutgoingReply r, CancellationToken cancel) {
        var recipients = r.To.Select(a => new { emailAddress = new { address = a.Address, name = a.Name ?? "" } }).ToArray();
        // With a Graph message id the reply goes to that message's reply endpoint; the typed text
        // is sent as the comment, and Cc is sent explicitly empty.
        if (!string.IsNullOrEmpty(r.GraphReplyToId)) {
            var body = JsonSerializer.Serialize(new { message = new { toRecipients = recipients, ccRecipients = new object[0], subject = r.Subject }, comment = r.Text ?? "" });
            return g.PostJsonAsync("/me/messages/" + Uri.EscapeDataString(r.GraphReplyToId) + "/reply", body, cancel);
        }
        // Without an id, a fresh message is sent and Graph is asked to keep a copy in Sent Items.
        var json = JsonSerializer.Serialize(new {
            message = new { subject = r.Subject, body = new { contentType = "Text", content = r.Text ?? "" }, toRecipients = recipients },
            saveToSentItems = true
        });
        return g.PostJsonAsync("/me/sendMail", json, cancel);
    }
}
