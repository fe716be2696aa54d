/*
 * Defines plain data records for mail as it arrives and as it is read back: messages, accounts,
 * people, conversation groups, conversations and their summaries. Stored dates are kept as
 * strings, and each read-only ...Value property converts its string through Dates.Parse.
 * GroupSummary keeps its group as one pipe-joined key and splits it back into addresses on demand.
 */
using System;
using System.Collections.Generic;

namespace ThreadWeaver.Core;

/// <summary>
/// Every list starts empty rather than null, so callers can add to To, Cc, References and
/// AttachmentNames without first creating them.
/// </summary>
public sealed class IncomingMessage
{
    public long AccountId { get; set; }
    public string? FolderPath { get; set; }
    public string? SourceRef { get; set; }
    public string? InternetMessageId { get; set; }
    public string? InReplyTo { get; set; }
    public List<string> References { get; set; } = new();
    public string? SourceThreadId { get; set; }
    public DateTime Date { get; set; }
    public MailAddress? From { get; set; }
    public List<MailAddress> To { get; set; } = new();
    public List<MailAddress> Cc { get; set; } = new();
    public string? Subject { get; set; }
    public string? Body { get; set; }
    public List<string> AttachmentNames { get; set; } = new();
    public bool HasAttachments { get; set; }
    public bool IsBulk { get; set; }
}

public sealed class AccountInfo
{
    public long Id { get; set; }
    public string Kind { get; set; }
    public string Name { get; set; }
    public string Address { get; set; }
    public string Settings { get; set; }
    public int MessageCount { get; set; }
}

public sealed class PersonInfo
{
    public long Id { get; set; }
    public string Address { get; set; }
    public string Name { get; set; }
    public int Colour { get; set; }
    public bool IsMe { get; set; }
    /// <summary>
    /// Falls back to the address when the name is null, empty or whitespace only.
    /// </summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(Name) ? Name : Address;
}

public sealed class GroupSummary
{
    public long AccountId { get; set; }
    public string Key { get; set; }
    /// <summary>
    /// This is recomputed on each read by splitting Key on '|' and dropping empty parts. For
    /// example, "a@x|b@y" yields two addresses, and a null key yields an empty list.
    /// </summary>
    public List<string> Addresses => Grouping.Split(Key);
    public string LastDate { get; set; }
    /// <summary>
    /// Converted through Dates.Parse on every access and not cached, so LastDate stays the stored
    /// value.
    /// </summary>
    public DateTime LastDateValue => Dates.Parse(LastDate);
    public int ConversationCount { get; set; }
}

public sealed class ConversationHeader
{
    public long Id { get; set; }
    public long AccountId { get; set; }
    public string Code { get; set; }
    public string Topic { get; set; }
    public string GroupKey { get; set; }
    public string LastDate { get; set; }
    public int MessageCount { get; set; }
    public bool HasAttachments { get; set; }
    public string Snippet { get; set; }
    public string SnippetFrom { get; set; }
    public double Score { get; set; }
    public bool IsBulk { get; set; }
    public DateTime LastDateValue => Dates.Parse(LastDate);
}

public sealed class ConversationDetail
{
    public long Id { get; set; }
    public long AccountId { get; set; }
    public string Code { get; set; }
    public string Topic { get; set; }
    public string GroupKey { get; set; }
    public List<MessageDetail> Messages { get; set; } = new();
    public SummaryRecord? Summary { get; set; }
}

public sealed class SummaryRecord
{
    public string Provider { get; set; }
    public string Model { get; set; }
    public string Text { get; set; }
    public string Created { get; set; }
    public int MessageCount { get; set; }
    public DateTime CreatedValue => Dates.Parse(Created);
}

public sealed class AttachmentRecord
{
    public string Name { get; set; }
    public string? CachePath { get; set; }
}

public sealed class MessageDetail
{
    public long Id { get; set; }
    public long AccountId { get; set; }
    public string SourceRef { get; set; }
    public string InternetMessageId { get; set; }
    public string Date { get; set; }
    public DateTime DateValue => Dates.Parse(Date);
    /// <summary>
    /// From is nullable while To and Cc start as empty lists, so only the sender needs a null check
    /// when reading.
    /// </summary>
    public MailAddress? From { get; set; }
    public List<MailAddress> To { get; set; } = new();
    public List<MailAddress> Cc { get; set; } = new();
    public string FolderPath { get; set; }
    public string Subject { get; set; }
    public string Text { get; set; }
    public string Removed { get; set; }
    public List<AttachmentRecord> Attachments { get; set; } = new();
    public bool HasAttachments { get; set; }
    public string FullPath { get; set; }
    public bool FromMe { get; set; }
}
