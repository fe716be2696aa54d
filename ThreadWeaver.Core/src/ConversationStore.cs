/*
 * Keeps a per-mailbox SQLite index of mail and notes grouped into conversations, with an FTS5
 * table kept in step with the messages table by triggers. Writes go through the writer connection
 * under _wLock. Upsert routes each incoming message to mail or note handling. New mail is stripped
 * and fed to the signature learner, which reads and writes its statistics through the
 * ILearnerCounts members. Inserts and deletes are followed by RefreshConversation, which
 * recomputes the conversation's summary row. Searches and conversation loads use the reader
 * connection under _rLock, ranking FTS hits per conversation and then filling headers and
 * snippets; Batch wraps work in one transaction and bumps Version on commit, while Reset and
 * Dispose take both locks, writer first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ThreadWeaver.Core
{
    /// <summary>
    /// One search-folder's index: SQLite + FTS5, conversation-oriented.
    /// Conversations are the unit of storage; messages carry per-message metadata so flat-table
    /// consumers can explode to messages. Designed to store message IDs, folders, multi-store
    /// everything, Notes (kind=1), and wipe-and-rebuild — so nothing here blocks the real work (add,
    /// remove, move between mailboxes).
    ///
    /// Two connections: a writer plus a dedicated reader, so a search never queues behind an index
    /// write. WAL journalling lets them overlap at the page level.
    /// </summary>
    public sealed class ConversationStore : ILearnerCounts, IDisposable
    {
        /// <summary>
        /// Written into meta under 'schema' only when that key is absent, so an existing file keeps
        /// the value it was created with.
        /// </summary>
        const int SchemaVersion = 1;

        /// <summary>
        /// Writer and reader connections to the same file; Open assigns both, and Reset replaces
        /// both while holding both locks.
        /// </summary>
        SqliteDb _w, _r;
        /// <summary>
        /// Guards use of _w; the private helpers and the ILearnerCounts members take no lock of
        /// their own and run under a caller that holds it, such as UpsertMail or ReCleanAll.
        /// </summary>
        readonly object _wLock = new object();
        /// <summary>
        /// Serialises use of _r by the search and load methods, so one reader connection can serve
        /// several threads.
        /// </summary>
        readonly object _rLock = new object();
        /// <summary>
        /// Created with this store as its ILearnerCounts, so its statistics live in the learn_*
        /// tables of the same file.
        /// </summary>
        readonly SignatureLearner _learner;
        /// <summary>
        /// Change counter read through Version with Interlocked, so a 64-bit read stays whole on
        /// 32-bit processes as well.
        /// </summary>
        long _version;

        /// <summary>
        /// Full path of the .db file; the -wal and -shm companions SQLite creates beside it share
        /// this prefix, which Reset relies on.
        /// </summary>
        public string FilePath { get; private set; }
        public string StoreId { get; private set; }
        public string DisplayName { get; private set; }
        /// <summary>Bumped on every change.</summary>
        public long Version { get { return Interlocked.Read(ref _version); } }

        /// <summary>
        /// Opens the index file, creating it if needed, and stamps its store id and display name
        /// into meta so ReadStoreInfo can later identify the file.
        /// </summary>
        public ConversationStore(string filePath, string storeId, string displayName)
        {
            FilePath = filePath;
            StoreId = storeId ?? "";
            DisplayName = displayName ?? "";
            _learner = new SignatureLearner(this);
            // The folder must exist before SQLite can create the file inside it.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            Open();
        }

        /// <summary>%LocalAppData%\ThreadWeaver.</summary>
        public static string DefaultRoot
        {
            get
            {
                // Base folder under the user's local application data; the file names inside it
                // come from FileNameFor.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ThreadWeaver");
            }
        }

        /// <summary>
        /// Builds a file name from a readable part plus a hash of the store id, so two mailboxes
        /// with the same display name still get separate files; for example "Jo@Work" maps to
        /// "Jo_Work - " followed by eight hex digits and ".db", and a null name uses "mailbox".
        /// </summary>
        public static string FileNameFor(string storeId, string displayName)
        {
            // NTFS limits a path component to 255 characters, so the display name is capped well short
            // of that — otherwise any search folder that lives deep in the tree would blow it.
            string name = new string((displayName ?? "mailbox").Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == '@' ? '_' : c).ToArray()).Trim();
            // Trim again after cutting, as the cut may leave a trailing space.
            if (name.Length > 50) name = name.Substring(0, 50).Trim();
            // A name made only of spaces trims to nothing, so fall back to the default.
            if (name.Length == 0) name = "mailbox";
            return name + " - " + ShortHash(storeId) + ".db";
        }

        /// <summary>Reads the store id recorded in a .db file. False if it has none (not one of ours).</summary>
        public static bool ReadStoreInfo(string filePath, out string storeId, out string displayName)
        {
            // Both outs start null, so a failed open leaves them null.
            storeId = displayName = null;
            // Any exception, such as the file not being a database or having no meta table,
            // reports false.
            try
            {
                // A fresh connection, independent of any store already holding this file open.
                using (var db = new SqliteDb(filePath))
                {
                    storeId = db.ScalarText("SELECT value FROM meta WHERE key='store_id'");
                    displayName = db.ScalarText("SELECT value FROM meta WHERE key='display_name'");
                }
            }
            catch (Exception) { return false; }
            // A file whose meta has no store_id row reads back null here and counts as not ours.
            return !string.IsNullOrEmpty(storeId);
        }

        /// <summary>
        /// First eight hex digits (32 bits) of the SHA-1 of the UTF-8 id, lower-cased; used only to
        /// tell file names apart, and null hashes like the empty string.
        /// </summary>
        static string ShortHash(string s)
        {
            using (var sha = SHA1.Create())
            {
                string h = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""))).Replace("-", "");
                return h.Substring(0, 8).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Order matters: the writer switches the file to WAL and creates the schema before the
        /// reader opens. The meta stamps run on every open, so a changed display name is written
        /// back each time.
        /// </summary>
        void Open()
        {
            _w = new SqliteDb(FilePath);
            // WAL lets _r read while _w writes; synchronous=NORMAL syncs less often than FULL; a
            // negative cache_size is in KiB, so about 16 MB per connection.
            _w.Execute("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA temp_store=MEMORY; PRAGMA cache_size=-16000;");
            CreateSchema(_w);
            SetMeta("store_id", StoreId);
            SetMeta("display_name", DisplayName);
            // Opened only after the schema exists; it sets just the cache size, since journal mode
            // belongs to the file and the writer has already set it.
            _r = new SqliteDb(FilePath);
            _r.Execute("PRAGMA cache_size=-16000;");
        }

        /// <summary>
        /// Every statement is IF NOT EXISTS, so running it against an existing file is harmless and
        /// only adds what is missing.
        /// </summary>
        static void CreateSchema(SqliteDb db)
        {
            // message_fts is an external-content FTS5 table over messages, so the three triggers
            // must mirror each insert, delete and change of the five indexed columns. FTS5's
            // 'delete' command needs the old column values, hence old.*. The update trigger fires
            // only for those columns, so location and flag updates leave the full-text index
            // alone.
            db.Execute(@"
CREATE TABLE IF NOT EXISTS meta(key TEXT PRIMARY KEY, value TEXT) WITHOUT ROWID;
CREATE TABLE IF NOT EXISTS folders(
  id INTEGER PRIMARY KEY, entry_id TEXT NOT NULL UNIQUE, path TEXT NOT NULL,
  enabled INTEGER NOT NULL DEFAULT 1, in_sent INTEGER NOT NULL DEFAULT 0, added_root INTEGER NOT NULL DEFAULT 0,
  indexed_up_to TEXT);
CREATE TABLE IF NOT EXISTS conversations(
  id INTEGER PRIMARY KEY, conv_key TEXT NOT NULL UNIQUE, topic TEXT NOT NULL DEFAULT '',
  first_date TEXT NOT NULL DEFAULT '', last_date TEXT NOT NULL DEFAULT '', message_count INTEGER NOT NULL DEFAULT 0,
  participants TEXT NOT NULL DEFAULT '', archived_to TEXT);
CREATE INDEX IF NOT EXISTS conversations_last ON conversations(last_date);
CREATE TABLE IF NOT EXISTS messages(
  id INTEGER PRIMARY KEY, conv_id INTEGER NOT NULL, kind INTEGER NOT NULL DEFAULT 0,
  imid TEXT NOT NULL DEFAULT '', entry_id TEXT NOT NULL DEFAULT '', store_id TEXT NOT NULL DEFAULT '',
  folder_id INTEGER NOT NULL DEFAULT 0, folder_path TEXT NOT NULL DEFAULT '', in_sent INTEGER NOT NULL DEFAULT 0,
  moved_out INTEGER NOT NULL DEFAULT 0, date TEXT NOT NULL DEFAULT '',
  from_name TEXT NOT NULL DEFAULT '', from_address TEXT NOT NULL DEFAULT '', to_names TEXT NOT NULL DEFAULT '',
  cc_names TEXT NOT NULL DEFAULT '', subject TEXT NOT NULL DEFAULT '', text TEXT NOT NULL DEFAULT '',
  removed TEXT NOT NULL DEFAULT '', attachments TEXT NOT NULL DEFAULT '',
  sender TEXT NOT NULL DEFAULT '', recipients TEXT NOT NULL DEFAULT '');
CREATE INDEX IF NOT EXISTS messages_conv ON messages(conv_id, date);
CREATE INDEX IF NOT EXISTS messages_imid ON messages(imid) WHERE imid <> '';
CREATE INDEX IF NOT EXISTS messages_entry ON messages(entry_id);
CREATE INDEX IF NOT EXISTS messages_folder ON messages(folder_id);
CREATE VIRTUAL TABLE IF NOT EXISTS message_fts USING fts5(
  subject, text, sender, recipients, attachments,
  content='messages', content_rowid='id', tokenize='unicode61 remove_diacritics 2', prefix='2 3 4');
CREATE TRIGGER IF NOT EXISTS messages_ai AFTER INSERT ON messages BEGIN
  INSERT INTO message_fts(rowid, subject, text, sender, recipients, attachments)
  VALUES (new.id, new.subject, new.text, new.sender, new.recipients, new.attachments);
END;
CREATE TRIGGER IF NOT EXISTS messages_ad AFTER DELETE ON messages BEGIN
  INSERT INTO message_fts(message_fts, rowid, subject, text, sender, recipients, attachments)
  VALUES ('delete', old.id, old.subject, old.text, old.sender, old.recipients, old.attachments);
END;
CREATE TRIGGER IF NOT EXISTS messages_au AFTER UPDATE OF subject, text, sender, recipients, attachments ON messages BEGIN
  INSERT INTO message_fts(message_fts, rowid, subject, text, sender, recipients, attachments)
  VALUES ('delete', old.id, old.subject, old.text, old.sender, old.recipients, old.attachments);
  INSERT INTO message_fts(rowid, subject, text, sender, recipients, attachments)
  VALUES (new.id, new.subject, new.text, new.sender, new.recipients, new.attachments);
END;
-- Learner statistics store 64-bit hashes of senders and lines: only equality matters, and it keeps the file small.
CREATE TABLE IF NOT EXISTS learn_sender(sender INTEGER PRIMARY KEY, messages INTEGER NOT NULL, lines INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS learn_sender_line(sender INTEGER NOT NULL, line INTEGER NOT NULL, count INTEGER NOT NULL, PRIMARY KEY(sender, line)) WITHOUT ROWID;
CREATE TABLE IF NOT EXISTS learn_global_line(line INTEGER PRIMARY KEY, count INTEGER NOT NULL, senders TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS archive_log(
  id INTEGER PRIMARY KEY, batch TEXT NOT NULL, conv_key TEXT NOT NULL, at TEXT NOT NULL,
  imid TEXT NOT NULL, entry_id TEXT NOT NULL, from_path TEXT NOT NULL, to_path TEXT NOT NULL, undone INTEGER NOT NULL DEFAULT 0);
CREATE INDEX IF NOT EXISTS archive_log_conv ON archive_log(conv_key, batch);
");
            // Write the schema version only when absent, keeping whatever value an existing file
            // already holds.
            if (db.ScalarText("SELECT value FROM meta WHERE key='schema'") == null)
                db.Run("INSERT OR REPLACE INTO meta(key, value) VALUES('schema', ?)", SchemaVersion.ToString());
        }

        // ---- meta ----

        public string GetMeta(string key)
        {
            // Reads through the writer, so a value just set is seen straight away.
            lock (_wLock) return _w.ScalarText("SELECT value FROM meta WHERE key=?", key);
        }
        public void SetMeta(string key, string value)
        {
            // INSERT OR REPLACE on the key primary key makes this an upsert.
            lock (_wLock) _w.Run("INSERT OR REPLACE INTO meta(key, value) VALUES(?, ?)", key, value);
        }
        public bool InitialCrawlComplete
        {
            // Stored as the strings "1" and "0"; a missing row reads as false, as it does after
            // Reset.
            get { return GetMeta("initial_crawl_complete") == "1"; }
            set { SetMeta("initial_crawl_complete", value ? "1" : "0"); }
        }

        /// <summary>Runs a piece of work as one transaction (the index thread uses this per chunk).</summary>
        public void Batch(Action body)
        {
            lock (_wLock)
            {
                // Monitor locks are re-entrant, so a Batch nested inside another Batch on the same
                // thread gets here. The outer call owns the transaction, its commit and its
                // Changed(), so the body simply runs.
                if (_w.InTransaction) { body(); return; }   // lets cleanup pass run inside the crawl's transaction
                // IMMEDIATE takes SQLite's write lock at BEGIN, so a conflict shows up here rather
                // than midway through the body.
                _w.Execute("BEGIN IMMEDIATE");
                try
                {
                    body();
                    _w.Execute("COMMIT");
                }
                catch
                {
                    // A rollback failure is swallowed so that the body's own exception is the one
                    // rethrown.
                    try { _w.Execute("ROLLBACK"); } catch (Exception) { }
                    throw;
                }
                // Reached only after a commit, so a failed batch leaves Version unchanged.
                Changed();
            }
        }

        /// <summary>
        /// The only place _version changes; it is called by Batch after a commit, by Upsert outside
        /// a transaction, by UpdateLocation, and by the archive setters.
        /// </summary>
        void Changed() { Interlocked.Increment(ref _version); }

        /// <summary>
        /// Groups by the host's conversation id when there is one. Otherwise it uses the cleaned,
        /// lower-cased topic with a "topic:" prefix, falling back to the subject only when the
        /// topic is null.
        /// </summary>
        public static string ConversationKey(RawMessage raw)
        {
            if (string.IsNullOrEmpty(raw.ConversationId))
                return "topic:" + TextCleaner.CleanTopic(raw.ConversationTopic ?? raw.Subject).ToLowerInvariant();
            return raw.ConversationId;
        }

        /// <summary>
        /// Indexes one message. Stripping and learning happen here, and only for messages that are new —
        /// existing ones keep what they already have, which is cheap.
        /// Returns true if this created a message.
        /// </summary>
        public bool Upsert(RawMessage raw)
        {
            // Runs on several threads (the index and the cleanup pass), and the SQL connection is not
            // safe to share unsynchronised — so everything goes through the write lock. ReCleanAll holds
            // it for a whole chunk, which is what stops the two from interleaving.
            lock (_wLock)
            {
                // Returns whether a row was created; for existing messages only the location or
                // the note text is updated.
                bool created = raw.Kind == MessageKind.Notes ? UpsertNotes(raw) : UpsertMail(raw);
                if (!_w.InTransaction) Changed();   // inside a transaction the caller's Changed() covers it
                return created;
            }
        }

        /// <summary>
        /// Looks for an existing mail row by Internet message id, or by entry id when there is
        /// none. A hit updates location at most; a miss strips, learns, cleans, inserts and
        /// refreshes the conversation.
        /// </summary>
        bool UpsertMail(RawMessage raw)
        {
            string convKey = ConversationKey(raw);

            // Already indexed? (IMID first — it survives moves; EntryID as the fallback.)
            SqliteStatement find = !string.IsNullOrEmpty(raw.InternetMessageId)
                ? _w.Prepare("SELECT id, entry_id, in_sent, moved_out FROM messages WHERE imid=? AND kind=0 LIMIT 1", raw.InternetMessageId)
                : _w.Prepare("SELECT id, entry_id, in_sent, moved_out FROM messages WHERE entry_id=? AND kind=0 LIMIT 1", raw.EntryId ?? "");
            if (find.Step())
            {
                long id = find.GetLong(0);
                string oldEntry = find.GetText(1);
                bool wasSent = find.GetBool(2), wasMovedOut = find.GetBool(3);
                // Reset before any other statement runs on _w, so this prepared statement is not
                // left mid-step.
                find.Reset();
                // Moved covers both a new entry id and a row that ReconcileFolder marked
                // moved_out, which this sighting revives.
                bool moved = oldEntry != raw.EntryId || wasMovedOut;
                // Never let an Inbox copy overwrite the record of having sent it.
                bool keepSent = !raw.InSentItems && wasSent && !wasMovedOut;
                // Example: a message first indexed from Sent Items (in_sent 1), then seen as an
                // Inbox copy with another entry id, has moved true but keepSent true, so nothing
                // is written. Had it been marked moved_out, keepSent would be false and the row
                // would take the new location.
                if (moved && !keepSent)
                    _w.Run("UPDATE messages SET entry_id=?, store_id=?, folder_id=?, folder_path=?, in_sent=?, moved_out=0 WHERE id=?",
                        raw.EntryId ?? "", raw.StoreId ?? "", raw.FolderId, raw.FolderPath ?? "", raw.InSentItems, id);
                // Existing rows are not re-stripped or re-learned, and the conversation summary is
                // not refreshed, since its count and dates do not change.
                return false;
            }
            find.Reset();

            // Quoted history is stripped before learning, with StripQuoted told whether the
            // subject marks a forward.
            string body = TextCleaner.StripQuoted(raw.Body, TextCleaner.IsForwardSubject(raw.Subject));
            // The address is the learner's key when present, the display name otherwise;
            // ReCleanAll picks its key column the same way, so both paths reach the same
            // statistics.
            string sender = !string.IsNullOrEmpty(raw.FromAddress) ? raw.FromAddress : raw.FromName;
            // Learn runs before Clean, so whatever it records from this message is in place when
            // this message is cleaned.
            _learner.Learn(sender, body);
            string cleaned, removed;
            _learner.Clean(sender, body, out cleaned, out removed);

            // Creates the conversation row on first sight; RefreshConversation then fills topic,
            // dates, count and participants.
            long convId = ConversationRowId(convKey, true);
            InsertMessage(convId, raw, MessageKind.Mail, cleaned, removed);
            RefreshConversation(convId);
            return true;
        }

        /// <summary>
        /// A note is a kind 1 row, updated in place on each edit; its text is normalised and tidied
        /// but never stripped or learned from.
        /// </summary>
        bool UpsertNotes(RawMessage raw)
        {
            string convKey = ConversationKey(raw);
            long convId = ConversationRowId(convKey, true);
            string text = TextCleaner.Tidy(TextCleaner.Normalise(raw.Body));
            // A note keeps its Entry ID on edit, so match on it; fall back to one-per-conversation.
            long noteId = _w.Scalar("SELECT id FROM messages WHERE entry_id=? AND kind=1", raw.EntryId ?? "");
            // A zero result from Scalar is treated as no row, as in ConversationRowId.
            if (noteId == 0) noteId = _w.Scalar("SELECT id FROM messages WHERE conv_id=? AND kind=1", convId);
            if (noteId != 0)
            {
                // Also re-points conv_id, so a note found by entry id follows its conversation key
                // if that has changed.
                _w.Run("UPDATE messages SET conv_id=?, entry_id=?, store_id=?, folder_id=?, folder_path=?, moved_out=0, date=?, subject=?, text=? WHERE id=?",
                    convId, raw.EntryId ?? "", raw.StoreId ?? "", raw.FolderId, raw.FolderPath ?? "", Dates.Format(raw.Date), raw.Subject ?? "", text, noteId);
                return false;
            }
            // No RefreshConversation here, because the conversation summary counts only kind 0
            // rows.
            InsertMessage(convId, raw, MessageKind.Notes, text, "");
            return true;
        }

        /// <summary>
        /// Derives the FTS columns: sender is name and address joined by a space, and recipients is
        /// To and Cc joined the same way, both used only for matching. Attachments are
        /// newline-joined, the separator LoadConversation splits on; the insert trigger copies all
        /// of this into message_fts.
        /// </summary>
        void InsertMessage(long convId, RawMessage raw, MessageKind kind, string text, string removed)
        {
            var att = raw.Attachments ?? new List<string>();
            _w.Run(@"INSERT INTO messages(conv_id, kind, imid, entry_id, store_id, folder_id, folder_path, in_sent, date,
                       from_name, from_address, to_names, cc_names, subject, text, removed, attachments, sender, recipients)
                     VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)",
                convId, (int)kind, raw.InternetMessageId ?? "", raw.EntryId ?? "", raw.StoreId ?? "", raw.FolderId, raw.FolderPath ?? "", raw.InSentItems,
                Dates.Format(raw.Date), raw.FromName ?? "", raw.FromAddress ?? "", raw.To ?? "", raw.Cc ?? "", raw.Subject ?? "", text ?? "", removed ?? "",
                string.Join("\n", att), raw.FromName + " " + raw.FromAddress, raw.To + " " + raw.Cc);
        }

        /// <summary>
        /// With create false a missing key returns 0; with create true it inserts a row with
        /// default summary fields and returns its new rowid.
        /// </summary>
        long ConversationRowId(string convKey, bool create)
        {
            long id = _w.Scalar("SELECT id FROM conversations WHERE conv_key=?", convKey);
            if (id != 0 || !create) return id;
            _w.Run("INSERT INTO conversations(conv_key) VALUES(?)", convKey);
            return _w.LastInsertRowId;
        }

        /// <summary>
        /// Recomputes a conversation's summary from its mail rows in date-then-id order. The topic
        /// comes from the first message's subject; it also sets first and last dates, the count,
        /// and up to 15 distinct senders, each the display name or, when that is blank, the
        /// address.
        /// </summary>
        void RefreshConversation(long convId)
        {
            var parts = new List<string>();
            string first = null, last = null;
            string subject = null;
            int n = 0;
            // Only kind 0 is read, so notes never affect the summary.
            var st = _w.Prepare("SELECT date, subject, from_name, from_address FROM messages WHERE conv_id=? AND kind=0 ORDER BY date, id", convId);
            while (st.Step())
            {
                n++;
                string d = st.GetText(0);
                if (first == null) { first = d; subject = st.GetText(1); }
                last = d;
                string who = st.GetText(2);
                if (string.IsNullOrWhiteSpace(who)) who = st.GetText(3);
                // Duplicates compare case-insensitively: senders "Ann", "ann" and "Bob" yield
                // participants Ann and Bob.
                if (!string.IsNullOrWhiteSpace(who) && parts.Count < 15 && !parts.Contains(who, StringComparer.OrdinalIgnoreCase))
                    parts.Add(who);
            }
            st.Reset();
            // A conversation with no mail but a remaining note keeps its row with count 0; Counts
            // and Recent skip such rows by requiring message_count > 0.
            if (n == 0 && _w.Scalar("SELECT COUNT(*) FROM messages WHERE conv_id=?", convId) == 0)
            {
                // Nothing left in this conversation at all: drop the empty shell.
                _w.Run("DELETE FROM conversations WHERE id=?", convId);
                return;
            }
            // When n is 0, the dates are stored empty and the count as 0.
            _w.Run("UPDATE conversations SET topic=?, first_date=?, last_date=?, message_count=?, participants=? WHERE id=?",
                TextCleaner.CleanTopic(subject), first ?? "", last ?? "", n, string.Join("\n", parts), convId);
        }

        /// <summary>
        /// Re-applies the current logic to everything already indexed, cheaply: no MAPI, no parsing of
        /// attachments. Where the learner has since worked out more of a sender's signature — or what a
        /// newsletter's boilerplate is — the stored text is trimmed accordingly, so the index does not
        /// need wiping and rebuilding to benefit.
        /// </summary>
        public int ReCleanAll()
        {
            // Returns how many rows had their stored text changed.
            int changed = 0;
            // Keyset paging: each pass reads the next 500 ids above the last one seen. Rows
            // already handled are not revisited, and the loop ends when a read comes back empty.
            long afterId = 0;
            while (true)
            {
                var chunk = new List<Tuple<long, string, string, string>>();
                // The lock is held across reading and rewriting one chunk, so Upsert cannot slip
                // in between; it is released between chunks so indexing can proceed.
                lock (_wLock)
                {
                    var st = _w.Prepare("SELECT id, CASE WHEN from_address<>'' THEN from_address ELSE from_name END, text, removed FROM messages WHERE kind=0 AND id>? ORDER BY id LIMIT 500", afterId);
                    while (st.Step())
                        chunk.Add(Tuple.Create(st.GetLong(0), st.GetText(1), st.GetText(2), st.GetText(3)));
                    st.Reset();
                    // break leaves the while loop, not just the lock block, ending the pass.
                    if (chunk.Count == 0) break;
                    afterId = chunk[chunk.Count - 1].Item1;

                    // With no transaction open yet, this Batch opens one per chunk and bumps
                    // Version on its commit.
                    Batch(() =>
                    {
                        foreach (var row in chunk)
                        {
                            // Previously removed lines are appended back to the kept text so the
                            // learner decides them afresh; for example text "Hi" with removed "--
                            // Ann" is cleaned as "Hi\n-- Ann".
                            string combined = string.IsNullOrEmpty(row.Item4) ? row.Item3 : row.Item3 + "\n" + row.Item4;
                            string cleaned, removed;
                            _learner.Clean(row.Item2, combined, out cleaned, out removed);
                            // Only rows whose kept text differs are written, so the FTS update
                            // trigger fires only for those.
                            if (cleaned != row.Item3)
                            {
                                _w.Run("UPDATE messages SET text=?, removed=? WHERE id=?", cleaned, removed, row.Item1);
                                changed++;
                            }
                        }
                    });
                }
            }
            return changed;
        }

        /// <summary>Records where a message now lives, after the host has moved it.</summary>
        public void UpdateLocation(long messageId, string entryId, string storeId, string folderPath, long folderId)
        {
            lock (_wLock)
            {
                // Clears moved_out, since the message is known to be present at its new place.
                _w.Run("UPDATE messages SET entry_id=?, store_id=?, folder_path=?, folder_id=?, moved_out=0 WHERE id=?",
                    entryId ?? "", storeId ?? "", folderPath ?? "", folderId, messageId);
                Changed();
            }
        }

        /// <summary>
        /// Called once the background crawl has caught up: prunes learner lines seen only once,
        /// recounts each sender's lines, and optimises the full-text index.
        /// </summary>
        public void Optimise()
        {
            // Runs without a transaction and does not bump Version.
            lock (_wLock)
            {
                // Drops entries seen only once from both line tables.
                _w.Run("DELETE FROM learn_global_line WHERE count < 2");
                _w.Run("DELETE FROM learn_sender_line WHERE count < 2");
                // Pruning leaves learn_sender.lines too high, so it is recounted from the rows
                // that remain; BumpSenderLine's cap reads this column.
                _w.Run("UPDATE learn_sender SET lines = (SELECT COUNT(*) FROM learn_sender_line l WHERE l.sender = learn_sender.sender)");
                _w.Execute("INSERT INTO message_fts(message_fts) VALUES('optimize'); PRAGMA optimize;");
            }
        }

        // ---- folders ----

        public List<FolderRecord> Folders()
        {
            // Read through the writer under its lock, which Reset relies on when it calls this
            // while already holding that lock.
            var list = new List<FolderRecord>();
            lock (_wLock)
            {
                var st = _w.Prepare("SELECT id, entry_id, path, enabled, in_sent, added_root, indexed_up_to FROM folders ORDER BY path");
                while (st.Step())
                    list.Add(new FolderRecord
                    {
                        Id = st.GetLong(0), EntryId = st.GetText(1), Path = st.GetText(2), Enabled = st.GetBool(3),
                        InSent = st.GetBool(4), AddedRoot = st.GetBool(5), IndexedUpTo = st.GetText(6),
                    });
                st.Reset();
            }
            return list;
        }

        /// <summary>Registers a folder, or updates its path if It has moved (folders are tracked by EntryID).</summary>
        public FolderRecord EnsureFolder(string entryId, string path, bool inSent, bool enabledIfNew)
        {
            lock (_wLock)
            {
                // On conflict only path and in_sent change, so enabledIfNew applies to a new
                // folder only and an earlier enabled choice is kept; added_root and indexed_up_to
                // are left as they were.
                _w.Run("INSERT INTO folders(entry_id, path, enabled, in_sent) VALUES(?,?,?,?) ON CONFLICT(entry_id) DO UPDATE SET path=excluded.path, in_sent=excluded.in_sent",
                    entryId, path, enabledIfNew, inSent);
                var st = _w.Prepare("SELECT id, enabled, added_root, indexed_up_to FROM folders WHERE entry_id=?", entryId);
                // The upsert guarantees a row for entryId, so the Step result is not checked.
                st.Step();
                // Path and InSent come from the arguments, which the upsert has just stored.
                var f = new FolderRecord { Id = st.GetLong(0), EntryId = entryId, Path = path, Enabled = st.GetBool(1), InSent = inSent, AddedRoot = st.GetBool(2), IndexedUpTo = st.GetText(3) };
                st.Reset();
                return f;
            }
        }

        public void SetFolderEnabled(long folderId, bool enabled, bool addedRoot)
        {
            lock (_wLock) _w.Run("UPDATE folders SET enabled=?, added_root=? WHERE id=?", enabled, addedRoot, folderId);
        }

        /// <summary>
        /// Stores the folder's progress marker as given; RemoveFolder clears it, and Reset does not
        /// carry it over.
        /// </summary>
        public void SetIndexedUpTo(long folderId, string upTo)
        {
            lock (_wLock) _w.Run("UPDATE folders SET indexed_up_to=? WHERE id=?", upTo, folderId);
        }

        /// <summary>
        /// Removes a folder's messages, and removes the folder record too unless the caller is simply
        /// unticking it (in which case the record is kept, disabled and with its progress cleared).
        /// Returns the number of messages removed.
        /// </summary>
        public int RemoveFolder(long folderId, bool forgetFolder)
        {
            int removed = 0;
            Batch(() =>
            {
                // Conversations this folder touched need their counts refreshed afterwards.
                var convIds = ConvIdsInFolder(folderId);
                // Ids are collected before the delete, since afterwards the rows linking them to
                // this folder are gone.
                _w.Run("DELETE FROM messages WHERE folder_id=?", folderId);
                // Read straight after the DELETE, before RefreshConversation runs other statements
                // that would change it.
                removed = _w.Changes;
                // Conversations left with no rows at all are deleted by RefreshConversation.
                foreach (long c in convIds) RefreshConversation(c);
                if (forgetFolder) _w.Run("DELETE FROM folders WHERE id=?", folderId);
                else _w.Run("UPDATE folders SET enabled=0, added_root=0, indexed_up_to=NULL WHERE id=?", folderId);
            });
            return removed;
        }

        /// <summary>
        /// Runs on _w without its own lock; RemoveFolder calls it inside Batch.
        /// </summary>
        List<long> ConvIdsInFolder(long folderId)
        {
            var ids = new List<long>();
            var st = _w.Prepare("SELECT DISTINCT conv_id FROM messages WHERE folder_id=?", folderId);
            while (st.Step()) ids.Add(st.GetLong(0));
            st.Reset();
            return ids;
        }

        public int CountInFolder(long folderId)
        {
            // Rows marked moved_out are left out of the count.
            lock (_wLock) return (int)_w.Scalar("SELECT COUNT(*) FROM messages WHERE folder_id=? AND moved_out=0", folderId);
        }

        /// <summary>
        /// Messages the folder contains but the caller knows are no longer there — the other half of a
        /// drag between Outlook mailboxes. Returns how many it dropped.
        /// </summary>
        public int ReconcileFolder(long folderId, HashSet<string> presentEntryIds, bool keepAsMovedOut)
        {
            int gone = 0;
            Batch(() =>
            {
                var toRemove = new List<Tuple<long, long>>();   // (message id, conv id)
                // Only rows not already moved out are examined, so a repeated call does not count
                // the same message twice.
                var st = _w.Prepare("SELECT id, conv_id, entry_id FROM messages WHERE folder_id=? AND moved_out=0", folderId);
                while (st.Step())
                    if (!presentEntryIds.Contains(st.GetText(2))) toRemove.Add(Tuple.Create(st.GetLong(0), st.GetLong(1)));
                // Changes are made after the scan is reset, not while the SELECT is still stepping
                // over the same rows.
                st.Reset();
                foreach (var m in toRemove)
                {
                    if (keepAsMovedOut) _w.Run("UPDATE messages SET moved_out=1 WHERE id=?", m.Item1);   // kept only for archive-undo
                    else _w.Run("DELETE FROM messages WHERE id=?", m.Item1);
                }
                // Marked rows stay in their conversations, so summaries are refreshed only when
                // rows were deleted.
                if (!keepAsMovedOut) foreach (long c in toRemove.Select(m => m.Item2).Distinct()) RefreshConversation(c);
                // Counts marked and deleted rows alike.
                gone = toRemove.Count;
            });
            return gone;
        }

        // ---- search ----

        public void Counts(out int conversations, out int messages)
        {
            lock (_rLock)
            {
                // Notes-only conversations (message_count 0) are excluded; COALESCE turns the SUM
                // over no rows into 0 instead of null.
                var st = _r.Prepare("SELECT COUNT(*), COALESCE(SUM(message_count), 0) FROM conversations WHERE message_count > 0");
                st.Step();
                conversations = st.GetInt(0);
                messages = st.GetInt(1);
                st.Reset();
            }
        }

        /// <summary>Conversation-level search. An empty query returns the most recent conversations.</summary>
        public List<SearchHit> Search(SearchQuery q, int max)
        {
            lock (_rLock)
            {
                // The reader lock is already held, so Recent runs under it.
                if (q.IsEmpty) return Recent(max);
                string match = q.ToFtsMatch();
                // A query that yields no MATCH expression returns nothing rather than everything.
                if (match == null) return new List<SearchHit>();

                // Groups message hits by conversation; at most the 5000 best message hits are
                // read, so very common terms can leave out lower-ranked conversations.
                var convs = new Dictionary<long, SearchHit>();
                var bestRank = new Dictionary<long, double>();
                // bm25 weights follow column order: subject 6, text 1, sender 3, recipients 1,
                // attachments 2. bm25 is lower for better matches, so ascending order puts each
                // conversation's best message first, which is why the first rank seen is kept as
                // its best.
                var st = _r.Prepare(@"SELECT m.id, m.conv_id, bm25(message_fts, 6.0, 1.0, 3.0, 1.0, 2.0) AS r
                    FROM message_fts JOIN messages m ON m.id = message_fts.rowid
                    WHERE message_fts MATCH ? ORDER BY r LIMIT 5000", match);
                // Any SqliteException while stepping, for instance from a MATCH expression FTS5
                // rejects, gives an empty result instead of propagating.
                try
                {
                    while (st.Step())
                    {
                        // Negated so that higher is better in the score below.
                        long mid = st.GetLong(0); long convId = st.GetLong(1); double rank = -st.GetDouble(2);
                        SearchHit h;
                        if (!convs.TryGetValue(convId, out h))
                        {
                            h = new SearchHit { Store = this, ConversationDbId = convId };
                            convs[convId] = h;
                            bestRank[convId] = rank;
                        }
                        h.MatchingMessageIds.Add(mid);
                    }
                }
                catch (SqliteException) { st.Reset(); return new List<SearchHit>(); }
                st.Reset();
                if (convs.Count == 0) return new List<SearchHit>();

                // Hydrate the headers for just these conversations, then order them.
                LoadHeaders(convs);
                var now = DateTime.Now;
                // Score is 4 times the best rank, plus 0.5 per matching message up to 10, plus
                // recency; for example best rank 2.5 with 3 matches gives 10 + 1.5 plus the
                // recency term.
                foreach (var h in convs.Values)
                    h.Score = 4.0 * bestRank[h.ConversationDbId] + Math.Min(h.MatchingMessageIds.Count, 10) * 0.5
                              + SearchText.Recency(h.LastDateValue, now);
                // Topic stays null for a conversation whose row LoadHeaders did not find.
                var ranked = convs.Values.Where(h => h.Topic != null)   // drop conversations since deleted
                    .OrderByDescending(h => h.Score).ThenByDescending(h => h.LastDate, StringComparer.Ordinal).Take(max).ToList();
                foreach (var h in ranked)
                {
                    // Sorted ascending by date, so the last id is the newest matching message,
                    // which supplies the snippet.
                    h.MatchingMessageIds = OrderByDate(h.MatchingMessageIds);
                    FillSnippet(h, h.MatchingMessageIds[h.MatchingMessageIds.Count - 1], q);
                }
                return ranked;
            }
        }

        /// <summary>
        /// Serves the empty query: newest conversations by last_date, compared as text, each with a
        /// snippet from its newest mail message; callers already hold _rLock.
        /// </summary>
        List<SearchHit> Recent(int max)
        {
            var list = new List<SearchHit>();
            var st = _r.Prepare("SELECT id, conv_key, topic, message_count, last_date, archived_to FROM conversations WHERE message_count > 0 ORDER BY last_date DESC LIMIT ?", max);
            while (st.Step()) list.Add(ReadHeader(st));
            st.Reset();
            foreach (var h in list)
            {
                // A 0 from Scalar leaves the snippet unset.
                long mid = _r.Scalar("SELECT id FROM messages WHERE conv_id=? AND kind=0 ORDER BY date DESC, id DESC LIMIT 1", h.ConversationDbId);
                if (mid != 0) FillSnippet(h, mid, new SearchQuery());
            }
            return list;
        }

        /// <summary>
        /// Copies header fields into the existing hit objects, querying 400 ids per IN list; ids
        /// with no conversation row are left untouched.
        /// </summary>
        void LoadHeaders(Dictionary<long, SearchHit> hits)
        {
            var ids = hits.Keys.ToList();
            for (int i = 0; i < ids.Count; i += 400)
            {
                string list = string.Join(",", ids.Skip(i).Take(400));
                var st = _r.Prepare("SELECT id, conv_key, topic, message_count, last_date, archived_to FROM conversations WHERE id IN (" + list + ")");
                while (st.Step())
                {
                    var h = ReadHeader(st);
                    var target = hits[h.ConversationDbId];
                    target.ConversationId = h.ConversationId; target.Topic = h.Topic;
                    target.MessageCount = h.MessageCount; target.LastDate = h.LastDate; target.ArchivedTo = h.ArchivedTo;
                }
                st.Reset();
            }
        }

        /// <summary>
        /// Column order must match the SELECTs in Recent and LoadHeaders.
        /// </summary>
        SearchHit ReadHeader(SqliteStatement st)
        {
            return new SearchHit
            {
                Store = this, ConversationDbId = st.GetLong(0), ConversationId = st.GetText(1), Topic = st.GetText(2),
                MessageCount = st.GetInt(3), LastDate = st.GetText(4), ArchivedTo = st.GetText(5),
            };
        }

        /// <summary>
        /// Returns ids ordered by stored date text, then id. Only the first 500 ids are looked up,
        /// and ids whose row is gone drop out, so the result can be shorter than the input.
        /// </summary>
        List<long> OrderByDate(List<long> ids)
        {
            var pairs = new List<Tuple<string, long>>();
            var st = _r.Prepare("SELECT id, date FROM messages WHERE id IN (" + string.Join(",", ids.Take(500)) + ")");
            while (st.Step()) pairs.Add(Tuple.Create(st.GetText(1), st.GetLong(0)));
            st.Reset();
            return pairs.OrderBy(p => p.Item1, StringComparer.Ordinal).ThenBy(p => p.Item2).Select(p => p.Item2).ToList();
        }

        /// <summary>
        /// Builds the snippet from the stored, cleaned text; a note's sender shows as "Notes",
        /// otherwise the display name or, if that is empty, the address. A missing message leaves
        /// the hit unchanged.
        /// </summary>
        void FillSnippet(SearchHit h, long messageId, SearchQuery q)
        {
            var st = _r.Prepare("SELECT text, from_name, from_address, kind FROM messages WHERE id=?", messageId);
            if (st.Step())
            {
                h.Snippet = SearchText.Snippet(st.GetText(0), q);
                string who = st.GetText(1);
                h.SnippetFrom = st.GetInt(3) == (int)MessageKind.Notes ? "Notes"
                    : (string.IsNullOrEmpty(who) ? st.GetText(2) : who);
            }
            st.Reset();
        }

        public long FindConversation(string convKey)
        {
            // Returns 0 when no conversation has the key.
            lock (_rLock) return _r.Scalar("SELECT id FROM conversations WHERE conv_key=?", convKey);
        }

        /// <summary>
        /// Returns null for an unknown id; otherwise the header plus all rows in date-then-id
        /// order, mail into Messages and the note into Notes. Moved-out rows are included and
        /// flagged.
        /// </summary>
        public ConversationRecord LoadConversation(long convDbId)
        {
            lock (_rLock)
            {
                var st = _r.Prepare("SELECT conv_key, topic, first_date, last_date, participants, archived_to FROM conversations WHERE id=?", convDbId);
                if (!st.Step()) { st.Reset(); return null; }
                var rec = new ConversationRecord
                {
                    DbId = convDbId,
                    ConversationId = st.GetText(0), Topic = st.GetText(1), FirstDate = st.GetText(2), LastDate = st.GetText(3),
                    Participants = (st.GetText(4) ?? "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList(),
                    ArchivedTo = st.GetText(5),
                };
                st.Reset();
                st = _r.Prepare(@"SELECT id, kind, imid, entry_id, store_id, folder_path, in_sent, moved_out, date, from_name, from_address,
                                         to_names, cc_names, subject, text, removed, attachments
                                  FROM messages WHERE conv_id=? ORDER BY date, id", convDbId);
                while (st.Step())
                {
                    var m = new MessageRecord
                    {
                        Id = st.GetLong(0), Kind = (MessageKind)st.GetInt(1), InternetMessageId = st.GetText(2),
                        EntryId = st.GetText(3), StoreId = st.GetText(4), FolderPath = st.GetText(5),
                        InSentItems = st.GetBool(6), MovedOut = st.GetBool(7), Date = st.GetText(8),
                        FromName = st.GetText(9), FromAddress = st.GetText(10), To = st.GetText(11), Cc = st.GetText(12),
                        Subject = st.GetText(13), Text = st.GetText(14), Removed = st.GetText(15),
                        Attachments = (st.GetText(16) ?? "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList(),
                    };
                    // If more than one note row exists, the last in that order is the one kept.
                    if (m.Kind == MessageKind.Notes) rec.Notes = m; else rec.Messages.Add(m);
                }
                st.Reset();
                return rec;
            }
        }

        // ---- archive undo log (the move itself is done by the host)

        public void LogArchiveMove(string batch, string convKey, string imid, string entryIdAfter, string fromPath, string toPath)
        {
            // Stamped with the local time; rows that share a batch value form one undo unit for
            // LastArchive and MarkUndone.
            lock (_wLock) _w.Run("INSERT INTO archive_log(batch, conv_key, at, imid, entry_id, from_path, to_path) VALUES(?,?,?,?,?,?,?)",
                batch, convKey, Dates.Format(DateTime.Now), imid ?? "", entryIdAfter ?? "", fromPath ?? "", toPath ?? "");
        }
        public void SetArchivedTo(string convKey, string path)
        {
            lock (_wLock) { _w.Run("UPDATE conversations SET archived_to=? WHERE conv_key=?", path, convKey); Changed(); }
        }
        /// <summary>
        /// Finds the newest not-undone row for the conversation and returns all rows of that batch
        /// in insertion order, whichever conversation they belong to; an empty list means there is
        /// nothing to undo.
        /// </summary>
        public List<ArchiveMove> LastArchive(string convKey)
        {
            var list = new List<ArchiveMove>();
            lock (_wLock)
            {
                string batch = _w.ScalarText("SELECT batch FROM archive_log WHERE conv_key=? AND undone=0 ORDER BY id DESC LIMIT 1", convKey);
                if (batch == null) return list;
                var st = _w.Prepare("SELECT batch, imid, entry_id, from_path, to_path, at FROM archive_log WHERE batch=? ORDER BY id", batch);
                while (st.Step())
                    list.Add(new ArchiveMove { Batch = st.GetText(0), InternetMessageId = st.GetText(1), EntryId = st.GetText(2), FromPath = st.GetText(3), ToPath = st.GetText(4), At = st.GetText(5) });
                st.Reset();
            }
            return list;
        }
        public void MarkUndone(string batch, string convKey, string archivedToAfter)
        {
            // Marks the whole batch undone, so LastArchive then reaches the previous batch, and
            // sets archived_to under the same lock.
            lock (_wLock) { _w.Run("UPDATE archive_log SET undone=1 WHERE batch=?", batch); _w.Run("UPDATE conversations SET archived_to=? WHERE conv_key=?", archivedToAfter, convKey); Changed(); }
        }

        /// <summary>True if a folder already holds more than the conversation being archived — the undo must then not clear the record.</summary>
        public bool FolderHoldsOtherConversation(string folderPath, string convKey)
        {
            // The path match ignores case and counts moved-out rows too.
            lock (_wLock)
                return _w.Scalar(@"SELECT COUNT(*) FROM messages m JOIN conversations c ON c.id = m.conv_id
                                   WHERE m.folder_path=? COLLATE NOCASE AND c.conv_key<>?", folderPath, convKey) > 0;
        }

        /// <summary>Wipes everything and recreates the index file. Folder configuration survives the wipe.</summary>
        public void Reset()
        {
            // Takes the writer lock and then the reader lock, the same order Dispose uses.
            lock (_wLock) lock (_rLock)
            {
                // Folders() re-enters _wLock; folder settings and the archive log are copied out
                // before the file is deleted.
                var folders = Folders();
                var log = new List<object[]>();
                var st = _w.Prepare("SELECT batch, conv_key, at, imid, entry_id, from_path, to_path, undone FROM archive_log ORDER BY id");
                while (st.Step())
                    log.Add(new object[] { st.GetText(0), st.GetText(1), st.GetText(2), st.GetText(3), st.GetText(4), st.GetText(5), st.GetText(6), st.GetLong(7) });
                st.Reset();

                // Both connections are closed first, so the database and its -wal and -shm files
                // can be deleted.
                _r.Dispose(); _w.Dispose();
                foreach (string ext in new[] { "", "-wal", "-shm" })
                    if (File.Exists(FilePath + ext)) File.Delete(FilePath + ext);
                // Open recreates the schema and restamps store id and display name; messages,
                // learner statistics and the crawl-complete flag are not restored.
                Open();

                // Folders get fresh ids and an empty indexed_up_to; archive log rows keep their
                // undone flags, so undo still has its history.
                Batch(() =>
                {
                    foreach (var f in folders)
                        _w.Run("INSERT INTO folders(entry_id, path, enabled, in_sent, added_root) VALUES(?,?,?,?,?)",
                            f.EntryId, f.Path, f.Enabled, f.InSent, f.AddedRoot);
                    foreach (var e in log)
                        _w.Run("INSERT INTO archive_log(batch, conv_key, at, imid, entry_id, from_path, to_path, undone) VALUES(?,?,?,?,?,?,?,?)", e);
                });
            }
        }

        public void Dispose()
        {
            lock (_wLock) lock (_rLock)
            {
                // Best effort: a failing optimize must not stop the connections from closing.
                try { _w.Execute("PRAGMA optimize;"); } catch (Exception) { }
                _r.Dispose(); _w.Dispose();
            }
        }

        // ---- learner counts (ILearnerCounts) ----

        int ILearnerCounts.SenderMessages(string sender) { return (int)_w.Scalar("SELECT messages FROM learn_sender WHERE sender=?", Hash64(sender)); }
        /// <summary>
        /// Creates the sender's row with one message and zero lines, or increments messages;
        /// SenderMessages above reads 0 for an unknown sender.
        /// </summary>
        void ILearnerCounts.AddSenderMessage(string sender) { _w.Run("INSERT INTO learn_sender(sender, messages, lines) VALUES(?, 1, 0) ON CONFLICT(sender) DO UPDATE SET messages = messages + 1", Hash64(sender)); }
        /// <summary>
        /// Count for one sender's line, 0 if never seen or pruned by Optimise.
        /// </summary>
        int ILearnerCounts.SenderLine(string sender, string key) { return (int)_w.Scalar("SELECT count FROM learn_sender_line WHERE sender=? AND line=?", Hash64(sender), Hash64(key)); }

        /// <summary>
        /// An existing sender-line pair is incremented. A new pair is added only while the sender
        /// has fewer than maxLines distinct lines recorded; with maxLines 50, a sender at 50 keeps
        /// counting known lines but gains no new ones.
        /// </summary>
        void ILearnerCounts.BumpSenderLine(string sender, string key, int maxLines)
        {
            long s = Hash64(sender), k = Hash64(key);
            _w.Run("UPDATE learn_sender_line SET count = count + 1 WHERE sender=? AND line=?", s, k);
            // Changes reports the UPDATE just run; above 0 means the pair already existed.
            if (_w.Changes > 0) return;
            if (_w.Scalar("SELECT lines FROM learn_sender WHERE sender=?", s) >= maxLines) return;
            _w.Run("INSERT INTO learn_sender_line(sender, line, count) VALUES(?, ?, 1)", s, k);
            _w.Run("UPDATE learn_sender SET lines = lines + 1 WHERE sender=?", s);
        }

        void ILearnerCounts.GlobalLine(string key, out int count, out int senders)
        {
            var st = _w.Prepare("SELECT count, senders FROM learn_global_line WHERE line=?", Hash64(key));
            // senders is the number of distinct sender hashes stored, not the total count.
            if (st.Step()) { count = st.GetInt(0); senders = (st.GetText(1) ?? "").Split('\n').Count(x => x.Length > 0); }
            else { count = 0; senders = 0; }
            st.Reset();
        }

        /// <summary>
        /// Each call adds 1 to count, but the sender joins the newline-separated list of hex hashes
        /// only if new and while fewer than maxSenders are listed; with maxSenders 3, a fourth
        /// sender raises count without growing the list.
        /// </summary>
        void ILearnerCounts.BumpGlobalLine(string key, string sender, int maxSenders)
        {
            long k = Hash64(key);
            string s = Hash64(sender).ToString("x");
            var st = _w.Prepare("SELECT senders FROM learn_global_line WHERE line=?", k);
            // A first sighting creates the row with count 1 and this sender.
            if (!st.Step()) { st.Reset(); _w.Run("INSERT INTO learn_global_line(line, count, senders) VALUES(?, 1, ?)", k, s); return; }
            var list = (st.GetText(0) ?? "").Split('\n').Where(x => x.Length > 0).ToList();
            st.Reset();
            if (list.Count < maxSenders && !list.Contains(s)) list.Add(s);
            _w.Run("UPDATE learn_global_line SET count = count + 1, senders=? WHERE line=?", list.Count == 0 ? "" : string.Join("\n", list), k);
        }

        /// <summary>
        /// Stable across runs and across .NET version and bitness — unlike string.GetHashCode, which is
        /// randomised per process. FNV-1a, so collisions are of no real concern for statistics.
        /// </summary>
        internal static long Hash64(string s)
        {
            // unchecked lets the multiply wrap modulo 2^64 as FNV-1a requires, even in a checked
            // build.
            unchecked
            {
                // The 64-bit FNV-1a offset basis; the multiplier below is the matching FNV prime.
                ulong h = 14695981039346656037UL;
                // Null hashes as the empty string, which yields the offset basis itself.
                foreach (byte b in Encoding.UTF8.GetBytes(s ?? ""))
                {
                    h ^= b;
                    h *= 1099511628211UL;
                }
                // Reinterpreted as signed, so it fits SQLite's signed 64-bit INTEGER keys.
                return (long)h;
            }
        }
    }
}
