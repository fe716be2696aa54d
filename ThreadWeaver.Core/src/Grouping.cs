using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ThreadWeaver.Core;

/// <summary>
/// Canonical grouping key for a conversation.
/// The key is the sorted, pipe-joined set of normalised addresses, preferring everyone who
/// is NOT an owned address, so a 1:1 with someone always resolves to the same key whoever
/// sent what.
/// </summary>
public static class Grouping
{
    /// <summary>
    /// With no owned addresses in the list, a sender who only cc'd others gets a key from the
    /// sender alone, since cc is only used when sender and To yield nothing.
    /// </summary>
    public static string GroupKey(MailAddress? from,
                                  IEnumerable<MailAddress>? to,
                                  IEnumerable<MailAddress>? cc,
                                  ICollection<string> me)
    {
        // A null sender or a blank address gives an empty key here, which is never added and never
        // counts as me.
        var fromKey = from?.Key ?? "";
        var fromMe  = fromKey.Length > 0 && me.Contains(fromKey);

        Func<IEnumerable<MailAddress>?, IEnumerable<string>> keys = list =>
            (list ?? Enumerable.Empty<MailAddress>()).Select(a => a.Key).Where(k => k.Length > 0 && !me.Contains(k));

        var chosen = new List<string>();
        if (!fromMe && fromKey.Length > 0) chosen.Add(fromKey);
        chosen.AddRange(keys(to));
        // Cc counts only when sender and To give nothing, so a mail sent by me only to cc'd people
        // still gets a key.
        if (chosen.Count == 0) chosen.AddRange(keys(cc));
        return Join(chosen);
    }

    /// <summary>
    /// Ordinal sort plus Distinct makes the key order-independent, so "b|a|a" and "a|b" both become
    /// "a|b"; an empty result gives "".
    /// </summary>
    public static string Join(IEnumerable<string> addresses) =>
        string.Join("|", addresses.Where(a => !string.IsNullOrEmpty(a)).Distinct()
                                  .OrderBy(a => a, StringComparer.Ordinal));

    public static List<string> Split(string? key) =>
        (key ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList();

    /// <summary>
    /// A topic is "generic" when it is too bland to anchor a conversation: too short, or
    /// one of a fixed set of empty phrases ("Hi", "Question", "No subject"…).
    /// </summary>
    private static readonly HashSet<string> GenericTopics = new(new[]
    {
        "no subject", "hi", "hello", "hey", "question", "quick question", "query", "update", "thanks",
        "thank you", "info", "information", "request", "follow up", "followup", "meeting", "call",
        "catch up", "fyi", "help", "test", "invoice", "documents", "document", "scan", "scanned document",
        "attached", "message", "urgent"
    });

    public static bool IsGenericTopic(string cleanedTopic)
    {
        // Punctuation is stripped before the checks, so "Hi!!" becomes "hi" and "Re: test" becomes
        // "re test".
        var t = Regex.Replace((cleanedTopic ?? "").ToLowerInvariant(), @"[^\p{L}\p{N} ]", "").Trim();
        // Anything under four characters after cleaning, including empty or null input, counts as
        // generic.
        if (t.Length < 4) return true;
        return GenericTopics.Contains(t);
    }
}
