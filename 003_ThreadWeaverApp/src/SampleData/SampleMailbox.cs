using MimeKit;

namespace ThreadWeaver.App.SampleData;

public sealed class SamplePerson
{
    public string Name { get; set; }
    public string Address { get; set; }

    /// <summary>Which of our eight colours this person's avatar takes.</summary>
    public int Colour { get; set; }
}

public sealed class SampleMessage
{
    public SamplePerson From { get; set; }
    public DateTime Date { get; set; }
    public string Folder { get; set; }
    public string Text { get; set; }

    /// <summary>
    /// May be null when nothing was taken out of the message.
    /// </summary>
    public string? Removed { get; set; }

    /// <summary>File names to attach to the message.</summary>
    public string[] Attachments { get; set; } = Array.Empty<string>();
}

public sealed class SampleConversation
{
    public string Topic { get; set; }
    public List<SamplePerson> With { get; set; } = new();
    public List<SamplePerson> Cc { get; set; } = new();
    public List<SampleMessage> Messages { get; set; } = new();

    /// <summary>What the app would say for this.</summary>
    public string? Summary { get; set; }
}
