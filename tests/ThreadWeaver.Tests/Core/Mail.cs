using ThreadWeaver.Core;

namespace ThreadWeaver.Tests.Core;

/// <summary>Builds the messages the Core tests feed to a store.</summary>
internal static class Mail
{
    /// <summary>
    /// The date every message gets unless one is passed.
    /// </summary>
    public static readonly DateTime Day = new DateTime(2024, 3, 4, 9, 0, 0);

    public static IncomingMessage Message(string id, string from, string to, string subject, string body,
        DateTime? date = null, string? inReplyTo = null, long account = 1, string? folder = "Inbox", string? cc = null)
    {
        var m = new IncomingMessage
        {
            AccountId = account, FolderPath = folder, SourceRef = "test:" + id, InternetMessageId = id,
            InReplyTo = inReplyTo, Date = date ?? Day, From = Address(from), Subject = subject, Body = body
        };
        // A reply also lists its parent in References, so threading by either header sees the
        // link.
        if (inReplyTo != null) m.References.Add(inReplyTo);
        // Recipients are comma-separated, and empty entries are dropped.
        m.To.AddRange(to.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Address));
        if (cc != null) m.Cc.AddRange(cc.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Address));
        return m;
    }

    // "Ann Lee <ann@x.test>" or a bare address.
    private static MailAddress Address(string s)
    {
        s = s.Trim();
        int lt = s.IndexOf('<');
        // Text before '<' is the display name, and the rest minus the closing '>' is the address.
        // With no '<' the display name is empty.
        return lt < 0 ? new MailAddress("", s) : new MailAddress(s.Substring(0, lt).Trim(), s.Substring(lt + 1).TrimEnd('>'));
    }
}
