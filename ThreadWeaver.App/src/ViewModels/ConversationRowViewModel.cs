using Avalonia.Media;
using ThreadWeaver.Core;
using ThreadWeaver.Sync;

namespace ThreadWeaver.App.ViewModels;

/// <summary>
/// A conversation row beneath a person in the List View.
/// </summary>
public sealed class ConversationRowViewModel
{
    public ConversationRowViewModel(ConversationHeader header, PersonRowViewModel owner, PeopleLookup people)
    {
        Header = header;
        Owner = owner;
        // The sender label is "You" for your own addresses, a first name otherwise, and empty when
        // no sender is known, which drops the "Name: " prefix.
        var who = string.IsNullOrEmpty(header.SnippetFrom) ? "" : people.IsMe(header.SnippetFrom) ? "You" : people.FirstName(header.SnippetFrom);
        // Newlines become spaces so the snippet stays on one line; a null snippet becomes empty.
        Snippet = (who.Length > 0 ? who + ": " : "") + (header.Snippet ?? "").Replace("\n", " ");
    }

    public ConversationHeader Header { get; }
    public long Id => Header.Id;
    public PersonRowViewModel Owner { get; }
    public string Topic => Header.Topic;
    public string LastDateText => DisplayDates.Short(Header.LastDateValue);
    public string CountText => Header.MessageCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
    public bool HasAttachments => Header.HasAttachments;
    public IBrush AccentBrush => Owner.AccentBrush;
    public string Snippet { get; }
}

/// <summary>
/// Formats dates the way we want to display them.
/// Time in the day <br/>
/// Day of the week <br />
/// Day and month <br />
/// Full date for earlier years.
/// </summary>
public static class DisplayDates
{
    /// <summary>
    /// Dates always use en-GB names and order whatever the user's culture, e.g. "3 Mar" rather than
    /// "Mar 3".
    /// </summary>
    private static readonly System.Globalization.CultureInfo UK = System.Globalization.CultureInfo.GetCultureInfo("en-GB");

    public static string Short(DateTime d)
    {
        // MinValue marks a missing date and shows blank.
        if (d == DateTime.MinValue) return "";
        var now = DateTime.Now;
        // Today shows the time; the previous six days, up to now, show the weekday; earlier this
        // year gives day and month; older dates add the year. Future dates past today fall through
        // to the date forms.
        if (d.Date == now.Date) return d.ToString("HH:mm", UK);
        if (d > now.Date.AddDays(-6) && d <= now) return d.ToString("ddd", UK);
        if (d.Year == now.Year) return d.ToString("d MMM", UK);
        return d.ToString("d MMM yyyy", UK);
    }

    /// <summary>The full label for a day's header, i.e. Thursday 30 April 2026.</summary>
    public static string Day(DateTime d) => d.ToString("dddd d MMMM yyyy", UK);

    /// <summary>A message's time within its day, i.e. 17:04.</summary>
    public static string Time(DateTime d) => d.ToString("HH:mm", UK);
}
