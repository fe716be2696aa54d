using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ThreadWeaver.Core
{
    /// <summary>
    /// What to do with a conversation once you've decided to archive it: where the topic's
    /// folder goes, what it's called, and who owns it.
    ///
    /// ## The owner
    ///
    /// The archive is per-person, so a topic folder lives under the other party of the
    /// conversation's first email: see <see cref="OwnerAddress"/>.
    ///
    /// ## The name
    ///
    /// The cleaned topic, made safe for Outlook. When that name is already taken the first
    /// date is added, so that two topics don't silently merge into one folder.
    /// </summary>
    public static class ArchivePlanner
    {
        /// <summary>Folder names are cut to this. Outlook's limit is 256; this keeps the PST readable too.</summary>
        public const int MaxFolderName = 80;

        // ---- the owner -----------------------------------------------------------------------

        /// <summary>
        /// The external address a conversation files under, or null if there isn't one:
        ///
        ///  - the first email's sender, when that wasn't you;
        ///  - otherwise the first of its recipients that isn't you.
        ///
        /// `earliestIsMine` says the first email was yours - then the topic belongs to
        /// whoever you were writing to.
        /// </summary>
        public static string OwnerAddress(
            string earliestFromAddress, bool earliestIsMine,
            IEnumerable<string> earliestToAddresses, ICollection<string> myAddresses)
        {
            // When the first email came from someone else, that sender is the owner even if they
            // are also in myAddresses; the recipient list is never consulted.
            if (!earliestIsMine)
                return IsAddress(earliestFromAddress) ? earliestFromAddress.Trim().ToLowerInvariant() : null;

            // A null recipient list is treated as empty, so a mail you sent to nobody external
            // yields null.
            foreach (var a in earliestToAddresses ?? Enumerable.Empty<string>())
            {
                if (!IsAddress(a)) continue;
                var addr = a.Trim().ToLowerInvariant();
                // A null myAddresses means every well-formed recipient counts as external, so the
                // first valid one is returned.
                if (myAddresses == null || !myAddresses.Any(m => string.Equals(m, addr, StringComparison.OrdinalIgnoreCase)))
                    return addr;
            }
            // Every recipient was one of your own addresses or not shaped like an address.
            return null;
        }

        /// <summary>Is this shaped like an address at all? Display names turn up in these fields too.</summary>
        public static bool IsAddress(string s) => !string.IsNullOrWhiteSpace(s) && Regex.IsMatch(s.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$");

        // ---- the name ------------------------------------------------------------------------

        /// <summary>
        /// The folder name for a topic. A (date) suffix is added only when `nameTaken` - two
        /// topics that share a name are not the same topic, and the date says which one this is.
        /// </summary>
        public static string TopicFolderName(string topic, string firstDate, bool nameTaken)
        {
            var name = SafeFolderName(TextCleaner.CleanTopic(topic));
            if (!nameTaken) return name;

            // An unparsable date comes back as DateTime.MinValue and gets the suffix " (2)"
            // instead of a date.
            var when = Dates.Parse(firstDate);
            var suffix = " (" + (when == DateTime.MinValue ? "2" : when.ToString("yyyy-MM-dd")) + ")";
            // The topic is shortened rather than the suffix, so the date always survives: with a
            // 75-character name and " (2024-03-01)" (13 characters), the name is cut to 67.
            if (name.Length + suffix.Length > MaxFolderName)
                name = name.Substring(0, MaxFolderName - suffix.Length).TrimEnd();
            return name + suffix;
        }

        /// <summary>
        /// Strip what Outlook refuses to have in a folder name - getting this wrong fails the
        /// whole move. Wrong characters are replaced, not left in to fail later.
        /// </summary>
        public static string SafeFolderName(string s)
        {
            var b = new System.Text.StringBuilder();
            foreach (var ch in s ?? "")
            {
                // Control characters are the silent one: they survive into the name and then
                // the folder can't be addressed by it, either in Outlook or in a search.
                b.Append(char.IsControl(ch) || "\\/:*?\"<>|".IndexOf(ch) >= 0 ? ' ' : ch);
            }
            // Runs of whitespace, including the spaces left by replaced characters, collapse to
            // one; trailing dots are stripped because Outlook rejects names ending in one.
            var clean = Regex.Replace(b.ToString(), @"\s+", " ").Trim().TrimEnd('.').Trim();
            // Cutting to the limit can expose a new trailing dot or space, so both are trimmed
            // again.
            if (clean.Length > MaxFolderName) clean = clean.Substring(0, MaxFolderName).TrimEnd().TrimEnd('.');
            // An empty or all-invalid topic still yields a usable folder name.
            return clean.Length == 0 ? "(no subject)" : clean;
        }

        // ---- destination path ----------------------------------------------------------------

        /// <summary>Outlook paths use backslashes and carry a leading one, which most of our data doesn't.</summary>
        public static string Combine(params string[] parts) =>
            @"\" + string.Join(@"\", parts.Select(p => (p ?? "").Trim('\\')).Where(p => p.Length > 0));

        /// <summary>Is this under the archive root? A plain prefix check on the folder path.</summary>
        public static bool IsUnder(string path, string root)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(root)) return false;
            // Trailing backslashes are dropped so "\A\" and "\A" compare equal.
            var p = path.TrimEnd('\\');
            var r = root.TrimEnd('\\');
            // The separator is appended to the root so that "\Archive2" is not taken as under
            // "\Archive".
            return p.Equals(r, StringComparison.OrdinalIgnoreCase) ||
                   p.StartsWith(r + @"\", StringComparison.OrdinalIgnoreCase);
        }
    }
}
