/*
 * Backs a compose form for a new conversation: it picks a sending account, autocompletes
 * recipients and sends. The constructor takes a snapshot of the sending accounts and of known
 * people sorted by name, excluding the user's own addresses and those flagged by
 * BulkDetector.FromSender. Edits to To, Subject, Body, the account and IsSending refresh
 * SendCommand's enabled state through CanSend. Each To edit rebuilds Suggestions from the fragment
 * being typed, and picking one rewrites ToText through Pick. A successful send stores the new
 * conversation and account ids, then raises Finished.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ThreadWeaver.App.Services;
using ThreadWeaver.Core;
using ThreadWeaver.Sync;

namespace ThreadWeaver.App.ViewModels;

/// <summary>
/// Starts a conversation from scratch.
/// </summary>
public sealed partial class NewConversationViewModel : ObservableObject
{
    private readonly MailService _mail;
    private readonly List<AccountInfo> _accounts;
    private readonly List<PersonInfo> _people;

    public NewConversationViewModel(MailService mail, long preferredAccountId)
    {
        _mail = mail;
        _accounts = mail.SendingAccounts();
        var me = mail.Store.MyAddresses;
        _people = mail.Store.People().Values
            .Where(p => !me.Contains(p.Address) && !BulkDetector.FromSender(p.Address))
            .OrderBy(p => p.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Kind graph is labelled Microsoft and imap is labelled IMAP; every other kind is shown as
        // POP3.
        Accounts = _accounts
            .Select(a => $"{a.Address}  ({(a.Kind == "graph" ? "Microsoft" : a.Kind == "imap" ? "IMAP" : "POP3")})")
            .ToList();
        // If the preferred account is not among the sending accounts, the first one is selected;
        // with no accounts this stays 0 and HasNoAccounts lets the view show that case.
        var idx = _accounts.FindIndex(a => a.Id == preferredAccountId);
        SelectedAccountIndex = idx >= 0 ? idx : 0;
    }

    public List<string> Accounts { get; }
    public bool HasAccounts => _accounts.Count > 0;
    public bool HasNoAccounts => _accounts.Count == 0;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private int selectedAccountIndex;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private string toText = "";
    partial void OnToTextChanged(string value)
    {
        Suggestions.Clear();
        var typed = LastPart(value).Trim();
        if (typed.Length >= 2)
        {
            foreach (var p in _people
                         .Where(p => p.DisplayName.Contains(typed, StringComparison.OrdinalIgnoreCase) ||
                                     p.Address.Contains(typed, StringComparison.OrdinalIgnoreCase))
                         .Take(6))
                Suggestions.Add(new PersonSuggestion(p, Pick));
        }
        // Suggestions is cleared and refilled in place, so HasSuggestions gets no notification of
        // its own and is raised here.
        OnPropertyChanged(nameof(HasSuggestions));
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private string subject = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private string body = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private bool isSending;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatus))]
    private string status = "";

    [ObservableProperty] private bool statusIsError;

    public bool HasStatus => !string.IsNullOrEmpty(Status);
    public ObservableCollection<PersonSuggestion> Suggestions { get; } = new();
    public bool HasSuggestions => Suggestions.Count > 0;

    /// <summary>
    /// Both keep their defaults until a send succeeds and are set before Finished is raised.
    /// </summary>
    public long CreatedConversationId { get; private set; }
    public long SentFromAccountId { get; private set; }

    public event EventHandler? Finished;

    private bool CanSend() => HasAccounts && !IsSending &&
        !string.IsNullOrWhiteSpace(ToText) && !string.IsNullOrWhiteSpace(Subject) && !string.IsNullOrWhiteSpace(Body);

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendAsync()
    {
        // A null or empty result ends the attempt with a message; bad, when set, names the entry
        // that failed to parse.
        var recipients = MailSender.ParseRecipients(ToText, out var bad);
        if (recipients == null || recipients.Count == 0)
        {
            StatusIsError = true;
            Status = bad == null ? "Add at least one recipient." : $"\"{bad}\" isn't an email address.";
            return;
        }
        // Clamps the index into range, so 5 with two accounts gives 1 and -1 gives 0; CanSend
        // already requires at least one account.
        var account = _accounts[Math.Max(0, Math.Min(SelectedAccountIndex, _accounts.Count - 1))];
        IsSending = true;
        StatusIsError = false;
        Status = "Sending…";
        try
        {
            // Progress posts reports to the synchronization context captured here, so Status can
            // follow the fetch-back stages.
            var progress = new Progress<ImportProgress>(p =>
                Status = $"Sent. Fetching it back: {p.Stage.ToLowerInvariant()}…");
            CreatedConversationId = await _mail.SendNewAsync(account.Id, recipients, Subject.Trim(), Body.Trim(), progress);
            SentFromAccountId = account.Id;
            Finished?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception x)
        {
            StatusIsError = true;
            // Shows the inner exception's message when there is one, otherwise the outer one; the
            // typed fields are kept for another try.
            Status = "Not sent: " + (x.InnerException?.Message ?? x.Message);
        }
        finally
        {
            // Runs after both success and failure, which lets SendCommand become enabled again if
            // the inputs still qualify.
            IsSending = false;
        }
    }

    /// <summary>
    /// List of recipients is comma-separated, so autocomplete only looks at
    /// whatever is being typed now — everything after the last comma or semicolon.
    /// </summary>
    private static string LastPart(string text)
    {
        var t = text ?? "";
        int i = Math.Max(t.LastIndexOf(','), t.LastIndexOf(';'));
        return i < 0 ? t : t.Substring(i + 1);
    }

    private void Pick(PersonSuggestion s)
    {
        // Replace only that trailing fragment, keeping anyone already chosen.
        var t = ToText ?? "";
        int i = Math.Max(t.LastIndexOf(','), t.LastIndexOf(';'));
        var head = i < 0 ? "" : t.Substring(0, i + 1) + " ";
        // A name with a comma or semicolon in it would read back as two recipients, so the address goes alone.
        ToText = head + (string.IsNullOrWhiteSpace(s.Person.Name) || s.Person.Name.IndexOfAny(new[] { ',', ';' }) >= 0
            ? s.Person.Address : s.Person.Name + " <" + s.Person.Address + ">") + ", ";
    }
}

public sealed class PersonSuggestion
{
    public PersonSuggestion(PersonInfo p, Action<PersonSuggestion> pick)
    {
        Person = p;
        // The command passes this suggestion back to the owner's callback, so the owner decides
        // how picking changes its state.
        PickCommand = new RelayCommand(() => pick(this));
    }
    public PersonInfo Person { get; }
    /// <summary>
    /// Shows the name and address when a name exists, otherwise the address alone.
    /// </summary>
    public string Text => !string.IsNullOrWhiteSpace(Person.Name) ? Person.Name + "  ·  " + Person.Address : Person.Address;
    public IRelayCommand PickCommand { get; }
}
