using System.Text;
using MimeKit;
using ThreadWeaver.Core;

namespace ThreadWeaver.Sync;

/// <summary>
/// Done counts messages read so far and Added those the store accepted. Current is the file being
/// read, or null between stages.
/// </summary>
public sealed class ImportProgress
{
    public string Stage { get; set; }
    public int Done { get; set; }
    public int Added { get; set; }
    public string? Current { get; set; }
}

public sealed class ImportResult
{
    public long AccountId { get; set; }
    public int Read { get; set; }
    public int Added { get; set; }
    public int Failed { get; set; }
    public List<string> MyAddresses { get; set; } = new();
}

/// <summary>
/// Imports local mail: .eml files, .mbox archives, and folders of them (including subfolders).
/// </summary>
public static class FileImporter
{
    /// <summary>
    /// Messages are written in store transactions of 200, and progress is reported once per full
    /// batch. The owner guess looks at no more than the first 2000 messages.
    /// </summary>
    private const int BatchSize = 200;
    private const int GuessSample = 2000;

    /// <summary>
    /// Imports a file or folder. When the user's addresses aren't known yet, the owner of the
    /// mail is guessed first and becomes the new account's address.
    /// </summary>
    public static ImportResult Import(MailStore store, string path, IProgress<ImportProgress>? progress, CancellationToken cancel)
    {
        var result = new ImportResult();
        var files = FindSources(path);
        // Nothing to import returns an empty result with AccountId 0, and no account is created.
        if (files.Count == 0)
            return result;

        string? guessed = null;
        // Guessing only happens while the store knows none of the user's addresses. It reads the
        // sources a second time, before the import pass.
        if (store.MyAddresses.Count == 0)
        {
            Report(progress, "Looking for your address", 0, 0, null);
            guessed = GuessOwner(files, cancel);
        }

        var full = Path.GetFullPath(path);
        // Importing the same path again reuses its account, matched on the full path ignoring
        // case.
        var account = store.Accounts().FirstOrDefault(
            a => a.Kind == "file" && string.Equals(a.Settings, full, StringComparison.OrdinalIgnoreCase));
        // Named after the last path segment with trailing separators trimmed, so "C:\Mail\" gives
        // "Mail". When that segment is empty, the full path is used.
        var accountId = account?.Id ?? store.AddAccount("file",
            Path.GetFileName(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) is { Length: > 0 } n ? n : full,
            guessed ?? "");
        // Set only when the account is created. It is the value the lookup above matches on.
        if (account is null)
            store.SetAccountSettings(accountId, full);
        result.AccountId = accountId;

        // The base for folder labels: the folder itself, or the directory holding the single file.
        var root = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
        var batch = new List<IncomingMessage>(BatchSize);

        // One store transaction per batch. Added rises only when store.Add returns true.
        void Flush()
        {
            if (batch.Count == 0) return;
            store.Batch(() =>
            {
                foreach (var m in batch)
                    if (store.Add(m)) result.Added++;
            });
            batch.Clear();
        }

        foreach (var file in files)
        {
            // The callback counts each message or file that could not be parsed.
            foreach (var message in Read(file, root, accountId, cancel, () => result.Failed++))
            {
                batch.Add(message);
                result.Read++;
                if (batch.Count >= BatchSize)
                {
                    Flush();
                    Report(progress, "Importing", result.Read, result.Added, file);
                }
            }
            // Checked once per file here, and once per message inside mbox reading. Batches
            // already flushed stay stored, and the pending batch is dropped when this throws.
            cancel.ThrowIfCancellationRequested();
        }
        Flush();

        Report(progress, "Tidying up", result.Read, result.Added, null);
        store.Optimise();
        // Runs after every batch is stored, and MyAddresses is read only after it.
        store.ReCleanAll();
        result.MyAddresses = store.MyAddresses.ToList();
        Report(progress, "Done", result.Read, result.Added, null);
        return result;
    }

