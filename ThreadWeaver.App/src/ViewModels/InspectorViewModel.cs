using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ThreadWeaver.Core;

namespace ThreadWeaver.App.ViewModels;

/// <summary>
/// The Inspector: what every email in a conversation <i>is</i>, and the evidence the program
/// used to decide it belonged where it did (SPEC §9.11).
///
/// A wrong join corrupts every downstream artefact, so it must never be a guess. This shows
/// the decision.
/// </summary>
public sealed class InspectorViewModel
{
    /// <summary>
    /// One line under the heading: how many joined because they really were the same, how
    /// many only because the subject matched, which messages are out of time order and why.
    /// </summary>
    public string Placement { get; } = "";

    /// <summary>Warnings, said plainly.</summary>
    public List<string> Notes { get; } = new();

    /// <summary>The tally, in a sentence.</summary>
    public string Tally { get; } = "";

    public List<InspectorRowViewModel> Rows { get; } = new();

    public InspectorViewModel(ConversationInspection? inspection, PeopleLookup people,
                              IConversationHost? host)
    {
        // With no inspection every list stays empty and Tally and Placement stay blank, so the
        // view binds to an empty inspector instead of null.
        if (inspection == null) return;

        Placement = inspection.Placement;
        Notes     = inspection.Notes;
        // The index is passed through so each row knows whether it's the first email, which can't
        // be split off.
        Rows      = inspection.Emails
            .Select((e, i) => new InspectorRowViewModel(e, i, people, host, inspection.ConversationId))
            .ToList();

        var linked  = inspection.Emails.Count(e => e.Kind == JoinKind.Linked);
        var subjectOnly = inspection.Emails.Count(e => e.Kind == JoinKind.SubjectOnly);
        var forced  = inspection.Emails.Count(e => e.Kind == JoinKind.Forced);
        // Anything whose kind is First is left out of these counts, which is why the tally reads
        // "the first, then …".
        var orphan  = inspection.Emails.Count(e => e.Kind == JoinKind.Orphaned);

        var parts = new List<string>();
        if (linked > 0)  parts.Add(linked  + " linked by replies or thread");
        if (subjectOnly > 0) parts.Add(subjectOnly + " by subject only");
        if (forced > 0)  parts.Add(forced  + " merged by you");
        if (orphan > 0)  parts.Add(orphan  + " with no link");
        var n = inspection.Emails.Count;
        // Example: 4 emails with 2 linked and 1 by subject gives "4 emails: the first, then 2
        // linked by replies or thread, 1 by subject only.". A single email with nothing counted
        // gives "1 email.".
        Tally = (n == 1 ? "1 email" : n + " emails")
              + (parts.Count == 0 ? "."
                 : ": the first, then " + string.Join(", ", parts) + ".");

        // Joins by subject alone or with no link at all are the ones that might be wrong; linked
        // and user-merged joins don't raise this.
        HasWeakLinks = subjectOnly + orphan > 0;
    }

    public bool HasNotes => Notes.Count > 0;

    /// <summary>Only shown when there is something to be wrong about.</summary>
    public bool HasWeakLinks { get; }
}

/// <summary>One email's join, and everything the program knows about it.</summary>
public sealed partial class InspectorRowViewModel : ObservableObject
{
    private static readonly IBrush Green = new SolidColorBrush(Color.Parse("#10A37F"));
    private static readonly IBrush Amber = new SolidColorBrush(Color.Parse("#E8A33D"));
    private static readonly IBrush Blue  = new SolidColorBrush(Color.Parse("#4C8DF6"));
    private static readonly IBrush Red   = new SolidColorBrush(Color.Parse("#E5484D"));
    private static readonly IBrush Grey  = new SolidColorBrush(Color.Parse("#8A9BA8"));

    public InspectorRowViewModel(EmailInspection e, int index, PeopleLookup people,
                                 IConversationHost? host, long conversationId)
    {
        Who   = e.FromMe ? "ME" : people.Name(e.From.Key).ToUpperInvariant();
        When  = Dates.Parse(e.Date).ToString("d MMM yyyy HH:mm");
        Subject = string.IsNullOrWhiteSpace(e.Subject) ? "(no subject)" : e.Subject;
        Reason  = e.Reason;

        (Badge, BadgeBrush) = e.Kind switch
        {
            JoinKind.First     => ("FIRST EMAIL",   Grey),
            JoinKind.Linked    => ("LINKED",        Green),
            JoinKind.SubjectOnly => ("SUBJECT ONLY", Amber),
            JoinKind.Forced    => ("MERGED BY YOU", Blue),
            _                  => ("NO LINK",       Red),
        };

        var lines = new List<string>
        {
            "Message-ID: "  + Show(e.InternetMessageId),
            "In-Reply-To: " + Show(e.InReplyTo),
        };
        // An empty References list is shown as "(none)" rather than as a header with a zero count.
        if (e.References.Count == 0)
        {
            lines.Add("References: (none)");
        }
        else
        {
            lines.Add("References (" + e.References.Count + "):");
            lines.AddRange(e.References.Select(r => "   " + r));
        }
        lines.Add("Thread: " + Show(e.SourceThread));
        lines.Add("Folder: " + Show(e.FolderPath));
        lines.Add("From: "   + Address(e.From));
        lines.Add("To: "     + (e.To.Count == 0 ? "(none)" : string.Join(", ", e.To.Select(Address))));
        // CC appears only when present, while To always appears, showing "(none)" if empty.
        if (e.Cc.Count > 0) lines.Add("CC: " + string.Join(", ", e.Cc.Select(Address)));
        Evidence = string.Join("\n", lines);

        // The first email of a conversation has nothing above it to split from
        CanSplit = index > 0 && host != null;
        // The command exists on every row, but only rows where CanSplit is true should expose it;
        // host is null-checked again because the lambda may run later.
        SplitCommand = new RelayCommand(() => host?.Split(conversationId, e.MessageId));
    }

    public string Who { get; }
    public string When { get; }
    public string Subject { get; }
    public string Reason { get; }

    public string Badge { get; }
    public IBrush BadgeBrush { get; }

    public string Evidence { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(EvidenceLabel))]
    public partial bool ShowEvidence { get; set; }

    public string EvidenceLabel => ShowEvidence ? "Hide headers" : "Show headers";

    [RelayCommand]
    private void ToggleEvidence() => ShowEvidence = !ShowEvidence;

    /// <summary>
    /// Lets the user undo a join the program got wrong, which SPEC §9.11 requires. Only
    /// offered where there is a row above to break from.
    /// </summary>
    public bool CanSplit { get; }
    public IRelayCommand? SplitCommand { get; }

    private static string Show(string? s) => string.IsNullOrWhiteSpace(s) ? "(none)" : s!;

    /// <summary>
    /// Key stands alone when there's no display name, e.g. "x@y" rather than " &lt;x@y&gt;".
    /// </summary>
    private static string Address(MailAddress a)
        => string.IsNullOrWhiteSpace(a.Name) ? a.Key : a.Name + " <" + a.Key + ">";
}
