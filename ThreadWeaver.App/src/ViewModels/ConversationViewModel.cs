/*
 * Builds the view model for one conversation. The constructor works out the header text
 * (participants, cc, email count, folders) and the reply hint, then flattens the messages into
 * Items, adding a date separator whenever the calendar day changes. Sending a reply and
 * summarising run as async commands guarded by busy flags. Their results go back to the optional
 * host through Sent, Split and InspectorOpen. The inspector's view model is built the first time
 * the panel opens and is kept after that.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ThreadWeaver.App.Services;
using ThreadWeaver.Core;

namespace ThreadWeaver.App.ViewModels;

/// <summary>A conversation as a sequence of items — date separators interleaved with message bubbles.</summary>
public sealed partial class ConversationViewModel : ObservableObject
{
	readonly ConversationDetail _detail;
	readonly MailService _mail;
	/// <summary>
	/// The host is optional, and every use of it is null-guarded, so a conversation without a host
	/// still renders; Split and Sent then do nothing.
	/// </summary>
	readonly IConversationHost? _host;
	readonly PeopleLookup _people;

	public ObservableCollection<object> Items { get; } = new();

	public ConversationViewModel(ConversationDetail detail, PeopleLookup people, MailService mail, IConversationHost? host = null)
	{
		_detail = detail;
		_mail = mail;
		_host = host;
		_people = people;
		var send = mail.GetSendInfo(detail);
		CanCompose = send.CanSend;
		// When sending is allowed, the hint names the recipients, the sender and the subject;
		// otherwise it shows the reason GetSendInfo gave.
		ComposeHint = send.CanSend
			? "To " + string.Join(", ", send.To.Select(a => people.Name(a.Address))) + " · from " + send.From + " · subject \"" + detail.Topic + "\""
			: send.Reason;
		ShowSummary(detail.Summary);
		Id = detail.Id;
		Topic = detail.Topic;
		Code = detail.Code;

		// The cc list leaves out these grouped participants, the user and empty keys, and lists
		// each remaining address once. With 6 cc keys the text shows 4 names and then " +2".
		var others = Grouping.Split(detail.GroupKey);
		var cc = detail.Messages.SelectMany(m => new[] { m.From }.Concat(m.To).Concat(m.Cc))
			.Select(a => a.Key).Where(k => k.Length > 0 && !others.Contains(k) && !people.IsMe(k)).Distinct().ToList();
		var peopleText = others.Count == 0 ? "Notes to self"
			: string.Join(", ", others.Select(people.Name));
		if (cc.Count > 0)
			peopleText += " · cc " + string.Join(", ", cc.Take(4).Select(people.Name)) + (cc.Count > 4 ? " +" + (cc.Count - 4) : "");
		var n = detail.Messages.Count;
		MetaText = peopleText + " · " + (n == 1 ? "1 email" : n + " emails")
			+ (people.ShowAccounts ? " · " + people.AccountName(detail.AccountId) : "");
		// This counts emails that carry attachments, not the attachments themselves.
		AttachmentEmails = detail.Messages.Count(m => m.HasAttachments);
		// Every folder these emails were filed in — so a conversation moved into another folder
		// (Archive, a project folder, …) says so, and the reader knows it is one of theirs.
		Folders = detail.Messages
			.Select(m => m.FolderPath)
			.Where(f => !string.IsNullOrEmpty(f))
			.Distinct()
			.OrderBy(f => f)
			.ToList();

		// Full names are shown once a reader could confuse senders, that is, with more than one
		// other participant or any cc.
		var showFullNames = others.Count > 1 || cc.Count > 0;
		// This starts at DateTime.MinValue so the first message's day differs and gets a
		// separator. Separators compare only with the previous message, so messages out of date
		// order would repeat a day.
		var lastDay = DateTime.MinValue;
		foreach (var m in detail.Messages)
		{
			if (m.DateValue.Date != lastDay)
			{
				lastDay = m.DateValue.Date;
				Items.Add(new DateSeparatorViewModel(DisplayDates.Day(lastDay)));
			}
			// CanSplit compares references, so only the first message cannot be split off. Each
			// SplitCommand captures its own message id.
			Items.Add(new MessageBubbleViewModel(m, detail.Code, people, showFullNames, mail)
			{
				CanSplit = m != detail.Messages[0],
				SplitCommand = new RelayCommand(() => _host?.Split(detail.Id, m.Id)),
			});
		}
		// Setting this restores the panel state the host remembers and, through
		// OnIsInspectingChanged, builds the inspector.
		if (host is { InspectorOpen: true })
			IsInspecting = true;
	}

	public long Id { get; }
	public long AccountId => _detail.AccountId;
	public string Code { get; }
	public string Topic { get; }
	public string MetaText { get; }
	public int AttachmentEmails { get; }
	public bool HasAttachments => AttachmentEmails > 0;
	public string AttachmentText => AttachmentEmails == 1 ? "1 email with attachments" : AttachmentEmails + " emails with attachments";
	public List<string> Folders { get; }
	public string CodeText => "Conversation " + Code;

	// ---- writing a reply onto the end of the conversation ----------------------------------------
	public bool CanCompose { get; }
	public string ComposeHint { get; }

	[ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand))] string draftText = "";
	[ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand))] bool isSending;
	[ObservableProperty, NotifyPropertyChangedFor(nameof(HasSendStatus))] string? sendStatus;
	[ObservableProperty] bool sendStatusIsError;
	public bool HasSendStatus => !string.IsNullOrEmpty(SendStatus);

	/// <summary>
	/// The generated SendCommand re-checks this whenever DraftText or IsSending changes.
	/// </summary>
	bool CanSendNow() => CanCompose && !IsSending && !string.IsNullOrWhiteSpace(DraftText);

	[RelayCommand(CanExecute = nameof(CanSendNow))]
	async Task SendAsync()
	{
		// Raising IsSending before the await disables the command, so a second click cannot send
		// twice.
		IsSending = true;
		SendStatusIsError = false;
		SendStatus = "Sending…";
		try
		{
			var sent = await _mail.SendAsync(_detail, DraftText.Trim());
			// The draft is cleared only after a successful send, so a failed send keeps the text
			// for another try.
			DraftText = "";
			SendStatus = "Sent.";
			_host?.Sent(_detail.Id, _detail.AccountId, sent);
		}
		catch (Exception ex)
		{
			SendStatusIsError = true;
			// The inner exception's message is preferred when there is one, since it usually
			// carries the underlying cause.
			SendStatus = "Not sent: " + (ex.InnerException?.Message ?? ex.Message);
		}
		finally { IsSending = false; }
	}

	// ---- the summary card ------------------------------------------------------------------------
	[ObservableProperty, NotifyPropertyChangedFor(nameof(HasSummary), nameof(SummariseLabel))]
	string? summary;

	[ObservableProperty] string? summaryMeta;

	// "2 new emails since this summary."
	[ObservableProperty, NotifyPropertyChangedFor(nameof(IsOutOfDate))] string? outOfDateText;
	public bool IsOutOfDate => !string.IsNullOrEmpty(OutOfDateText);

	// A failed summarise — shown in the card.
	[ObservableProperty, NotifyPropertyChangedFor(nameof(HasSummaryError))] string? summaryError;
	public bool HasSummaryError => !string.IsNullOrEmpty(SummaryError);

	// While one is running the button says so, and a second click does nothing
	[ObservableProperty,
		NotifyPropertyChangedFor(nameof(CanSummarise), nameof(ShowSummaryCard), nameof(SummariseLabel))]
	bool isSummarising;
	public bool HasSummary => !string.IsNullOrEmpty(Summary);
	public bool CanSummarise => !IsSummarising;

	public bool ShowSummaryCard => HasSummary || IsSummarising || HasSummaryError;

	public string SummariseLabel => IsSummarising ? "Summarising…"
		: HasSummary ? "Update summary" : "Summarise";

	/// <summary>
	/// This is called with the stored summary from the constructor and with the new one after
	/// summarising. ShowSummaryCard is raised by hand because Summary's attributes do not notify
	/// it.
	/// </summary>
	void ShowSummary(SummaryRecord? record)
	{
		Summary = record?.Text;
		if (record is null)
		{
			SummaryMeta = null;
			OutOfDateText = null;
			OnPropertyChanged(nameof(ShowSummaryCard));
			return;
		}
		// A model id is newer than this list the week after it ships — fall back to the id
		var label = ThreadWeaver.AI.ClaudeSummaryProvider.Models.FirstOrDefault(m => record.Model is not null
			&& record.Model.StartsWith(m.Key, StringComparison.Ordinal)).Value?.Split('(')[0].Trim() ?? record.Model;
		// A summary from today shows just the short date; one from an earlier day also gets its
		// time.
		SummaryMeta = label + " · " + (record.CreatedValue.Date == DateTime.Today
				? DisplayDates.Short(record.CreatedValue)
				: DisplayDates.Short(record.CreatedValue) + " " + DisplayDates.Time(record.CreatedValue));
		// With 7 messages now and 5 when summarised, behind is 2, giving "2 new emails since this
		// summary."; zero or fewer clears the notice.
		var behind = _detail.Messages.Count - record.MessageCount;
		OutOfDateText = behind <= 0 ? null
			: (behind == 1 ? "1 new email" : behind + " new emails") + " since this summary.";
		OnPropertyChanged(nameof(ShowSummaryCard));
	}

	[RelayCommand]
	async Task SummariseAsync()
	{
		// This guards the method itself, in addition to the button bound to CanSummarise.
		if (IsSummarising)
			return;
		IsSummarising = true;
		SummaryError = null;
		try { ShowSummary(await _mail.SummariseAsync(_detail)); }
		catch (ThreadWeaver.AI.SummaryException ex) { SummaryError = ex.Message; }
		catch (Exception ex) { SummaryError = "Couldn't summarise: " + ex.Message; }
		finally
		{
			IsSummarising = false;
			OnPropertyChanged(nameof(ShowSummaryCard));
		}
	}

	// ---- the inspector panel ---------------------------------------------------------------------
	[ObservableProperty] bool isInspecting;
	[ObservableProperty] InspectorViewModel? inspector;

	/// <summary>
	/// The inspector is built once and kept when the panel closes. The host mirrors the open state
	/// so the next conversation opens the same way.
	/// </summary>
	partial void OnIsInspectingChanged(bool value)
	{
		if (value && Inspector is null)
			Inspector = new InspectorViewModel(_mail.Store.Inspect(Id), _people, _host);
		if (_host is not null) _host.InspectorOpen = value;
	}

	[RelayCommand]
	void ToggleInspector() => IsInspecting = !IsInspecting;
}

public sealed class DateSeparatorViewModel(string text)
{
	public string Text { get; } = text;
}

/// <summary>An attachment somewhere in a conversation, seen from the panel — Open sends it off
/// to whatever opens it for you, the file never leaves your computer.</summary>
public sealed class AttachmentViewModel
{
	public string? Name { get; set; }
	public string? Path { get; set; }
	/// <summary>
	/// Each read builds a new command that passes Path to Shell.Open.
	/// </summary>
	public IRelayCommand OpenCommand => new RelayCommand(() => Shell.Open(Path!));
}
