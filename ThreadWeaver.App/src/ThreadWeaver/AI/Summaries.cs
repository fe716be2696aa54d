namespace ThreadWeaver.AI;

/// <summary>A summary couldn't be made; the message is written to be shown as it stands.</summary>
public sealed class SummaryException(string message) : Exception(message);

/// <summary>Something that can summarise a conversation.</summary>
public interface ISummaryProvider
{
    Task<SummaryResult> SummariseAsync(SummaryRequest request, CancellationToken cancel);
}

/// <summary>A conversation as it is handed to a provider: its topic, who "me" is, and its emails oldest first.</summary>
public sealed class SummaryRequest
{
    public string Topic { get; set; } = "";
    public string? MeName { get; set; }
    public List<SummaryEmail> Emails { get; set; } = new();
}

public sealed class SummaryEmail
{
    public DateTime Date { get; set; }
    public string From { get; set; } = "";
    public bool FromMe { get; set; }
    public string To { get; set; } = "";
    public string Text { get; set; } = "";
}

/// <summary>A summary, and how many of the conversation's emails it was made from.</summary>
public sealed class SummaryResult
{
    public string Text { get; set; } = "";
    public int Covered { get; set; }
    public int Total { get; set; }
    public string Provider { get; set; } = "";
    public string Model { get; set; } = "";
}
