using System.Net;
using System.Text.Json;
using ThreadWeaver.Core;

namespace ThreadWeaver.Sync;

public sealed class SyncResult
{
    public int Folders { get; set; }
    public int Read { get; set; }
    public int Added { get; set; }
}

/// <summary>
/// Turns Microsoft Graph's folders and messages into stored mail. Every mailbox folder gets its
/// own delta cursor, so each one is read fully once and from then on only its changes are
/// fetched. System folders are skipped by well-known name.
/// </summary>
public static class GraphSyncer
{
    // The properties requested for each message: enough to store it, without its attachments.
    private const string Fields =
        "id,subject,from,sender,toRecipients,ccRecipients,receivedDateTime,sentDateTime," +
        "internetMessageId,conversationId,hasAttachments,body,inferenceClassification";

    // Pages of up to 100 messages, with bodies as plain text.
    private const string DeltaPrefer = "odata.maxpagesize=100, outlook.body-content-type=\"text\"";

    /// <summary>The signed-in user's display name and address, falling back to the user principal name.</summary>
    public static async Task<GraphProfile> ProfileAsync(GraphClient g, CancellationToken cancel)
    {
        using var me = await g.GetJsonAsync("/me?$select=displayName,mail,userPrincipalName", null, cancel);
        var r = me.RootElement;
        var address = Str(r, "mail");
        return new GraphProfile
        {
            DisplayName = Str(r, "displayName"),
            Address = string.IsNullOrEmpty(address) ? Str(r, "userPrincipalName") : address,
        };
    }

    public static async Task<SyncResult> SyncAsync(MailStore store, long accountId, GraphClient g,
        IProgress<ImportProgress>? progress, CancellationToken cancel)
    {
        var result = new SyncResult();

        // The folders that are not synced, by id, so none of their messages are fetched.
        var skip = new HashSet<string>();

        // The folders whose role is recorded, by id.
        var roleById = new Dictionary<string, string>();

        // Each well-known name costs one request; a name missing on this mailbox yields null and
        // is neither skipped nor given a role.
        foreach (var name in Skipped.Concat(Roles))
        {
            var id = await WellKnownId(g, name, cancel);
            if (id == null) continue;
            // A role name is never also a skipped name, so a folder gets a role or is skipped, not
            // both.
            if (Roles.Contains(name)) roleById[id] = name;
            else skip.Add(id);
        }

        var folders = await FoldersAsync(g, skip, cancel);

        // The inbox first, then sent items, then the archive, then every other folder.
        folders = folders.OrderBy(f => roleById.TryGetValue(f.Id, out var r)
            ? r == "inbox" ? 0 : r == "sentitems" ? 1 : 2 : 3).ToList();

        foreach (var f in folders)
        {
            cancel.ThrowIfCancellationRequested();
            // Folders with no recorded role are stored with an empty role string.
            await SyncFolderAsync(store, accountId, g, f,
                roleById.TryGetValue(f.Id, out var r) ? r : "", result, progress, cancel);
            result.Folders++;
        }

        // After a large sync the store is optimised and re-cleaned once, at the end.
        if (result.Added >= TidyThreshold)
        {
            // Tidying runs only when at least TidyThreshold messages were added in this sync, so small
            // incremental runs skip it. Example: 499 added skips it, 500 runs it.
            progress?.Report(new ImportProgress { Stage = "Tidying up", Done = result.Read, Added = result.Added });
            store.Optimise();
            store.ReCleanAll();
        }
        return result;
    }

