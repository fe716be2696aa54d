// Stand-in for Microsoft Graph's mail API (graph.microsoft.com/v1.0), which ThreadWeaver's Microsoft
// 365 / Outlook.com accounts sync, send and fetch through. It serves the paths GraphSyncer,
// GraphClient and MailSender use, from mail it holds in memory: the profile, well-known folders (404
// for absent ones), folder and child-folder lists, messages/delta with nextLink/deltaLink paging, a
// message's MIME ($value), sendMail and reply (both file the sent message in Sent Items). Mail is
// given to it the way Graph creates a message in a folder: POST /me/mailFolders/{id}/messages, and a
// folder the way Graph creates one: POST /me/mailFolders/{id}/childFolders.
// Each mailbox belongs to the user a bearer token from the sign-in stand-in (SignIn.cs) stands for; any
// other token is refused. Lists come back a few items a page, so paging is always exercised.
using System.Text;
using System.Text.Json.Nodes;

namespace ThreadWeaver.Stubs;

public static class Graph
{
    /// <summary>
    /// Three items a page; real Graph pages are much larger.
    /// </summary>
    private const int PageSize = 3;
    private static readonly Dictionary<string, Mailbox> Mailboxes = new();

    private sealed class Folder(string id, string name, string? wellKnown, string? parent)
    {
        public string Id = id, Name = name;
        public string? WellKnown = wellKnown, Parent = parent;
    }

    private sealed class Mailbox(string name, string address)
    {
        public string Name = name, Address = address;
        public long Sequence;
        public List<Folder> Folders = new()
        {
            new("f-inbox", "Inbox", "inbox", null), new("f-sent", "Sent Items", "sentitems", null),
            new("f-drafts", "Drafts", "drafts", null), new("f-deleted", "Deleted Items", "deleteditems", null),
            new("f-junk", "Junk Email", "junkemail", null), new("f-archive", "Archive", "archive", null),
        };
        public List<(long Seq, string FolderId, JsonObject Message)> Messages = new();
    }

    public static void Map(WebApplication app)
    {
        var me = app.MapGroup("/v1.0/me");
        me.MapGet("", (HttpRequest r) => With(r, box => Results.Json(new { displayName = box.Name, mail = box.Address, userPrincipalName = box.Address })));
        me.MapGet("/mailFolders", (HttpRequest r) => With(r, box => Page(r, box.Folders.Where(f => f.Parent == null).Select(f => FolderJson(box, f)))));
        me.MapGet("/mailFolders/{id}", (HttpRequest r, string id) => With(r, box =>
            Find(box, id) is { } f ? Results.Json(FolderJson(box, f)) : NotFound("ErrorFolderNotFound", "The specified folder could not be found in the store.")));
        me.MapGet("/mailFolders/{id}/childFolders", (HttpRequest r, string id) => With(r, box =>
            Page(r, box.Folders.Where(f => f.Parent == Find(box, id)?.Id).Select(f => FolderJson(box, f)))));
        me.MapPost("/mailFolders/{id}/childFolders", (HttpRequest r, string id, JsonObject folder) => With(r, box =>
        {
            if (Find(box, id) is not { } parent) return NotFound("ErrorFolderNotFound", "No such folder.");
            var child = new Folder("f-" + Guid.NewGuid().ToString("N")[..8], folder["displayName"]?.GetValue<string>() ?? "", null, parent.Id);
            box.Folders.Add(child);
            return Results.Json(FolderJson(box, child), statusCode: 201);
        }));
        me.MapPost("/mailFolders/{id}/messages", (HttpRequest r, string id, JsonObject message) => With(r, box =>
            Find(box, id) is { } f ? Results.Json(Add(box, f.Id, message), statusCode: 201) : NotFound("ErrorFolderNotFound", "No such folder.")));
        me.MapGet("/mailFolders/{id}/messages/delta", (HttpRequest r, string id) => With(r, box => Delta(r, box, Find(box, id))));
        me.MapGet("/messages/{id}/$value", (HttpRequest r, string id) => With(r, box =>
            Message(box, id) is { } m ? Results.Text(Mime(m), "message/rfc822") : NotFound("ErrorItemNotFound", "The specified object was not found in the store.")));
        me.MapPost("/sendMail", (HttpRequest r, JsonObject body) => With(r, box =>
        {
            var m = (JsonObject)body["message"]!.DeepClone();
            m["conversationId"] = "conv-" + Guid.NewGuid().ToString("N");
            Add(box, "f-sent", m, fromMe: true);
            return Results.Accepted();
        }));
        me.MapPost("/messages/{id}/reply", (HttpRequest r, string id, JsonObject body) => With(r, box =>
        {
            if (Message(box, id) is not { } original) return NotFound("ErrorItemNotFound", "The specified object was not found in the store.");
            var given = body["message"] as JsonObject;
            var reply = new JsonObject
            {
                ["subject"] = given?["subject"]?.GetValue<string>() is { Length: > 0 } s ? s : "RE: " + original["subject"],
                ["toRecipients"] = given?["toRecipients"]?.DeepClone() ?? new JsonArray(original["from"]!.DeepClone()),
                ["ccRecipients"] = given?["ccRecipients"]?.DeepClone() ?? new JsonArray(),
                ["body"] = new JsonObject { ["contentType"] = "text", ["content"] = body["comment"]?.GetValue<string>() ?? "" },
                ["conversationId"] = original["conversationId"]?.DeepClone(),
                ["inReplyTo"] = original["internetMessageId"]?.DeepClone(),
            };
            Add(box, "f-sent", reply, fromMe: true);
            return Results.Accepted();
        }));
    }

