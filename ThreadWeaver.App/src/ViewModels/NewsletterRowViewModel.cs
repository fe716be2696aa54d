using CommunityToolkit.Mvvm.ComponentModel;

namespace ThreadWeaver.App.ViewModels;

/// <summary>
/// The consolidated Newsletters row, joining all newsletter and automated emails together.
/// </summary>
public sealed partial class NewsletterRowViewModel : ObservableObject
{
    public NewsletterRowViewModel(long accountId) => AccountId = accountId;

    public long AccountId { get; }

    public int Count { get; set; }

    /// <summary>
    /// Invariant N0 formatting, so 2500 reads "2,500 conversations".
    /// </summary>
    public string CountText => Count == 1 ? "1 conversation" : Count.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " conversations";

    /// <summary>True when this row is the consolidated newsletters of a mailbox that holds a search result. A search result arrives already loaded, so it shows its conversations without being expanded.</summary>
    public bool IsSearchResult { get; set; }

    /// <summary>
    /// A search result shows its conversations even while collapsed.
    /// </summary>
    public bool ShowsConversations => IsExpanded || IsSearchResult;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsConversations))]
    private bool isExpanded;
}
