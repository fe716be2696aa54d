using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ThreadWeaver.Core
{
    /// <summary>
    /// Decides what is signature, banner and boilerplate in a message body.
    ///
    /// Two sources: per-sender line counts (the lines a sender keeps signing off with), and pooled
    /// line counts across everyone (a long line seen often from several senders is a template or
    /// banner regardless of who sent it). Lines are taken off the end of a message while they are
    /// known, and runs of boilerplate are taken out wherever they sit. If cleaning would empty the
    /// message, the original text is handed back.
    /// </summary>
    public sealed class SignatureLearner
    {
        public SignatureLearner(ILearnerCounts counts)
        {
            _counts = counts;
        }

        // How many lines at the end of a message are counted as possible signature.
        private const int TailLines = 15;
        private const int HeadLines = 3;

        private const int MinSenderMessages = 3;
        private const double SenderShare = 0.50;

        // The pool needs a wider margin before it's allowed to remove a line: it's pooled across
        // everyone, so a line has to recur often, from several senders, and be long enough not to
        // be an ordinary way of ending an email.
        private const int GlobalMinMessages = 8;
        private const int GlobalMinSenders = 3;
        private const int GlobalMinLength = 25;

        // Caps on a single line's count, per sender and for my own mail.
        private const int MaxLinesPerSender = 400;
        private const int MaxLinesForMe = 4000;

        private readonly ILearnerCounts _counts;

        /// <summary>Feed in a message body from `sender`.</summary>
        public void Learn(string sender, string strippedText)
        {
            Learn(sender, strippedText, false);
        }

        /// <summary>`mine` is true for my own sent mail; its lines are counted with a higher cap.</summary>
        public void Learn(string sender, string strippedText, bool mine)
        {
            Learn(sender, strippedText, mine, null);
        }

        /// <summary>`alias` is an extra bucket for my own mail — the display name it went out under in
        /// whichever mailbox this message came from.</summary>
        public void Learn(string sender, string strippedText, bool mine, string alias)
        {
            string from = (sender ?? "").ToLowerInvariant();
            string[] lines = NonEmptyLines(strippedText);
            if (lines.Length == 0) { return; }

            // Duplicates within one message are counted once, so a line repeated in one body adds
            // one sighting.
            HashSet<string> signatureKeys = new HashSet<string>(
                lines.Skip(Math.Max(0, lines.Length - TailLines)).Select(TextCleaner.LineKey).Where(k => k.Length > 0));

            // Tail lines just above a quoted or forwarded header are counted too, since that is
            // where a reply's signature sits.
            int headerIndex = ForwardHeader(lines.ToList());
            if (headerIndex > 0)
            {
                foreach (string k in lines.Take(headerIndex).Skip(Math.Max(0, headerIndex - TailLines)).Select(TextCleaner.LineKey))
                {
                    if (k.Length > 0) { signatureKeys.Add(k); }
                }
            }

            _counts.AddSenderMessage(from);
            // Each bump is capped per line (400, or 4000 for my own mail), so a single line's
            // count can't grow without limit.
            foreach (string k in signatureKeys) { _counts.BumpSenderLine(from, k, mine ? MaxLinesForMe : MaxLinesPerSender); }

            // My other display name, recorded on the same footing — one message's worth of it.
            string aliasKey = AliasKey(mine, alias);
            if (aliasKey != null)
            {
                _counts.AddSenderMessage(aliasKey);
                foreach (string k in signatureKeys) { _counts.BumpSenderLine(aliasKey, k, MaxLinesPerSender); }
            }

            // The pool counts every line in the body, not only the tail, so banners at the top
            // count too.
            foreach (string k in new HashSet<string>(lines.Select(TextCleaner.LineKey)))
            {
                if (k.Length >= GlobalMinLength) { _counts.BumpGlobalLine(k, from, GlobalMinSenders); }
            }
        }

        /// <summary>Splits a body from `sender` into the text to show and the lines that were removed.</summary>
        public void Clean(string sender, string strippedText, out string text, out string removed)
        {
            Clean(sender, strippedText, false, out text, out removed);
        }

        public void Clean(string sender, string strippedText, bool mine, out string text, out string removed)
        {
            Clean(sender, strippedText, mine, null, out text, out removed);
        }

        /// <summary>`alias`, as in Learn.</summary>
        public void Clean(string sender, string strippedText, bool mine, string alias, out string text, out string removed)
        {
            Who who = new Who { Sender = (sender ?? "").ToLowerInvariant(), Mine = mine, Alias = AliasKey(mine, alias) };
            who.Total = _counts.SenderMessages(who.Sender);
            if (who.Alias != null) { who.AliasTotal = _counts.SenderMessages(who.Alias); }

            List<string> lines = (strippedText ?? "").Split('\n').ToList();
            List<string> head = new List<string>();
            List<string> tail = new List<string>();

            // Blank and boilerplate lines come off the top.
            while (lines.Count > 0 && (lines[0].Trim().Length == 0 || IsGlobalBoilerplate(TextCleaner.LineKey(lines[0]))))
            {
                if (lines[0].Trim().Length > 0) { head.Add(lines[0]); }
                lines.RemoveAt(0);
            }

            int headerIndex = ForwardHeader(lines);
            if (headerIndex > 0)
            {
                // The part above the header is cleaned on its own, so the writer's signature goes
                // before the quoted message.
                List<string> own = lines.Take(headerIndex).ToList();   // the text above the forwarded/quoted header
                List<string> ownRemoved = new List<string>();
                StripBottom(own, ownRemoved, who, false);
                // Only used if text remains; otherwise the reply is left as it was rather than
                // becoming empty.
                if (own.Any(l => l.Trim().Length > 0))
                {
                    head.AddRange(ownRemoved);
                    // A blank line is put back between the cleaned reply and the quoted part.
                    lines = own.Concat(new[] { "" }).Concat(lines.Skip(headerIndex)).ToList();
                }
            }

            StripBottom(lines, tail, who, true);

            // Runs of two or more boilerplate lines are taken out wherever they sit.
            List<string> moved = new List<string>();
            for (int i = 0; i < lines.Count; i++)
            {
                int j = i;
                // A blank line stays inside a run only when boilerplate follows it, so runs cross
                // single gaps but don't eat a trailing blank.
                while (j < lines.Count && (IsGlobalBoilerplate(TextCleaner.LineKey(lines[j])) ||
                    (j > i && lines[j].Trim().Length == 0 && j + 1 < lines.Count &&
                     IsGlobalBoilerplate(TextCleaner.LineKey(lines[j + 1])))))
                {
                    j++;
                }
                if (lines.Skip(i).Take(j - i).Count(l => l.Trim().Length > 0) >= 2)
                {
                    moved.AddRange(lines.Skip(i).Take(j - i).Where(l => l.Trim().Length > 0));
                    lines.RemoveRange(i, j - i);
                    // Steps back so the line that has moved into slot i is checked again.
                    i--;
                }
            }
            head.AddRange(moved);

            text = TextCleaner.Tidy(string.Join("\n", lines));
            removed = TextCleaner.Tidy(string.Join("\n", head.Concat(tail)));

            // An emptied message keeps its original body, unless everything removed is a strong
            // match under my alias.
            List<string> removedLines = head.Concat(tail).Select(TextCleaner.LineKey).Where(k => k.Length > 0).ToList();
            if (text.Length == 0 && (who.Alias == null || removedLines.Count < 3 ||
                !removedLines.All(k => IsStrong(k, who))))
            {
                text = TextCleaner.Tidy(strippedText);
                removed = "";
            }
        }

        private static string AliasKey(bool mine, string alias)
        {
            string a = (alias ?? "").Trim().ToLowerInvariant();
            return mine && a.Length > 0 ? "\u0001alias:" + a : null;
        }

        // Takes lines off the end while they are blank, known, a sign-off, or a short line just
        // above a known one.
        private void StripBottom(List<string> lines, List<string> removed, Who who, bool firstTimeSignOff)
        {
            bool signOffFound = false;
            bool seen = false;

            while (lines.Count > 0)
            {
                string line = lines[lines.Count - 1];
                string key = TextCleaner.LineKey(line);
                bool known = key.Length > 0 && IsKnown(key, who);

                bool signature = key.Length == 0 || known;

                if (!signature && SignOff.IsMatch(line.Trim()))
                {
                    signature = true;
                    signOffFound = true;
                }

                // Short lines are taken only after a known line has been removed and with another
                // known line in the two lines above, so a lone short last line stays.
                if (!signature && seen && IsShort(line) && KnownWithin(lines, lines.Count - 2, 2, who))
                {
                    signature = true;   // a short line next to a known line, once the signature has started
                }

                if (!signature) { break; }

                if (known) { seen = true; }
                removed.Insert(0, line);
                lines.RemoveAt(lines.Count - 1);
            }

            // No sign-off yet: look for one among the last few lines, followed by a short tail with
            // no questions in it, and take it off together with that tail.
            if (firstTimeSignOff && !signOffFound)
            {
                // Looks back over at most nine lines. A sign-off on the first line (i == 0) is
                // never taken, so the whole message is not removed.
                for (int i = lines.Count - 1; i >= Math.Max(0, lines.Count - 9); i--)
                {
                    if (SignOff.IsMatch(lines[i].Trim()))
                    {
                        List<string> rest = lines.Skip(i + 1).Where(l => l.Trim().Length > 0).ToList();
                        if (i > 0 && rest.Count <= 7 && rest.All(l => l.Trim().Length <= 70 && !l.Contains("?")))
                        {
                            removed.InsertRange(0, lines.Skip(i));
                            lines.RemoveRange(i, lines.Count - i);
                        }
                        // Only the lowest sign-off is tried; if its tail fails the checks, no
                        // higher one is tried.
                        break;
                    }
                }
            }
        }

        /// <summary>The index of the first forwarded/quoted message header, or -1.</summary>
        private static int ForwardHeader(List<string> lines)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                if (ForwardStart.IsMatch(lines[i])) { return i; }
                if (HeaderFrom.IsMatch(lines[i]))
                {
                    // A From: line counts as a header only when the next non-blank line within two
                    // lines is Sent:, Date: or To:, so ordinary text starting "From:" is passed
                    // over.
                    for (int j = i + 1; j < lines.Count && j <= i + 2; j++)
                    {
                        if (lines[j].Trim().Length == 0) { continue; }
                        if (HeaderNext.IsMatch(lines[j])) { return i; }
                        break;
                    }
                }
            }
            return -1;
        }

        // A "strong" match: pool boilerplate, or a line that recurs often under my alias.
        private bool IsStrong(string key, Who who)
        {
            if (SignOff.IsMatch(key))                { return false; }
            if (IsGlobalBoilerplate(key))           { return true; }
            int aliasCount = _counts.SenderLine(who.Alias, key);
            // Needs at least 8 sightings and 15% of alias messages; with 100 alias messages, 15.
            return aliasCount >= 8 && aliasCount >= who.AliasTotal * 0.15;
        }

        private bool IsKnown(string key, Who who)
        {
            return IsSenderSignature(who.Sender, who.Total, key, who.Mine)
                || (who.Alias != null && IsSenderSignature(who.Alias, who.AliasTotal, key, false))
                || IsGlobalBoilerplate(key);
        }

        // A line this sender signs off with: in at least half of their messages, or often enough
        // in absolute terms; for my own mail, a short line seen a handful of times.
        private bool IsSenderSignature(string sender, int total, string key, bool mine)
        {
            // Fewer than three messages from a sender are too few to call any line theirs.
            if (total < MinSenderMessages) { return false; }
            int n = _counts.SenderLine(sender, key);
            if (n < 3) { return false; }
            // With 10 messages, a line seen 5 times qualifies; with 100, 8 or more at 20% means
            // 20.
            if (n >= total * SenderShare) { return true; }
            if (n >= 8 && n >= total * 0.2) { return true; }
            if (mine && n >= 6 && key.Length <= 40) { return true; }
            return false;
        }

        /// <summary>A line the pool has seen often, from several senders: template or banner text,
        /// not words anyone wrote to you.</summary>
        private bool IsGlobalBoilerplate(string key)
        {
            if (key.Length < GlobalMinLength) { return false; }
            int sightings, senders;
            _counts.GlobalLine(key, out sightings, out senders);
            return (sightings >= GlobalMinMessages && senders >= GlobalMinSenders)
                || (sightings >= 12 && senders >= 2);
        }

        private static bool IsShort(string line)
        {
            string t = line.Trim();
            return t.Length <= 60 && t.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length <= 8 && !t.Contains("?");
        }

        private bool KnownWithin(List<string> lines, int from, int span, Who who)
        {
            // Checks the line at index from and the span-1 lines above it; a negative from checks
            // nothing.
            for (int i = from; i >= 0 && i > from - span; i--)
            {
                string k = TextCleaner.LineKey(lines[i]);
                if (k.Length > 0 && IsKnown(k, who)) { return true; }
            }
            return false;
        }

        private static string[] NonEmptyLines(string text)
        {
            return (text ?? "").Split('\n').Where(l => l.Trim().Length > 0).ToArray();
        }

        private static readonly Regex SignOff = new Regex(
            @"^(kind regards|best regards|warm regards|regards|many thanks|thanks|thank you|thanks again|cheers|best|all the best|yours sincerely|yours faithfully|sincerely|speak soon)[\s,.!]*$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Regex ForwardStart = new Regex(
            @"^\s*(-{2,}\s*(Original|Forwarded|Reply)\s*Message\s*-{2,}|Begin forwarded message:|_{10,})\s*$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Regex HeaderFrom = new Regex(@"^\s*\*?From:\*?\s", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Regex HeaderNext = new Regex(@"^\s*\*?(Sent|Date|To):\*?\s", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        private sealed class Who { public string Sender; public bool Mine; public int Total; public string Alias; public int AliasTotal; }
    }
}
