using System.Globalization;
using ThreadWeaver.Core;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;
using MailStore = ThreadWeaver.Core.MailStore;
using SearchQuery = MailKit.Search.SearchQuery;

namespace ThreadWeaver.Sync;

/// <summary>
/// IMAP sync by UID. Every message that lands goes through the same write
/// pipeline as other mail, so a sync can be run again later to pick up what
/// arrived since.
///
/// Per folder we remember the highest and lowest UID seen and the folder's
/// UIDVALIDITY. Each run reads everything above the highest UID, then works
/// down below the lowest until the whole folder has been seen once.
/// </summary>
public static class ImapSyncer
{
    const int BatchSize = 100;
    const int WholeMessageLimit = 262144; // 256KB. Larger are read part by part.

    /// <summary>
    /// The full paths of the folders a sync would read.
    /// </summary>
    public static List<string> Test(ServerSettings s, string password, CancellationToken cancel)
    {
        using var client = s.ConnectImap(password, cancel);
        var paths = MailFolders(client, cancel).Select(f => f.FullName).ToList();
        client.Disconnect(true, cancel);
        return paths;
    }

    public static SyncResult Sync(MailStore store, long accountId, ServerSettings s,
        string password, IProgress<ImportProgress>? progress, CancellationToken cancel)
    {
        var result = new SyncResult();
        using var client = s.ConnectImap(password, cancel);
        bool gmail = client.Capabilities.HasFlag(ImapCapabilities.GMailExt1);

        foreach (var folder in MailFolders(client, cancel))
        {
            cancel.ThrowIfCancellationRequested();
            SyncFolder(store, accountId, folder, gmail, result, progress, cancel);
            result.Folders++;
        }
        client.Disconnect(true, cancel);

        // Optimise and ReCleanAll are run only after a large import of 500 or more new messages,
        // not after a small run.
        if (result.Added >= 500)
        {
            Report(progress, "Tidying up", result);
            store.Optimise();
            store.ReCleanAll();
        }
        return result;
    }

    // ---------------------------------------------------------------- fetch ----

    /// <summary>Fetch one message the way it arrived, headers intact. On demand.</summary>
    public static MimeMessage Fetch(ServerSettings s, string password, string sourceRef,
        CancellationToken cancel)
    {
        ParseRef(sourceRef, out uint validity, out uint uid, out string folder);
        using var client = s.ConnectImap(password, cancel);
        var f = client.GetFolder(folder, cancel);
        f.Open(FolderAccess.ReadOnly, cancel);
        if (f.UidValidity != validity)
            throw new InvalidOperationException(
                "The server has renumbered this folder since it was synced. Sync the account, then try again.");
        var msg = f.GetMessage(new UniqueId(validity, uid), cancel);
        client.Disconnect(true, cancel);
        return msg;
    }

    /// <summary>
    /// What one message is stored as. UID is only valid within a UIDVALIDITY,
    /// so that has to come along.
    /// </summary>
    public static string Ref(IMailFolder folder, UniqueId uid)
        => "imap:" + folder.UidValidity.ToString(CultureInfo.InvariantCulture)
           + ":" + uid.Id.ToString(CultureInfo.InvariantCulture)
           + ":" + folder.FullName;

    public static void ParseRef(string sourceRef, out uint validity, out uint uid, out string folder)
    {
        // The split makes at most 4 parts, so the folder name keeps any ':' it contains.
        // "imap:5:42:Work:Old" gives folder "Work:Old".
        var parts = sourceRef.Split(':', 4);
        if (parts.Length != 4 || parts[0] != "imap")
            throw new FormatException("Not an IMAP reference: " + sourceRef);
        validity = uint.Parse(parts[1], CultureInfo.InvariantCulture);
        uid = uint.Parse(parts[2], CultureInfo.InvariantCulture);
        folder = parts[3];
    }

    // ------------------------------------------------------------- folders ----

