/*
 * Lists the conversations a given conversation can be merged into and describes each one for
 * display. MergeViewModel fills Choices when it is built and again whenever SearchText changes.
 * Each time it asks the store for up to 100 conversations of the source's account that match the
 * search, and leaves out the source itself. MergeChoice turns each header into a topic plus a
 * one-line detail made from the other participants' names, the message count and the last date.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ThreadWeaver.App.Services;
using ThreadWeaver.Core;

namespace ThreadWeaver.App.ViewModels;

public sealed partial class MergeViewModel : ObservableObject
{
    private readonly MailService _mail;
    private readonly PeopleLookup _people;

    public MergeViewModel(MailService mail, ConversationHeader source, PeopleLookup people)
    {
        _mail = mail;
        _people = people;
        Source = source;
        Load();
    }

    public ConversationHeader Source { get; }
    public string Title => "Merge \"" + Source.Topic + "\" into…";

    public ObservableCollection<MergeChoice> Choices { get; } = new();

    /// <summary>
    /// Changing the selection raises CanMerge again, so a bound merge button is enabled only once a
    /// target is picked.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanMerge))]
    private MergeChoice? selected;

    [ObservableProperty] private string searchText = "";
    partial void OnSearchTextChanged(string value) => Load();

    public bool CanMerge => Selected != null;

    /// <summary>
    /// Clearing first makes each search replace the list rather than append to it; the field
    /// initializer has already set SearchText to empty before the constructor's first call.
    /// </summary>
    private void Load()
    {
        Choices.Clear();
        foreach (var c in _mail.Store
                     .ConversationsForAccount(Source.AccountId, SearchText, 100)
                     .Where(h => h.Id != Source.Id))
            Choices.Add(new MergeChoice(c, _people));
    }
}

public sealed class MergeChoice
{
    public MergeChoice(ConversationHeader h, PeopleLookup people)
    {
        Header = h;
        var others = Grouping.Split(h.GroupKey);
        // With no other participants the line reads Notes to self; otherwise names are joined with
        // commas, so two people and MessageCount 3 give "X, Y · 3 emails · " followed by the short
        // date.
        var who = others.Count == 0
            ? "Notes to self"
            : string.Join(", ", others.Select(people.Name));
        Detail = $"{who} · {(h.MessageCount == 1 ? "1 email" : h.MessageCount + " emails")} · {DisplayDates.Short(h.LastDateValue)}";
    }

    public ConversationHeader Header { get; }
    public string Topic => Header.Topic;
    public string Detail { get; }
}
