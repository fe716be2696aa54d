/*
 * Drives the main mail window: it turns the mail store into a flat sidebar list of account rows,
 * person rows, newsletter buckets and conversation rows, and opens the selected conversation in
 * the reading pane. Import, sync and tidy all run through RunJob, one at a time, guarded by
 * IsBusy. Progress from the job updates the status line and can rebuild the sidebar while the job
 * runs. Search edits are debounced by a timer before Rebuild runs. Expansion state lives in the
 * cached person rows and in two per-account dictionaries, so it survives rebuilds. _openId
 * remembers which conversation to re-select after each rebuild.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ThreadWeaver.App.Services;
using ThreadWeaver.Core;
using ThreadWeaver.Sync;

namespace ThreadWeaver.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IConversationHost
{
    /// <summary>
    /// Caps the hits requested from Store.Search; when the counted matches reach it, the status
    /// line reads "Top N" instead of a plain count.
    /// </summary>
    private const int MaxSearchResults = 300;

    /// <summary>
    /// Every search keystroke restarts this timer, so Rebuild runs once, 180 ms after typing
    /// pauses.
    /// </summary>
    private readonly DispatcherTimer _searchDelay;
    /// <summary>
    /// The first tick comes 3 s after start; that tick then stretches the interval to 10 minutes
    /// for every later sync.
    /// </summary>
    private readonly DispatcherTimer _syncTimer;
    /// <summary>
    /// Built by People() and reused until Mail.Store.Version moves on.
    /// </summary>
    private PeopleLookup? _people;
    /// <summary>
    /// Zero means no conversation is open; Rebuild uses it to re-select the matching row.
    /// </summary>
    private long _openId;
    /// <summary>
    /// True while Rebuild clears and refills SidebarItems, so OnSelectedSidebarItemChanged ignores
    /// the selection changes that the refill causes.
    /// </summary>
    private bool _rebuilding;

    /// <summary>
    /// Builds a MailService rooted in a ThreadWeaver-design folder under the system temp path.
    /// </summary>
    public MainWindowViewModel() : this(new MailService(Path.Combine(Path.GetTempPath(), "ThreadWeaver-design"))) { }

    /// <summary>
    /// Person rows keyed by PersonRowViewModel.RowKey(accountId, groupKey) and kept across
    /// rebuilds, which is where a person's IsExpanded state is stored.
    /// </summary>
    private readonly Dictionary<string, PersonRowViewModel> _rows = new();
    /// <summary>
    /// Refresh sets this back to -1 so it no longer matches the store version, which forces
    /// People() to rebuild and Row() to replace stale rows.
    /// </summary>
    private long _peopleVersion = -1;

    public ObservableCollection<object> SidebarItems { get; } = [];
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsLight))] private bool isDark = true;
    public bool IsLight => !IsDark;
    /// <summary>
    /// A missing key means the account is open; in _newslettersOpen a missing key means the bucket
    /// is closed.
    /// </summary>
    private readonly Dictionary<long, bool> _accountOpen = new();
    private readonly Dictionary<long, bool> _newslettersOpen = new();

    public MainWindowViewModel(MailService mail)
    {
        Mail = mail;
        _searchDelay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        _searchDelay.Tick += (_, _) => { _searchDelay.Stop(); Rebuild(); };
        _syncTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _syncTimer.Tick += async (_, _) => { _syncTimer.Interval = TimeSpan.FromMinutes(10); await SyncAllAsync(); };

        // The first Rebuild only lists person rows, because none is expanded yet.
        Rebuild();

        // Open the most recent real conversation (the store is date-sorted newest first).
        var firstPerson = SidebarItems.OfType<PersonRowViewModel>().FirstOrDefault();
        if (firstPerson is not null)
        {
            // Expanding the cached row and rebuilding again makes its conversations appear.
            // Setting SelectedSidebarItem afterwards runs the change handler, which opens the
            // conversation, because _rebuilding is false by then.
            firstPerson.IsExpanded = true;
            Rebuild();
            var conversation = SidebarItems.OfType<ConversationRowViewModel>().FirstOrDefault();
            if (conversation is not null) SelectedSidebarItem = conversation;
        }
    }

    public MailService Mail { get; }

    /// Reopen what's on disk instantly, then catch up with everything that arrived while we were away.
    public async void StartBackgroundSync()
    {
        // New parsing rules must reach emails already on disk. Doing that in the background leaves
        // the app labelled `Personal` until the user discovers a newsletter manually.
        if (Mail.Store.RelearnNeeded || Mail.SendingAccounts().Count > 0)
        {
            await TidyAsync();
        }

        // Started only after any tidy finishes, so the first sync runs 3 s after that.
        _syncTimer.Start();
    }

    /// Apply current cleaning/categorisation rules to everything already on disk. Cheap — no network.
    public Task TidyAsync()
    {
        // Read before the job runs, so the message reflects whether a relearn was pending when
        // tidying began.
        var needed = Mail.Store.RelearnNeeded;
        return RunJob(async progress =>
        {
            var n = await Mail.TidyAsync(progress);
            // When nothing needed relearning and nothing changed, it returns whatever status is
            // showing at that moment, which may still be a progress line.
            return needed || n > 0 ? $"Re-cleaned: {Count(n)} emails tidied." : StatusText;
        });
    }

    /// <summary>
    /// Blocks a second RunJob from starting; CanImport exposes the inverse for binding.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanImport))] private bool isBusy;
    public bool CanImport => !IsBusy;
    [RelayCommand] private void ToggleTheme() => SetTheme(!IsDark);

    /// <summary>
    /// Changes the application's theme variant only when an Avalonia application instance exists.
    /// </summary>
    public void SetTheme(bool dark)
    {
        IsDark = dark;
        if (Avalonia.Application.Current is { } app)
            app.RequestedThemeVariant = dark ? ThemeVariant.Dark : ThemeVariant.Light;
    }

    public Task ImportAsync(string path) => RunJob(async progress =>
    {
        var result = await Mail.ImportAsync(path, progress);
        // For example, Read 120, Added 100 and Failed 2 gives "100 emails imported (20 already
        // here), 2 couldn't be read".
        return $"{Count(result.Added)} emails imported" +
               (result.Read > result.Added ? $" ({Count(result.Read - result.Added)} already here)" : "") +
               (result.Failed > 0 ? $", {result.Failed} couldn't be read" : "");
    });

    [RelayCommand]
    private Task ImportSampleAsync() => RunJob(async progress =>
    {
        var result = await Mail.ImportSampleAsync(progress);
        return $"{Count(result.Added)} sample emails imported";
    });

    /// <summary>
    /// RunJob returns without doing anything while another job is busy, so this call can finish
    /// without syncing.
    /// </summary>
    public Task SyncAccountAsync(long accountId) => RunJob(async progress =>
    {
        var result = await Mail.SyncAsync(accountId, progress);
        return SyncSummary(Mail.Store.Account(accountId)?.Name, result);
    });

    public Task SyncAllAsync()
    {
        // Only server accounts are synced; with none, or while busy, this returns a completed task
        // straight away.
        var accounts = Mail.Store.Accounts().Where(MailService.IsServerAccount).ToList();
        if (accounts.Count == 0 || IsBusy) return Task.CompletedTask;

        return RunJob(async progress =>
        {
            var lines = new List<string>();
            foreach (var account in accounts)
            {
                // A failing account adds its error to the summary, and the loop moves on to the
                // next account.
                try
                {
                    var result = await Mail.SyncAsync(account.Id, progress);
                    if (result.Added > 0) lines.Add(SyncSummary(account.Name, result));
                }
                catch (Exception ex)
                {
                    lines.Add($"{account.Name}: {ex.Message}");
                }
            }
            // Accounts with nothing new add no line, so this shows "Up to date" with the current
            // time only when no account added mail and none failed.
            return lines.Count == 0 ? $"Up to date · {DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture)}" : string.Join(" · ", lines);
        });
    }

    /// <summary>
    /// A missing account name falls back to "Account".
    /// </summary>
    private static string SyncSummary(string? name, SyncResult result) =>
        $"{name ?? "Account"}: {(result.Added == 0 ? "up to date" : $"{Count(result.Added)} new emails")}";

    /// <summary>
    /// Invariant grouping, so 1234 becomes "1,234" in every culture.
    /// </summary>
    private static string Count(int n) => n.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Runs one job at a time. It turns the job's progress into status text, then rebuilds the
    /// sidebar, opens something if needed and shows the job's returned message.
    /// </summary>
    private async Task RunJob(Func<IProgress<ImportProgress>, Task<string>> job)
    {
        // A job requested while another runs is dropped, not queued.
        if (IsBusy) return;

        IsBusy = true;

        // Progress arrives off the UI thread; Avalonia's Progress<T> captures the dispatcher for us.
        var progress = new Progress<ImportProgress>(p =>
        {
            // Stage "Syncing", Done 40 and Current "Inbox" give "Syncing: 40 emails read
            // (Inbox)…". Current is never shown during "Importing".
            StatusText = $"{p.Stage}{(p.Done > 0 ? $": {Count(p.Done)} emails read" : "")}" +
                         $"{(string.IsNullOrEmpty(p.Current) || p.Stage == "Importing" ? "" : $" ({p.Current})")}…";
            // keepStatus stops the rebuild from replacing the progress line just written.
            if (p.Stage == "Importing" || p.Stage == "Syncing") Rebuild(keepStatus: true);
        });

        try
        {
            // Captured before the job so a first import can open a conversation even though
            // HasMail is now true.
            var wasEmpty = !HasMail;
            var message = await job(progress);
            Rebuild();
            if (wasEmpty || SelectedConversation is null) OpenFirst();
            StatusText = message;
        }
        catch (Exception ex)
        {
            // Rebuilds after a failure too, so anything stored before the error still appears.
            Rebuild(keepStatus: true);
            StatusText = $"Failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void OpenFirst()
    {
        // Same steps as the constructor: expand the first person, rebuild so its conversations
        // appear, then select the first conversation row.
        var person = SidebarItems.OfType<PersonRowViewModel>().FirstOrDefault();
        if (person is null) return;

        person.IsExpanded = true;
        Rebuild();
        var conversation = SidebarItems.OfType<ConversationRowViewModel>().FirstOrDefault();
        if (conversation is not null) SelectedSidebarItem = conversation;
    }

    /// Put the sidebar wherever the store now has things.
    public void Refresh()
    {
        _peopleVersion = -1;
        // The open conversation may have been deleted or merged away; the pane is cleared rather
        // than left showing it.
        if (_openId != 0 && Mail.Store.LoadConversation(_openId) is null)
        {
            _openId = 0;
            SelectedConversation = null;
        }
        // After a merge or a cleanup, re-select the surviving conversation rather than leaving
        // the reading pane pointing at one that no longer exists.
        else if (_openId != 0) OpenConversation(_openId);

        Rebuild();
    }

    public bool InspectorOpen { get; set; }

    /// <summary>
    /// A missing conversation clears both _openId and the pane. Each call builds a new
    /// ConversationViewModel from the current people lookup, with this view model as its host.
    /// </summary>
    public void OpenConversation(long id)
    {
        var detail = Mail.Store.LoadConversation(id);
        _openId = detail is null ? 0 : id;
        SelectedConversation = detail is null ? null : new ConversationViewModel(detail, People(), Mail, this);
    }

    public async void Sent(long conversationId, long accountId, bool syncAccount)
    {
        // If the provider already filed the sent message in Sent, syncing that account now gives
        // the server's own copy. The local copy remains as an immediate, offline-safe fallback.
        if (syncAccount) await SyncAccountAsync(accountId);
        // Refresh clears or reopens the previous conversation first; the sent one is then opened
        // explicitly.
        Refresh();
        OpenConversation(conversationId);
    }

    public void Reveal(long conversationId, string status)
    {
        Refresh();
        // An id of zero only sets the status text.
        var detail = conversationId == 0 ? null : Mail.Store.LoadConversation(conversationId);
        if (detail is not null)
        {
            // Open this *account* only. Revealing one vendor must not reopen a mailbox-wide
            // Newsletters bucket and expose every other already-hidden sender beneath it.
            _accountOpen[detail.AccountId] = true;
            // Expands the cached person row directly. When the row doesn't exist yet, one rebuild
            // creates it through Row(), and it is expanded after that.
            var personKey = PersonRowViewModel.RowKey(detail.AccountId, detail.GroupKey);
            if (_rows.TryGetValue(personKey, out var revealed)) revealed.IsExpanded = true;
            else
            {
                Rebuild();
                if (_rows.TryGetValue(personKey, out revealed)) revealed.IsExpanded = true;
            }

            // This second rebuild lists the expanded person's conversations, so the row selected
            // on the next line can be found.
            Rebuild();
            OpenConversation(conversationId);
            SelectedSidebarItem = SidebarItems.OfType<ConversationRowViewModel>().FirstOrDefault(c => c.Id == conversationId);
        }

        // Set last, because each Rebuild above may overwrite the status line.
        StatusText = status;
    }

    public void Split(long conversationId, long fromMessageId)
    {
        try
        {
            // Store exceptions from the split surface only as status text.
            var newId = Mail.Store.SplitConversation(conversationId, fromMessageId);
            Refresh();
            OpenConversation(newId);
            StatusText = "Split into a new conversation. It stays separate from now on.";
        }
        catch (Exception ex) { StatusText = $"Couldn't split: {ex.Message}"; }
    }

    public void Merge(long sourceId, long targetId)
    {
        try
        {
            Mail.Store.MergeConversations(sourceId, targetId);
            // The source conversation no longer exists after a merge. Moving _openId first lets
            // Refresh re-select the target instead of clearing the pane.
            if (_openId == sourceId) _openId = targetId;
            Refresh();
            OpenConversation(targetId);
            StatusText = "Merged.";
        }
        catch (Exception ex) { StatusText = $"Couldn't merge: {ex.Message}"; }
    }

    /// Click a topic chip: reveal and select the conversation it came from.
    public void OpenTopic(string text)
    {
        // Looks at the top 20 search hits and takes the first one whose topic contains the chip
        // text, ignoring case.
        var match = Mail.Store.Search(SearchQuery.Parse(text), 20)
            .FirstOrDefault(x => x.Topic.Contains(text, StringComparison.OrdinalIgnoreCase));
        if (match is null) return;

        var personKey = PersonRowViewModel.RowKey(match.AccountId, match.GroupKey);
        // Collapses every cached person row except the target, so only its conversations are
        // listed.
        foreach (var row in _rows.Values) row.IsExpanded = row.RowKeyValue == personKey;
        Rebuild();
        // Row() may have replaced the row during the last rebuild, so the fresh instance is
        // expanded, then a second rebuild lists its conversations.
        if (_rows.TryGetValue(personKey, out var freshRow)) freshRow.IsExpanded = true;
        Rebuild();
        OpenConversation(match.Id);
        SelectedSidebarItem = SidebarItems.OfType<ConversationRowViewModel>().FirstOrDefault(c => c.Id == match.Id);
    }

    public PeopleLookup PeopleNow() => People();

    /// Rebuilding to show a message row is expensive enough; doing it once per message made opening
    /// a person with ~170 messages need ~170 separate full passes over the people list.
    private PeopleLookup People()
    {
        // Rebuilds the lookup only when the store version differs from the one it was built for.
        if (_people is null || _peopleVersion != Mail.Store.Version)
        {
            _peopleVersion = Mail.Store.Version;
            _people = new PeopleLookup(Mail.Store.People(), Mail.Store.MyAddresses, Mail.Store.Accounts());
        }

        return _people;
    }

    private PersonRowViewModel Row(long accountId, string groupKey, PeopleLookup people)
    {
        var key = PersonRowViewModel.RowKey(accountId, groupKey);
        // A cached row is reused unless it was built for an older people version. Its replacement
        // copies IsExpanded and receives Hide as its callback.
        if (!_rows.TryGetValue(key, out var row) || _peopleVersion != row.PeopleVersion)
        {
            // New people data needs a fresh row (default avatar colours, updated counts) — but only
            // after PeopleLookup has been rebuilt for this same snapshot (version check passed).
            var wasExpanded = row?.IsExpanded == true;
            row = new PersonRowViewModel(accountId, groupKey, people, Hide) { IsExpanded = wasExpanded, PeopleVersion = _peopleVersion };
            _rows[key] = row;
        }
        return row;
    }

    private void Hide(string kind, string value)
    {
        Mail.Store.Hide(kind, value);
        Rebuild(keepStatus: true);
        // A "domain" kind reads "Hidden everyone @" followed by the value; any other kind shows
        // the value alone.
        StatusText = $"Hidden {(kind == "domain" ? "everyone @" + value : value)}. Undo in Settings ▸ Hidden.";
    }

    /// Importantly this empties `SidebarItems` and refills it rather than building a new list —
    /// the tree and the search box both look it up by identity, and a new list made both of
    /// them throw `ArgumentOutOfRangeException` the next time they did.
    private void Rebuild(bool keepStatus = false)
    {
        _rebuilding = true;
        try
        {
            var people = People();
            var query = SearchQuery.Parse(SearchText);
            var searching = !query.IsEmpty;
            var accounts = Mail.Store.Accounts();
            // Account header rows are added only when there is more than one account.
            var separateAccounts = accounts.Count > 1;
            var tree = new List<object>();
            var totalConversations = 0;
            var totalPeople = 0;

            // Search mode works from one capped hit list. Browse mode uses the store's groups and
            // per-account bulk counts instead.
            var results = searching ? Mail.Store.Search(query, MaxSearchResults) : null;
            var groups = searching ? null : Mail.Store.Groups();
            var counts = searching ? null : Mail.Store.BulkCounts();

            foreach (var account in accounts)
            {
                var branch = new List<object>();
                var accountPeople = 0;

                if (searching)
                {
                    // Non-bulk hits are grouped per person and ordered by each group's newest
                    // LastDate, using ordinal string comparison.
                    foreach (var group in results!
                        .Where(h => h.AccountId == account.Id && !h.IsBulk)
                        .GroupBy(h => h.GroupKey)
                        .OrderByDescending(g => g.Max(h => h.LastDate), StringComparer.Ordinal))
                    {
                        var person = Row(account.Id, group.Key, people);
                        person.LastDate = group.Max(h => h.LastDateValue);
                        person.ConversationCount = group.Count();
                        // In search mode every hit is listed under its person whether or not the
                        // row is expanded.
                        person.IsSearchResult = true;
                        branch.Add(person);
                        accountPeople++;
                        foreach (var header in group.OrderByDescending(h => h.LastDate, StringComparer.Ordinal))
                        {
                            branch.Add(new ConversationRowViewModel(header, person, people));
                            totalConversations++;
                        }
                    }
                }
                else
                {
                    foreach (var item in groups!.Where(x => x.AccountId == account.Id))
                    {
                        var person = Row(item.AccountId, item.Key, people);
                        person.LastDate = item.LastDateValue;
                        person.ConversationCount = item.ConversationCount;
                        person.IsSearchResult = false;
                        branch.Add(person);
                        accountPeople++;
                        // Counts every conversation in the group, even when the person is
                        // collapsed and none of them is listed.
                        totalConversations += item.ConversationCount;
                        if (person.IsExpanded)
                            foreach (var header in Mail.Store.ConversationsInGroup(item.AccountId, item.Key))
                                branch.Add(new ConversationRowViewModel(header, person, people));
                    }
                }

                // Mass mail gets its own disclosure under the account (Outlook's `Bulk Mail`
                // folder, a marketing sender, or `List-Unsubscribe`). Most weeks this is by far
                // the largest population; keeping it out of the person list is what makes that
                // list readable at all.
                var bulkResults = searching ? results!.Where(x => x.AccountId == account.Id && x.IsBulk).ToList() : null;
                // Search counts this account's bulk hits; browse uses BulkCounts and falls back to
                // 0 when the account has no entry.
                var newsletterCount = searching ? bulkResults!.Count : counts!.GetValueOrDefault(account.Id);
                if (newsletterCount > 0)
                {
                    var newsletters = new NewsletterRowViewModel(account.Id)
                    {
                        Count = newsletterCount,
                        IsSearchResult = searching,
                        IsExpanded = _newslettersOpen.TryGetValue(account.Id, out var open) && open
                    };
                    branch.Add(newsletters);
                    if (newsletters.ShowsConversations)
                    {
                        // Each bulk conversation is attached to its sender's cached person row,
                        // which Row() creates if needed.
                        foreach (var h in bulkResults ?? Mail.Store.BulkConversations(account.Id))
                            branch.Add(new ConversationRowViewModel(h, Row(account.Id, h.GroupKey, people), people));
                    }

                    // Bulk conversations are added to the total only in search mode.
                    if (searching) totalConversations += newsletterCount;
                }

                totalPeople += accountPeople;
                // An account with no people and no newsletters gets no header row at all.
                if (branch.Count == 0) continue;

                if (separateAccounts)
                {
                    // The account's position in the accounts list is passed along. A missing
                    // _accountOpen entry leaves the account expanded.
                    var accountRow = new AccountRowViewModel(account, accounts.IndexOf(account))
                    {
                        PeopleCount = accountPeople,
                        IsExpanded = !_accountOpen.TryGetValue(account.Id, out var open) || open
                    };
                    tree.Add(accountRow);
                    // Searching should always reveal every match, even under a closed account.
                    if (!accountRow.IsExpanded && !searching) continue;
                }

                tree.AddRange(branch);
            }

            SidebarItems.Clear();
            foreach (var item in tree) SidebarItems.Add(item);
            // Re-selects the open conversation's row, or null if it is not listed. _rebuilding
            // keeps this from reopening the conversation.
            SelectedSidebarItem = SidebarItems.OfType<ConversationRowViewModel>().FirstOrDefault(c => c.Id == _openId);

            // Left unchanged while searching, so a search with no hits doesn't switch to the
            // welcome view.
            if (!searching) HasMail = accounts.Any(a => a.MessageCount > 0);
            if (!keepStatus && !IsBusy)
            {
                var countText = totalConversations.ToString("N0", CultureInfo.InvariantCulture);
                var hidden = searching ? 0 : Mail.Store.HiddenGroupCount;
                // For example, 12 conversations, 1 person and 3 hidden groups read "12
                // conversations · 1 person · 3 hidden".
                StatusText = searching
                    ? $"{(totalConversations >= MaxSearchResults ? "Top " + countText : countText)} matching conversations"
                    : $"{countText}{(totalConversations == 1 ? " conversation · " : " conversations · ")}{totalPeople.ToString("N0", CultureInfo.InvariantCulture)}{(totalPeople == 1 ? " person" : " people")}{(hidden > 0 ? " · " + hidden.ToString("N0", CultureInfo.InvariantCulture) + " hidden" : "")}";
            }
        }
        finally { _rebuilding = false; }
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasConversation), nameof(ShowPickOne))]
    private ConversationViewModel? selectedConversation;

    public bool HasConversation => SelectedConversation is not null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowWelcome), nameof(ShowPickOne))]
    private bool hasMail;

    public bool ShowWelcome => !HasMail;
    public bool ShowPickOne => HasMail && SelectedConversation is null;

    [ObservableProperty] private string searchText = "";
    [ObservableProperty] private object? selectedSidebarItem;
    [ObservableProperty] private string statusText = "";

    /// <summary>
    /// Stop then Start restarts the 180 ms wait on every change.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        _searchDelay.Stop();
        _searchDelay.Start();
    }

    partial void OnSelectedSidebarItemChanged(object? value)
    {
        // Selections caused by Rebuild's own refill are ignored.
        if (_rebuilding) return;
        switch (value)
        {
            case ConversationRowViewModel conversation:
                OpenConversation(conversation.Id);
                break;
            case AccountRowViewModel or NewsletterRowViewModel:
                Toggle(value);
                break;
            case PersonRowViewModel person:
                // Flips the cached row's state. The rebuild is posted to the dispatcher, so it
                // runs after this change notification returns rather than inside it.
                person.IsExpanded = !person.IsExpanded;
                Dispatcher.UIThread.Post(() => Rebuild());
                break;
        }
    }

    private void Toggle(object? row)
    {
        // Stores the opposite of what the row currently shows, which the posted Rebuild then reads
        // back from the dictionaries.
        if (row is AccountRowViewModel account) _accountOpen[account.Id] = !account.IsExpanded;
        else if (row is NewsletterRowViewModel newsletters) _newslettersOpen[newsletters.AccountId] = !newsletters.IsExpanded;
        Dispatcher.UIThread.Post(() => Rebuild());
    }
}
