using System;
using System.Collections.Generic;
using System.Linq;

namespace ThreadWeaver.Core
{
    /// <summary>
    /// Explains, in ordinary language, how each email came to be in a conversation:
    /// pointing at the exact email it joined through and saying how.
    /// </summary>
    public sealed class EmailInspection
    {
        public long         MessageId        { get; set; }
        public string       Date             { get; set; }
        public MailAddress  From             { get; set; }
        public List<MailAddress> To          { get; set; } = new List<MailAddress>();
        public List<MailAddress> Cc          { get; set; } = new List<MailAddress>();
        public bool         FromMe           { get; set; }
        public string       Subject          { get; set; }
        public JoinKind     Kind             { get; set; }
        public string       Reason           { get; set; }
        // The email it was joined through, and the threading data it carries.
        public long         LinkedMessageId  { get; set; }
        public string       InternetMessageId{ get; set; }
        public string       InReplyTo        { get; set; }
        public List<string> References       { get; set; } = new List<string>();
        public string       SourceThread     { get; set; }
        public string       FolderPath       { get; set; }
    }

    /// <summary>A conversation, and the story of each email's place in it.</summary>
    public sealed class ConversationInspection
    {
        public long ConversationId { get; set; }
        public string Code { get; set; }

        /// <summary>What the conversation is called, rather than an unexplained id.</summary>
        public string Topic { get; set; }
        public string          Placement { get; set; }
        public List<string>    Notes     { get; set; } = new List<string>();
        public List<EmailInspection> Emails { get; set; } = new List<EmailInspection>();
    }

    public static class ConversationInspector
    {
        /// <summary>
        /// One joined email, read off the message's own columns rather than the
        /// materialised record so that a trace doesn't have to load every body
        /// in the chain just to see how two emails attach.
        /// </summary>
        public sealed class Row
        {
            public long Id;
            public string Imid, InReplyTo, SourceThread;
            public string Date, Subject;
            public string FolderPath;
            public string Joined;
            public bool Bulk;

            public MailAddress From;
            public List<MailAddress> To = new List<MailAddress>(), Cc = new List<MailAddress>();
            public List<string> Refs = new List<string>();
        }

        /// <summary>
        /// `subjectWindowDays` is passed in rather than read from the options: this is
        /// supposed to be able to explain an older conversation than the options currently
        /// in force.
        /// </summary>
        public static ConversationInspection Explain(long convId, string code, string topic,
                                               bool bulk,
                                               List<Row> rows,
                                               List<string> splitFromTopics,
                                               ICollection<string> me,
                                               int subjectWindowDays)
        {
            var inspection = new ConversationInspection { ConversationId = convId, Code = code, Topic = topic };
            // With no rows the inspection carries only the id, code and topic; Placement stays
            // null.
            if (rows.Count == 0) return inspection;

            // Placement is worked out from rows[0], taken as the earliest email.
            inspection.Placement = Placement(rows[0], me);

            if (bulk) inspection.Notes.Add(
                "It's in Newsletters & notifications: every email in it looks automated (mailing-list or bulk headers, or a no-reply-style sender) and you never wrote in it.");

            foreach (var other in splitFromTopics)
                inspection.Notes.Add(
                    "You split it apart from “" + other + "”, so the two are never joined again automatically.");

            // Lookups are built once rather than searched per message: on a big conversation
            // the per-message scan of every other message made this quadratic.
            var byImid = new Dictionary<string, Row>(StringComparer.OrdinalIgnoreCase);
            // When two rows share a message id the first one kept wins the lookup.
            foreach (var r in rows)
                if (!string.IsNullOrEmpty(r.Imid) && !byImid.ContainsKey(r.Imid)) byImid[r.Imid] = r;
            // Used only to pick the wording for an email no rule explains.
            bool anyMerged = rows.Any(r => r.Joined == "merge");

            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                var e = new EmailInspection
                {
                    MessageId = r.Id, Date = r.Date, From = r.From,
                    FromMe = me.Contains(r.From.Key), Subject = r.Subject,
                    InternetMessageId = r.Imid, InReplyTo = r.InReplyTo,
                    References = r.Refs, SourceThread = r.SourceThread,
                    FolderPath = r.FolderPath, To = r.To, Cc = r.Cc
                };
                Explain(e, r, i, rows, byImid, anyMerged, me, subjectWindowDays);
                inspection.Emails.Add(e);
            }
            return inspection;
        }

