using System.Text.Json;

namespace ThreadWeaver.Core;

/// ------------------------------------------------------------------------
/// <summary>
/// Main metadata store for a ThreadWeaver database
/// </summary>
/// ------------------------------------------------------------------------
public class MetadataStore
{
    /// <summary>
    /// Null until the first SetMetadata call or when the loaded JSON has no conversations, so
    /// readers must handle a missing dictionary.
    /// </summary>
    public Dictionary<string, ConversationMetadata>? Conversations { get; set; }

    /// <summary>
    /// Set only by LoadFromFile, as an absolute path. It is a public property, so SaveToFile also
    /// writes it into the JSON.
    /// </summary>
    public string? LoadedPath { get; set; }

    /// ====================================================================
    /// <summary>
    /// Set metadata for a conversation
    /// </summary>
    /// <param name="conversationId">Conversation ID to set metadata for</param>
    /// <param name="metadata">Conversation metadata to set</param>
    /// ====================================================================
    public void SetMetadata(string conversationId, ConversationMetadata metadata)
    {
        // Creates the dictionary lazily. A repeated conversationId replaces the earlier metadata
        // instead of merging with it.
        Conversations ??= [];
        Conversations[conversationId] = metadata;
    }

    /// ====================================================================
    /// <summary>
    /// Load metadata from a JSON file
    /// </summary>
    /// <param name="path">Path to load metadata from</param>
    /// ====================================================================
    public static MetadataStore LoadFromFile(string path)
    {
        // Metadata
        if (!File.Exists(path)) return new MetadataStore();

        // A missing file gives an empty store, but malformed JSON throws from Deserialize. A
        // literal "null" document becomes an empty store.
        var store = JsonSerializer.Deserialize<MetadataStore>(File.ReadAllText(path)) ?? new MetadataStore();
        store.LoadedPath = Path.GetFullPath(path);

        return store;
    }

    /// ====================================================================
    /// <summary>
    /// Save metadata to a JSON file
    /// </summary>
    /// <param name="path">Path to save metadata to</param>
    /// ====================================================================
    public void SaveToFile(string path)
    {
        // A blank path makes the save a silent no-op rather than an error.
        if (string.IsNullOrWhiteSpace(path)) return;
        path = Path.GetFullPath(path);

        // Folders
        string? folder = Path.GetDirectoryName(path);
        // A bare file name has no directory part, so creation is skipped and the current directory
        // is used.
        if (!string.IsNullOrWhiteSpace(folder)) Directory.CreateDirectory(folder);

        // Write
        string tempPath = $"{path}.tmp";
        string json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
        // Writing to a sibling temp file and then moving it over the target keeps a crash
        // mid-write from truncating the existing metadata.
        File.WriteAllText(tempPath, json);
        // Overwrite is required because the target normally already exists. A leftover .tmp from
        // an earlier failed save is overwritten by WriteAllText.
        File.Move(tempPath, path, true);
    }
}