    /// <summary>
    /// Every folder we are allowed to sync. INBOX always, whether or not the
    /// account lists it. Bin, junk and drafts are skipped by special-use when
    /// the server says what they are and by name when it does not.
    /// </summary>
    static List<IMailFolder> MailFolders(ImapClient client, CancellationToken cancel)
    {
        // Only the first personal namespace is listed. Folders in shared or other namespaces are
        // never synced.
        var all = client.GetFolders(client.PersonalNamespaces[0], false, cancel).ToList();
        // Some servers leave INBOX out of the listing. It is added at the front so it is always
        // synced first.
        if (!all.Any(f => f.FullName.Equals(client.Inbox.FullName, StringComparison.OrdinalIgnoreCase)))
            all.Insert(0, client.Inbox);

        // \All covers everything, duplicating it just doubles the work.
        var everything = all.FirstOrDefault(f => (f.Attributes & FolderAttributes.All) != 0);
        // Special folders such as Junk and Trash stay out because they are outside \All.
        if (everything != null) return new List<IMailFolder> { everything };

        return all.Where(f =>
            (f.Attributes & (FolderAttributes.Junk | FolderAttributes.Trash | FolderAttributes.Drafts
                             | FolderAttributes.NonExistent | FolderAttributes.NoSelect)) == 0
            && !SkippedNames.Contains(f.Name)).ToList();
    }

    static string Role(IMailFolder f)
        => f.Attributes.HasFlag(FolderAttributes.Inbox) || f.FullName.Equals("INBOX", StringComparison.OrdinalIgnoreCase) ? "inbox"
         : f.Attributes.HasFlag(FolderAttributes.Sent) ? "sent"
         : f.Attributes.HasFlag(FolderAttributes.Archive) ? "archive"
         : f.Attributes.HasFlag(FolderAttributes.All) ? "all"
         : "";

    /// <summary>
    /// The path as shown: INBOX becomes Inbox, also at the head of a longer
    /// path, and the server's separator becomes '/'.
    /// </summary>
    static string DisplayPath(IMailFolder f)
    {
        if (f.FullName.Equals("INBOX", StringComparison.OrdinalIgnoreCase))
            return "Inbox";
        // A separator of '\0' means the server uses no hierarchy, so the name is used as it
        // stands.
        var path = f.DirectorySeparator == '\0' ? f.FullName : f.FullName.Replace(f.DirectorySeparator, '/');
        // The number 6 is the length of "INBOX/".
        return path.StartsWith("INBOX/", StringComparison.OrdinalIgnoreCase) ? "Inbox/" + path[6..] : path;
    }

    // ---------------------------------------------------------------- sync ----

    static void SyncFolder(MailStore store, long accountId, IMailFolder folder, bool gmail,
        SyncResult result, IProgress<ImportProgress>? progress, CancellationToken cancel)
    {
        // The folder is only ever read, so nothing on the server changes and flags such as \Seen
        // stay as they were.
        folder.Open(FolderAccess.ReadOnly, cancel);
        string path = DisplayPath(folder);
        string role = Role(folder);
        uint validity = folder.UidValidity;

        var cursor = FolderCursor.Parse(store.GetFolderState(accountId, folder.FullName));
        // A cursor that cannot be parsed counts as a first visit, as does one from a different
        // UIDVALIDITY, because UIDs from another epoch name other messages.
        if (cursor == null || cursor.Validity != validity)
        {
            // First time, or the server has renumbered the folder. Start at the
            // top and mark nothing below it as seen, so the whole folder is read
            // downwards from there.
            cursor = new FolderCursor { Validity = validity };
            if (folder.Count > 0)
            {
                var all = folder.Search(SearchQuery.All, cancel);
                cursor.Highest = all.Count == 0 ? 0 : all.Max(u => u.Id);
                // Lowest one above Highest means nothing is marked as seen yet. If the top UID is
                // 180, the cursor starts as validity:180:181, and the downward pass then reads 180
                // and everything under it.
                cursor.Lowest = cursor.Highest + 1;
            }
            else cursor.Lowest = 1;
            store.SetFolderState(accountId, folder.FullName, path, role, cursor.ToString());
        }

        if (folder.Count > 0)
        {
            // Everything past the highest we have seen.
            var fresh = folder.Search(SearchQuery.Uids(
                new UniqueIdRange(new UniqueId(validity, cursor.Highest + 1), UniqueId.MaxValue)), cancel)
                .Where(u => u.Id > cursor.Highest).OrderBy(u => u.Id).ToList();
            foreach (var batch in Batches(fresh))
            {
                Process(store, accountId, folder, path, gmail, batch, result, cancel);
                // The cursor moves only after the batch is stored. A crash in between means this
                // batch is read again, and nothing is lost.
                cursor.Highest = batch.Max(u => u.Id);
                store.SetFolderState(accountId, folder.FullName, path, role, cursor.ToString());
                Report(progress, "Syncing", result, path);
            }

            // And what came before, until the whole thing has been seen once.
            // Down from the top of what is already known, because new mail is
            // the thing the person looking at the app is waiting for.
            if (cursor.Lowest > 1)
            {
                var older = folder.Search(SearchQuery.Uids(
                    new UniqueIdRange(UniqueId.MinValue, new UniqueId(validity, cursor.Lowest - 1))), cancel)
                    .Where(u => u.Id < cursor.Lowest).OrderByDescending(u => u.Id).ToList();
                foreach (var batch in Batches(older))
                {
                    Process(store, accountId, folder, path, gmail, batch, result, cancel);
                    // The cursor moves to the batch minimum. The next run then asks only for UIDs
                    // below it.
                    cursor.Lowest = batch.Min(u => u.Id);
                    store.SetFolderState(accountId, folder.FullName, path, role, cursor.ToString());
                    Report(progress, "Syncing", result, path);
                }
                // Once every older UID has been read, the folder is marked as fully seen. Gaps in
                // the UID sequence never hold up this step.
                cursor.Lowest = 1;
                store.SetFolderState(accountId, folder.FullName, path, role, cursor.ToString());
            }
        }
        folder.Close(false, cancel);
    }

