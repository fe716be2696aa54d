namespace ThreadWeaver.Core
{
    /// <summary>How an email came to be in its conversation. The second set of names is the app's for the same kinds.</summary>
    public enum JoinKind
    {
        Start, Linked, Manual, Subject, Unexplained,
        First = Start, Forced = Manual, SubjectOnly = Subject, Orphaned = Unexplained
    }

    /// <summary>Stored as the messages table's kind column: 0 for mail, 1 for a conversation's notes.</summary>
    public enum MessageKind { Mail = 0, Notes = 1 }

    /// <summary>The counts SignatureLearner keeps, held by whichever store it learns for.</summary>
    public interface ILearnerCounts
    {
        int SenderMessages(string sender);
        void AddSenderMessage(string sender);
        int SenderLine(string sender, string key);
        void BumpSenderLine(string sender, string key, int maxLines);
        void GlobalLine(string key, out int count, out int senders);
        void BumpGlobalLine(string key, string sender, int maxSenders);
    }
}
