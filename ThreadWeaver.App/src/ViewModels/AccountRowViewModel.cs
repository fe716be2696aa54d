/*
 * Turns an account record into a list row, mapping its kind code to a label and colouring it by
 * list position; PeopleCount is set afterwards and feeds the subtitle.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using ThreadWeaver.Core;

namespace ThreadWeaver.App.ViewModels;

/// <summary>
/// An account (mailbox) row in the People List.
/// </summary>
public sealed partial class AccountRowViewModel : ObservableObject
{
    public AccountRowViewModel(AccountInfo a, int index)
    {
        Id = a.Id;
        Name = a.Name;
        // Unrecognised kind codes fall through and are shown exactly as stored.
        Kind = a.Kind == "graph" ? "Microsoft" : a.Kind == "imap" ? "IMAP" : a.Kind == "pop3" ? "POP3"
             : a.Kind == "file" ? "Imported" : a.Kind == "pst" ? "PST" : a.Kind;
        AccentBrush = PersonPalette.Brush(index);
    }

    public long Id { get; }
    public string Name { get; }
    public string Kind { get; }
    public IBrush AccentBrush { get; }
    public int PeopleCount { get; set; }

    /// <summary>
    /// Uses invariant grouping, so Microsoft with 1234 people reads "Microsoft · 1,234 people", and
    /// a count of 1 reads "person".
    /// </summary>
    public string Subtitle => Kind + " · " + PeopleCount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)
        + (PeopleCount == 1 ? " person" : " people");

    [ObservableProperty] private bool isExpanded = true;
}
