/*
 * Downloads a message's full MIME content once and keeps it: Fetch loads it from a local file,
 * mbox offset or pst reference, or through the caller's server callback. It writes the message and
 * each decoded attachment into cache/<conversationCode>/<short hash of the message id>, beside the
 * store's file, then records those paths with store.SetFullDownload. Fetching the same message
 * again writes to the same folder.
 */
using System.Security.Cryptography;
using System.Text;
using MimeKit;
using ThreadWeaver.Core;

namespace ThreadWeaver.Sync;

/// <summary>
/// Return value of Fetch; the same eml path and attachment records are also saved in the store.
/// </summary>
public sealed class FullMessage
{
    public string? EmlPath { get; set; }
    public List<AttachmentRecord> Attachments { get; set; }
}

/// <summary>
/// Opening a message downloads it properly, once, and keeps it. Mail is only fetched in
/// full (body and attachments, where MIME trees and HTML live) the first time it's opened.
/// </summary>
public static class FullMessageFetcher
{
    public static string CacheFolder(MailStore store)
        => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(store.FilePath))!, "cache");

    /// <summary>Whether a message from this kind of source can be downloaded in full.</summary>
    public static bool CanFetch(string? sourceRef)
        => sourceRef is not null && (
            sourceRef.StartsWith("file:", StringComparison.Ordinal)
            || sourceRef.StartsWith("mbox:", StringComparison.Ordinal)
            || sourceRef.StartsWith("pst:", StringComparison.Ordinal)
            || sourceRef.StartsWith("imap:", StringComparison.Ordinal)
            || sourceRef.StartsWith("pop3:", StringComparison.Ordinal)
            || sourceRef.StartsWith("graph:", StringComparison.Ordinal));

    /// <summary>
    /// file:, mbox: and pst: locate themselves from the reference. Server accounts need their live
    /// connection, so the caller supplies it.
    /// </summary>
    public static FullMessage Fetch(MailStore store, string conversationCode, MessageDetail m,
                                    Func<MessageDetail, MimeMessage>? fromServer = null)
    {
        // Local references carry everything needed to find the message again; any other prefix
        // needs the caller's live connection.
        var localFile = m.SourceRef.StartsWith("file:", StringComparison.Ordinal)
                     || m.SourceRef.StartsWith("mbox:", StringComparison.Ordinal)
                     || m.SourceRef.StartsWith("pst:", StringComparison.Ordinal);
        // CanFetch also accepts imap:, pop3: and graph:, but those only work here when fromServer
        // is given.
        if (!localFile && fromServer is null)
            throw new NotSupportedException("Downloading from this kind of account isn't supported yet.");

        var msg = localFile ? Load(m.SourceRef) : fromServer!(m);

        // One folder per message inside its conversation, named by the first 12 hex digits of the
        // SHA-1 of its Internet message id.
        var dir = Path.Combine(CacheFolder(store), conversationCode, ShortHash(m.InternetMessageId));
        Directory.CreateDirectory(dir);

        var emlPath = Path.Combine(dir, "message.eml");
        // The whole message is kept as .eml, so the body can be reread without going back to the
        // source.
        msg.WriteTo(emlPath);

        var records = new List<AttachmentRecord>();
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var att in msg.Attachments)
        {
            var name = SafeName(MimeConverter.AttachmentName(att));
            // The set ignores case, so a second "report.pdf", or a "Report.PDF", is saved as
            // "report (2).pdf", the next as "report (3).pdf".
            var unique = name;
            // Attachments in different parts can share a name; keep them apart.
            for (int i = 2; !used.Add(unique); i++)
                unique = Path.GetFileNameWithoutExtension(name) + " (" + i + ")" + Path.GetExtension(name);
            var path = Path.Combine(dir, unique);

            using (var f = File.Create(path))
            {
                // MimePart content is decoded from its transfer encoding; an attached email
                // (MessagePart) is written out as a complete message.
                if (att is MimePart part)
                    part.Content.DecodeTo(f);
                else if (att is MessagePart mp)
                    mp.Message.WriteTo(f);
            }
            // The record keeps the attachment's original name for display and the sanitised,
            // de-duplicated path on disk.
            records.Add(new AttachmentRecord { Name = MimeConverter.AttachmentName(att), CachePath = path });
        }

        store.SetFullDownload(m.Id, emlPath, records);
        return new FullMessage { EmlPath = emlPath, Attachments = records };
    }

    private static MimeMessage Load(string sourceRef)
    {
        if (sourceRef.StartsWith("file:", StringComparison.Ordinal))
            return MimeMessage.Load(sourceRef[5..]);

        // mbox:C:\path\file.mbox#123 — seek straight to that message's offset.
        if (sourceRef.StartsWith("mbox:", StringComparison.Ordinal))
        {
            // LastIndexOf lets the path itself contain '#': "mbox:C:\a#b.mbox#123" gives path
            // "C:\a#b.mbox" and offset 123.
            var hashIndex = sourceRef.LastIndexOf('#');
            var path = sourceRef.Substring(5, hashIndex - 5);
            var offset = long.Parse(sourceRef[(hashIndex + 1)..]);
            using var stream = File.OpenRead(path);
            stream.Seek(offset, SeekOrigin.Begin);
            // The offset is the parser's MboxMarkerOffset saved at import, so parsing starts at
            // that message's "From " line.
            return new MimeParser(stream, MimeFormat.Mbox).ParseMessage();
        }

        if (sourceRef.StartsWith("pst:", StringComparison.Ordinal))
            return PstImporter.Fetch(sourceRef);

        throw new NotSupportedException("Downloading from this kind of account isn't supported.");
    }

    private static string SafeName(string name)
    {
        var cleaned = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();
        // Names over 120 characters keep their first 100 plus the extension, so a 130-character
        // "….pdf" becomes 104 characters.
        if (cleaned.Length > 120)
            cleaned = cleaned[..100] + Path.GetExtension(cleaned);
        // Invalid characters become '_', so this fallback is only reached when the name was empty
        // or all whitespace.
        return cleaned.Length == 0 ? "attachment" : cleaned;
    }

    private static string ShortHash(string s)
    {
        using var sha = SHA1.Create();
        // A null id is hashed as an empty string.
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? "")))[..12].ToLowerInvariant();
    }
}
