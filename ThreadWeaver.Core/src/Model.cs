using System;
using System.Collections.Generic;

namespace ThreadWeaver.Core
{
    public sealed class ConversationRecord
    {
        public long DbId { get; set; }
        public string ConversationId { get; set; }
        public string Topic { get; set; }
        public List<string> Participants { get; set; }
        public string FirstDate { get; set; }
        public string LastDate { get; set; }
        public List<MessageRecord> Messages { get; set; }
        public string ArchivedTo { get; set; }
        public MessageRecord Notes { get; set; }
        /// <summary>
        /// Parsed on each read; a missing or malformed LastDate gives DateTime.MinValue rather than
        /// throwing.
        /// </summary>
        public DateTime LastDateValue { get { return Dates.Parse(LastDate); } }

        public ConversationRecord()
        {
            // Lists start empty, not null, so callers can add to them without a check.
            Participants = new List<string>();
            Messages = new List<MessageRecord>();
        }
    }

    public sealed class MessageRecord
    {
        public long Id { get; set; }
        public MessageKind Kind { get; set; }
        public string InternetMessageId { get; set; }
        public string EntryId { get; set; }          // Outlook's item id
        public string StoreId { get; set; }
        public string FolderPath { get; set; }
        public bool InSentItems { get; set; }        // a sent mail
        public bool MovedOut { get; set; }           // no longer where it was imported from
        /// <summary>
        /// Stored as text in Dates' format, so comparing two dates as strings orders them by time.
        /// </summary>
        public string Date { get; set; }             // sortable yyyy-MM-ddTHH:mm:ss
        public string FromName { get; set; }
        public string FromAddress { get; set; }
        public string To { get; set; }
        public string Cc { get; set; }
        public string Subject { get; set; }
        public string Text { get; set; }             // cleaned; what's shown
        public string Removed { get; set; }          // signature lines that were taken out
        public List<string> Attachments { get; set; }
        /// <summary>
        /// DateTime.MinValue when Date is missing or not in the stored format.
        /// </summary>
        public DateTime DateValue { get { return Dates.Parse(Date); } }

        public MessageRecord() { Attachments = new List<string>(); }
    }

    /// <summary>A message as Outlook returned it, before threading/cleaning.</summary>
    public sealed class RawMessage
    {
        public MessageKind Kind { get; set; }
        public string StoreId { get; set; }          // the mailbox or public-folder store
        public long FolderId { get; set; }
        public string FolderPath { get; set; }
        public bool InSentItems { get; set; }        // sent mail
        public DateTime Date { get; set; }
        public string InternetMessageId { get; set; }
        /// <summary>
        /// Only the id as given; ConversationRecord.ConversationId is not distinct across stores on
        /// its own.
        /// </summary>
        public string ConversationId { get; set; }        // Outlook's own thread
        public string ConversationTopic { get; set; }
        public string EntryId { get; set; }          // Outlook's item id
        public string FromName { get; set; }
        public string FromAddress { get; set; }
        public string To { get; set; }
        public string Cc { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public List<string> Attachments { get; set; }

        public RawMessage() { Attachments = new List<string>(); }
    }

    public sealed class FolderRecord
    {
        public long Id { get; set; }
        public string EntryId { get; set; }
        public string Path { get; set; }      // for display, and matching a subtree
        public bool Enabled { get; set; }
        public bool InSent { get; set; }      // a Sent-Items-type folder
        public bool AddedRoot { get; set; }   // added as a whole account/store rather than as a subfolder
        /// <summary>
        /// Held in Dates' text format, so it compares directly against MessageRecord.Date.
        /// </summary>
        public string IndexedUpTo { get; set; } // newest message date we've scanned
    }
}
