using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ThreadWeaver.Core
{
    /// <summary>Plain-text tidying shared by the stores and the learner. Inputs may be null; output lines end in '\n'.</summary>
    public static class TextCleaner
    {
        // Reply and forward markers in the languages mail clients commonly write, repeated, with
        // an optional count ("Re[2]:").
        private static readonly Regex TopicPrefix = new Regex(
            @"^\s*((re|fwd?|aw|wg|sv|vs|antw|tr|rv)\s*(\[\d+\])?\s*:\s*)+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex ForwardPrefix = new Regex(@"^\s*fwd?\s*:", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex OddSpace = new Regex(@"[\t\u00A0\u2000-\u200A\u202F\u205F\u3000]");
        private static readonly Regex OriginalMessage = new Regex(
            @"^\s*(-{2,}\s*(Original|Reply)\s*Message\s*-{2,}|_{10,})\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex HeaderFrom = new Regex(@"^\s*\*?From:\*?\s", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex HeaderNext = new Regex(@"^\s*\*?(Sent|Date|To):\*?\s", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex Wrote = new Regex(@"\bwrote:\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex Word = new Regex(@"[\p{L}\p{N}]+", RegexOptions.CultureInvariant);

        /// <summary>The subject without Re:/Fwd:-style prefixes and with whitespace collapsed; "" for null.</summary>
        public static string CleanTopic(string subject)
        {
            string s = TopicPrefix.Replace(subject ?? "", "");
            return Regex.Replace(s, @"\s+", " ").Trim();
        }

        public static bool IsForwardSubject(string subject)
        {
            return ForwardPrefix.IsMatch(subject ?? "");
        }

        /// <summary>
        /// The new text of a reply: quoted lines, "On … wrote:" lines and everything from an Outlook-style
        /// original-message header on are dropped. A forward keeps everything, since what it forwards is the
        /// point of it; a reply that would be left empty keeps its text too.
        /// </summary>
        public static string StripQuoted(string body, bool isForward)
        {
            string text = Normalise(body);
            if (isForward) { return Tidy(text); }
            string[] lines = text.Split('\n');
            var keep = new List<string>();
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                if (OriginalMessage.IsMatch(line)) { break; }
                if (HeaderFrom.IsMatch(line) && StartsHeaderBlock(lines, i)) { break; }
                if (line.TrimStart().StartsWith(">")) { continue; }
                if (line.TrimStart().StartsWith("On ", StringComparison.Ordinal))
                {
                    if (Wrote.IsMatch(line)) { continue; }
                    // Clients wrap a long attribution line, leaving "wrote:" on the next one.
                    if (i + 1 < lines.Length && Wrote.IsMatch(lines[i + 1])) { i++; continue; }
                }
                keep.Add(line);
            }
            string stripped = Tidy(string.Join("\n", keep));
            return stripped.Length > 0 ? stripped : Tidy(text);
        }

        // A From: line opens a header block when the next non-blank line within two is Sent:, Date: or To:.
        private static bool StartsHeaderBlock(string[] lines, int i)
        {
            for (int j = i + 1; j < lines.Length && j <= i + 2; j++)
            {
                if (lines[j].Trim().Length == 0) { continue; }
                return HeaderNext.IsMatch(lines[j]);
            }
            return false;
        }

        /// <summary>A line's words, lower-cased and single-spaced, for counting; "" for a line with none.</summary>
        public static string LineKey(string line)
        {
            return string.Join(" ", Word.Matches((line ?? "").ToLowerInvariant()).Select(m => m.Value));
        }

        /// <summary>Line ends trimmed, blank runs collapsed to one blank line, blank edges dropped.</summary>
        public static string Tidy(string text)
        {
            var lines = new List<string>();
            foreach (string raw in (text ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                string line = raw.TrimEnd();
                if (line.Length == 0 && (lines.Count == 0 || lines[lines.Count - 1].Length == 0)) { continue; }
                lines.Add(line);
            }
            while (lines.Count > 0 && lines[lines.Count - 1].Length == 0) { lines.RemoveAt(lines.Count - 1); }
            return string.Join("\n", lines);
        }

        /// <summary>Line endings to '\n', and tabs and non-breaking or other odd spaces to plain ones.</summary>
        public static string Normalise(string text)
        {
            return OddSpace.Replace((text ?? "").Replace("\r\n", "\n").Replace('\r', '\n'), " ");
        }
    }
}
