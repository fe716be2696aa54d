using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ThreadWeaver.App.Services;
using ThreadWeaver.Core;
using ThreadWeaver.Sync;

namespace ThreadWeaver.App.ViewModels;

/// <summary>
/// One message in the conversation view: who said it, what they said, and a
/// paperclip if it arrived with files.
///
/// A message that hasn't been downloaded in full has nothing to show beyond a body
/// and a snippet, so opening the conversation would look like its files had gone.
/// The paperclip says they're there, and clicking it fetches the message properly
/// in the background: the whole thing reconstructed from the mail on the server,
/// not just the piece that was synced first (SPEC §9.1).
/// </summary>
public sealed partial class MessageBubbleViewModel : ObservableObject
{
    private readonly MessageDetail _message;
    private readonly string _code;
    private readonly MailService _mail;

    public MessageBubbleViewModel(MessageDetail m, string code, PeopleLookup people, bool showFullName, MailService mail)
    {
        _message = m;
        _code = code;
        _mail = mail;

        IsMe = m.FromMe;
        // The sender's name is upper-cased for the label; "ME" stands for anything the user sent,
        // and those bubbles get no brush.
        Label = IsMe ? "ME" : (showFullName ? people.Name(m.From.Key) : people.FirstName(m.From.Key)).ToUpperInvariant();
        LabelBrush = IsMe ? null : people.Brush(m.From.Key);

        // The stripped portion lives in its own tooltip (shown on hover)
        Text = string.IsNullOrWhiteSpace(m.Text) && !string.IsNullOrWhiteSpace(m.Removed)
                   ? "(no message, just a signature)" : m.Text;
        // Null, not empty, when nothing was stripped, so the view has no tooltip to show.
        RemovedTip = string.IsNullOrWhiteSpace(m.Removed) ? null : "Removed by cleaning:\n\n" + m.Removed;

        // The folder part and its separator are left off entirely when there is no folder, so the
        // footer never ends in a dangling dot.
        FooterText = DisplayDates.Time(m.DateValue) + (string.IsNullOrEmpty(m.FolderPath) ? "" : " · " + m.FolderPath);

        HasAttachments = m.HasAttachments;
        FullPath = m.FullPath;

        // These are already cached, so opening them doesn't depend on sync state
        foreach (var a in m.Attachments.Where(a => a.CachePath != null))
            Attachments.Add(new AttachmentViewModel { Name = a.Name, Path = a.CachePath! });
        // A message counts as downloaded exactly when a full .eml path is known; that path is the
        // same signal OpenOriginal relies on.
        IsDownloaded = m.FullPath != null;
    }

    public bool IsMe { get; }
    public bool IsOther => !IsMe;

    /// <summary>True if there are email rows above this message, so it can be lifted into a conversation of
    /// its own. The first email in a conversation has nothing to lift, and the command isn't wired for it.</summary>
    public bool CanSplit { get; set; }
    public IRelayCommand? SplitCommand { get; set; }

    public HorizontalAlignment Alignment => IsMe ? HorizontalAlignment.Right : HorizontalAlignment.Left;
    public Dock ClipDock => IsMe ? Dock.Left : Dock.Right;
    public string Label { get; }
    public IBrush? LabelBrush { get; }
    public string Text { get; }
    public string? RemovedTip { get; }

    /// <summary>
    /// When it was sent and which folder it's in.
    /// </summary>
    public string FooterText { get; }
    public bool HasAttachments { get; }

    public ObservableCollection<AttachmentViewModel> Attachments { get; } = new();

    /// <summary>Where the downloaded .eml lives, so it can be opened in a mail
    /// client. Null until the full message has been fetched.</summary>
    public string? FullPath { get; private set; }

    /// <summary>Attachments open themselves, so they're the things you actually
    /// reach for to look at this message. When the download is sitting in the
    /// background the paperclip says so rather than doing nothing.</summary>
    public string ClipTip => IsDownloaded
        ? "Attachments (click a name to open it)"
        : "This email has attachments. Download the full message to open them.";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanDownload), nameof(ClipTip))]
    public partial bool IsDownloaded { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanDownload))]
    public partial bool IsDownloading { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    public partial string? ErrorText { get; set; }
    public bool HasError => !string.IsNullOrEmpty(ErrorText);

    /// <summary>
    /// Also false while a download is running, so a second click can't start an overlapping fetch;
    /// CanFetch rules out messages whose source can't be fetched again.
    /// </summary>
    public bool CanDownload => HasAttachments && !IsDownloaded && !IsDownloading
                               && FullMessageFetcher.CanFetch(_message.SourceRef);

    /// <summary>
    /// Pulls the whole message down from the server. The paperclip becomes a
    /// spinner while it's in flight.
    /// </summary>
    [RelayCommand]
    private async Task DownloadAsync()
    {
        // The guard is repeated here because the command can be invoked directly, not only through
        // an enabled button.
        if (!CanDownload) return;
        IsDownloading = true;
        // A previous failure's message is cleared before retrying, so a stale error doesn't sit
        // beside the spinner.
        ErrorText = null;
        try
        {
            var full = await _mail.DownloadAsync(_code, _message);
            // The cached list from the constructor only held attachments that already had a cache
            // path; the full download replaces it rather than adding duplicates.
            Attachments.Clear();
            foreach (var a in full.Attachments)
                Attachments.Add(new AttachmentViewModel { Name = a.Name, Path = a.CachePath! });
            FullPath = full.EmlPath;
            // Set last, after FullPath and the list are filled, so ClipTip and CanDownload flip
            // only once everything they describe is in place.
            IsDownloaded = true;
        }
        catch (Exception ex) { ErrorText = "Couldn't download it: " + ex.Message; }
        finally { IsDownloading = false; }
    }

    /// <summary>Hands the downloaded email to the system's mail client, with
    /// its attachments intact.</summary>
    [RelayCommand]
    private void OpenOriginal() { if (FullPath != null) Shell.Open(FullPath); }
}

internal static class Shell
{
    /// <summary>
    /// Opens a file with whatever the system knows it as. UseShellExecute is
    /// what makes that happen.
    /// </summary>
    public static void Open(string? path)
    {
        // A missing or deleted file is ignored silently rather than handing the shell a path it
        // would fail on.
        if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return;
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        { FileName = path, UseShellExecute = true })?.Dispose();
    }
}
