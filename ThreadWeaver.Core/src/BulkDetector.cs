using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ThreadWeaver.Core
{
    /// <summary>
    /// Is this a newsletter, a notification or a receipt rather than a correspondence?
    ///
    /// Under the "do not discard" policy these must still be archived (under `Newsletters`) -
    /// what's wrong is letting them pull an unrelated person's correspondence along with
    /// them, because a mailing list sends from one address and the subject is the same for
    /// everybody on it.
    /// </summary>
    public static class BulkDetector
    {
        // Sender local-parts that are automated no matter who's hosting the mailbox.
        // Deliberately not `support@` / `info@` / `admin@`: companies route real queries
        // through those, and losing a person's thread is the error this tool exists to avoid.
        static readonly Regex AutomatedLocalPart = new Regex(
            @"^(no[-_.]?reply|do[-_.]?not[-_.]?reply|donotreply|noreply[-_.].*|.*[-_.]no[-_.]?reply|notifications?|notify|alerts?|newsletters?|marketing|mailer[-_.]?daemon|postmaster|bounces?|bounce[-_.].*|automated|auto[-_.]?confirm|digest|e?mail[-_.]?campaign|promotions?|deals)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Bulk-mail sender domains (the part after @). Matched as a label, so sub-domains
        // of the big senders match too.
        static readonly Regex BulkSenderDomain = new Regex(
            @"(^|\.)(mailchimp|mcsv|mcdlv|rsgsv|sendgrid|mailgun|amazonses|sparkpostmail|hubspot(email)?|constantcontact|exacttarget|mktomail|cmail\d*|createsend|klaviyomail|sailthru|campaign-archive|e\.linkedin|facebookmail)\.",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>`address` is the full `From:` value, `Name <user@domain>` or bare.</summary>
        public static bool FromSender(string address)
        {
            // Normalise reduces "Name <user@domain>" to the bare address before the split.
            var addr = MailAddress.Normalise(address);
            var at = addr.IndexOf('@');
            // No '@', or nothing before it, means there is no local part to test.
            if (at <= 0) return false;
            return AutomatedLocalPart.IsMatch(addr.Substring(0, at)) ||
                   BulkSenderDomain.IsMatch(addr.Substring(at + 1) + ".");
        }

        /// <summary>
        /// Outlook-side detection. These headers are how the mailing list itself declares it,
        /// so unlike the sender checks this can't be fooled by the message's content.
        /// `header` returns null or empty when absent; the caller does the COM work.
        /// </summary>
        public static bool FromHeaders(Func<string, string> header)
        {
            // Any non-blank List-Unsubscribe or List-Id marks mailing-list mail, whatever its
            // value.
            if (!string.IsNullOrWhiteSpace(header("List-Unsubscribe"))) return true;
            if (!string.IsNullOrWhiteSpace(header("List-Id"))) return true;

            var precedence = (header("Precedence") ?? "").Trim().ToLowerInvariant();
            if (precedence == "bulk" || precedence == "list" || precedence == "junk") return true;

            var submitted = (header("Auto-Submitted") ?? "").Trim().ToLowerInvariant();
            // Auto-Submitted "no" declares a human-sent message; any other non-empty value means
            // automated.
            if (submitted.Length > 0 && submitted != "no") return true;

            return false;
        }

        /// <summary>The headers <see cref="FromHeaders"/> reads.</summary>
        public static readonly string[] Headers = { "List-Unsubscribe", "List-Id", "Precedence", "Auto-Submitted" };

        // Free consumer-mail providers: a domain shared by everybody who uses them.
        static readonly HashSet<string> SharedProviders = new HashSet<string>
        {
            "gmail.com", "googlemail.com",
            "outlook.com", "hotmail.com", "hotmail.co.uk", "live.com", "live.co.uk", "msn.com",
            "yahoo.com", "yahoo.co.uk", "ymail.com", "aol.com",
            "icloud.com", "me.com", "mac.com",
            "protonmail.com", "proton.me",
            "gmx.com", "gmx.co.uk", "zoho.com",
            "btinternet.com", "sky.com", "virginmedia.com", "talktalk.net",
            "mail.com", "fastmail.com"
        };

        /// <summary>
        /// Comparison is trimmed and lower-cased; null is treated as empty and never matches.
        /// </summary>
        public static bool IsSharedProvider(string domain) =>
            SharedProviders.Contains((domain ?? "").Trim().ToLowerInvariant());
    }
}
