using System.Text.Json.Serialization;

namespace ThreadWeaver.Core;

/// ------------------------------------------------------------------------
/// <summary>
/// Metadata for a conversation
/// </summary>
/// ------------------------------------------------------------------------
public class ConversationMetadata
{
    /// <summary>
    /// All collections here are nullable and stay absent until something populates them. Consumers
    /// must treat null as empty.
    /// </summary>
    public HashSet<string>? Categories { get; set; }
    public Dictionary<string, string>? Categorizations { get; set; }
    public Dictionary<string, string>? RejectedCategories { get; set; }
    public string? Note { get; set; }
    public Dictionary<string, string>? Notes { get; set; }
    /// <summary>
    /// Drives the row menu's hide and restore choices. It defaults to false when absent from the
    /// JSON.
    /// </summary>
    public bool Excluded { get; set; }

    /// <summary>
    /// A translation of the conversation's title into the user's UI language
    /// (or the fixed default), produced once at finalize time. Pure display —
    /// the underlying title still drives exports, search, and categorization.
    /// Absent when the title is already in the target language.
    /// </summary>
    [JsonPropertyName("displayTitle")]
    public string? DisplayTitle { get; set; }
}
