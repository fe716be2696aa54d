using MimeKit;

namespace ThreadWeaver.Tests.Sync;

/// <summary>Mail files for the import tests.</summary>
internal static class Eml
{
    public static MimeMessage Message(string id, string from, string to, string subject, string text,
        DateTime date, string? inReplyTo = null, string? attachment = null)
    {
        var m = new MimeMessage { MessageId = id, Subject = subject, Date = date };
        m.From.Add(MailboxAddress.Parse(from));
        m.To.Add(MailboxAddress.Parse(to));
        if (inReplyTo != null) { m.InReplyTo = inReplyTo; m.References.Add(inReplyTo); }
        var body = new BodyBuilder { TextBody = text };
        // Attachment content is "contents of " plus the attachment's name.
        if (attachment != null) body.Attachments.Add(attachment, System.Text.Encoding.UTF8.GetBytes("contents of " + attachment));
        m.Body = body.ToMessageBody();
        return m;
    }

    public static void Write(string path, params MimeMessage[] messages)
    {
        // The parent folder must exist before File.Create.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var f = File.Create(path);
        // A single message to an .eml path is written bare. Otherwise the file is mbox: each
        // message follows a "From " line and ends with a newline.
        if (messages.Length == 1 && path.EndsWith(".eml")) { messages[0].WriteTo(f); return; }
        foreach (var m in messages)
        {
            var from = System.Text.Encoding.ASCII.GetBytes("From MAILER-DAEMON Thu Jan  1 00:00:00 2024\n");
            f.Write(from);
            m.WriteTo(FormatOptions.Default, f);
            f.Write("\n"u8);
        }
    }
}