    private static IResult With(HttpRequest r, Func<Mailbox, IResult> answer)
    {
        var auth = r.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ", StringComparison.Ordinal) || SignIn.UserOf(auth[7..]) is not { } user)
            return Results.Json(new { error = new { code = "InvalidAuthenticationToken", message = "Access token validation failure." } }, statusCode: 401);
        lock (Mailboxes)
        {
            if (!Mailboxes.TryGetValue(user.Address, out var box)) Mailboxes[user.Address] = box = new Mailbox(user.Name, user.Address);
            return answer(box);
        }
    }

    private static Folder? Find(Mailbox box, string idOrName) =>
        box.Folders.FirstOrDefault(f => f.Id == idOrName || string.Equals(f.WellKnown, idOrName, StringComparison.OrdinalIgnoreCase));

    private static JsonObject? Message(Mailbox box, string id) => box.Messages.FirstOrDefault(m => (string?)m.Message["id"] == id).Message;

    private static object FolderJson(Mailbox box, Folder f) =>
        new { id = f.Id, displayName = f.Name, childFolderCount = box.Folders.Count(c => c.Parent == f.Id) };

    private static JsonObject Add(Mailbox box, string folderId, JsonObject message, bool fromMe = false)
    {
        var seq = ++box.Sequence;
        var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
        message["id"] = "msg-" + seq + "-" + Guid.NewGuid().ToString("N")[..8];
        if (fromMe) (message["from"], message["sender"]) = (Address(box.Name, box.Address), Address(box.Name, box.Address));
        message["internetMessageId"] ??= "<" + Guid.NewGuid().ToString("N") + "@stub.graph>";
        message["conversationId"] ??= "conv-" + Guid.NewGuid().ToString("N");
        message["sentDateTime"] ??= now;
        message["receivedDateTime"] ??= message["sentDateTime"]!.GetValue<string>();
        message["toRecipients"] ??= new JsonArray();
        message["ccRecipients"] ??= new JsonArray();
        message["inferenceClassification"] ??= "focused";
        message["hasAttachments"] = message["attachments"] is JsonArray { Count: > 0 };
        box.Messages.Add((seq, folderId, message));
        return message;
    }

    private static JsonObject Address(string name, string address) =>
        new() { ["emailAddress"] = new JsonObject { ["name"] = name, ["address"] = address } };

    /// <summary>The folder's messages added after the delta token, a page at a time; the last page carries the next delta token.</summary>
    private static IResult Delta(HttpRequest r, Mailbox box, Folder? folder)
    {
        if (folder is null) return NotFound("ErrorFolderNotFound", "No such folder.");
        long since = long.TryParse(r.Query["$deltatoken"], out var d) ? d : 0;
        int skip = int.TryParse(r.Query["$skiptoken"], out var s) ? s : 0;
        // The delta token here is a sequence number, so a delta lists only messages added since
        // then. Changes and deletions are never reported, unlike Graph, which returns them, with
        // @removed for deletions.
        var items = box.Messages.Where(m => m.FolderId == folder.Id && m.Seq > since).ToList();
        var page = items.Skip(skip).Take(PageSize).Select(m => Public(m.Message)).ToList();
        var link = r.Scheme + "://" + r.Host + r.PathBase + r.Path;
        var more = skip + PageSize < items.Count;
        return Results.Json(new Dictionary<string, object>
        {
            ["value"] = page,
            [more ? "@odata.nextLink" : "@odata.deltaLink"] = more
                ? link + "?$deltatoken=" + since + "&$skiptoken=" + (skip + PageSize)
                : link + "?$deltatoken=" + box.Sequence,
        });
    }