    static IEnumerable<List<UniqueId>> Batches(List<UniqueId> uids)
    {
        for (int i = 0; i < uids.Count; i += BatchSize)
            yield return uids.Skip(i).Take(BatchSize).ToList();
    }

    /// <summary>
    /// One batch. Small messages come in whole through MailKit's stream
    /// callback. Large ones are built from their summary and their text part
    /// alone, so a large attachment is never downloaded.
    ///
    /// Writes go into one store batch. The caller moves the UID bounds after
    /// each batch, so a crash costs a re-fetch of one batch, never a message.
    /// </summary>
    static void Process(MailStore store, long accountId, IMailFolder folder, string path,
        bool gmail, List<UniqueId> batch, SyncResult result, CancellationToken cancel)
    {
        var items = MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope
                  | MessageSummaryItems.InternalDate | MessageSummaryItems.Size
                  | MessageSummaryItems.References
                  | MessageSummaryItems.BodyStructure;
        // These fetch items are asked for only when the server advertises the Gmail extension.
        // FolderFor and the thread id rely on them.
        if (gmail) items |= MessageSummaryItems.GMailLabels | MessageSummaryItems.GMailThreadId;

        var summaries = folder.Fetch(batch, new FetchRequest(items,
            new[] { "Thread-Index" }.Concat(BulkDetector.Headers)), cancel);

        var byUid = summaries.ToDictionary(x => x.UniqueId);
        var incoming = new List<IncomingMessage>();

        // A missing size counts as 0, so the message is fetched whole.
        var whole = summaries.Where(x => (x.Size ?? 0) <= WholeMessageLimit)
                             .Select(x => x.UniqueId).ToList();
        if (whole.Count > 0)
            ((ImapFolder)folder).GetStreams(whole, (f, index, uid, stream) =>
            {
                var sum = byUid[uid];
                // The callback runs inside the fetch that already has the token, so parsing here
                // is not cancelled on its own.
                var msg = MimeMessage.Load(stream, CancellationToken.None);
                var inc = MimeConverter.ToIncoming(msg, accountId, FolderFor(sum, path, gmail),
                                                   Ref(folder, uid), Received(sum));
                if (sum.GMailThreadId != null)
                    inc.SourceThreadId = "gm:" + sum.GMailThreadId.Value.ToString(CultureInfo.InvariantCulture);
                incoming.Add(inc);
            }, cancel);

        // Large messages go through FromSummary, which downloads only their text part and no
        // attachment.
        foreach (var sum in summaries.Where(x => (x.Size ?? 0) > WholeMessageLimit))
            incoming.Add(FromSummary(folder, sum, accountId, FolderFor(sum, path, gmail), cancel));

        int added = 0;
        // All adds run in one store batch. Each add reports whether the message was new, so a
        // batch that is read again adds nothing twice.
        store.Batch(() =>
        {
            // Oldest first, so a conversation that straddles a batch boundary is
            // assembled in the order it was written.
            foreach (var inc in incoming.OrderBy(x => x.Date))
                if (store.Add(inc)) added++;
        });
        result.Read += incoming.Count;
        result.Added += added;
    }