        static void Explain(EmailInspection e, Row r, int index,
                            List<Row> rows,
                            Dictionary<string, Row> byImid, bool anyMerged,
                            ICollection<string> me, int windowDays)
        {
            // The first row is the starting point by definition and needs no link.
            if (index == 0)
            {
                e.Kind = JoinKind.Start;
                e.Reason = "Started the conversation.";
                return;
            }

            // 1. An explicit reply link. Strongest: it names the exact email it answers.
            if (!string.IsNullOrEmpty(r.InReplyTo) && byImid.TryGetValue(r.InReplyTo, out var parent) && !ReferenceEquals(parent, r))
            { Linked(e, parent, "A reply to ", me); return; }

            // The most recent reference that actually resolves to an email in this
            // conversation.
            var refHit = r.Refs
                .Select(x => byImid.TryGetValue(x, out var p) ? p : null)
                .Where(p => p != null && !ReferenceEquals(p, r))
                .LastOrDefault();
            if (refHit != null) { Linked(e, refHit, "Refers back to ", me); return; }

            // Another email in the conversation that replies to or refers back to this one.
            var child = rows.FirstOrDefault(o => !ReferenceEquals(o, r) && !string.IsNullOrEmpty(r.Imid) &&
                (string.Equals(o.InReplyTo, r.Imid, StringComparison.OrdinalIgnoreCase) ||
                 o.Refs.Contains(r.Imid, StringComparer.OrdinalIgnoreCase)));
            if (child != null)
            {
                e.Kind = JoinKind.Linked;
                e.LinkedMessageId = child.Id;
                var who = Describe(child, me);
                // Describe always begins with "your" or a name, so capitalising its first
                // character is safe.
                e.Reason = char.ToUpperInvariant(who[0]) + who.Substring(1) + " is a reply to this one.";
                return;
            }

            // 2. The same thread at the mail service.
            if (!string.IsNullOrEmpty(r.SourceThread))
            {
                // The first other row on the same thread is named, not the nearest.
                var other = rows.FirstOrDefault(o => !ReferenceEquals(o, r) && o.SourceThread == r.SourceThread);
                if (other != null) { Linked(e, other, "In the same " + ThreadSourceName(r.SourceThread) + " as ", me); return; }
            }

            // 3. A merge the user did by hand.
            if (r.Joined == "merge")
            { e.Kind = JoinKind.Manual; e.Reason = "You merged it in by hand."; return; }

            // 4. Subject + shared participant, the weakest join. Compare the *cleaned*
            //    subject, as the store does.
            var topic = TextCleaner.CleanTopic(r.Subject).ToLowerInvariant();
            var when = Dates.Parse(r.Date);
            // Your own addresses are excluded, so sharing only yourself never justifies a subject
            // join.
            var others = new HashSet<string>(People(r).Where(k => !me.Contains(k)));

            // Only earlier rows are searched, nearest first, so the link names the closest prior
            // email.
            foreach (var o in rows.Take(index).Reverse())
            {
                if (TextCleaner.CleanTopic(o.Subject).ToLowerInvariant() != topic) continue;
                // Same generic-topic guard as the store: without it the inspector would
                // explain an "everything" conversation the classifier never built.
                if (Grouping.IsGenericTopic(topic)) continue;
                // Compared in absolute days either side; with a 14-day window, emails 15 days
                // apart do not join.
                if (Math.Abs((when - Dates.Parse(o.Date)).TotalDays) > windowDays) continue;

                var shared = People(o).FirstOrDefault(others.Contains);
                if (shared == null) continue;

                e.Kind = JoinKind.Subject;
                e.LinkedMessageId = o.Id;
                // The shared key was found among o's people, so First always succeeds.
                var them = new[] { o.From }.Concat(o.To).Concat(o.Cc).Concat(new[] { r.From }).Concat(r.To).Concat(r.Cc)
                                           .First(a => a != null && a.Key == shared);
                e.Reason = "Only the same subject as " + Describe(o, me) +
                           ", and both involve " + Name(them) + ". No reply link, so this is the weakest kind of join.";
                return;
            }

            e.Kind = JoinKind.Unexplained;
            e.Reason = anyMerged
                ? "No link to the other emails: it came in with a merge you did by hand."
                : "No link to the other emails. It was probably merged in by hand before ThreadWeaver recorded merges, or joined through an email that's since been removed.";
        }

