using ThreadWeaver.Core;

namespace ThreadWeaver.Sync;

/// <summary>
/// A reply this program is about to send.
/// </summary>
public sealed class OutgoingReply
{
    /// <summary>
    /// Must be set before sending. The null! here only keeps the compiler quiet.
    /// </summary>
    public MailAddress From { get; set; } = null!;
    public List<MailAddress> To { get; set; } = new();
    public string Subject { get; set; } = "";
    public string Text { get; set; } = "";
    public string? InReplyTo { get; set; }
    /// <summary>
    /// Message ids of the thread this reply belongs to, in the order they are to be sent.
    /// </summary>
    public List<string> References { get; set; } = new();

    /// <summary>
    /// The id of the message in the thread that Graph's reply endpoint is
    /// asked about.
    /// </summary>
    public string? GraphReplyToId { get; set; }
}
