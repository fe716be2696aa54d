using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using MimeKit;
using ThreadWeaver.Core;

namespace ThreadWeaver.Sync;

/// <summary>
/// Imports an Outlook data file (.pst). The file is handed to readpst (pst-utils), which writes each
/// email out as an .eml; those are read like any other saved mail, under an account of kind "pst".
/// A message's reference is "pst:&lt;file&gt;|&lt;its .eml within readpst's output&gt;".
/// </summary>
public static class PstImporter
{
    private const int BatchSize = 200;

    public static bool IsPst(string path) => Path.GetExtension(path ?? "").Equals(".pst", StringComparison.OrdinalIgnoreCase);

    public static ImportResult Import(MailStore store, string path, IProgress<ImportProgress>? progress, CancellationToken cancel)
    {
        var full = Path.GetFullPath(path);
        Report(progress, "Opening " + Path.GetFileName(full), 0, 0);
        var folder = Extract(full);
        var files = Directory.EnumerateFiles(folder, "*.eml", SearchOption.AllDirectories)
            .OrderBy(f => f, StringComparer.Ordinal).ToList();

        var result = new ImportResult();
        // As with files: the owner is guessed while the store knows none of the user's addresses,
        // and importing the same file again reuses its account.
        string? guessed = null;
        if (store.MyAddresses.Count == 0)
        {
            Report(progress, "Looking for your address", 0, 0);
            guessed = FileImporter.GuessOwner(Read(files, folder, full, 0, () => { }));
        }
        var account = store.Accounts().FirstOrDefault(
            a => a.Kind == "pst" && string.Equals(a.Settings, full, StringComparison.OrdinalIgnoreCase));
        result.AccountId = account?.Id ?? store.AddAccount("pst", Path.GetFileNameWithoutExtension(full), guessed ?? "");
        if (account is null)
            store.SetAccountSettings(result.AccountId, full);

        foreach (var batch in Read(files, folder, full, result.AccountId, () => result.Failed++).Chunk(BatchSize))
        {
            cancel.ThrowIfCancellationRequested();
            store.Batch(() =>
            {
                foreach (var m in batch)
                    if (store.Add(m)) result.Added++;
            });
            result.Read += batch.Length;
            Report(progress, "Importing", result.Read, result.Added);
        }

        Report(progress, "Tidying up", result.Read, result.Added);
        store.Optimise();
        store.ReCleanAll();
        result.MyAddresses = store.MyAddresses.ToList();
        Report(progress, "Done", result.Read, result.Added);
        return result;
    }

    /// <summary>One message of an imported .pst, the way readpst writes it out.</summary>
    public static MimeMessage Fetch(string sourceRef)
    {
        // The .pst path comes first: a Windows path can't hold '|', a folder name inside the file can.
        var bar = sourceRef.IndexOf('|');
        var pst = sourceRef.Substring(4, bar - 4);
        return MimeMessage.Load(Path.Combine(Extract(pst), sourceRef[(bar + 1)..]));
    }

    private static IEnumerable<IncomingMessage> Read(List<string> files, string folder, string pst, long accountId, Action failed)
    {
        var fallbackDate = File.GetLastWriteTime(pst);
        foreach (var file in files)
        {
            var relative = Path.GetRelativePath(folder, file).Replace(Path.DirectorySeparatorChar, '/');
            IncomingMessage? parsed = null;
            try
            {
                parsed = MimeConverter.ToIncoming(MimeMessage.Load(file), accountId, FolderFor(relative), "pst:" + pst + "|" + relative, fallbackDate);
            }
            catch (Exception) { failed(); }
            if (parsed is not null)
                yield return parsed;
        }
    }

    /// <summary>The folder inside the .pst: readpst's path below the file's own top folder ("Personal folders").</summary>
    private static string FolderFor(string relative)
    {
        var parts = relative.Split('/');
        return parts.Length > 2 ? string.Join("/", parts[1..^1]) : parts[0];
    }

    /// <summary>
    /// readpst's output for this version of the file, kept in the temp folder so that fetching a
    /// message later doesn't read the whole file again.
    /// </summary>
    private static string Extract(string pst)
    {
        var info = new FileInfo(pst);
        var key = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(pst + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks)))[..16];
        var folder = Path.Combine(Path.GetTempPath(), "ThreadWeaver-pst", key);
        if (Directory.Exists(folder))
            return folder;

        var work = folder + ".part";
        if (Directory.Exists(work)) Directory.Delete(work, true);
        Directory.CreateDirectory(work);
        // Emails only (-te), one .eml each (-e), bodies in UTF-8 (-8), no RTF copies of them (-b),
        // in one process (-j 0): readpst's parallel jobs now and then leave an email out.
        var start = new ProcessStartInfo("readpst") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in new[] { "-e", "-8", "-b", "-q", "-j", "0", "-te", "-o", work, pst }) start.ArgumentList.Add(a);
        Process process;
        try { process = Process.Start(start)!; }
        catch (Win32Exception) { throw new InvalidOperationException("Reading Outlook .pst files needs readpst (Debian and Ubuntu: apt-get install pst-utils)."); }
        using (process)
        {
            var error = process.StandardError.ReadToEndAsync();
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new InvalidOperationException("readpst couldn't read " + Path.GetFileName(pst) + ": " + error.Result.Trim());
        }
        Directory.Move(work, folder);
        return folder;
    }

    private static void Report(IProgress<ImportProgress>? progress, string stage, int done, int added)
        => progress?.Report(new ImportProgress { Stage = stage, Done = done, Added = added });
}
