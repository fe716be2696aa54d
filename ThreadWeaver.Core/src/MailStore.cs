/*
 * Keeps a local SQLite mail database of accounts, folders, people, messages and the conversations
 * they are threaded into, together with a full-text index, learned signature-line counts,
 * summaries and a hidden list. Every change goes through the writer connection, while a second
 * connection under its own lock serves lists, searches and loaded conversations. Arriving mail
 * goes through Add, which checks for a duplicate, finds or makes a conversation by references,
 * source thread or subject, cleans the body with the learner and refreshes the conversation's
 * stored columns. Opening the store creates the schema, loads the user's addresses and the hidden
 * list, then runs any refresh or rethreading that the upgrade flagged in the meta table. Batch and
 * most single writes bump Version so readers can tell when to reload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace ThreadWeaver.Core
{
    /// <summary>
    /// Two connections over one WAL file. The writer serialises everything behind one lock and the reader
    /// behind another, so a sync in progress doesn't block reading.
    /// </summary>
    public sealed class MailStore : ILearnerCounts, IDisposable
    {
        /// <summary>
        /// Written to meta under the key 'schema' on every open; CreateSchema compares the number
        /// stored before against the thresholds 5 and 7 to decide which deferred jobs to flag.
        /// </summary>
        private const int SchemaVersion = 7;
        /// <summary>
        /// Passed to ConversationInspector.Explain by Rethread and Inspect; the subject test in
        /// this class measures with SubjectAnswerDays instead.
        /// </summary>
        private const int SubjectWindowDays = 90;
        /// <summary>
        /// The largest gap in days that SubjectJoins allows between an email and the nearest
        /// message from the other side of the exchange for a join by subject alone.
        /// </summary>
        private const int SubjectAnswerDays = 14;
        /// <summary>
        /// _w takes every write, plus the reads that must see the writer's own open transaction; _r
        /// is opened second on the same file and only reads. Public methods use each one under its
        /// matching lock below.
        /// </summary>
        private SqliteDb _w, _r;
        private readonly object _wLock = new object(), _rLock = new object();
        private readonly SignatureLearner _learner;
        /// <summary>
        /// LearnKey returns this in place of the normalised address, and the adapters at the bottom
        /// hash it with Hash64 like any other sender key.
        /// </summary>
        private const string MeKey = "\x01me"; // the user's own lines all fold into one bucket
        /// <summary>
        /// Normalised addresses of the people flagged is_me. LoadMe swaps in a whole new set rather
        /// than changing this one, so code holding the old reference keeps a consistent set;
        /// MyAddresses hands out a copy.
        /// </summary>
        private volatile HashSet<string> _me = new HashSet<string>();
        /// <summary>
        /// Bumped by Changed through Interlocked; Version reads it with Interlocked.Read so a
        /// 64-bit read can't tear on a 32-bit runtime.
        /// </summary>
        private long _version;
        public string FilePath { get; private set; }
        public long Version { get { return Interlocked.Read(ref _version); } }

        public MailStore(string filePath)
        {
            FilePath = filePath;
            // The learner gets this store as its ILearnerCounts, so its counts live in the learn_*
            // tables and are read and written through the writer connection.
            _learner = new SignatureLearner(this);
            // Creates the folder that holds the database file if it is missing.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath)));
            _w = new SqliteDb(filePath);
            _w.Execute("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA temp_store=MEMORY; " +
                       "PRAGMA cache_size=-32000; PRAGMA foreign_keys=OFF;");
            // The schema and every upgrade step run on the writer before the reader connection
            // opens.
            CreateSchema(_w);
            _r = new SqliteDb(filePath);
            _r.Execute("PRAGMA cache_size=-32000;");
            // LoadMe has to run before FinishUpgrade and RethreadSubjectJoins, because both
            // refresh conversations, and RefreshConversation and the subject test read _me for
            // group keys, bulk state and people.
            LoadMe();
            LoadHidden();
            // The refresh_all job runs first, so message_count, which RethreadSubjectJoins filters
            // on, is current when rethreading picks its conversations.
            FinishUpgrade();
            RethreadSubjectJoins();
        }

        public static string DefaultFolder
        {
            // The per-user local application data folder with ThreadWeaver under it; the
            // constructor doesn't read this, callers pass the path in.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ThreadWeaver"); }
        }

        private static void CreateSchema(SqliteDb db)
        {
            // Each statement is IF NOT EXISTS, so this runs on every open. message_fts is an FTS5
            // external-content index over messages: the three triggers keep it in step, and for
            // deletes and updates they issue FTS5's 'delete' command with the old column values,
            // which an external-content table needs in order to drop the old tokens. The update
            // trigger fires only when one of the five indexed columns is set, so moving a message
            // to another conversation leaves the index alone.
            db.Execute(@"
CREATE TABLE IF NOT EXISTS meta(key TEXT PRIMARY KEY, value TEXT) WITHOUT ROWID;
CREATE TABLE IF NOT EXISTS accounts(
  id INTEGER PRIMARY KEY, kind TEXT NOT NULL, name TEXT NOT NULL, address TEXT NOT NULL DEFAULT '',
  settings TEXT NOT NULL DEFAULT '', created TEXT NOT NULL DEFAULT '');
CREATE TABLE IF NOT EXISTS folders(
  id INTEGER PRIMARY KEY, account_id INTEGER NOT NULL, server_id TEXT NOT NULL, path TEXT NOT NULL,
  role TEXT NOT NULL DEFAULT '', sync_state TEXT NOT NULL DEFAULT '', UNIQUE(account_id, server_id));
CREATE TABLE IF NOT EXISTS people(
  id INTEGER PRIMARY KEY, name TEXT NOT NULL DEFAULT '', colour INTEGER NOT NULL DEFAULT 0, is_me INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS addresses(address TEXT PRIMARY KEY, person_id INTEGER NOT NULL) WITHOUT ROWID;
CREATE TABLE IF NOT EXISTS conversations(
  id INTEGER PRIMARY KEY, code TEXT NOT NULL UNIQUE, account_id INTEGER NOT NULL DEFAULT 0, topic TEXT NOT NULL DEFAULT '', topic_key TEXT NOT NULL DEFAULT '',
  first_date TEXT NOT NULL DEFAULT '', last_date TEXT NOT NULL DEFAULT '', message_count INTEGER NOT NULL DEFAULT 0,
  has_attachments INTEGER NOT NULL DEFAULT 0, participants TEXT NOT NULL DEFAULT '', group_key TEXT NOT NULL DEFAULT '');
CREATE INDEX IF NOT EXISTS conversations_group ON conversations(group_key, last_date);
CREATE INDEX IF NOT EXISTS conversations_last ON conversations(last_date);
CREATE INDEX IF NOT EXISTS conversations_topic ON conversations(topic_key);
CREATE TABLE IF NOT EXISTS messages(
  id INTEGER PRIMARY KEY, conv_id INTEGER NOT NULL, account_id INTEGER NOT NULL, folder_path TEXT NOT NULL DEFAULT '',
  source_ref TEXT NOT NULL DEFAULT '', imid TEXT NOT NULL, in_reply_to TEXT NOT NULL DEFAULT '', source_thread TEXT NOT NULL DEFAULT '',
  date TEXT NOT NULL DEFAULT '', from_name TEXT NOT NULL DEFAULT '', from_address TEXT NOT NULL DEFAULT '',
  to_list TEXT NOT NULL DEFAULT '', cc_list TEXT NOT NULL DEFAULT '', subject TEXT NOT NULL DEFAULT '',
  text TEXT NOT NULL DEFAULT '', removed TEXT NOT NULL DEFAULT '', has_attachments INTEGER NOT NULL DEFAULT 0,
  attachments TEXT NOT NULL DEFAULT '', full_path TEXT, sender TEXT NOT NULL DEFAULT '', recipients TEXT NOT NULL DEFAULT '');
CREATE INDEX IF NOT EXISTS messages_conv ON messages(conv_id, date);
CREATE INDEX IF NOT EXISTS messages_account ON messages(account_id);
CREATE INDEX IF NOT EXISTS messages_thread ON messages(source_thread) WHERE source_thread <> '';
CREATE TABLE IF NOT EXISTS message_refs(message_id INTEGER NOT NULL, ref TEXT NOT NULL, PRIMARY KEY(message_id, ref)) WITHOUT ROWID;
CREATE INDEX IF NOT EXISTS message_refs_ref ON message_refs(ref);
CREATE TABLE IF NOT EXISTS attachments(id INTEGER PRIMARY KEY, message_id INTEGER NOT NULL, name TEXT NOT NULL, cache_path TEXT);
CREATE INDEX IF NOT EXISTS attachments_message ON attachments(message_id);
CREATE TABLE IF NOT EXISTS conv_splits(a INTEGER NOT NULL, b INTEGER NOT NULL, PRIMARY KEY(a, b)) WITHOUT ROWID;
CREATE TABLE IF NOT EXISTS sync_seen(account_id INTEGER NOT NULL, key TEXT NOT NULL, PRIMARY KEY(account_id, key)) WITHOUT ROWID;
CREATE TABLE IF NOT EXISTS summaries(
  conv_id INTEGER PRIMARY KEY, provider TEXT NOT NULL, model TEXT NOT NULL, text TEXT NOT NULL,
  created TEXT NOT NULL, message_count INTEGER NOT NULL);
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
CREATE TABLE IF NOT EXISTS learn_sender(sender INTEGER PRIMARY KEY, messages INTEGER NOT NULL, lines INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS learn_sender_line(sender INTEGER NOT NULL, line INTEGER NOT NULL, count INTEGER NOT NULL, PRIMARY KEY(sender, line)) WITHOUT ROWID;
CREATE TABLE IF NOT EXISTS learn_global_line(line INTEGER PRIMARY KEY, count INTEGER NOT NULL, senders TEXT NOT NULL);
");
            // The learned database was built under the old cleaner. Keeping it would clean with the wrong model.
            string storedVersion = db.ScalarText("SELECT value FROM meta WHERE key='schema'");
            // storedVersion is read before these upgrades run and the 'schema' row is rewritten
            // only at the end, so the thresholds below see the version the file had when it was
            // opened.
            UpgradeToVersion2(db);
            UpgradeToVersion3(db);
            // joined holds 'merge' for messages put together by MergeConversations;
            // RethreadSubjectJoins and InspectorRows read it.
            if (!HasColumn(db, "messages", "joined"))
                db.Execute("ALTER TABLE messages ADD COLUMN joined TEXT NOT NULL DEFAULT '';");
            // A database with no messages counts as current, so a fresh or empty file queues no
            // relearn or rethread. Example: a stored '4' with mail present gives diskVersion 4 and
            // sets both flags; a stored '6' sets only rethread_subject; a missing or non-numeric
            // value counts as current.
            int diskVersion = SchemaVersion;
            if (storedVersion != null && int.TryParse(storedVersion, out int v) && db.Scalar("SELECT COUNT(*) FROM messages") > 0)
                diskVersion = v;
            if (diskVersion < 5) db.Run("INSERT OR REPLACE INTO meta(key, value) VALUES('relearn_needed', '1')");
            if (diskVersion < 7) db.Run("INSERT OR REPLACE INTO meta(key, value) VALUES('rethread_subject', '1')");
            // Written after the flags, so a later open compares against 7.
            db.Run("INSERT OR REPLACE INTO meta(key, value) VALUES('schema', ?)", SchemaVersion.ToString());
        }

        /// <summary>
        /// Version 2 gives each conversation one owner so the list can filter before it counts. Bringing the
        /// columns in is quick; messages from another account than their conversation's owner are moved to a
        /// new conversation of their own, and refreshing the conversations is left to FinishUpgrade.
        /// </summary>
        private static void UpgradeToVersion2(SqliteDb db)
        {
            bool hasColumn = false;
            var pragma = db.Prepare("PRAGMA table_info(conversations)");
            while (pragma.Step())
                if (pragma.GetText(1) == "account_id") hasColumn = true;
            pragma.Reset();

            if (!hasColumn)
                db.Execute("ALTER TABLE conversations ADD COLUMN account_id INTEGER NOT NULL DEFAULT 0;");

            // These index statements run on every open, whether or not the column was just added.
            // messages_account_imid makes (account_id, imid) unique, which is the key Add,
            // FindConversation and ConversationOf look messages up by.
            db.Execute(@"
DROP INDEX IF EXISTS messages_imid;
CREATE UNIQUE INDEX IF NOT EXISTS messages_account_imid ON messages(account_id, imid);
CREATE INDEX IF NOT EXISTS conversations_account_group ON conversations(account_id, group_key, last_date);
CREATE INDEX IF NOT EXISTS conversations_account_topic ON conversations(account_id, topic_key);");

            // A column that already existed means this upgrade ran before; only a freshly added
            // column leads to the reassignment below.
            if (hasColumn) return;

            // Each conversation takes the account of its earliest message, by date and then id; a
            // conversation with no messages gets 0.
            db.Execute(@"UPDATE conversations SET account_id = COALESCE(
                (SELECT m.account_id FROM messages m WHERE m.conv_id = conversations.id ORDER BY m.date, m.id LIMIT 1), 0);");
            // Example: conversation 4, whose first message is from account 1 but which also holds
            // account 2's mail, yields the pair (4, 2), and account 2's messages move to a new
            // conversation owned by account 2. All pairs are read and the query reset before any
            // write runs.
            var both = new List<Tuple<long, long>>();
            var q = db.Prepare(@"SELECT DISTINCT m.conv_id, m.account_id FROM messages m
                JOIN conversations c ON c.id = m.conv_id WHERE m.account_id <> c.account_id");
            while (q.Step()) both.Add(Tuple.Create(q.GetLong(0), q.GetLong(1)));
            q.Reset();
            foreach (var pair in both)
            {
                // The new code is made from the current time; every other column keeps its default
                // until the deferred refresh fills it.
                db.Run("INSERT INTO conversations(code, account_id) VALUES(?, ?)", Ulid.New(DateTime.Now), pair.Item2);
                db.Run("UPDATE messages SET conv_id=? WHERE conv_id=? AND account_id=?", db.LastInsertRowId, pair.Item1, pair.Item2);
            }
            // Flagged only when messages moved; RefreshConversation doesn't set account_id, so the
            // fill above needs no refresh of its own.
            if (both.Count > 0) db.Run("INSERT OR REPLACE INTO meta(key, value) VALUES('refresh_all', '1')");
        }

        /// <summary>
        /// Version 3 adds senders that identify themselves as bulk mail (lists, newsletters, noreply) and the
        /// hidden list. Everything it adds is worked out from data already on disk, so the upgrade marks the
        /// messages here and leaves refreshing the conversations to FinishUpgrade.
        /// </summary>
        private static void UpgradeToVersion3(SqliteDb db)
        {
            // The hidden table is created on every open, ahead of the early return.
            db.Execute("CREATE TABLE IF NOT EXISTS hidden(kind TEXT NOT NULL, value TEXT NOT NULL, PRIMARY KEY(kind, value)) WITHOUT ROWID;");
            // The bulk column's presence marks this upgrade as done.
            if (HasColumn(db, "messages", "bulk")) return;

            db.Execute(@"ALTER TABLE messages ADD COLUMN bulk INTEGER NOT NULL DEFAULT 0;
                         ALTER TABLE conversations ADD COLUMN bulk INTEGER NOT NULL DEFAULT 0;
                         CREATE INDEX IF NOT EXISTS conversations_account_bulk ON conversations(account_id, bulk, last_date);");
            // Bulk is decided from the stored sender address alone; ids are gathered and the read
            // reset before any update runs. refresh_all is flagged whatever was found, so every
            // conversation's new bulk column is recomputed from its messages.
            var hits = new List<long>();
            var q = db.Prepare("SELECT id, from_address FROM messages");
            while (q.Step()) if (BulkDetector.FromSender(q.GetText(1))) hits.Add(q.GetLong(0));
            q.Reset();
            foreach (long id in hits) db.Run("UPDATE messages SET bulk=1 WHERE id=?", id);
            db.Run("INSERT OR REPLACE INTO meta(key, value) VALUES('refresh_all', '1')");
        }

        /// <summary>
        /// Used here with fixed table names; a table that doesn't exist gives no rows and so false.
        /// </summary>
        private static bool HasColumn(SqliteDb db, string table, string column)
        {
            bool found = false;
            var q = db.Prepare("PRAGMA table_info(" + table + ")");
            while (q.Step()) if (q.GetText(1) == column) found = true;
            q.Reset();
            return found;
        }

        /// <summary>A deferred refresh from the upgrades above.</summary>
        private void FinishUpgrade()
        {
            // The flag is deleted inside the same transaction as the refreshes, so a failure rolls
            // both back and the refresh runs again on the next open.
            if (GetMeta("refresh_all") != "1") return;
            Batch(delegate
            {
                // Ids are gathered before the loop because RefreshConversation runs its own
                // statements on _w and can delete conversation rows.
                var ids = new List<long>();
                var q = _w.Prepare("SELECT id FROM conversations");
                while (q.Step()) ids.Add(q.GetLong(0));
                q.Reset();
                foreach (long id in ids) RefreshConversation(id);
                _w.Run("DELETE FROM meta WHERE key='refresh_all'");
            });
        }

        /// <summary>
        /// Version 7: subject matching is rechecked for conversations stored before it. Conversations the
        /// user split or merged by hand are left alone. Skipped when the schema already says there's nothing
        /// to do.
        /// </summary>
        private void RethreadSubjectJoins()
        {
            // Only conversations of more than one message can come apart; those named in a
            // recorded split or holding a hand-merged message are left out. The flag is cleared in
            // the same transaction as the work, so a failure leaves it set for the next open.
            if (GetMeta("rethread_subject") != "1") return;
            Batch(delegate
            {
                var ids = new List<long>();
                var q = _w.Prepare(@"SELECT id FROM conversations WHERE message_count > 1
                    AND id NOT IN (SELECT a FROM conv_splits UNION SELECT b FROM conv_splits)
                    AND id NOT IN (SELECT conv_id FROM messages WHERE joined='merge')");
                while (q.Step()) ids.Add(q.GetLong(0));
                q.Reset();
                foreach (long id in ids) Rethread(id);
                _w.Run("DELETE FROM meta WHERE key='rethread_subject'");
            });
        }

        /// <summary>
        /// Recheck a conversation's clusters where they join by subject alone; clusters that no longer pass
        /// the subject test move to conversations of their own.
        /// </summary>
        private void Rethread(long convId)
        {
            // Read through the writer, so the rows include changes made earlier in this
            // transaction, in date then id order.
            var rows = InspectorRows(_w, convId);
            // before.Emails is indexed by row position below, so this relies on Explain listing
            // one entry per row in the order of rows.
            var before = ConversationInspector.Explain(convId, "", "", false, rows, new List<string>(), _me, SubjectWindowDays);
            // When no email sits here by subject alone, every join is by references or thread and
            // there is nothing to recheck.
            if (!before.Emails.Any(e => e.Kind == JoinKind.Subject)) return;

            // A union-find over the rows: each row starts as its own parent, and root follows
            // parents to the top while pointing every row it passes straight at that top, so
            // repeated lookups stay short.
            var parent = rows.ToDictionary(r => r, r => r);
            Func<ConversationInspector.Row, ConversationInspector.Row> root = null;
            root = (ConversationInspector.Row r) => parent[r] == r ? r : (parent[r] = root(parent[r]));
            var byImid = new Dictionary<string, ConversationInspector.Row>(StringComparer.OrdinalIgnoreCase);
            // When several rows share an imid, the earliest one stands for it.
            foreach (ConversationInspector.Row r in rows) if (r.Imid.Length > 0 && !byImid.ContainsKey(r.Imid)) byImid[r.Imid] = r;
            var bySource = new Dictionary<string, ConversationInspector.Row>();
            for (int i = 0; i < rows.Count; i++)
            {
                ConversationInspector.Row r = rows[i];
                // A row is unioned with any row in this conversation that its In-Reply-To or a
                // stored reference names; references to mail outside the conversation find nothing
                // and are ignored.
                foreach (string p in new[] { r.InReplyTo }.Concat(r.Refs))
                {
                    ConversationInspector.Row other;
                    if (!string.IsNullOrEmpty(p) && byImid.TryGetValue(p, out other)) parent[root(r)] = root(other);
                }
                // Rows with the same source thread id are unioned through the first row seen with
                // that id.
                if (r.SourceThread.Length > 0)
                {
                    ConversationInspector.Row first;
                    if (bySource.TryGetValue(r.SourceThread, out first)) parent[root(r)] = root(first);
                    else bySource[r.SourceThread] = r;
                }
                // An email the first pass can't explain stays with the first one rather than being re-decided.
                if (before.Emails[i].Kind == JoinKind.Unexplained) parent[root(r)] = root(rows[0]);
            }
            // GroupBy keeps clusters in the order of their first row, and the rows are in date
            // order, so clusterList starts with the cluster holding the earliest message and keeps
            // each cluster's rows in date order. Example: rows A, B, C, D where only C replies to
            // A give clusters [A, C], [B], [D].
            var clusterList = rows.GroupBy(root).Select(g => g.ToList()).ToList();

            // The second pass: subject + overlapping people, in date order. Generic topics don't join
            // by subject here any more than they do when a message arrives.
            var groups = new List<List<ConversationInspector.Row>>();
            // Each cluster is tested as if it were one arriving email made from its first row:
            // that row's date, sender and recipients, without the user.
            foreach (var members in clusterList)
            {
                var first = members[0];
                string topic = TextCleaner.CleanTopic(first.Subject).ToLowerInvariant();

                var email = new SubjectEmail
                {
                    Date = Dates.Parse(first.Date),
                    FromMe = _me.Contains(first.From.Key),
                    Bulk = first.Bulk,
                    People = new HashSet<string>(new[] { first.From }.Concat(first.To).Concat(first.Cc)
                        .Select(a => a.Key).Where(k => k.Length > 0 && !_me.Contains(k)))
                };
                var candidates = new List<List<ConversationInspector.Row>>();
                // A cluster with a generic topic, no sender key or nobody but the user becomes a
                // group of its own without being tested.
                if (!Grouping.IsGenericTopic(topic) && first.From.Key.Length > 0 && email.People.Count > 0)
                    candidates = groups.Where(g =>
                    {
                        double gap;
                        return TextCleaner.CleanTopic(g[0].Subject).ToLowerInvariant() == topic
                            && SubjectJoins(SubjectSideOf(g), email, out gap);
                    }).ToList();
                if (candidates.Count == 0) { groups.Add(new List<ConversationInspector.Row>(members)); continue; }

                // Candidates keep the order of groups, so when a cluster matches several groups
                // they all fold into the earliest one and are re-sorted by date then id.
                // groups[0], which holds the conversation's first message, is never removed.
                var keep = candidates[0];
                foreach (var other in candidates.Skip(1)) { keep.AddRange(other); groups.Remove(other); }
                keep.AddRange(members);
                keep.Sort((x, y) => string.CompareOrdinal(x.Date, y.Date) != 0
                    ? string.CompareOrdinal(x.Date, y.Date) : x.Id.CompareTo(y.Id));
            }
            // A single group means every subject join still holds, so nothing moves and the
            // summary is kept.
            if (groups.Count == 1) return;

            // The first group stays in this conversation; each of the rest moves to a new conversation.
            long accountId = _w.Scalar("SELECT account_id FROM conversations WHERE id=?", convId);
            // The first group stays in this conversation; each new conversation takes this
            // conversation's account and gets its code from its own first row's date.
            foreach (var members in groups.Skip(1))
            {
                long to = NewConversation(Dates.Parse(members[0].Date), accountId);
                foreach (var r in members) _w.Run("UPDATE messages SET conv_id=? WHERE id=?", to, r.Id);
                RefreshConversation(to);
            }
            // This conversation lost messages, so its summary is dropped; the new conversations
            // start without one.
            _w.Run("DELETE FROM summaries WHERE conv_id=?", convId);
            RefreshConversation(convId);
        }

        /// <summary>The subject-test view of a group of rows: when the user and others wrote, and who else took part.</summary>
        private SubjectConversation SubjectSideOf(List<ConversationInspector.Row> rows)
        {
            // A message with an empty sender key counts toward neither Mine nor Others, but its
            // recipients still add people.
            var conv = new SubjectConversation();
            foreach (var r in rows)
            {
                if (_me.Contains(r.From.Key)) conv.Mine.Add(Dates.Parse(r.Date));
                else if (r.From.Key.Length > 0) conv.Others.Add(Dates.Parse(r.Date));
                foreach (var a in new[] { r.From }.Concat(r.To).Concat(r.Cc))
                    if (a.Key.Length > 0 && !_me.Contains(a.Key)) conv.People.Add(a.Key);
            }
            // Only judge a conversation bulk when everything in it identified itself and the user wrote
            // nothing in it.
            conv.Bulk = rows.All(r => r.Bulk) && conv.Mine.Count == 0;
            return conv;
        }

        /// <summary>
        /// Run a write block as one transaction. A block that fails part way (an upgrade, say) must not leave
        /// the database half changed; a single insert is its own transaction.
        /// </summary>
        public void Batch(Action body)
        {
            // Monitor locks are re-entrant, so code already holding _wLock may call Batch, as
            // Relearn does and AddAccount does through SetMyAddresses. A nested call runs inside
            // the outer transaction and leaves Changed to the outer call.
            lock (_wLock)
            {
                if (_w.InTransaction) { body(); return; } // already inside one
                // BEGIN IMMEDIATE takes SQLite's write lock at the start, so the transaction can't
                // fail later for want of it.
                _w.Execute("BEGIN IMMEDIATE");
                try { body(); _w.Execute("COMMIT"); }
                catch { try { _w.Execute("ROLLBACK"); } catch (Exception) { } throw; }
                // Version moves only after a successful commit; a failed body is rolled back, any
                // error from the rollback is swallowed, and the original exception is rethrown.
                Changed();
            }
        }

        #region Meta and accounts

        private void Changed() { Interlocked.Increment(ref _version); }

        /// <summary>
        /// Reads through the writer connection, so inside a batch it sees values the batch has
        /// written but not yet committed.
        /// </summary>
        public string GetMeta(string key)
        {
            lock (_wLock) { return _w.ScalarText("SELECT value FROM meta WHERE key=?", key); }
        }

        /// <summary>
        /// Doesn't bump Version.
        /// </summary>
        public void SetMeta(string key, string value)
        {
            lock (_wLock) { _w.Run("INSERT OR REPLACE INTO meta(key, value) VALUES(?, ?)", key, value); }
        }

        /// <summary>
        /// A new account's own address joins the user's addresses when its normalised form isn't
        /// there yet; SetMyAddresses normalises the whole list again and re-enters _wLock through
        /// Batch.
        /// </summary>
        public long AddAccount(string kind, string name, string address)
        {
            lock (_wLock)
            {
                _w.Run("INSERT INTO accounts(kind, name, address, created) VALUES(?,?,?,?)",
                    kind, name ?? "", address ?? "", Dates.Format(DateTime.Now));
                long id = _w.LastInsertRowId;
                if (MailAddress.Normalise(address).Length > 0 && !_me.Contains(MailAddress.Normalise(address)))
                    SetMyAddresses(_me.Concat(new[] { address }));
                Changed();
                return id;
            }
        }

        /// <summary>
        /// Reads through _r, so a sync holding the writer doesn't block it; each account's message
        /// count is a correlated subquery.
        /// </summary>
        public List<AccountInfo> Accounts()
        {
            var list = new List<AccountInfo>();
            lock (_rLock)
            {
                var q = _r.Prepare(@"SELECT a.id, a.kind, a.name, a.address, a.settings,
                    (SELECT COUNT(*) FROM messages m WHERE m.account_id = a.id) FROM accounts a ORDER BY a.id");
                while (q.Step())
                    list.Add(new AccountInfo
                    {
                        Id = q.GetLong(0), Kind = q.GetText(1), Name = q.GetText(2), Address = q.GetText(3),
                        Settings = q.GetText(4), MessageCount = q.GetInt(5)
                    });
                q.Reset();
            }
            return list;
        }

        /// <summary>
        /// Loads every account and picks one; null when the id is unknown.
        /// </summary>
        public AccountInfo Account(long id) { return Accounts().FirstOrDefault(a => a.Id == id); }

        public void SetAccountSettings(long accountId, string settings)
        {
            lock (_wLock) { _w.Run("UPDATE accounts SET settings=? WHERE id=?", settings ?? "", accountId); Changed(); }
        }

        public string GetFolderState(long accountId, string serverId)
        {
            lock (_wLock) { return _w.ScalarText("SELECT sync_state FROM folders WHERE account_id=? AND server_id=?", accountId, serverId); }
        }

        /// <summary>
        /// An upsert on the (account_id, server_id) unique key: the first call inserts, later calls
        /// overwrite path, role and state.
        /// </summary>
        public void SetFolderState(long accountId, string serverId, string path, string role, string state)
        {
            lock (_wLock)
            {
                _w.Run(@"INSERT INTO folders(account_id, server_id, path, role, sync_state) VALUES(?,?,?,?,?)
                         ON CONFLICT(account_id, server_id) DO UPDATE SET path=excluded.path, role=excluded.role, sync_state=excluded.sync_state",
                    accountId, serverId, path ?? "", role ?? "", state ?? "");
            }
        }

        /// <summary>
        /// Read through the writer, so keys marked inside a running batch already count as seen.
        /// </summary>
        public HashSet<string> SeenKeys(long accountId)
        {
            var set = new HashSet<string>();
            lock (_wLock)
            {
                var q = _w.Prepare("SELECT key FROM sync_seen WHERE account_id=?", accountId);
                while (q.Step()) set.Add(q.GetText(0));
                q.Reset();
            }
            return set;
        }

        /// <summary>
        /// INSERT OR IGNORE makes repeated keys harmless, and all keys go in one transaction; keys
        /// is enumerated inside the batch, so a lazy sequence runs while _wLock is held.
        /// </summary>
        public void MarkSeen(long accountId, IEnumerable<string> keys)
        {
            Batch(delegate { foreach (string k in keys) _w.Run("INSERT OR IGNORE INTO sync_seen(account_id, key) VALUES(?,?)", accountId, k); });
        }

        /// <summary>
        /// Remove an account and its mail. Conversations that still hold mail from other accounts stay; a
        /// conversation that only ever had this account's mail goes with it, summaries included.
        /// </summary>
        public int RemoveAccount(long accountId)
        {
            // The touched conversation ids are collected before anything is deleted, since
            // afterwards no message links them to this account.
            int removed = 0;
            Batch(delegate
            {
                var touched = new List<long>();
                var q = _w.Prepare("SELECT DISTINCT conv_id FROM messages WHERE account_id=?", accountId);
                while (q.Step()) touched.Add(q.GetLong(0));
                q.Reset();

                // References and attachments go first because they find their rows through the
                // account's messages, which the next delete removes; the delete trigger takes
                // those messages out of the search index.
                _w.Run("DELETE FROM message_refs WHERE message_id IN (SELECT id FROM messages WHERE account_id=?)", accountId);
                _w.Run("DELETE FROM attachments WHERE message_id IN (SELECT id FROM messages WHERE account_id=?)", accountId);
                _w.Run("DELETE FROM messages WHERE account_id=?", accountId);
                // Captured straight after the messages delete, before the following statements
                // overwrite Changes.
                removed = _w.Changes;
                _w.Run("DELETE FROM folders WHERE account_id=?", accountId);
                _w.Run("DELETE FROM sync_seen WHERE account_id=?", accountId);
                _w.Run("DELETE FROM accounts WHERE id=?", accountId);

                // Conversations that kept mail from other accounts are recomputed from that mail,
                // with their summaries left in place.
                foreach (long convId in touched) RefreshConversation(convId); // deletes the empty ones
            });
            return removed;
        }
        #endregion

        #region My addresses

        /// <summary>
        /// A copy, so callers can keep or change it without touching the store's set.
        /// </summary>
        public HashSet<string> MyAddresses { get { return new HashSet<string>(_me); } }

        /// <summary>
        /// Reads through the writer, so when called inside SetMyAddresses' batch it sees the is_me
        /// flags just written; the finished set is swapped in whole.
        /// </summary>
        private void LoadMe()
        {
            var set = new HashSet<string>();
            var q = _w.Prepare("SELECT a.address FROM addresses a JOIN people p ON p.id = a.person_id WHERE p.is_me = 1");
            while (q.Step()) set.Add(q.GetText(0));
            q.Reset();
            _me = set;
        }

        /// <summary>
        /// Replace which of the known people are the user. A change means the user's lines belong in the
        /// single "me" bucket in the learner, so a relearn is flagged when there is mail already.
        /// </summary>
        public void SetMyAddresses(IEnumerable<string> addresses)
        {
            // Normalised and de-duplicated up front; addresses that normalise to nothing are
            // dropped.
            var wanted = new HashSet<string>(addresses.Select(MailAddress.Normalise).Where(a => a.Length > 0));
            Batch(delegate
            {
                // Every flag is cleared and then set again for the wanted addresses, creating
                // person rows for addresses never seen before.
                _w.Run("UPDATE people SET is_me = 0");
                foreach (string a in wanted)
                {
                    long id = EnsurePerson(new MailAddress("", a), false);
                    _w.Run("UPDATE people SET is_me = 1 WHERE id=?", id);
                }
                // Compared before LoadMe replaces _me. RecomputeGroups comes after LoadMe because
                // group keys and the personal test behind bulk depend on which addresses are the
                // user's.
                bool changed = !wanted.SetEquals(_me);
                LoadMe();
                RecomputeGroups();
                // An empty store has nothing to re-clean, so no relearn is flagged then.
                if (changed && _w.Scalar("SELECT COUNT(*) FROM messages") > 0)
                    _w.Run("INSERT OR REPLACE INTO meta(key, value) VALUES('relearn_needed', '1')");
            });
        }

        /// <summary>
        /// Finds the other addresses the user writes from, without asking: mail in the sent folder comes from
        /// them by definition, and an address using the user's own name whose mail goes mostly to the user's
        /// addresses is theirs too.
        /// </summary>
        public List<string> LearnMyAddressesFromSent()
        {
            // Step one takes any sender with at least two messages in a folder whose role is
            // 'sent' or 'sentitems', matching messages to folders on account and folder path.
            var found = new List<string>();
            lock (_wLock)
            {
                var q = _w.Prepare(@"SELECT m.from_address, COUNT(*) FROM messages m
                    JOIN folders f ON f.account_id = m.account_id AND f.path = m.folder_path
                    WHERE f.role IN ('sent', 'sentitems') AND m.from_address <> ''
                    GROUP BY m.from_address HAVING COUNT(*) >= 2");
                while (q.Step())
                    if (!_me.Contains(q.GetText(0))) found.Add(q.GetText(0));
                q.Reset();
                // A second address by name: the names the user writes under from known addresses, on another
                // address whose mail is mostly sent to the user's own addresses.
                var myNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // mine includes the addresses found in step one, so names used from them count
                // too.
                var mine = new HashSet<string>(_me.Concat(found));
                // LIKE '% %' keeps only names with a space, so a one-word name neither marks the
                // user nor makes a candidate. A name counts as the user's after at least three
                // messages from one of mine under it; any other address needs at least two
                // messages under a name to become a candidate.
                q = _w.Prepare(@"SELECT from_address, from_name, COUNT(*) FROM messages WHERE from_name LIKE '% %' GROUP BY 1, 2");
                var candidates = new List<Tuple<string, string>>();
                while (q.Step())
                {
                    string addr = q.GetText(0), name = q.GetText(1).Trim();
                    if (mine.Contains(addr)) { if (q.GetLong(2) >= 3) myNames.Add(name); }
                    else if (q.GetLong(2) >= 2) candidates.Add(Tuple.Create(addr, name));
                }
                q.Reset();
                // A candidate also needs a name from myNames, must not be found already and must
                // not look like bulk mail; then at least two of its messages, and at least half of
                // them, must have one of the user's addresses on the To line. Example: 6 messages
                // with 3 to the user gives 3 * 2 >= 6 and the address is taken; 2 of 5 is not.
                foreach (var c in candidates)
                {
                    if (!myNames.Contains(c.Item2) || found.Contains(c.Item1) || BulkDetector.FromSender(c.Item1)) continue;
                    int total = 0, toMe = 0;
                    q = _w.Prepare("SELECT to_list FROM messages WHERE from_address=?", c.Item1);
                    while (q.Step()) { total++; if (MailAddress.Unpack(q.GetText(0)).Any(a => mine.Contains(a.Key))) toMe++; }
                    q.Reset();
                    if (total >= 2 && toMe * 2 >= total) found.Add(c.Item1);
                }
            }
            // Called after leaving the lock; SetMyAddresses takes it again through Batch and may
            // flag a relearn.
            if (found.Count > 0) SetMyAddresses(_me.Concat(found));
            return found;
        }

        /// <summary>
        /// Relearn sets the flag to '0' rather than deleting it; either reads as false.
        /// </summary>
        public bool RelearnNeeded { get { return GetMeta("relearn_needed") == "1"; } }

        /// <summary>Rebuild the learner and re-clean every message from scratch.</summary>
        public int Relearn(Action<int, int> progress)
        {
            int total;
            // The count is taken once for progress, and the learner tables are emptied in their
            // own committed transaction before any learning starts.
            lock (_wLock) { total = (int)_w.Scalar("SELECT COUNT(*) FROM messages"); Batch(delegate { _w.Execute("DELETE FROM learn_sender; DELETE FROM learn_sender_line; DELETE FROM learn_global_line;"); }); }
            int done = 0, changed = 0;
            // Pass 1 builds the model, pass 2 cleans with it.
            for (int pass = 0; pass < 2; pass++)
            {
                // Keyset paging by id: each chunk of up to 500 reads past the last id seen, so
                // deletes or inserts between chunks don't shift the window. The lock is taken per
                // chunk, letting other writes in between, and each chunk commits as its own
                // transaction.
                long lastId = 0;
                while (true)
                {
                    var chunk = new List<Tuple<long, string, string, string, string>>();
                    lock (_wLock)
                    {
                        var q = _w.Prepare("SELECT id, from_address, subject, text, removed FROM messages WHERE id>? ORDER BY id LIMIT 500", lastId);
                        while (q.Step()) chunk.Add(Tuple.Create(q.GetLong(0), q.GetText(1), q.GetText(2), q.GetText(3), q.GetText(4)));
                        q.Reset();
                        // break leaves the while loop and releases the lock.
                        if (chunk.Count == 0) break;
                        lastId = chunk[chunk.Count - 1].Item1;
                        Batch(delegate
                        {
                            foreach (var r in chunk)
                            {
                                // Learn from the reply alone so the quoted copy doesn't outvote it.
                                string cleaned = TextCleaner.StripQuoted(r.Item4, TextCleaner.IsForwardSubject(r.Item3));
                                // Lines removed earlier go back in so they are judged again.
                                string mixed = string.IsNullOrEmpty(r.Item5) ? cleaned : cleaned + "\n" + r.Item5;
                                bool isMe;
                                string sender = LearnKey(r.Item2, out isMe);
                                // Pass 0 only learns and pass 1 only cleans, so every message is
                                // cleaned with counts built from the whole store rather than from
                                // the mail that came before it.
                                if (pass == 0) _learner.Learn(sender, mixed, isMe, r.Item2);
                                else
                                {
                                    string newVisible, newRemoved;
                                    _learner.Clean(sender, mixed, isMe, r.Item2, out newVisible, out newRemoved);
                                    // Only rows whose visible or removed text changed are written,
                                    // which also spares the search index an update for unchanged
                                    // rows.
                                    if (newVisible != r.Item4 || newRemoved != r.Item5)
                                    {
                                        _w.Run("UPDATE messages SET text=?, removed=? WHERE id=?", newVisible, newRemoved, r.Item1);
                                        changed++;
                                    }
                                }
                            }
                        });
                    }
                    done += chunk.Count;
                    // done runs across both passes, so the total is doubled. Example: 1200
                    // messages report 500, 1000 and 1200 of 2400 in pass 0, then 1700, 2200 and
                    // 2400 in pass 1.
                    if (progress != null) progress(done, total * 2);
                }
                // Between the passes Optimise drops lines seen only once, so pass 1 cleans without
                // them.
                if (pass == 0) Optimise();
            }
            SetMeta("relearn_needed", "0");
            return changed;
        }

        /// <summary>
        /// Any of the user's addresses maps to MeKey with mine set; every other address, empty
        /// included, stays its normalised self.
        /// </summary>
        private string LearnKey(string address, out bool mine)
        {
            string a = MailAddress.Normalise(address);
            mine = a.Length > 0 && _me.Contains(a);
            return mine ? MeKey : a;
        }

        /// <summary>
        /// The addresses that show up in most of the stored mail, as sender or recipient: up to three seen in
        /// half of it, or failing that the commonest one when it is in a quarter.
        /// </summary>
        public List<string> GuessMyAddresses()
        {
            // Read through _r, so a running sync doesn't block it; each address counts at most
            // once per message, as sender or recipient.
            var counts = new Dictionary<string, int>();
            int total = 0;
            lock (_rLock)
            {
                var q = _r.Prepare("SELECT from_address, to_list, cc_list FROM messages");
                while (q.Step())
                {
                    total++;
                    var seen = new HashSet<string>();
                    seen.Add(MailAddress.Normalise(q.GetText(0)));
                    foreach (MailAddress a in MailAddress.Unpack(q.GetText(1)).Concat(MailAddress.Unpack(q.GetText(2)))) seen.Add(a.Key);
                    foreach (string k in seen) if (k.Length > 0) { int n; counts[k] = (counts.TryGetValue(k, out n) ? n : 0) + 1; }
                }
                q.Reset();
            }
            if (total == 0) return new List<string>();
            var ordered = counts.OrderByDescending(kv => kv.Value).ToList();
            // Example: 200 messages where one address is in 130 and another in 60 return only the
            // first, which passes 100. If the top address is in 60 and none reaches 100, 60 passes
            // the quarter mark of 50 and that address is returned alone.
            var found = ordered.Where(kv => kv.Value >= total * 0.5).Select(kv => kv.Key).Take(3).ToList();
            if (found.Count == 0 && ordered.Count > 0 && ordered[0].Value >= total * 0.25) found.Add(ordered[0].Key);
            return found;
        }
        #endregion

        #region Ingest

        /// <summary>
        /// Store one message, threaded against what is already there. Returns false for a duplicate, which
        /// callers treat as the normal case rather than an error.
        /// </summary>
        public bool Add(IncomingMessage m)
        {
            lock (_wLock)
            {
                // The id is kept without surrounding space or angle brackets, the same form
                // references are stored in.
                string imid = CleanId(m.InternetMessageId);
                // With no Message-ID, an id is hashed from sender, formatted date and subject, so
                // fetching the same message again produces the same id and is caught as a
                // duplicate below.
                if (imid.Length == 0)
                    imid = "tw-" + ConversationStore.Hash64((m.From == null ? "" : m.From.Key) + "|" + Dates.Format(m.Date) + "|" + m.Subject).ToString("x16");

                // Duplicates are per account: the same message in two accounts is stored once for
                // each.
                var dup = _w.Prepare("SELECT id, account_id, source_ref FROM messages WHERE account_id=? AND imid=?", m.AccountId, imid);
                if (dup.Step())
                {
                    long existing = dup.GetLong(0);
                    string prevRef = dup.GetText(2);
                    // Reset before any other statement runs on the writer.
                    dup.Reset();
                    // A duplicate can still update where the server keeps the message and can mark
                    // it bulk; bulk only goes from 0 to 1 here, and the conversation is refreshed
                    // because its own bulk column may change.
                    if (!string.IsNullOrEmpty(m.SourceRef) && prevRef != m.SourceRef)
                        _w.Run("UPDATE messages SET source_ref=?, folder_path=? WHERE id=?", m.SourceRef, m.FolderPath ?? "", existing);
                    if (m.IsBulk && _w.Scalar("SELECT bulk FROM messages WHERE id=?", existing) == 0)
                    {
                        _w.Run("UPDATE messages SET bulk=1 WHERE id=?", existing);
                        RefreshConversation(_w.Scalar("SELECT conv_id FROM messages WHERE id=?", existing));
                    }
                    return false;
                }
                dup.Reset();

                // References are In-Reply-To plus References, cleaned, without empties, the
                // message's own id or repeats. m.To and m.Cc are enumerated directly below, so
                // they must not be null.
                var refs = new[] { m.InReplyTo }.Concat(m.References ?? new List<string>())
                    .Select(CleanId).Where(r => r.Length > 0 && r != imid).Distinct().ToList();
                string thread = m.SourceThreadId ?? "";

                // FindConversation can merge conversations as it goes; 0 means nothing matched,
                // and a new conversation is made dated by this message.
                long convId = FindConversation(imid, refs, thread, m);
                if (convId == 0) convId = NewConversation(m.Date, m.AccountId);

                // The body is cut at the quoted part first, with forwards told apart by subject,
                // then learned from before it is cleaned, so this message's own lines count toward
                // the model that cleans it.
                string body = TextCleaner.StripQuoted(m.Body, TextCleaner.IsForwardSubject(m.Subject));
                string fromKey = m.From == null ? "" : m.From.Key;
                bool isMe;
                string learnKey = LearnKey(fromKey, out isMe);
                _learner.Learn(learnKey, body, isMe, fromKey);
                string visible, removed;
                _learner.Clean(learnKey, body, isMe, fromKey, out visible, out removed);

                // sender and recipients are name-plus-address text for the search index; bulk is
                // set when the caller says so or the sender address looks like bulk mail.
                var atts = m.AttachmentNames ?? new List<string>();
                string to = MailAddress.Pack(m.To), cc = MailAddress.Pack(m.Cc);
                _w.Run(@"INSERT INTO messages(conv_id, account_id, folder_path, source_ref, imid, in_reply_to, source_thread, date,
                           from_name, from_address, to_list, cc_list, subject, text, removed, has_attachments, attachments, sender, recipients, bulk)
                         VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)",
                    convId, m.AccountId, m.FolderPath ?? "", m.SourceRef ?? "", imid, CleanId(m.InReplyTo), thread,
                    Dates.Format(m.Date), m.From == null ? "" : (m.From.Name ?? ""), fromKey, to, cc,
                    m.Subject ?? "", visible, removed, m.HasAttachments || atts.Count > 0,
                    string.Join("\n", atts), m.From == null ? "" : (m.From.Name + " " + fromKey),
                    string.Join(" ", m.To.Concat(m.Cc).Select(a => a.Name + " " + a.Key)),
                    m.IsBulk || BulkDetector.FromSender(fromKey));
                long msgId = _w.LastInsertRowId;

                // Stored references let a message that arrives later, whose id this one
                // references, find this conversation through FindConversation's message_refs
                // query.
                foreach (string r in refs) _w.Run("INSERT OR IGNORE INTO message_refs(message_id, ref) VALUES(?,?)", msgId, r);
                foreach (string a in atts) _w.Run("INSERT INTO attachments(message_id, name) VALUES(?,?)", msgId, a);

                // A From-line name may replace a person's name; To and Cc names only fill a blank
                // one.
                if (m.From != null) EnsurePerson(m.From, true);
                foreach (var a in m.To.Concat(m.Cc)) EnsurePerson(a, false);
                // Refreshed after the insert, so counts, dates, people and bulk include this
                // message.
                RefreshConversation(convId);
                // Inside a batch the batch announces the change once, when it commits.
                if (!_w.InTransaction) Changed();
                return true;
            }
        }

        /// <summary>
        /// Where an arriving message belongs: the conversation of anything it references, anything that
        /// references it, or its source thread, and failing that a conversation found by subject. Everything
        /// found that is in a different conversation is merged in, unless the user split them apart.
        /// </summary>
        private long FindConversation(string imid, List<string> refs, string thread, IncomingMessage m)
        {
            // SortedSet keeps the ids unique and supplies Min for the fallback. Three sources, all
            // within the same account: conversations of messages this one references, of messages
            // that reference this one, and of the same source thread.
            var found = new SortedSet<long>();
            foreach (string r in refs)
            {
                long c = _w.Scalar("SELECT conv_id FROM messages WHERE account_id=? AND imid=?", m.AccountId, r);
                if (c != 0) found.Add(c);
            }
            var answers = _w.Prepare("SELECT m.conv_id FROM message_refs r JOIN messages m ON m.id = r.message_id WHERE r.ref=? AND m.account_id=?", imid, m.AccountId);
            while (answers.Step()) found.Add(answers.GetLong(0));
            answers.Reset();
            if (thread.Length > 0)
            {
                long c = _w.Scalar("SELECT conv_id FROM messages WHERE source_thread=? AND account_id=? LIMIT 1", thread, m.AccountId);
                if (c != 0) found.Add(c);
            }
            if (found.Count > 0)
            {
                // The conversation of the message being answered is kept when it is among those found;
                // otherwise the smallest id is. Conversations the user split apart stay apart.
                long keep = string.IsNullOrEmpty(m.InReplyTo) ? 0
                    : _w.Scalar("SELECT conv_id FROM messages WHERE account_id=? AND imid=?", m.AccountId, CleanId(m.InReplyTo));
                // Example: found {5, 9, 12} with the replied-to message in 9 keeps 9 and merges 5
                // and 12 into it, except either one recorded as split from 9; with no replied-to
                // message among them, 5 is kept.
                keep = keep != 0 && found.Contains(keep) ? keep : found.Min;
                foreach (long other in found.Where(c => c != keep && !SplitApart(keep, c)).ToList())
                    Merge(keep, other);
                return keep;
            }
            // The subject test runs only when no reference or thread matched.
            return BySubject(m);
        }

        /// <summary>
        /// Failing references, the same exchange: a conversation in the same account with a matching subject
        /// and overlapping people that passes the subject test. The closest in time is kept and the other
        /// matches are merged into it, unless the user split them apart.
        /// </summary>
        private long BySubject(IncomingMessage m)
        {
            // RefreshConversation stores topic_key as the cleaned topic in lower case, so this key
            // matches it exactly.
            string topic = TextCleaner.CleanTopic(m.Subject).ToLowerInvariant();
            if (Grouping.IsGenericTopic(topic)) return 0;
            string from = m.From == null ? "" : m.From.Key;
            if (from.Length == 0) return 0;
            var email = new SubjectEmail
            {
                Date = m.Date,
                FromMe = _me.Contains(from),
                Bulk = m.IsBulk || BulkDetector.FromSender(from),
                People = new HashSet<string>(new[] { m.From }.Concat(m.To).Concat(m.Cc).Where(a => a != null)
                    .Select(a => a.Key).Where(k => k.Length > 0 && !_me.Contains(k)))
            };
            // People leave out the user, so mail only between the user's own addresses has nobody
            // to overlap and never joins by subject.
            if (email.People.Count == 0) return 0;

            // This account's conversations with the same subject, bulk and personal alike; the senders only
            // decide between them afterwards, they don't select among them here.
            var groups = new List<Tuple<long, SubjectConversation>>();
            // participants is a newline list in the conversation row; the user's addresses are
            // removed from it to match email.People.
            var rows = _w.Prepare("SELECT id, participants, bulk FROM conversations WHERE account_id=? AND topic_key=?",
                m.AccountId, topic);
            while (rows.Step())
                groups.Add(Tuple.Create(rows.GetLong(0), new SubjectConversation
                {
                    People = new HashSet<string>(rows.GetText(1).Split('\n').Where(k => k.Length > 0 && !_me.Contains(k))),
                    Bulk = rows.GetBool(2)
                }));
            rows.Reset();

            // Each candidate's dates, split by whether the user wrote them.
            var candidates = new List<Tuple<long, double>>();
            // Dates are read per candidate; a message with an empty sender counts on neither side.
            foreach (var g in groups)
            {
                var conv = g.Item2;
                var q = _w.Prepare("SELECT date, from_address FROM messages WHERE conv_id=?", g.Item1);
                while (q.Step())
                {
                    string sender = q.GetText(1);
                    if (_me.Contains(sender)) conv.Mine.Add(Dates.Parse(q.GetText(0)));
                    else if (sender.Length > 0) conv.Others.Add(Dates.Parse(q.GetText(0)));
                }
                q.Reset();
                double gap;
                if (SubjectJoins(conv, email, out gap)) candidates.Add(Tuple.Create(g.Item1, gap));
            }
            if (candidates.Count == 0) return 0;
            // The smallest gap wins and ties keep the first listed. Example: gaps of 3 and 10 days
            // keep the 3-day conversation and merge the other into it unless the two were split
            // apart.
            long keep = candidates.OrderBy(c => c.Item2).First().Item1;
            foreach (var c in candidates) if (c.Item1 != keep && !SplitApart(keep, c.Item1)) Merge(keep, c.Item1);
            return keep;
        }

        /// <summary>
        /// Whether an email joins a conversation given only its subject: neither is bulk, they share a person,
        /// and the email falls within SubjectAnswerDays of a message from the other side (the user's when it
        /// comes from someone else, someone else's when it comes from the user).
        /// </summary>
        private static bool SubjectJoins(SubjectConversation conv, SubjectEmail email, out double gap)
        {
            // gap starts at MaxValue, so an empty other side never passes. Example: an email from
            // someone else on the 10th, against the user's messages on the 1st and the 20th, gives
            // gaps of 9 and 10 days; 9 <= 14 and it joins. An email from the user is measured
            // against Others instead.
            gap = double.MaxValue;
            if (conv.Bulk || email.Bulk || !conv.People.Overlaps(email.People)) return false;
            foreach (var w in email.FromMe ? conv.Others : conv.Mine) gap = Math.Min(gap, Math.Abs((email.Date - w).TotalDays));
            return gap <= SubjectAnswerDays;
        }

        /// <summary>
        /// Only code and account are set; RefreshConversation fills topic, dates, counts and the
        /// rest once messages point at the row.
        /// </summary>
        private long NewConversation(DateTime date, long accountId)
        {
            _w.Run("INSERT INTO conversations(code, account_id) VALUES(?, ?)", Ulid.New(date), accountId);
            return _w.LastInsertRowId;
        }

        /// <summary>
        /// Splits are stored with the smaller id first, so one lookup covers both orders.
        /// </summary>
        private bool SplitApart(long a, long b)
        {
            return _w.Scalar("SELECT COUNT(*) FROM conv_splits WHERE a=? AND b=?", Math.Min(a, b), Math.Max(a, b)) > 0;
        }

        private void Merge(long keep, long other)
        {
            // Splits recorded against the conversation going away now hold against the one kept.
            var splitPartners = new List<long>();
            // Example: splits (3, 7) and (7, 9) with Merge(3, 7): 7's partners are 3 and 9, both
            // rows are deleted, and only (3, 9) is added back, since 3 can't be split from itself.
            var q = _w.Prepare("SELECT CASE WHEN a=? THEN b ELSE a END FROM conv_splits WHERE a=? OR b=?", other, other, other);
            while (q.Step()) splitPartners.Add(q.GetLong(0));
            q.Reset();
            _w.Run("DELETE FROM conv_splits WHERE a=? OR b=?", other, other);
            foreach (long c in splitPartners.Where(x => x != keep))
                _w.Run("INSERT OR IGNORE INTO conv_splits(a, b) VALUES(?, ?)", Math.Min(keep, c), Math.Max(keep, c));
            _w.Run("UPDATE messages SET conv_id=? WHERE conv_id=?", keep, other);
            // Both summaries go, since the kept conversation's content changed.
            _w.Run("DELETE FROM summaries WHERE conv_id IN (?, ?)", keep, other);
            _w.Run("DELETE FROM conversations WHERE id=?", other);
            RefreshConversation(keep);
        }

        /// <summary>
        /// Recomputes every derived column from the messages read in date then id order: topic and
        /// group come from the first message, last_date from the last.
        /// </summary>
        private void RefreshConversation(long convId)
        {
            string first = null, last = null, subject = null, group = null;
            int count = 0;
            // bulk starts true and is ANDed with each message, so a single non-bulk message clears
            // it.
            bool attach = false, bulk = true;
            bool personal = false; // a message from the user somewhere in it
            var people = new HashSet<string>();
            var q = _w.Prepare("SELECT date, subject, from_name, from_address, to_list, cc_list, has_attachments, bulk FROM messages WHERE conv_id=? ORDER BY date, id", convId);
            while (q.Step())
            {
                count++;
                var from = new MailAddress(q.GetText(2), q.GetText(3));
                var to = MailAddress.Unpack(q.GetText(4));
                var cc = MailAddress.Unpack(q.GetText(5));
                if (first == null)
                {
                    first = q.GetText(0);
                    subject = q.GetText(1);
                    // The first message sets the conversation's topic and group.
                    group = Grouping.GroupKey(from, to, cc, _me);
                }
                last = q.GetText(0);
                attach = attach || q.GetBool(6);
                bulk = bulk && q.GetBool(7);
                // personal holds when any sender is one of the user's addresses.
                personal |= _me.Contains(from.Key);
                foreach (var a in new[] { from }.Concat(to).Concat(cc))
                    if (a.Key.Length > 0) people.Add(a.Key);
            }
            q.Reset();
            // A conversation with no messages left is removed along with its summary and its splits.
            if (count == 0)
            {
                _w.Run("DELETE FROM summaries WHERE conv_id=?", convId);
                _w.Run("DELETE FROM conv_splits WHERE a=? OR b=?", convId, convId);
                _w.Run("DELETE FROM conversations WHERE id=?", convId);
                return;
            }
            // Example: three bulk messages, one of them from the user, store bulk=0. participants
            // keeps every address, the user's included; BySubject filters the user out when it
            // reads them.
            string cleaned = TextCleaner.CleanTopic(subject);
            // A conversation is bulk when every message in it was bulk and none came from the user.
            _w.Run(@"UPDATE conversations SET topic=?, topic_key=?, first_date=?, last_date=?, message_count=?, has_attachments=?,
                       participants=?, group_key=?, bulk=? WHERE id=?",
                cleaned, cleaned.ToLowerInvariant(), first, last, count, attach, string.Join("\n", people), group ?? "",
                bulk && !personal, convId);
        }

        /// <summary>Refresh after a people change, and within the same change so no other query sees a group the people table no longer agrees with.</summary>
        private void RecomputeGroups()
        {
            // The same ids-first loop as FinishUpgrade; it opens no transaction of its own and
            // runs inside its caller's batch.
            var ids = new List<long>();
            var q = _w.Prepare("SELECT id FROM conversations");
            while (q.Step()) ids.Add(q.GetLong(0));
            q.Reset();
            foreach (long c in ids) RefreshConversation(c);
        }

        /// <summary>
        /// Returns the person for an address, creating person and address rows when the address is
        /// new, and 0 for an empty key.
        /// </summary>
        private long EnsurePerson(MailAddress a, bool fromLine)
        {
            string key = a.Key;
            if (key.Length == 0) return 0;
            // Surrounding quotes are stripped, and a name equal to the address or containing @
            // counts as no name.
            string name = (a.Name ?? "").Trim().Trim('"', '\'').Trim();
            if (name.Equals(key, StringComparison.OrdinalIgnoreCase) || name.Contains("@")) name = "";
            long id = _w.Scalar("SELECT person_id FROM addresses WHERE address=?", key);
            if (id == 0)
            {
                // Colours cycle through 0 to 3 by how many people exist. Example: with 6 people
                // already stored, the new one gets colour 2.
                int colour = (int)(_w.Scalar("SELECT COUNT(*) FROM people") % 4);
                _w.Run("INSERT INTO people(name, colour) VALUES(?, ?)", name, colour);
                id = _w.LastInsertRowId;
                _w.Run("INSERT INTO addresses(address, person_id) VALUES(?, ?)", key, id);
            }
            else if (name.Length > 0)
            {
                // A From-line name replaces a different stored one; a To or Cc name only fills a
                // blank, so names from From lines win over names from recipient lines.
                if (fromLine) _w.Run("UPDATE people SET name=? WHERE id=? AND name<>?", name, id, name);
                else _w.Run("UPDATE people SET name=? WHERE id=? AND name=''", name, id);
            }
            return id;
        }

        /// <summary>
        /// Example: ' &lt;abc@host&gt; ' becomes 'abc@host'; null becomes empty.
        /// </summary>
        private static string CleanId(string id)
        {
            return (id ?? "").Trim().Trim('<', '>').Trim();
        }
        #endregion

        #region Re-cleaning and maintenance

        /// <summary>
        /// Re-run cleaning over what is stored, without re-learning, so what the learner has picked up since
        /// reaches the messages already stored.
        /// </summary>
        public int ReCleanAll()
        {
            // Pages by id in chunks of 500, each committed as its own batch, with the lock
            // released between chunks. Unlike Relearn it passes the stored text as it is, without
            // stripping quotes again.
            int changed = 0;
            long lastId = 0;
            while (true)
            {
                var chunk = new List<Tuple<long, string, string, string>>();
                lock (_wLock)
                {
                    var q = _w.Prepare("SELECT id, from_address, text, removed FROM messages WHERE id>? ORDER BY id LIMIT 500", lastId);
                    while (q.Step()) chunk.Add(Tuple.Create(q.GetLong(0), q.GetText(1), q.GetText(2), q.GetText(3)));
                    q.Reset();
                    if (chunk.Count == 0) break;
                    lastId = chunk[chunk.Count - 1].Item1;
                    Batch(delegate
                    {
                        foreach (var r in chunk)
                        {
                            // Lines removed earlier go back in with the text so they are judged again.
                            string mixed = string.IsNullOrEmpty(r.Item4) ? r.Item3 : r.Item3 + "\n" + r.Item4;
                            bool isMe;
                            string sender = LearnKey(r.Item2, out isMe);
                            string newVisible, newRemoved;
                            _learner.Clean(sender, mixed, isMe, r.Item2, out newVisible, out newRemoved);
                            if (newVisible != r.Item3)
                            {
                                _w.Run("UPDATE messages SET text=?, removed=? WHERE id=?", newVisible, newRemoved, r.Item1);
                                changed++;
                            }
                        }
                    });
                }
            }
            return changed;
        }

        /// <summary>Drop learned lines seen only once, recount each sender's lines and optimise the search index.</summary>
        public void Optimise()
        {
            lock (_wLock)
            {
                _w.Run("DELETE FROM learn_global_line WHERE count < 2");
                _w.Run("DELETE FROM learn_sender_line WHERE count < 2");
                _w.Run("UPDATE learn_sender SET lines = (SELECT COUNT(*) FROM learn_sender_line l WHERE l.sender = learn_sender.sender)");
                _w.Execute("INSERT INTO message_fts(message_fts) VALUES('optimize'); PRAGMA optimize;");
            }
        }

        /// <summary>Record a fetched full-format copy and the attachments it held, replacing the attachments recorded before.</summary>
        public void SetFullDownload(long messageId, string fullPath, IEnumerable<AttachmentRecord> attachments)
        {
            // The attachments are enumerated once, inside the transaction. Setting the attachments
            // column fires the index trigger, so the new names become searchable, and
            // has_attachments follows the new list even when it is empty.
            Batch(delegate
            {
                var list = attachments.ToList();
                _w.Run("DELETE FROM attachments WHERE message_id=?", messageId);
                foreach (var a in list) _w.Run("INSERT INTO attachments(message_id, name, cache_path) VALUES(?,?,?)", messageId, a.Name, a.CachePath);
                _w.Run("UPDATE messages SET full_path=?, attachments=?, has_attachments=? WHERE id=?",
                    fullPath, string.Join("\n", list.Select(a => a.Name)), list.Count > 0, messageId);
            });
        }
        #endregion

        #region Hidden groups

        /// <summary>How many groups the last Groups() call left out as hidden.</summary>
        public int HiddenGroupCount { get; private set; }

        /// <summary>
        /// Rows of kind 'domain' go to the domain set and every other kind to the address set; both
        /// sets are swapped in whole.
        /// </summary>
        private void LoadHidden()
        {
            var emails = new HashSet<string>();
            var domains = new HashSet<string>();
            var q = _w.Prepare("SELECT kind, value FROM hidden");
            while (q.Step()) (q.GetText(0) == "domain" ? domains : emails).Add(q.GetText(1));
            q.Reset();
            _hiddenAddresses = emails;
            _hiddenDomains = domains;
        }

        public List<KeyValuePair<string, string>> HiddenEntries()
        {
            return _hiddenDomains.Select(d => new KeyValuePair<string, string>("domain", d))
                .Concat(_hiddenAddresses.Select(a => new KeyValuePair<string, string>("address", a)))
                .OrderBy(kv => kv.Value, StringComparer.Ordinal).ToList();
        }

        public void Hide(string kind, string value)
        {
            // Values are stored trimmed, without a leading @ and in lower case, and any kind other
            // than 'domain' is stored as 'address'. Example: ' @Example.COM ' hidden as a domain
            // becomes 'example.com'.
            string v = (value ?? "").Trim().TrimStart('@').ToLowerInvariant();
            if (v.Length == 0) return;
            lock (_wLock)
            {
                _w.Run("INSERT OR IGNORE INTO hidden(kind, value) VALUES(?, ?)", kind == "domain" ? "domain" : "address", v);
                LoadHidden();
                Changed();
            }
        }

        public void Unhide(string kind, string value)
        {
            // Matches kind and value exactly as stored, the way HiddenEntries returns them;
            // nothing is normalised here.
            lock (_wLock) { _w.Run("DELETE FROM hidden WHERE kind=? AND value=?", kind, value); LoadHidden(); Changed(); }
        }

        private volatile HashSet<string> _hiddenAddresses = new HashSet<string>();
        private volatile HashSet<string> _hiddenDomains = new HashSet<string>();

        public bool IsHidden(string groupKey)
        {
            var keys = Grouping.Split(groupKey);
            if (keys.Count == 0) return false;
            var adr = _hiddenAddresses; var dom = _hiddenDomains;
            if (adr.Count == 0 && dom.Count == 0) return false;
            // A key without @ gives IndexOf -1, so the whole key is checked against the domains.
            return keys.All(k => adr.Contains(k) || dom.Contains(k.Substring(k.IndexOf('@') + 1)));
        }
        #endregion

        #region Queries

        /// <summary>
        /// Both counts are read on the reader connection under one hold of its lock.
        /// </summary>
        public void Counts(out int conversations, out int messages)
        {
            lock (_rLock)
            {
                conversations = (int)_r.Scalar("SELECT COUNT(*) FROM conversations");
                messages = (int)_r.Scalar("SELECT COUNT(*) FROM messages");
            }
        }

        /// <summary>
        /// Keyed by address; several addresses can point at one person, and each gets its own
        /// entry.
        /// </summary>
        public Dictionary<string, PersonInfo> People()
        {
            var map = new Dictionary<string, PersonInfo>();
            lock (_rLock)
            {
                var q = _r.Prepare("SELECT a.address, p.id, p.name, p.colour, p.is_me FROM addresses a JOIN people p ON p.id = a.person_id");
                while (q.Step())
                    map[q.GetText(0)] = new PersonInfo
                    {
                        Address = q.GetText(0), Id = q.GetLong(1), Name = q.GetText(2), Colour = q.GetInt(3), IsMe = q.GetBool(4)
                    };
                q.Reset();
            }
            return map;
        }
        #endregion

        #region Listing and searching

        /// <summary>
        /// Non-bulk conversations are grouped per account and group key, newest first by their
        /// latest date as stored text; groups that IsHidden rejects are only counted, and the count
        /// is reset at the start of each call.
        /// </summary>
        public List<GroupSummary> Groups()
        {
            var list = new List<GroupSummary>();
            HiddenGroupCount = 0;
            lock (_rLock)
            {
                var q = _r.Prepare(@"SELECT account_id, group_key, MAX(last_date), COUNT(*) FROM conversations WHERE bulk=0
                    GROUP BY account_id, group_key ORDER BY 3 DESC");
                while (q.Step())
                {
                    var g = new GroupSummary
                    {
                        AccountId = q.GetLong(0), Key = q.GetText(1), LastDate = q.GetText(2),
                        ConversationCount = q.GetInt(3)
                    };
                    if (IsHidden(g.Key)) HiddenGroupCount++;
                    else list.Add(g);
                }
                q.Reset();
            }
            return list;
        }

        /// <summary>
        /// Headers and snippets are read under one hold of _rLock; each snippet comes from the
        /// conversation's latest message with a fresh SearchQuery.
        /// </summary>
        public List<ConversationHeader> ConversationsInGroup(long accountId, string groupKey)
        {
            var list = new List<ConversationHeader>();
            lock (_rLock)
            {
                var q = _r.Prepare(@"SELECT id, code, topic, group_key, last_date, message_count, has_attachments, account_id, bulk
                    FROM conversations WHERE account_id=? AND group_key=? AND bulk=0 ORDER BY last_date DESC", accountId, groupKey ?? "");
                while (q.Step()) list.Add(ReadHeader(q));
                q.Reset();
                foreach (var h in list) FillSnippet(h, LatestMessage(h.Id), new SearchQuery());
            }
            return list;
        }

        /// <summary>Bulk conversations for the per-account stream, newest first; hidden ones stay hidden.</summary>
        public List<ConversationHeader> BulkConversations(long accountId)
        {
            // Groups only counts bulk=0 conversations, so bulk ones are listed here per account;
            // their group key still decides whether they are hidden.
            var list = new List<ConversationHeader>();
            lock (_rLock)
            {
                var q = _r.Prepare(@"SELECT id, code, topic, group_key, last_date, message_count, has_attachments, account_id, bulk
                    FROM conversations WHERE account_id=? AND bulk=1 ORDER BY last_date DESC", accountId);
                while (q.Step()) { var h = ReadHeader(q); if (!IsHidden(h.GroupKey)) list.Add(h); }
                q.Reset();
                foreach (var h in list) FillSnippet(h, LatestMessage(h.Id), new SearchQuery());
            }
            return list;
        }

        /// <summary>How many visible bulk conversations each account holds.</summary>
        public Dictionary<long, int> BulkCounts()
        {
            // Counts by the same rules as BulkConversations, one entry per account that has at
            // least one visible bulk conversation.
            var counts = new Dictionary<long, int>();
            lock (_rLock)
            {
                var q = _r.Prepare("SELECT account_id, group_key FROM conversations WHERE bulk=1");
                while (q.Step()) if (!IsHidden(q.GetText(1))) { int n; counts[q.GetLong(0)] = (counts.TryGetValue(q.GetLong(0), out n) ? n : 0) + 1; }
                q.Reset();
            }
            return counts;
        }

        /// <summary>
        /// Search at the message level and rank conversations by their best message, the number of matching
        /// messages and how recent they are.
        /// </summary>
        public List<ConversationHeader> Search(SearchQuery q, int max)
        {
            lock (_rLock)
            {
                // A null match means the query has nothing to search for.
                string match = q.ToFtsMatch();
                if (match == null) return new List<ConversationHeader>();

                var scores = new Dictionary<long, double>();
                var perConv = new Dictionary<long, List<long>>();
                // The bm25 weights follow the index columns: subject 6, text 1, sender 3,
                // recipients 1, attachments 2. bm25 is lower for better matches, so ascending
                // order brings each conversation's best message first; that first row sets the
                // score, negated so higher is better. At most 5000 message hits are read.
                var hits = _r.Prepare(@"SELECT m.id, m.conv_id, bm25(message_fts, 6.0, 1.0, 3.0, 1.0, 2.0) AS r
                    FROM message_fts JOIN messages m ON m.id = message_fts.rowid
                    WHERE message_fts MATCH ? ORDER BY r LIMIT 5000", match);
                try
                {
                    while (hits.Step())
                    {
                        long msg = hits.GetLong(0), conv = hits.GetLong(1);
                        List<long> ids;
                        if (!perConv.TryGetValue(conv, out ids)) { perConv[conv] = ids = new List<long>(); scores[conv] = -hits.GetDouble(2); }
                        ids.Add(msg);
                    }
                }
                catch (SqliteException) { hits.Reset(); return new List<ConversationHeader>(); } // punctuation that slipped past the query parser
                hits.Reset();
                if (perConv.Count == 0) return new List<ConversationHeader>();

                var result = new List<ConversationHeader>();
                var convIds = perConv.Keys.ToList();
                // Conversation ids go into IN lists 400 at a time, and hidden groups drop out
                // here.
                for (int i = 0; i < convIds.Count; i += 400)
                {
                    var st = _r.Prepare("SELECT id, code, topic, group_key, last_date, message_count, has_attachments, account_id, bulk FROM conversations WHERE id IN (" +
                        string.Join(",", convIds.Skip(i).Take(400)) + ")");
                    while (st.Step()) { var h = ReadHeader(st); if (!IsHidden(h.GroupKey)) result.Add(h); }
                    st.Reset();
                }
                var now = DateTime.Now;
                // Example: a best bm25 of -3.2 gives 12.8, four matching messages add 2.0 (ten or
                // more add 5.0), and SearchText.Recency adds a value for the last date.
                foreach (var h in result)
                    h.Score = 4.0 * scores[h.Id] + Math.Min(perConv[h.Id].Count, 10) * 0.5 + SearchText.Recency(h.LastDateValue, now);
                var top = result.OrderByDescending(h => h.Score).ThenByDescending(h => h.LastDate, StringComparer.Ordinal).Take(max).ToList();
                // The snippet comes from the latest of the matching messages, judged over the
                // first 500 of them, and is built with the query.
                foreach (var h in top) FillSnippet(h, LatestOf(perConv[h.Id]), q);
                return top;
            }
        }

        private static ConversationHeader ReadHeader(SqliteStatement st)
        {
            return new ConversationHeader
            {
                Id = st.GetLong(0), Code = st.GetText(1), Topic = st.GetText(2), GroupKey = st.GetText(3),
                LastDate = st.GetText(4), MessageCount = st.GetInt(5), HasAttachments = st.GetBool(6), AccountId = st.GetLong(7),
                IsBulk = st.GetBool(8)
            };
        }

        /// <summary>
        /// Latest by date and then id, the same order the conversation is read in.
        /// </summary>
        private long LatestMessage(long convId)
        {
            return _r.Scalar("SELECT id FROM messages WHERE conv_id=? ORDER BY date DESC, id DESC LIMIT 1", convId);
        }

        private long LatestOf(List<long> ids)
        {
            return _r.Scalar("SELECT id FROM messages WHERE id IN (" + string.Join(",", ids.Take(500)) + ") ORDER BY date DESC, id DESC LIMIT 1");
        }

        private void FillSnippet(ConversationHeader h, long messageId, SearchQuery q)
        {
            var st = _r.Prepare("SELECT text, from_address FROM messages WHERE id=?", messageId);
            if (st.Step()) { h.Snippet = SearchText.Snippet(st.GetText(0), q); h.SnippetFrom = st.GetText(1); }
            st.Reset();
        }
        #endregion

        #region Loading conversations

        public ConversationDetail LoadConversation(long convId)
        {
            // MyAddresses is copied before taking _rLock, so FromMe is judged against one set;
            // null comes back when the conversation row is gone.
            var me = MyAddresses;
            lock (_rLock)
            {
                var head = _r.Prepare("SELECT code, topic, group_key, account_id FROM conversations WHERE id=?", convId);
                if (!head.Step()) { head.Reset(); return null; }
                var detail = new ConversationDetail { Id = convId, Code = head.GetText(0), Topic = head.GetText(1), GroupKey = head.GetText(2), AccountId = head.GetLong(3) };
                head.Reset();

                var q = _r.Prepare(@"SELECT id, account_id, source_ref, imid, date, from_name, from_address, to_list, cc_list, folder_path,
                                         subject, text, removed, has_attachments, full_path
                                  FROM messages WHERE conv_id=? ORDER BY date, id", convId);
                var byId = new Dictionary<long, MessageDetail>();
                while (q.Step())
                {
                    var m = new MessageDetail
                    {
                        Id = q.GetLong(0), AccountId = q.GetLong(1), SourceRef = q.GetText(2), InternetMessageId = q.GetText(3),
                        Date = q.GetText(4), From = new MailAddress(q.GetText(5), q.GetText(6)),
                        To = MailAddress.Unpack(q.GetText(7)), Cc = MailAddress.Unpack(q.GetText(8)), FolderPath = q.GetText(9),
                        Subject = q.GetText(10), Text = q.GetText(11), Removed = q.GetText(12),
                        HasAttachments = q.GetBool(13), FullPath = q.IsNull(14) ? null : q.GetText(14)
                    };
                    m.FromMe = me.Contains(m.From.Key);
                    detail.Messages.Add(m);
                    byId[m.Id] = m;
                }
                q.Reset();

                // Attachments for the whole conversation come in one query and attach to their
                // messages through byId, in insertion order.
                var at = _r.Prepare("SELECT a.message_id, a.name, a.cache_path FROM attachments a JOIN messages m ON m.id = a.message_id WHERE m.conv_id=? ORDER BY a.id", convId);
                while (at.Step())
                {
                    MessageDetail m;
                    if (byId.TryGetValue(at.GetLong(0), out m))
                        m.Attachments.Add(new AttachmentRecord { Name = at.GetText(1), CachePath = at.IsNull(2) ? null : at.GetText(2) });
                }
                at.Reset();
                // Read under the lock already held, which is why the unlocked variant exists.
                detail.Summary = GetSummaryUnlocked(convId);
                return detail;
            }
        }

        private SummaryRecord GetSummaryUnlocked(long convId)
        {
            var q = _r.Prepare("SELECT provider, model, text, created, message_count FROM summaries WHERE conv_id=?", convId);
            SummaryRecord s = null;
            if (q.Step()) s = new SummaryRecord { Provider = q.GetText(0), Model = q.GetText(1), Text = q.GetText(2), Created = q.GetText(3), MessageCount = q.GetInt(4) };
            q.Reset();
            return s;
        }
        #endregion

        #region Splitting and merging

        public void MergeConversations(long sourceId, long targetId)
        {
            if (sourceId == targetId) return;
            Batch(delegate
            {
                // An account id of 0 stands for a conversation that isn't there; throwing inside
                // Batch rolls back and the exception reaches the caller.
                long sa = _w.Scalar("SELECT account_id FROM conversations WHERE id=?", sourceId);
                long ta = _w.Scalar("SELECT account_id FROM conversations WHERE id=?", targetId);
                if (sa == 0 || ta == 0) throw new InvalidOperationException("That conversation no longer exists.");
                if (sa != ta) throw new InvalidOperationException("Conversations from different accounts can't be merged.");
                // Any split recorded between the two is removed, since the user is joining them
                // now.
                _w.Run("DELETE FROM conv_splits WHERE a=? AND b=?", Math.Min(sourceId, targetId), Math.Max(sourceId, targetId));
                // Being put together is a decision too: later rethreading leaves merged conversations alone.
                _w.Run("UPDATE messages SET joined='merge' WHERE conv_id=?", sourceId);
                Merge(targetId, sourceId); // refreshes the combined conversation and deletes the empty source
            });
        }

        /// <summary>Move messageId and everything after it, in date order, into a new conversation.</summary>
        public long SplitConversation(long convId, long fromMessageId)
        {
            // Example: messages 11, 12, 13, 14 in date order split at 13 move 13 and 14 to a new
            // conversation dated by 13, and the pair is recorded as split. Splitting at 11, or at
            // an id not in the list, throws inside the batch and changes nothing.
            long created = 0;
            Batch(delegate
            {
                var ordered = new List<long>();
                var q = _w.Prepare("SELECT id FROM messages WHERE conv_id=? ORDER BY date, id", convId);
                while (q.Step()) ordered.Add(q.GetLong(0));
                q.Reset();
                int at = ordered.IndexOf(fromMessageId);
                if (at < 0) throw new InvalidOperationException("That email isn't in this conversation.");
                if (at == 0) throw new InvalidOperationException("That's already the first email of the conversation.");
                long accountId = _w.Scalar("SELECT account_id FROM conversations WHERE id=?", convId);
                string date = _w.ScalarText("SELECT date FROM messages WHERE id=?", fromMessageId);
                created = NewConversation(Dates.Parse(date), accountId);
                foreach (long id in ordered.Skip(at))
                    _w.Run("UPDATE messages SET conv_id=? WHERE id=?", created, id);
                // Remember the split so later messages joining this topic don't glue them right back together.
                _w.Run("INSERT OR IGNORE INTO conv_splits(a, b) VALUES(?, ?)", Math.Min(convId, created), Math.Max(convId, created));
                // Only the original's summary is dropped; the new conversation starts without one.
                _w.Run("DELETE FROM summaries WHERE conv_id=?", convId);
                RefreshConversation(convId);
                RefreshConversation(created);
            });
            return created;
        }

        /// <summary>Which conversation an account's copy of a message is now in, or 0 if the app no longer holds it.</summary>
        public long ConversationOf(long accountId, string internetMessageId)
        {
            // Trims the id the way CleanId does, so callers may pass it with angle brackets.
            lock (_rLock)
                return _r.Scalar("SELECT conv_id FROM messages WHERE account_id=? AND imid=?", accountId, (internetMessageId ?? "").Trim().Trim('<', '>'));
        }

        /// <summary>One conversation's header, or null when there isn't one.</summary>
        public ConversationHeader Header(long convId)
        {
            lock (_rLock)
            {
                var q = _r.Prepare(@"SELECT id, code, topic, group_key, last_date, message_count, has_attachments, account_id, bulk
                    FROM conversations WHERE id=?", convId);
                ConversationHeader h = q.Step() ? ReadHeader(q) : null;
                q.Reset();
                return h;
            }
        }

        /// <summary>Why a conversation is one conversation. Read only, so it can run beside the app working.</summary>
        public ConversationInspection Inspect(long convId)
        {
            var me = MyAddresses;
            lock (_rLock)
            {
                var head = _r.Prepare("SELECT code, topic, bulk FROM conversations WHERE id=?", convId);
                if (!head.Step()) { head.Reset(); return null; }
                string code = head.GetText(0), topic = head.GetText(1);
                bool bulk = head.GetBool(2);
                head.Reset();
                // Unlike Rethread, which reads through the writer, this reads through _r, and it
                // also lists the topics of conversations split from this one.
                var rows = InspectorRows(_r, convId);
                var splitOff = new List<string>();
                head = _r.Prepare(@"SELECT c.topic FROM conv_splits s JOIN conversations c ON c.id = CASE WHEN s.a=? THEN s.b ELSE s.a END
                                  WHERE s.a=? OR s.b=?", convId, convId, convId);
                while (head.Step()) splitOff.Add(head.GetText(0));
                head.Reset();
                return ConversationInspector.Explain(convId, code, topic, bulk, rows, splitOff, me, SubjectWindowDays);
            }
        }

        /// <summary>
        /// Reads through whichever connection the caller holds the lock for; rows come in date then
        /// id order, the order Rethread indexes the inspector's result by, and references attach
        /// through byId.
        /// </summary>
        private static List<ConversationInspector.Row> InspectorRows(SqliteDb db, long convId)
        {
            var rows = new List<ConversationInspector.Row>();
            var byId = new Dictionary<long, ConversationInspector.Row>();
            var q = db.Prepare(@"SELECT id, imid, in_reply_to, source_thread, date, subject, folder_path, joined, from_name, from_address, to_list, cc_list, bulk
                                              FROM messages WHERE conv_id=? ORDER BY date, id", convId);
            while (q.Step())
            {
                var r = new ConversationInspector.Row
                {
                    Id = q.GetLong(0), Imid = q.GetText(1), InReplyTo = q.GetText(2), SourceThread = q.GetText(3),
                    Date = q.GetText(4), Subject = q.GetText(5), FolderPath = q.GetText(6), Joined = q.GetText(7),
                    From = new MailAddress(q.GetText(8), q.GetText(9)),
                    To = MailAddress.Unpack(q.GetText(10)), Cc = MailAddress.Unpack(q.GetText(11)), Bulk = q.GetBool(12)
                };
                rows.Add(r);
                byId[r.Id] = r;
            }
            q.Reset();
            q = db.Prepare("SELECT r.message_id, r.ref FROM message_refs r JOIN messages m ON m.id = r.message_id WHERE m.conv_id=?", convId);
            while (q.Step())
            {
                ConversationInspector.Row r;
                if (byId.TryGetValue(q.GetLong(0), out r)) r.Refs.Add(q.GetText(1));
            }
            q.Reset();
            return rows;
        }

        /// <summary>Unified conversation list for the panel: one account's search results, or its most recent conversations.</summary>
        public List<ConversationHeader> ConversationsForAccount(long accountId, string text, int max)
        {
            // Search ranks across every account, so three times max are fetched before keeping
            // this account's and trimming to max. With no search text the latest conversations
            // come back by last date, bulk ones included, without snippets.
            var q = SearchQuery.Parse(text);
            if (!q.IsEmpty)
                return Search(q, max * 3).Where(h => h.AccountId == accountId).Take(max).ToList();
            var list = new List<ConversationHeader>();
            lock (_rLock)
            {
                var s = _r.Prepare(@"SELECT id, code, topic, group_key, last_date, message_count, has_attachments, account_id, bulk
                    FROM conversations WHERE account_id=? ORDER BY last_date DESC LIMIT ?", accountId, max);
                while (s.Step()) list.Add(ReadHeader(s));
                s.Reset();
            }
            return list;
        }
        #endregion

        #region Summaries

        /// <summary>
        /// An upsert keyed by conversation, stamped with the current time and the message count the
        /// caller passes.
        /// </summary>
        public void SaveSummary(long convId, string provider, string model, string text, int messageCount)
        {
            lock (_wLock)
            {
                _w.Run(@"INSERT INTO summaries(conv_id, provider, model, text, created, message_count) VALUES(?,?,?,?,?,?)
                         ON CONFLICT(conv_id) DO UPDATE SET provider=excluded.provider, model=excluded.model, text=excluded.text,
                         created=excluded.created, message_count=excluded.message_count",
                    convId, provider ?? "", model ?? "", text ?? "", Dates.Format(DateTime.Now), messageCount);
                Changed();
            }
        }

        public SummaryRecord GetSummary(long convId)
        {
            lock (_rLock) return GetSummaryUnlocked(convId);
        }
        #endregion

        #region Scoring adapters

        /// <summary>
        /// Sender and line keys are stored as Hash64 values, so the learn_* tables hold integers
        /// rather than text; these adapters run on _w without taking a lock of their own.
        /// </summary>
        int ILearnerCounts.SenderMessages(string sender)
        {
            return (int)_w.Scalar("SELECT messages FROM learn_sender WHERE sender=?", ConversationStore.Hash64(sender));
        }

        void ILearnerCounts.AddSenderMessage(string sender)
        {
            _w.Run(@"INSERT INTO learn_sender(sender, messages, lines) VALUES(?, 1, 0)
                     ON CONFLICT(sender) DO UPDATE SET messages = messages + 1", ConversationStore.Hash64(sender));
        }

        int ILearnerCounts.SenderLine(string sender, string key)
        {
            return (int)_w.Scalar("SELECT count FROM learn_sender_line WHERE sender=? AND line=?", ConversationStore.Hash64(sender), ConversationStore.Hash64(key));
        }

        /// <summary>
        /// An existing line is incremented first; only when no row changed is a new line inserted,
        /// and then only while the sender's line count is under maxLines. The lines update does
        /// nothing when learn_sender has no row for the sender.
        /// </summary>
        void ILearnerCounts.BumpSenderLine(string sender, string key, int maxLines)
        {
            long s = ConversationStore.Hash64(sender), l = ConversationStore.Hash64(key);
            _w.Run("UPDATE learn_sender_line SET count = count + 1 WHERE sender=? AND line=?", s, l);
            if (_w.Changes > 0) return;
            if (_w.Scalar("SELECT lines FROM learn_sender WHERE sender=?", s) >= maxLines) return;
            _w.Run("INSERT INTO learn_sender_line(sender, line, count) VALUES(?, ?, 1)", s, l);
            _w.Run("UPDATE learn_sender SET lines = lines + 1 WHERE sender=?", s);
        }

        /// <summary>
        /// senders is the number of non-empty entries in the stored newline list; a line not stored
        /// reports zero for both.
        /// </summary>
        void ILearnerCounts.GlobalLine(string key, out int count, out int senders)
        {
            var st = _w.Prepare("SELECT count, senders FROM learn_global_line WHERE line=?", ConversationStore.Hash64(key));
            if (st.Step())
            {
                count = st.GetInt(0);
                senders = (st.GetText(1) ?? "").Split('\n').Count(s => s.Length > 0);
            }
            else { count = 0; senders = 0; }
            st.Reset();
        }

        /// <summary>
        /// senders holds hex hashes of up to maxSenders distinct senders, and count goes up on
        /// every call, even once the list is full. Example: with maxSenders 3 and three listed, a
        /// fourth sender adds 1 to count but isn't listed, so GlobalLine still reports 3 senders.
        /// </summary>
        void ILearnerCounts.BumpGlobalLine(string key, string sender, int maxSenders)
        {
            long l = ConversationStore.Hash64(key);
            string s = ConversationStore.Hash64(sender).ToString("x");
            var q = _w.Prepare("SELECT senders FROM learn_global_line WHERE line=?", l);
            if (!q.Step())
            {
                q.Reset();
                _w.Run("INSERT INTO learn_global_line(line, count, senders) VALUES(?, 1, ?)", l, s);
                return;
            }
            var known = (q.GetText(0) ?? "").Split('\n').Where(x => x.Length > 0).ToList();
            q.Reset();
            if (known.Count < maxSenders && !known.Contains(s)) known.Add(s);
            _w.Run("UPDATE learn_global_line SET count = count + 1, senders=? WHERE line=?", string.Join("\n", known), l);
        }
        #endregion
        public void Dispose()
        {
            lock (_wLock) lock (_rLock)
            {
                try { _w.Execute("PRAGMA optimize;"); } catch (Exception) { }
                _r.Dispose();
                _w.Dispose();
            }
        }

        /// <summary>
        /// Everything about a conversation that affects whether an arriving email joins it by subject: who
        /// else takes part, whether it is bulk, <c>Mine</c> for when the user wrote and <c>Others</c> for when
        /// anyone else did.
        /// </summary>
        private sealed class SubjectConversation
        {
            public bool Bulk;
            /// <summary>
            /// Filled without the user's addresses by both SubjectSideOf and BySubject, matching
            /// SubjectEmail.People.
            /// </summary>
            public HashSet<string> People = new HashSet<string>();
            /// <summary>
            /// Message dates; SubjectJoins measures an email against the side it didn't come from.
            /// </summary>
            public List<DateTime> Mine = new List<DateTime>(), Others = new List<DateTime>();
        }

        /// <summary>What an arriving email contributes to the subject test.</summary>
        private sealed class SubjectEmail
        {
            /// <summary>
            /// Date is measured in days against the conversation's dates; FromMe picks which side
            /// it is measured against.
            /// </summary>
            public DateTime Date;
            public bool FromMe, Bulk;
            public HashSet<string> People;
        }
    }
}
