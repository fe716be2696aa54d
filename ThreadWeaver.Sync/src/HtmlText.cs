/*
 * Turns an HTML body into plain text by walking MimeKit's tokenizer. Block tags become line
 * breaks, text inside head, script, style and title is dropped, and each run of whitespace
 * collapses to one space. The result is trimmed line by line and passed through TextCleaner.
 */
using System.Text;
using System.Text.RegularExpressions;
using MimeKit.Text;
using ThreadWeaver.Core;

namespace ThreadWeaver.Sync;

/// <summary>HTML mail bodies as the plain text the store keeps.</summary>
public static class HtmlText
{
    // Tags that start a new line of text.
    private static readonly HashSet<HtmlTagId> Blocks = new()
    {
        HtmlTagId.Br, HtmlTagId.P, HtmlTagId.Div, HtmlTagId.LI, HtmlTagId.TR, HtmlTagId.Table, HtmlTagId.BlockQuote,
        HtmlTagId.Pre, HtmlTagId.HR, HtmlTagId.UL, HtmlTagId.OL, HtmlTagId.H1, HtmlTagId.H2, HtmlTagId.H3,
        HtmlTagId.H4, HtmlTagId.H5, HtmlTagId.H6,
    };

    // Tags whose content is never shown.
    private static readonly HashSet<HtmlTagId> Hidden = new() { HtmlTagId.Head, HtmlTagId.Script, HtmlTagId.Style, HtmlTagId.Title };

    public static string ToPlain(string html)
    {
        var text = new StringBuilder();
        var tokenizer = new HtmlTokenizer(new StringReader(html ?? ""));
        int hiddenDepth = 0;
        while (tokenizer.ReadNextToken(out var token))
        {
            // A br always adds a break, so two in a row leave a blank line. Other block tags,
            // opening or closing, add one only when the text doesn't already end in one. So "<p>Hi
            // <b>you</b></p><p>Bye</p>" gives "Hi you\nBye\n".
            if (token is HtmlTagToken tag)
            {
                // Counts nesting so text stays hidden until every opened hidden tag has closed.
                // Math.Max stops stray end tags from driving the depth negative, and self-closing
                // tags are skipped.
                if (Hidden.Contains(tag.Id) && !tag.IsEmptyElement) hiddenDepth = Math.Max(0, hiddenDepth + (tag.IsEndTag ? -1 : 1));
                else if (tag.Id == HtmlTagId.Br || (Blocks.Contains(tag.Id) && !AtLineStart(text))) text.Append('\n');
            }
            else if (token is HtmlDataToken data && hiddenDepth == 0)
            {
                var words = Regex.Replace(data.Data, @"\s+", " ");
                // Leading space is dropped at a line start, so lines don't begin with the
                // indentation of the HTML source.
                text.Append(AtLineStart(text) ? words.TrimStart() : words);
            }
        }
        return TextCleaner.Tidy(string.Join("\n", TextCleaner.Normalise(text.ToString()).Split('\n').Select(l => l.Trim())));
    }

    private static bool AtLineStart(StringBuilder text) => text.Length == 0 || text[^1] == '\n';
}
