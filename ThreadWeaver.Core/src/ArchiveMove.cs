/*
 * Carries one message move as nullable strings: batch, message ids, source and destination paths,
 * and time.
 */
namespace ThreadWeaver.Core;

public sealed class ArchiveMove
{
    public string? Batch { get; set; }
    public string? InternetMessageId { get; set; }
    public string? EntryId { get; set; }
    public string? FromPath { get; set; }
    public string? ToPath { get; set; }
    public string? At { get; set; }
}