    /// <summary>One folder's delta, resumed where it stopped.</summary>
    private static async Task SyncFolderAsync(MailStore store, long accountId, GraphClient g, GraphFolder f,
        string role, SyncResult result, IProgress<ImportProgress>? progress, CancellationToken cancel)
    {
        // The saved state is "next:" or "delta:" followed by a link; an empty or unrecognised
        // value falls through to a fresh delta request, so clearing it forces the folder to be
        // read again in full.
        var state = store.GetFolderState(accountId, f.Id) ?? "";
        var colon = state.IndexOf(':');

        // A saved next or delta link is resumed; anything else starts a fresh delta.
        var next = colon > 0 &&
                   (state.StartsWith("next:", StringComparison.Ordinal) ||
                    state.StartsWith("delta:", StringComparison.Ordinal))
            ? state[(colon + 1)..]
            : $"/me/mailFolders/{Uri.EscapeDataString(f.Id)}/messages/delta?$select={Fields}";

        while (next != null)
        {
            var incoming = new List<IncomingMessage>();
            string? link;
            string? delta;

            using (var page = await g.GetJsonAsync(next, DeltaPrefer, cancel))
            {
                foreach (var m in page.RootElement.GetProperty("value").EnumerateArray())
                {
                    // A removal entry carries no message fields, so converting it would store an
                    // empty message.
                    if (m.TryGetProperty("@removed", out _)) continue; // removals are ignored
                    incoming.Add(ToIncoming(m, accountId, f.Path));
                }

                // The page and the cursor that follows it go in together: if the store were to
                // refuse a batch the link below has not been overwritten and the next run asks
                // for it again.
                link = Str(page.RootElement, "@odata.nextLink");
                delta = Str(page.RootElement, "@odata.deltaLink");
            }

            var added = 0;
            if (incoming.Count > 0)
                store.Batch(() =>
                {
                    // Messages are added oldest first within the page, so store-side ordering sees
                    // them in date order; Add returns false for one it does not add, which is not
                    // counted.
                    foreach (var m in incoming.OrderBy(x => x.Date))
                        if (store.Add(m)) added++;
                });
            result.Read += incoming.Count;
            result.Added += added;

            if (!string.IsNullOrEmpty(link))
            {
                // The next link is saved after every stored page, so a cancelled or failed run
                // resumes at the first page not yet stored rather than at the folder's start.
                store.SetFolderState(accountId, f.Id, f.Path, role, "next:" + link);
                next = link;
            }
            else
            {
                // With no next link the folder is caught up; only the delta link from the last
                // page is kept, and if Graph sends neither, the previous state stays.
                if (!string.IsNullOrEmpty(delta))
                    store.SetFolderState(accountId, f.Id, f.Path, role, "delta:" + delta);
                next = null; // done until the next sync
            }

            if (incoming.Count > 0)
                progress?.Report(new ImportProgress { Stage = "Syncing", Done = result.Read,
                    Added = result.Added, Current = f.Path });
        }
    }

    /// <summary>The number of added messages after which the store is tidied up.</summary>
    private const int TidyThreshold = 500;

    /// <summary>The message's full MIME content.</summary>
    public static async Task<MimeKit.MimeMessage> FetchAsync(GraphClient g, string sourceRef, CancellationToken cancel)
    {
        // The reference must start with "graph:" as built in ToIncoming; that prefix is cut off to
        // get the message id.
        var id = sourceRef["graph:".Length..];
        using var mem = await g.GetBytesAsync($"/me/messages/{Uri.EscapeDataString(id)}/$value", cancel);
        // The id is escaped because Graph ids may hold characters such as "/" or "+" that would
        // break the path.
        return MimeKit.MimeMessage.Load(mem);
    }

    private static readonly string[] Skipped =
    {
        "junkemail", "deleteditems", "drafts", "outbox", "syncissues", "conversationhistory",
        "recoverableitemsdeletions", "clutter", "searchfolders", "scheduled", "conflicts",
        "localfailures", "serverfailures",
    };

    // The well-known folders whose role is recorded with their messages.
    private static readonly string[] Roles = { "inbox", "sentitems", "archive" };

    /// <summary>Null when the well-known folder does not exist.</summary>
    private static async Task<string?> WellKnownId(GraphClient g, string name, CancellationToken cancel)
    {
        // Only not-found and bad-request mean the folder is absent; any other failure ends the
        // sync.
        try
        {
            using var doc = await g.GetJsonAsync($"/me/mailFolders/{name}?$select=id", null, cancel);
            return Str(doc.RootElement, "id");
        }
        catch (GraphException e) when (e.Status == HttpStatusCode.NotFound || e.Status == HttpStatusCode.BadRequest)
        {
            return null;
        }
    }

    /// <summary>Every mail folder, each with its id and its slash path.</summary>
    public static async Task<List<GraphFolder>> FoldersAsync(GraphClient g, HashSet<string> skip, CancellationToken cancel)
    {
        var all = new List<GraphFolder>();
        await AddFolders(g, "/me/mailFolders?$top=100&$select=id,displayName,childFolderCount",
            "", skip, all, cancel);
        return all;
    }

