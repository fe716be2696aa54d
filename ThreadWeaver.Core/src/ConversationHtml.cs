using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace ThreadWeaver.Core
{
    /// <summary>
    /// Renders a conversation as one scrollable page, oldest first, a clear gap between
    /// messages, and every message in full.
    ///
    /// This is what replaces opening the matching items one by one, where the matched
    /// emails are hard to tell apart from the messages around them (the same sender, the
    /// same signature). Here the matches are marked, and the page opens at the first of them.
    ///
    /// The text is encoded on the way out.
    /// </summary>
    public static class ConversationHtml
    {
        /// <summary>Link URLs we intercept: one opens the message in Outlook, one reveals it in its folder.</summary>
        public const string OpenLinkPrefix = "app://open/";
        public const string ShowLinkPrefix = "app://show/";

        /// <summary>No trailing index: the whole conversation has one Notes entry at most.</summary>
        public const string NotesLink = "app://notes/";

        /// <summary>Array positions of the matched messages, for deciding where to scroll to.</summary>
        public static List<int> IndexesOf(ConversationRecord conv, IEnumerable<long> messageIds)
        {
            // A null id list matches nothing, so no message is marked.
            var want = new HashSet<long>(messageIds ?? Enumerable.Empty<long>());
            var hits = new List<int>();
            for (int i = 0; i < conv.Messages.Count; i++)
                if (want.Contains(conv.Messages[i].Id)) hits.Add(i);
            return hits;
        }

        /// <summary>
        /// `matching` is positions into <see cref="ConversationRecord.Messages"/> (as from
        /// <see cref="IndexesOf"/>); those messages are marked and the page opens at the first.
        /// `q` drives the highlighting; null for none.
        /// </summary>
        public static string Render(ConversationRecord conv, SearchQuery q, IList<int> matching)
        {
            var hl = BuildHighlighter(q);
            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\">");
            sb.Append("<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\">");
            sb.Append("<style>");
            sb.Append("body{font-family:'Segoe UI',Arial,sans-serif;font-size:13px;color:#222;margin:10px 12px;background:#fff}");
            sb.Append("h1{font-size:15px;margin:0 0 2px}");
            sb.Append(".people{color:#666;font-size:12px;margin-bottom:10px}");
            // The separator: a real border plus breathing room, not a wrapped line.
            sb.Append(".msg{border-left:3px solid #d0d7de;padding:4px 10px;margin:0 0 12px}");
            sb.Append(".msg.hit{border-left-color:#2b6cb0}");
            sb.Append(".mine{background:#f6f8fa}");
            sb.Append(".hdr{font-size:12px;color:#555;margin-bottom:4px}");
            sb.Append(".hdr b{color:#222}");
            sb.Append(".hdr a{float:right;color:#2b6cb0;text-decoration:none}");
            sb.Append(".hdr a:hover{text-decoration:underline}");
            sb.Append(".txt{white-space:pre-wrap;word-wrap:break-word;line-height:1.4}");
            sb.Append(".att{font-size:12px;color:#555;margin-top:4px}");
            sb.Append(".sig{font-size:11px;color:#999;cursor:help}");
            sb.Append("mark{background:#fff1a8;color:inherit;padding:0 1px}");
            // Notes belong with the whole conversation rather than with any message.
            sb.Append(".notes{background:#fffbe6;border:1px solid #f0e2a0;padding:6px 10px;margin:0 0 12px}");
            sb.Append(".notes .hdr a{float:right}");
            sb.Append(".archived{font-size:12px;color:#2f6f3e;margin-bottom:10px}");
            sb.Append(".away{color:#8a5a00}");
            sb.Append("</style></head><body");
            // The scroll target is matching[0] as given, not the smallest index; the element id is
            // "m" plus the message's position, matching the ids written in the loop.
            if (matching != null && matching.Count > 0)
                sb.Append(" onload=\"var e=document.getElementById('m").Append(matching[0])
                  .Append("');if(e)e.scrollIntoView();\"");
            sb.Append(">");

            sb.Append("<h1>").Append(Enc(conv.Topic)).Append("</h1>");
            sb.Append("<div class=\"people\">").Append(conv.Messages.Count)
              .Append(conv.Messages.Count == 1 ? " message" : " messages")
              .Append(" &middot; ")
              .Append(Enc(string.Join(", ", conv.Participants)))
              .Append("</div>");

            if (!string.IsNullOrEmpty(conv.ArchivedTo))
                sb.Append("<div class=\"archived\">&#128451; Archived to ").Append(Enc(conv.ArchivedTo.TrimStart('\\'))).Append("</div>");

            sb.Append("<div class=\"notes\"><div class=\"hdr\">")
              .Append("<a href=\"").Append(NotesLink).Append("\">")
              .Append(conv.Notes == null ? "Add notes" : "Edit notes")
              .Append("</a><b>Notes</b></div>");
            // A notes entry with empty text still shows "Edit notes" in the header but "None yet."
            // below.
            if (conv.Notes != null && !string.IsNullOrEmpty(conv.Notes.Text))
                sb.Append("<div class=\"txt\">").Append(Highlight(conv.Notes.Text, hl)).Append("</div>");
            else
                sb.Append("<div class=\"att\">None yet.</div>");
            sb.Append("</div>");

            // A null matching list marks no message.
            var hits = new HashSet<int>(matching ?? new List<int>());
            for (int i = 0; i < conv.Messages.Count; i++)
            {
                var m = conv.Messages[i];
                sb.Append("<div class=\"msg").Append(hits.Contains(i) ? " hit" : "")
                  .Append(m.InSentItems ? " mine" : "")
                  .Append("\" id=\"m").Append(i).Append("\">");

                // Link targets carry the array position, which TryParseLink reads back; they are
                // only valid for this render's Messages order.
                sb.Append("<div class=\"hdr\">")
                  .Append("<a href=\"").Append(OpenLinkPrefix).Append(i).Append("\">Open &#8599;</a>")
                  // Always offered, not just when it's gone: finding it in Outlook is the
                  // alternative to opening it.
                  .Append("<a href=\"").Append(ShowLinkPrefix).Append(i).Append("\" style=\"margin-right:10px\"")
                  .Append(m.MovedOut ? " class=\"away\" title=\"No longer in this mailbox - probably moved to the Online Archive\">Show in Online Archive"
                                     : ">Show in " + Enc(FolderName(m.FolderPath)))
                  .Append("</a>")
                  .Append("<b>").Append(Enc(string.IsNullOrEmpty(m.FromName) ? m.FromAddress : m.FromName)).Append("</b>")
                  .Append(" &middot; ").Append(Enc(m.DateValue == DateTime.MinValue ? m.Date : m.DateValue.ToString("ddd d MMM yyyy HH:mm")));
                // Recipient lists are cut to 80 characters, the last replaced by an ellipsis.
                if (!string.IsNullOrEmpty(m.To))
                    sb.Append(" &middot; to ").Append(Enc(Shorten(m.To, 80)));
                sb.Append("</div>");

                sb.Append("<div class=\"txt\">").Append(Highlight(m.Text, hl)).Append("</div>");

                if (m.Attachments != null && m.Attachments.Count > 0)
                    sb.Append("<div class=\"att\">&#128206; ").Append(Highlight(string.Join(", ", m.Attachments), hl)).Append("</div>");

                if (!string.IsNullOrEmpty(m.Removed))
                    sb.Append("<div class=\"sig\" title=\"").Append(Enc(m.Removed)).Append("\">signature / disclaimer hidden</div>");

                sb.Append("</div>");
            }

            sb.Append("</body></html>");
            return sb.ToString();
        }

        public static bool IsNotesLink(string url) =>
            url != null && url.StartsWith(NotesLink.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

        /// <summary>Pulls the array index back out of one of our links, or false for anything else.</summary>
        public static bool TryParseLink(string url, out bool show, out int index)
        {
            show = false;
            index = -1;
            if (url == null) return false;
            string rest;
            // The show prefix is tested second; the two prefixes differ, so order only decides
            // which branch reads the rest.
            if (url.StartsWith(OpenLinkPrefix, StringComparison.OrdinalIgnoreCase))
                rest = url.Substring(OpenLinkPrefix.Length);
            else if (url.StartsWith(ShowLinkPrefix, StringComparison.OrdinalIgnoreCase))
            {
                rest = url.Substring(ShowLinkPrefix.Length);
                show = true;
            }
            else return false;

            // Trailing slash tolerated: WebBrowser appends one when it canonicalises the URL.
            return int.TryParse(rest.TrimEnd('/'), out index);
        }

        static string FolderName(string path)
        {
            var p = (path ?? "").TrimEnd('\\');
            var i = p.LastIndexOf('\\');
            var last = i >= 0 ? p.Substring(i + 1) : p;
            // A path that is empty or only backslashes produces the generic label "folder".
            return last.Length == 0 ? "folder" : last;
        }

        // ---- highlighting --------------------------------------------------------------------

        /// <summary>
        /// One alternation over the query's phrases and terms, longest first so the longest
        /// match wins where they overlap. A term also takes the rest of the word it starts.
        /// </summary>
        static Regex BuildHighlighter(SearchQuery q)
        {
            if (q == null) return null;
            var parts = new List<string>();
            foreach (var phrase in q.Phrases.OrderByDescending(p => p.Length))
                parts.Add(string.Join(@"\s+", phrase.Split(' ').Select(Regex.Escape)));
            foreach (var term in q.Terms.OrderByDescending(t => t.Length))
                parts.Add(@"(?<![\p{L}\p{N}])" + Regex.Escape(term) + @"[\p{L}\p{N}]*");
            // A query with no phrases or terms highlights nothing, same as a null query.
            if (parts.Count == 0) return null;
            return new Regex(string.Join("|", parts), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        static string Highlight(string text, Regex rx)
        {
            if (rx == null) return Enc(text);
            var b = new StringBuilder();
            int pos = 0;
            foreach (Match m in rx.Matches(text ?? ""))
            {
                // Text between and after matches is encoded separately; only the mark tags are
                // left raw.
                b.Append(Enc(text.Substring(pos, m.Index - pos)));
                b.Append("<mark>").Append(Enc(m.Value)).Append("</mark>");
                pos = m.Index + m.Length;
            }
            b.Append(Enc((text ?? "").Substring(pos)));
            return b.ToString();
        }

        static string Shorten(string s, int n) => s.Length <= n ? s : s.Substring(0, n - 1) + "…";

        static string Enc(string s) => WebUtility.HtmlEncode(s ?? "");
    }
}
