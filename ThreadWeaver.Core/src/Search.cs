using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ThreadWeaver.Core
{
    /// <summary>A search as typed: bare words (AND), "whole phrases" (AND), and optionally where it's
    /// from. FTS5's own MATCH syntax is awkward to get right from free-typed text, so we parse it
    /// ourselves.</summary>
    public sealed class SearchQuery
    {
        public List<string> Terms { get; private set; }     // lower-cased bare words
        public List<string> Phrases { get; private set; }   // lower-cased, space-collapsed
        public string From { get; set; }                     // a sender's name or address, or empty

        public SearchQuery() { Terms = new List<string>(); Phrases = new List<string>(); }

        public bool IsEmpty { get { return Terms.Count == 0 && Phrases.Count == 0 && string.IsNullOrEmpty(From); } }

        private static readonly Regex TokenRx = new Regex(@"[\p{L}\p{N}]+", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public static SearchQuery Parse(string text)
        {
            SearchQuery q = new SearchQuery();

            // Takes the from: filter out before phrases are read, so a quoted sender isn't also
            // taken as a phrase. A later from: overwrites an earlier one; from:"" falls back to
            // group 3, which is empty.
            string rest = Regex.Replace(text ?? "", @"\bfrom:(""([^""]*)""|(\S+))", delegate (Match m)
            {
                q.From = (m.Groups[2].Success && m.Groups[2].Length > 0 ? m.Groups[2].Value : m.Groups[3].Value).Trim();
                return " ";
            }, RegexOptions.IgnoreCase);

            // The closing quote is optional, so an unterminated phrase runs to the end of the
            // text.
            rest = Regex.Replace(rest, "\"([^\"]+)\"?", delegate (Match m)
            {
                string p = Regex.Replace(m.Groups[1].Value.Trim().ToLowerInvariant(), @"\s+", " ");
                if (p.Length > 0) { q.Phrases.Add(p); }
                return " ";
            });

            foreach (string t in Tokenise(rest))
            {
                // Duplicate words are dropped but first-seen order is kept.
                if (!q.Terms.Contains(t)) { q.Terms.Add(t); }
            }
            return q;
        }

        /// <summary>Words we can match: runs of letters or digits, lower-cased. Two letters or more —
        /// one-character terms match nearly everything and are slow.</summary>
        public static IEnumerable<string> Tokenise(string text)
        {
            foreach (Match m in TokenRx.Matches(text ?? ""))
            {
                string w = m.Value.ToLowerInvariant();
                if (w.Length >= 2) { yield return w; }
            }
        }

        /// <summary>The corresponding FTS5 MATCH expression, or null if there's nothing to search for.</summary>
        public string ToFtsMatch()
        {
            List<string> parts = new List<string>();
            // Each bare word is a prefix match, so "meet" also finds "meeting".
            foreach (string t in Terms) { parts.Add(Quote(t) + "*"); }
            foreach (string p in Phrases)
            {
                // Phrase words are tokenised without the two-letter minimum, so single letters
                // inside a phrase are kept.
                List<string> words = TokenRx.Matches(p).Cast<Match>().Select(m => m.Value.ToLowerInvariant()).ToList();
                if (words.Count > 0) { parts.Add(Quote(string.Join(" ", words))); }
            }
            if (!string.IsNullOrEmpty(From))
            {
                // Restrict to the sender column. Words ANDed within, so a sender given as two words
                // has to contain both of them (in any order).
                List<string> who = TokenRx.Matches(From).Cast<Match>().Select(m => m.Value.ToLowerInvariant()).ToList();
                if (who.Count > 0) { parts.Add("sender : (" + string.Join(" AND ", who.Select(w => Quote(w) + "*")) + ")"); }
            }
            return parts.Count == 0 ? null : string.Join(" AND ", parts);
        }

        /// <summary>
        /// Doubling embedded quotes keeps user text from being read as FTS5 operators.
        /// </summary>
        private static string Quote(string s) { return "\"" + s.Replace("\"", "\"\"") + "\""; }
    }

    /// <summary>One conversation in a result list, and the best message within it.</summary>
    public sealed class SearchHit
    {
        // The store that holds this conversation, and its id within it. The conversation id alone
        // isn't distinct across stores.
        public ConversationStore Store { get; set; }
        public long ConversationDbId { get; set; }
        public string ConversationId { get; set; }
        public string Topic { get; set; }
        public int MessageCount { get; set; }
        public string LastDate { get; set; }
        public string ArchivedTo { get; set; }

        public double Score { get; set; }
        public List<long> MatchingMessageIds { get; set; }
        /// <summary>Why this is in the results: the best-matching message's text, around a match.</summary>
        public string Snippet { get; set; }
        /// <summary>Who wrote the snippet'd message.</summary>
        public string SnippetFrom { get; set; }

        public SearchHit() { MatchingMessageIds = new List<long>(); }

        public DateTime LastDateValue { get { return Dates.Parse(LastDate); } }
    }

    public static class SearchText
    {
        /// <summary>A window of `text` around a match for any of `q`'s phrases or terms, with a
        /// leading/trailing "…" where it runs beyond the window. Falls back to the start of the
        /// text when there's no textual match (a from-only search).</summary>
        public static string Snippet(string text, SearchQuery q)
        {
            string t = Regex.Replace(text ?? "", @"\s+", " ").Trim();

            int at = -1;
            foreach (string needle in q.Phrases.Concat(q.Terms))
            {
                // Matches the raw phrase or term text, not FTS tokens, so a prefix-only hit in FTS
                // may find no place here and fall back to the start.
                int i = t.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
                if (i >= 0 && (at < 0 || i < at)) { at = i; }
            }
            if (at < 0) { return t.Length <= 160 ? t : t.Substring(0, 160) + "…"; }

            // The window starts up to 60 characters before the earliest match and is at most 170
            // long; a match at 100 in 500 characters gives "…" + text[40..210] + "…".
            int start = Math.Max(0, at - 60);
            int len = Math.Min(t.Length - start, 170);
            return (start > 0 ? "…" : "") + t.Substring(start, len) + (start + len < t.Length ? "…" : "");
        }

        /// <summary>How much more relevant a conversation is for being more recent: about 3 points
        /// for today, tailing off to nothing around a year. Bounded and small relative to FTS
        /// ranking, so it breaks ties rather than swamping a strong textual match.</summary>
        public static double Recency(DateTime last, DateTime now)
        {
            double days = Math.Max(0.0, (now - last).TotalDays);
            // With a 120-day scale: 3.0 today, about 1.1 at 120 days, about 0.15 at a year. A
            // future date counts as today, not more.
            return 3.0 * Math.Exp(-days / 120.0);
        }
    }
}
