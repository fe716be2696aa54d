using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ThreadWeaver.Core;

namespace ThreadWeaver.App.ViewModels;

/// <summary>
/// A person (or group) row in List View, expandable to reveal their conversations.
/// </summary>
public sealed partial class PersonRowViewModel : ObservableObject
{
    private readonly Action<string, string> _hide;

    public PersonRowViewModel(long accountId, string key, PeopleLookup people, Action<string, string> hide)
    {
        AccountId = accountId;
        Key = key;
        RowKeyValue = RowKey(accountId, key);
        _hide = hide;
        // An empty split means the key holds no other party, so the row stands for mail to
        // yourself and borrows one of your own addresses for its avatar.
        var addresses = Grouping.Split(key);
        if (addresses.Count == 0)
        {
            Name = "Notes to self";
            addresses = people.Me.Take(1).ToList();
        }
        else if (addresses.Count == 1) Name = people.Name(addresses[0]);
        else if (addresses.Count == 2) Name = people.FirstName(addresses[0]) + " & " + people.FirstName(addresses[1]);
        else Name = people.FirstName(addresses[0]) + ", " + people.FirstName(addresses[1]) + " +" + (addresses.Count - 2);
        bool group = addresses.Count > 1;
        // At most two avatars are drawn; the second is offset and ringed so it overlaps the first.
        Avatars = addresses.Take(2).Select((a, i) => new AvatarViewModel
        {
            Initials = PersonPalette.Initials(people.Get(a).DisplayName),
            Brush = people.Brush(a),
            Size = group ? 25 : 38,
            FontSize = group ? 10 : 13,
            Margin = i == 0 ? new Avalonia.Thickness(0) : new Avalonia.Thickness(13, 13, 0, 0),
            Ring = i == 0 ? new Avalonia.Thickness(0) : new Avalonia.Thickness(2)
        }).ToList();
        // Guards against Me being empty, which would leave no address to colour from.
        AccentBrush = addresses.Count == 0 ? PersonPalette.Brush(0) : people.Brush(addresses[0]);
    }

    /// <summary>The person group's key (used for categorised status).</summary>
    public string Key { get; }
    /// <summary>The account this entry belongs to.</summary>
    public long AccountId { get; }
    /// <summary>Identifies this row uniquely (expanded state, the conversations beneath it).</summary>
    public string RowKeyValue { get; }
    /// <summary>The displayed name of the group.</summary>
    public string Name { get; }

    public static string RowKey(long accountId, string groupKey) => accountId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "#" + groupKey;
    /// <summary>Overlapping avatars for the group.</summary>
    public List<AvatarViewModel> Avatars { get; }
    public IBrush AccentBrush { get; }
    /// <summary>The most recent conversation’s date.</summary>
    public DateTime LastDate { get; set; }
    /// <summary>The number of conversations in this group.</summary>
    public int ConversationCount { get; set; }

    private bool _isSearchResult;
    /// <summary>True when this row holds a search result. A search result arrives already loaded, so it shows its conversations without being expanded.</summary>
    public bool IsSearchResult
    {
        get => _isSearchResult;
        // ShowsConversations depends on this value, so it is raised only when the value really
        // changes.
        set { if (SetProperty(ref _isSearchResult, value)) OnPropertyChanged(nameof(ShowsConversations)); }
    }

    public bool ShowsConversations => IsExpanded || IsSearchResult;

    /// <summary>The addresses in this group, all hidden at once by Hide.</summary>
    private List<string> Addresses => Grouping.Split(Key);

    /// <summary>True when the group has any address that can be hidden.</summary>
    public bool CanHide => Addresses.Count > 0;

    /// <summary>Header for hiding a person's conversations.</summary>
    public string HidePersonHeader => Addresses.Count == 1 ? "Hide " + Name : "Hide everyone in this group";

    /// <summary>
    /// Returns a domain only for a single-address row whose domain is not a shared provider; groups
    /// and notes to self give null.
    /// </summary>
    private string? Domain
    {
        get
        {
            if (Addresses.Count != 1) return null;
            var a = Addresses[0];
            // Takes everything after the first '@'; with no '@' IndexOf gives -1, so the whole
            // address is used.
            var d = a[(a.IndexOf('@') + 1)..];
            return BulkDetector.IsSharedProvider(d) ? null : d;
        }
    }

    /// <summary>A whole domain can be hidden only when it is not a shared provider such as Gmail.</summary>
    public bool CanHideDomain => Domain != null;

    /// <summary>Header for hiding everyone at the person's domain.</summary>
    public string HideDomainHeader => $"Hide everyone @{Domain}";

    /// <summary>
    /// Hides every address in the group, one call each; notes to self has none, which is why
    /// CanHide checks the count.
    /// </summary>
    [RelayCommand] private void HidePerson() { foreach (var a in Addresses) _hide("address", a); }
    [RelayCommand] private void HideDomain() { if (Domain is { } d) _hide("domain", d); }

    public long PeopleVersion { get; set; }

    public string LastDateText => DisplayDates.Short(LastDate);
    /// <summary>
    /// Counts use invariant N0, so 1234 reads "1,234 conversations".
    /// </summary>
    public string Subtitle => (ConversationCount == 1 ? "1 conversation" : ConversationCount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " conversations")
        + (IsSearchResult ? " matching" : "");

    [ObservableProperty]
    private bool isExpanded;

    /// <summary>
    /// Keeps ShowsConversations in step, since it is computed from IsExpanded.
    /// </summary>
    partial void OnIsExpandedChanged(bool value) => OnPropertyChanged(nameof(ShowsConversations));
}