        static void Linked(EmailInspection e, Row other, string prefix, ICollection<string> me)
        {
            e.Kind = JoinKind.Linked;
            e.LinkedMessageId = other.Id;
            e.Reason = prefix + Describe(other, me) + ".";
        }

        /// <summary>
        /// Where a conversation would be archived to, in plain words, above all *why a group
        /// and not one person*.
        /// </summary>
        static string Placement(Row first, ICollection<string> me)
        {
            var when = Dates.Parse(first.Date).ToString("d MMM yyyy");

            // Everybody except the mailbox's owner on the first email's From and To; the
            // CC'd people only when nobody else is there.
            var fromMe    = me.Contains(first.From.Key);
            // Addresses with an empty key are skipped, as they name nobody.
            var toPeople  = first.To.Where(a => a.Key.Length > 0 && !me.Contains(a.Key)).ToList();
            var ccPeople  = first.Cc.Where(a => a.Key.Length > 0 && !me.Contains(a.Key)).ToList();

            var people = new List<MailAddress>();
            if (!fromMe && first.From.Key.Length > 0) people.Add(first.From);
            people.AddRange(toPeople);
            var onlyCc = false;
            // CC'd people are used only when From and To give nobody else.
            if (people.Count == 0 && ccPeople.Count > 0) { people.AddRange(ccPeople); onlyCc = true; }
            // One person appearing in both From and To is listed once, keeping the first
            // occurrence.
            people = people.GroupBy(a => a.Key).Select(g => g.First()).ToList();

            var start = "Its first email (" + when + ") was " +
                        (fromMe ? "from you" : "from " + Name(first.From)) +
                        (toPeople.Count > 0 ? " to " + Names(toPeople) : fromMe ? "" : " to you") + ".";

            if (people.Count == 0)
                return start + " That's only between your own addresses, so it's under Notes to self.";

            var whom = people.Count == 1 ? "under " + Name(people[0]) : "under the group " + Names(people);

            if (onlyCc)
                return start + " Nobody else was on From or To, so it's " + whom + ", who were CC'd.";

            var text = start + " So it's " + whom + ": the people on From and To of the first email, apart from you.";
            // Only CC'd people not already counted are mentioned as not counting.
            var ccd = ccPeople.Where(c => people.All(p => p.Key != c.Key)).ToList();
            if (ccd.Count > 0)
                text += " " + Names(ccd) + (ccd.Count == 1 ? " was" : " were") + " only CC'd, which doesn't count.";
            return text;
        }

        static IEnumerable<string> People(Row r) =>
            new[] { r.From }.Concat(r.To).Concat(r.Cc).Where(a => a != null && a.Key.Length > 0).Select(a => a.Key);

        static string Describe(Row r, ICollection<string> me)
        {
            var who = me.Contains(r.From.Key) ? "your" : Name(r.From) + "’s";
            return who + " email of " + Dates.Parse(r.Date).ToString("d MMM yyyy HH:mm");
        }

        static string Name(MailAddress a)
        {
            // Quotes around display names are dropped; a name containing '@' is an address, so the
            // key is shown instead.
            var n = (a?.Name ?? "").Trim().Trim('"', '\'').Trim();
            return n.Length > 0 && !n.Contains("@") ? n : (a?.Key ?? "");
        }
        static string Names(List<MailAddress> list)
        {
            var names = list.Select(Name).ToList();
            // Three names read "A, B and C"; one is returned alone, none gives an empty string.
            return names.Count > 1 ? string.Join(", ", names.Take(names.Count - 1)) + " and " + names.Last() : string.Join("", names);
        }
        // Where a thread id came from, by its prefix, for the reason's prose.
        static string ThreadSourceName(string thread)
        {
            if (thread.StartsWith("gm:"))    return "Gmail thread";
            if (thread.StartsWith("graph:")) return "Microsoft 365 / Outlook.com conversation";
            if (thread.StartsWith("ti:"))    return "Outlook conversation";
            return "mail thread";
        }
    }
}