    private static async Task AddFolders(GraphClient g, string? url, string parent, HashSet<string> skip,
        List<GraphFolder> into, CancellationToken cancel)
    {
        while (url != null)
        {
            var children = new List<(string Id, string Path, int Count)>();
            string? next;

            using (var doc = await g.GetJsonAsync(url, null, cancel))
            {
                foreach (var f in doc.RootElement.GetProperty("value").EnumerateArray())
                {
                    var id = Str(f, "id")!;
                    // A skipped folder is dropped along with all its child folders, since they are
                    // only reached through it.
                    if (skip.Contains(id)) continue;
                    // Top-level folders have no leading slash. Example: "Inbox" then
                    // "Inbox/Projects".
                    var path = parent.Length == 0 ? Str(f, "displayName")! : $"{parent}/{Str(f, "displayName")}";
                    // A missing or non-numeric child count is treated as zero, so the folder is
                    // not descended into.
                    var n = f.TryGetProperty("childFolderCount", out var cc) && cc.ValueKind == JsonValueKind.Number
                        ? cc.GetInt32() : 0;
                    into.Add(new GraphFolder { Id = id, Path = path });
                    if (n > 0) children.Add((id, path, n));
                }
                next = Str(doc.RootElement, "@odata.nextLink");
            }

            // Children are read after the page's document is disposed, keeping at most one page
            // per level in memory; each child's subtree is added right after the whole parent
            // page.
            foreach (var c in children) // the page buffer is gone; these go back over the wire
                await AddFolders(g, $"/me/mailFolders/{Uri.EscapeDataString(c.Id)}/childFolders?$top=100&$select=id,displayName,childFolderCount",
                    c.Path, skip, into, cancel);

            // An empty next link ends paging the same as a missing one.
            url = string.IsNullOrEmpty(next) ? null : next;
        }
    }

    public sealed class GraphFolder
    {
        public string Id { get; set; }
        public string Path { get; set; }
    }

    // --- JSON to mail -------------------------------------------------------------

    public static IncomingMessage ToIncoming(JsonElement m, long accountId, string folderPath)
    {
        string text = "";
        if (m.TryGetProperty("body", out var body))
        {
            text = Str(body, "content") ?? "";
            // "text" was requested; an HTML body is converted to plain text.
            if (string.Equals(Str(body, "contentType"), "html", StringComparison.OrdinalIgnoreCase))
                text = HtmlText.ToPlain(text);
        }
        // Bodies are capped at 30000 characters; longer text is cut, and the full original stays
        // reachable through FetchAsync.
        if (text.Length > MimeConverter.MaxBodyChars) text = text[..MimeConverter.MaxBodyChars];

        // When "from" is absent or has no address, the sender is used; both missing leaves From
        // null.
        var from = Address(m, "from") ?? Address(m, "sender");
        var conversation = Str(m, "conversationId");

        return new IncomingMessage
        {
            AccountId = accountId,
            FolderPath = folderPath,
            SourceRef = "graph:" + Str(m, "id"),

            InternetMessageId = Str(m, "internetMessageId"),
            SourceThreadId = string.IsNullOrEmpty(conversation) ? null : "graph:" + conversation,

            Date = Date(m, "sentDateTime") ?? Date(m, "receivedDateTime") ?? DateTime.Now,
            From = from,
            To = Addresses(m, "toRecipients"),
            Cc = Addresses(m, "ccRecipients"),
            Subject = Str(m, "subject") ?? "",
            Body = text,
            HasAttachments = m.TryGetProperty("hasAttachments", out var ha) && ha.ValueKind == JsonValueKind.True,

            // Messages Graph classifies as "other" count as bulk.
            IsBulk = string.Equals(Str(m, "inferenceClassification"), "other", StringComparison.OrdinalIgnoreCase),
        };
    }

    private static MailAddress? Address(JsonElement m, string property)
    {
        if (!m.TryGetProperty(property, out var r) || r.ValueKind != JsonValueKind.Object) return null;
        if (!r.TryGetProperty("emailAddress", out var ea)) return null;
        var a = Str(ea, "address");
        // An entry without an address is dropped, while the display name may be null.
        return string.IsNullOrEmpty(a) ? null : new MailAddress(Str(ea, "name"), a!);
    }

    private static List<MailAddress> Addresses(JsonElement m, string property)
    {
        var list = new List<MailAddress>();
        if (!m.TryGetProperty(property, out var r) || r.ValueKind != JsonValueKind.Array) return list;
        foreach (var x in r.EnumerateArray())
        {
            if (!x.TryGetProperty("emailAddress", out var ea)) continue;
            var a = Str(ea, "address");
            if (!string.IsNullOrEmpty(a)) list.Add(new MailAddress(Str(ea, "name"), a!));
        }
        return list;
    }

    /// <summary>
    /// Returns null for a missing, non-string or unparseable value, letting the caller fall back to
    /// the next timestamp.
    /// </summary>
    private static DateTime? Date(JsonElement m, string property)
    {
        // A timestamp without an offset is taken as UTC; it is kept as local time.
        return DateTimeOffset.TryParse(Str(m, property),
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var t)
            ? t.LocalDateTime
            : null;
    }

    /// <summary>
    /// Returns null when the element is not an object, the property is missing, or its value is not
    /// a string, including JSON null and numbers.
    /// </summary>
    private static string? Str(JsonElement e, string property)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(property, out var v) &&
           v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