    /// <summary>Every .eml and .mbox under the given file or folder (mbox is detected by content).</summary>
    public static List<string> FindSources(string path)
    {
        if (File.Exists(path))
            return new() { path };
        if (!Directory.Exists(path))
            return new();

        // Sorted ignoring case so the import order is the same on every run. Files without an
        // extension are opened to check for the mbox marker.
        return Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
            .Where(f => IsEml(f) || IsMbox(f))
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static bool IsEml(string f) => f.EndsWith(".eml", StringComparison.OrdinalIgnoreCase);

    // .mbox/.mbx by extension, or no extension but a "From " first line — the mbox marker.
    // Never content-sniffs every file in a folder, which could be thousands of large messages.
    public static bool IsMbox(string f)
    {
        var ext = Path.GetExtension(f);
        if (ext.Equals(".mbox", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".mbx", StringComparison.OrdinalIgnoreCase))
            return true;
        // A file with any other extension is never opened.
        if (ext.Length > 0)
            return false;

        try
        {
            using var s = File.OpenRead(f);
            var marker = new byte[5];
            // The first five bytes must be exactly "From ", case-sensitive. Shorter files are not
            // mbox.
            return s.Read(marker, 0, 5) == 5 && Encoding.ASCII.GetString(marker) == "From ";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    // ----- reading -----

    private static IEnumerable<IncomingMessage> Read(string file, string? root, long accountId, CancellationToken cancel, Action failed)
    {
        var folder = FolderFor(file, root);
        var fileDate = File.GetLastWriteTime(file);

        if (IsEml(file))
        {
            IncomingMessage? parsed = null;
            try
            {
                // Any exception while loading an .eml counts one failure and yields nothing.
                parsed = MimeConverter.ToIncoming(MimeMessage.Load(file), accountId, folder, "file:" + file, fileDate);
            }
            catch (Exception) { failed(); }
            if (parsed is not null)
                yield return parsed;
            yield break;
        }

        // mbox: messages are concatenated; the parser knows where each one starts.
        using var stream = File.OpenRead(file);
        var parser = new MimeParser(stream, MimeFormat.Mbox);
        while (!parser.IsEndOfStream)
        {
            cancel.ThrowIfCancellationRequested();
            IncomingMessage? parsed = null;
            try
            {
                var msg = parser.ParseMessage();
                // "mbox:<path>#<offset>" is parsed back by FullMessageFetcher.Load, so the two
                // formats must stay in step.
                parsed = MimeConverter.ToIncoming(msg, accountId, folder,
                    "mbox:" + file + "#" + parser.MboxMarkerOffset, fileDate);
            }
            catch (FormatException)
            {
                failed();
                break;
            }
            if (parsed is not null)
                yield return parsed;
        }
    }

    /// <summary>A folder label from where the file sits: subfolders keep their place, mbox files name it.</summary>
    private static string FolderFor(string file, string? root)
    {
        // An mbox file names its own folder: "Inbox.mbox" becomes "Inbox".
        if (IsMbox(file))
            return Path.GetFileNameWithoutExtension(file);

        var dir = Path.GetDirectoryName(file) ?? "";
        // With root C:\Mail, C:\Mail\Work\2020\a.eml gives "Work/2020". A file directly in root
        // gives "Imported".
        var rel = root is not null && dir.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            ? dir.Substring(root.Length) : "";
        rel = rel.Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                 .Replace(Path.DirectorySeparatorChar, '/');
        return rel.Length == 0 ? "Imported" : rel;
    }

    // ----- figuring out who "me" is -----

    /// <summary>
    /// The address that shows up as sender or recipient on a clear share of the mail looked at.
    /// </summary>
    private static string? GuessOwner(List<string> files, CancellationToken cancel)
    {
        // Lazy, so reading stops once GuessSample messages have been taken. Account 0 and a null
        // root are used, and failures are ignored.
        return GuessOwner(files.SelectMany(f => Read(f, null, 0, cancel, () => { })));
    }

    public static string? GuessOwner(IEnumerable<IncomingMessage> mail)
    {
        var counts = new Dictionary<string, int>();
        int seen = 0;
        foreach (var m in mail.Take(GuessSample))
        {
            seen++;
            // Distinct counts each address at most once per message, so a count is the number of
            // messages it appears on. Empty keys are skipped.
            foreach (var key in new[] { m.From, }.Concat(m.To).Concat(m.Cc)
                .Where(x => x is not null).Select(x => x.Key).Where(k => k.Length > 0).Distinct())
                counts[key] = counts.TryGetValue(key, out var c) ? c + 1 : 1;
        }
        if (seen == 0 || counts.Count == 0)
            return null;

        // With 2000 messages looked at, the top address needs at least 500. On a tie, the address
        // counted first wins, because OrderByDescending keeps the original order.
        var top = counts.OrderByDescending(kv => kv.Value).First();
        // It has to be on at least a quarter of what was looked at, or this isn't a mailbox
        // owner at all — it's a collection of correspondence.
        return top.Value >= seen * 0.25 ? top.Key : null;
    }

    private static void Report(IProgress<ImportProgress>? progress, string stage, int done, int added, string? current)
    {
        progress?.Report(new ImportProgress { Stage = stage, Done = done, Added = added, Current = current });
    }
}