    // What Graph shows of a message: everything but the attachments and the stand-in's own notes.
    private static JsonObject Public(JsonObject m)
    {
        var copy = (JsonObject)m.DeepClone();
        copy.Remove("attachments");
        copy.Remove("inReplyTo");
        return copy;
    }

    /// <summary>A list, a few items a page, with a nextLink to the rest.</summary>
    private static IResult Page(HttpRequest r, IEnumerable<object> all)
    {
        var items = all.ToList();
        int skip = int.TryParse(r.Query["$skip"], out var s) ? s : 0;
        var result = new Dictionary<string, object> { ["value"] = items.Skip(skip).Take(PageSize).ToList() };
        if (skip + PageSize < items.Count)
            result["@odata.nextLink"] = r.Scheme + "://" + r.Host + r.PathBase + r.Path + "?$skip=" + (skip + PageSize);
        return Results.Json(result);
    }

    /// <summary>The message as MIME: a text body, and a multipart with its attachments when it has some.</summary>
    private static string Mime(JsonObject m)
    {
        var text = new StringBuilder();
        text.Append("Message-ID: ").Append(m["internetMessageId"]).Append("\r\n");
        if (m["inReplyTo"] is { } inReplyTo) text.Append("In-Reply-To: ").Append(inReplyTo).Append("\r\nReferences: ").Append(inReplyTo).Append("\r\n");
        text.Append("Date: ").Append(DateTimeOffset.Parse(m["sentDateTime"]!.GetValue<string>()).ToString("r")).Append("\r\n");
        text.Append("From: ").Append(Recipient(m["from"])).Append("\r\n");
        foreach (var (header, field) in new[] { ("To", "toRecipients"), ("Cc", "ccRecipients") })
            if (m[field] is JsonArray { Count: > 0 } list) text.Append(header).Append(": ").Append(string.Join(", ", list.Select(Recipient))).Append("\r\n");
        text.Append("Subject: ").Append(Encode(m["subject"]?.GetValue<string>() ?? "")).Append("\r\nMIME-Version: 1.0\r\n");
        var bodyType = string.Equals(m["body"]?["contentType"]?.GetValue<string>(), "html", StringComparison.OrdinalIgnoreCase) ? "html" : "plain";
        var body = "Content-Type: text/" + bodyType + "; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n"
                   + Base64(Encoding.UTF8.GetBytes(m["body"]?["content"]?.GetValue<string>() ?? "")) + "\r\n";
        if (m["attachments"] is not JsonArray { Count: > 0 } attachments) return text.Append(body).ToString();
        var boundary = "stub-" + Guid.NewGuid().ToString("N");
        text.Append("Content-Type: multipart/mixed; boundary=\"").Append(boundary).Append("\"\r\n\r\n--").Append(boundary).Append("\r\n").Append(body);
        foreach (var a in attachments)
            text.Append("--").Append(boundary).Append("\r\nContent-Type: ").Append(a?["contentType"]?.GetValue<string>() ?? "application/octet-stream")
                .Append("\r\nContent-Disposition: attachment; filename=\"").Append(a?["name"]).Append("\"\r\nContent-Transfer-Encoding: base64\r\n\r\n")
                .Append(Base64(Convert.FromBase64String(a?["contentBytes"]?.GetValue<string>() ?? ""))).Append("\r\n");
        return text.Append("--").Append(boundary).Append("--\r\n").ToString();
    }

    private static string Recipient(JsonNode? recipient)
    {
        var name = recipient?["emailAddress"]?["name"]?.GetValue<string>();
        var address = recipient?["emailAddress"]?["address"]?.GetValue<string>();
        return string.IsNullOrEmpty(name) ? "<" + address + ">" : Encode(name) + " <" + address + ">";
    }

    // Header text outside ASCII goes as an RFC 2047 encoded word.
    private static string Encode(string s) => s.All(c => c < 128) ? s : "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(s)) + "?=";

    private static string Base64(byte[] bytes) => Convert.ToBase64String(bytes, Base64FormattingOptions.InsertLineBreaks);

    private static IResult NotFound(string code, string message) =>
        Results.Json(new { error = new { code, message } }, statusCode: 404);
}
