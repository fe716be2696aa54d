namespace ThreadWeaver.App.ViewModels;

/// <summary>
/// What a conversation needs from the panel that hosts it.
/// </summary>
public interface IConversationHost
{
    /// <summary>
    /// Whether the host's inspector is open; settable.
    /// </summary>
    bool InspectorOpen { get; set; }

    /// <summary>
    /// A message was sent in a conversation; refresh the host's notion of it.
    /// syncAccount asks for the account to be pulled first.
    /// </summary>
    void Sent(long conversationId, long accountId, bool syncAccount);

    /// <summary>Split a conversation's tail into a new one, from this message.</summary>
    void Split(long conversationId, long fromMessageId);
}