    static IncomingMessage FromSummary(IMailFolder folder, IMessageSummary sum, long accountId,
        string path, CancellationToken cancel)
    {
        var env = sum.Envelope;

        // Only the text part is fetched, as plain text, capped at 30000 characters.
        string body = "";
        var text = sum.TextBody ?? sum.HtmlBody;
        if (text != null && folder.GetBodyPart(sum.UniqueId, text, cancel) is TextPart part)
            body = part.IsHtml ? HtmlText.ToPlain(part.Text) : part.Text;
        // The body is capped by length in characters, counted after any HTML has been converted to
        // plain text.
        if (body.Length > MimeConverter.MaxBodyChars) body = body[..MimeConverter.MaxBodyChars];

        var attachments = sum.Attachments.Select(a =>
            a.FileName ?? a.ContentType?.Name ?? "attachment").ToList();

        // Falls back to Sender when From has no mailbox, and leaves From null when neither has
        // one.
        var from = env.From.Mailboxes.FirstOrDefault() ?? env.Sender.Mailboxes.FirstOrDefault();
        var inc = new IncomingMessage
        {
            AccountId = accountId,
            FolderPath = path,
            SourceRef = Ref(folder, sum.UniqueId),
            InternetMessageId = env.MessageId,
            InReplyTo = env.InReplyTo,
            References = sum.References == null ? new List<string>() : sum.References.ToList(),
            Date = env.Date?.LocalDateTime ?? Received(sum),
            From = from == null ? null : new MailAddress(from.Name, from.Address),
            To = MimeConverter.Addresses(env.To),
            Cc = MimeConverter.Addresses(env.Cc),
            Subject = env.Subject ?? "",
            Body = body,
            HasAttachments = attachments.Count > 0,
            AttachmentNames = attachments,
            IsBulk = sum.Headers != null && BulkDetector.FromHeaders(h => sum.Headers[h]),
        };
        if (sum.GMailThreadId != null)
            inc.SourceThreadId = "gm:" + sum.GMailThreadId.Value.ToString(CultureInfo.InvariantCulture);
        else if (sum.Headers != null && sum.Headers.Contains("Thread-Index"))
        {
            // Same thread id as a whole message with this header would get.
            var probe = new MimeMessage();
            // A one-header message is built so thread ids come from the same MimeConverter code as
            // whole messages do.
            probe.Headers.Add("Thread-Index", sum.Headers["Thread-Index"]);
            inc.SourceThreadId = MimeConverter.ThreadId(probe);
        }
        return inc;
    }

    /// <summary>
    /// When the server received it, or now if the server does not say.
    /// </summary>
    static DateTime Received(IMessageSummary sum)
        => sum.InternalDate?.LocalDateTime ?? DateTime.Now;

    /// <summary>
    /// Gmail keeps every message once, in All Mail, under one or more labels.
    /// Inbox and Sent win, otherwise the first user label serves as the folder.
    /// Other system labels mean nothing as a folder.
    /// </summary>
    static string FolderFor(IMessageSummary sum, string path, bool gmail)
    {
        // Outside Gmail, or when no labels were sent, the folder is the one the message was read
        // from.
        if (!gmail || sum.GMailLabels == null) return path;
        foreach (var l in sum.GMailLabels)
        {
            // Labels may arrive in quotes, so these are trimmed before comparing.
            var name = l.Trim('"');
            if (name.Equals("\\Inbox", StringComparison.OrdinalIgnoreCase)) return "Inbox";
            if (name.Equals("\\Sent", StringComparison.OrdinalIgnoreCase)) return "Sent";
            // A system label is any label starting with a backslash. These never become folder
            // names, and the loop moves on to the next label.
            if (!name.StartsWith("\\", StringComparison.Ordinal)) return name;
        }
        return path;
    }

    static void Report(IProgress<ImportProgress>? p, string stage, SyncResult r, string? folder = null)
        => p?.Report(new ImportProgress { Stage = stage, Done = r.Read, Added = r.Added, Current = folder });

    // Servers that do not flag their special folders still use these names,
    // so they are refused by name as well.
    static readonly HashSet<string> SkippedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Junk", "Junk E-mail", "Junk Email", "Spam", "Bulk Mail", "Trash", "Deleted",
        "Deleted Items", "Deleted Messages", "Bin", "Drafts", "Outbox", "Sync Issues",
        "Conversation History", "RSS Feeds", "Notes", "Calendar", "Contacts", "Tasks",
    };
}
