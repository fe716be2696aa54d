using MailKit.Net.Pop3;
using MimeKit;
using ThreadWeaver.Core;

namespace ThreadWeaver.Sync;

// POP3 only ever sees the Inbox and has no flags, so everything here is built on
// the server-assigned UIDs: the set we have seen is stored per account and only
// messages whose UID we have not recorded are fetched.
public static class Pop3Syncer {
    private const int BatchSize = 50;

    public static int Test(ServerSettings s, string password, CancellationToken cancel) {
        using var pop = s.ConnectPop3(password, cancel);
        // Every path requires UIDL because seen tracking and Fetch both rely on UIDs, not message
        // numbers that shift.
        RequireUidl(pop);
        int count = pop.Count;
        pop.Disconnect(true, cancel);
        return count;
    }

    // Downloads the whole mailbox the first time, then only messages with unseen
    // UIDs afterwards. Returns the same shape as an IMAP sync.
    public static SyncResult Sync(MailStore store, long accountId, ServerSettings s, string password,
        IProgress<ImportProgress> progress, CancellationToken cancel) {
        var result = new SyncResult { Folders = 1 };
        using (var pop = s.ConnectPop3(password, cancel)) {
            RequireUidl(pop);

            var uids = pop.GetMessageUids(cancel); // index 0 is message #1, same order the UIDs are listed in
            var seen = store.SeenKeys(accountId);
            // Reversing the list fetches newest first, so the most recent mail appears before a
            // large first sync finishes.
            var unseenIndexes = Enumerable.Range(0, uids.Count).Where(i => !seen.Contains(uids[i])).Reverse().ToList(); // newest first
            for (int start = 0; start < unseenIndexes.Count; start += BatchSize) {
                cancel.ThrowIfCancellationRequested();
                var batch = unseenIndexes.Skip(start).Take(BatchSize).ToList();
                var incoming = new List<IncomingMessage>();
                foreach (int i in batch) {
                    var message = pop.GetMessage(i, cancel);
                    incoming.Add(MimeConverter.ToIncoming(message, accountId, "Inbox", "pop3:" + uids[i], DateTime.Now));
                }
                int added = 0;
                store.Batch(() => {
                    // Within a batch, messages are added oldest first by date.
                    foreach (var msg in incoming.OrderBy(x => x.Date))
                        if (store.Add(msg)) added++;
                });
                // UIDs are marked seen only after their batch is stored; a cancel between batches
                // leaves later ones unseen to be fetched next time.
                store.MarkSeen(accountId, batch.Select(i => uids[i]));
                // Read counts every fetched message; Added only those the store accepted, so
                // duplicates make Added lower.
                result.Read += incoming.Count;
                result.Added += added;
                progress?.Report(new ImportProgress { Stage = "Syncing", Done = result.Read, Added = result.Added, Current = "Inbox" });
            }
            pop.Disconnect(true, cancel); // does not delete anything; ThreadWeaver never issues DELE
        }

        // Optimise and ReCleanAll run only after big imports of 500 or more new messages.
        if (result.Added >= 500) { store.Optimise(); store.ReCleanAll(); }
        return result;
    }

    public static MimeMessage Fetch(ServerSettings s, string password, string sourceRef, CancellationToken cancel) {
        // The ref must start with the five-character "pop3:" prefix set by Sync.
        string uid = sourceRef[5..]; // strip "pop3:"
        using var pop = s.ConnectPop3(password, cancel);
        RequireUidl(pop);
        // The UID is looked up afresh because message numbers change when mail is removed from the
        // server.
        int index = pop.GetMessageUids(cancel).IndexOf(uid);
        if (index < 0) throw new InvalidOperationException("This email is no longer on the POP3 server, so the full message can't be downloaded.");
        var message = pop.GetMessage(index, cancel);
        pop.Disconnect(true, cancel);
        return message;
    }

    private static void RequireUidl(Pop3Client client) {
        if ((client.Capabilities & Pop3Capabilities.UIDL) == 0)
            throw new NotSupportedException("This POP3 server doesn't support UIDL, so ThreadWeaver can't tell which emails it already has.");
    }
}
