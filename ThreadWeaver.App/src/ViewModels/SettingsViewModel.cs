/*
 * Backs the settings window's three sections. Each edit becomes an immediate call on the main view
 * model's mail service; there is no separate save step. The constructor copies the current
 * accounts, hidden entries and client ID in. After that, every change goes out through Main.Mail,
 * and the local lists are reloaded or edited to match. Removing an account, finishing a sign-in
 * and unhiding all end with Main.Refresh, so the main window's sidebar follows the store.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ThreadWeaver.AI;
using ThreadWeaver.Sync;

namespace ThreadWeaver.App.ViewModels;

/// <summary>The settings window: accounts, what's hidden, and AI summaries.</summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    public SettingsViewModel(MainWindowViewModel main)
    {
        Main = main;
        // The order here is fixed: IsAccounts, IsHidden and IsAi compare against indexes 0, 1 and
        // 2.
        Sections =
        [
            new SettingsSection { Name = "Accounts", Icon = Icon("IconMail") },
            new SettingsSection { Name = "Hidden", Icon = Icon("IconEyeOff") },
            new SettingsSection { Name = "AI summaries", Icon = Icon("IconSparkle") },
        ];
        selected = Sections[0];
        // Assigned to the field, not the property, so OnGraphClientIdChanged does not run and
        // write the same value straight back to the mail service.
        graphClientId = main.Mail.GraphClientId;
        LoadAccounts();
        // A "domain" entry reads as a whole domain: kind "domain" with value "example.test" shows
        // "Everyone @example.test". Any other kind shows its value unchanged.
        foreach (var (kind, value) in main.Mail.Store.HiddenEntries())
            Hidden.Add(new HiddenEntryViewModel(kind, value, kind == "domain" ? "Everyone @" + value : value, Unhide));
    }

    public MainWindowViewModel Main { get; }

    public List<SettingsSection> Sections { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SelectedSectionIndex), nameof(IsAccounts), nameof(IsHidden), nameof(IsAi))]
    private SettingsSection selected;

    public int SelectedSectionIndex
    {
        get => Sections.IndexOf(Selected);
        // Out-of-range values, such as the -1 a list sends when its selection clears, are ignored,
        // so Selected never becomes null.
        set { if (value >= 0 && value < Sections.Count) Selected = Sections[value]; }
    }

    public bool IsAccounts => Selected == Sections[0];
    public bool IsHidden => Selected == Sections[1];
    public bool IsAi => Selected == Sections[2];

    public event EventHandler? RequestClose;

    /// <summary>
    /// Null when no application is running or the key isn't a Geometry resource; the section is
    /// then shown without an icon.
    /// </summary>
    private static Geometry? Icon(string key) => Avalonia.Application.Current?.FindResource(key) as Geometry;

    // ---- Accounts --------------------------------------------------------------------------------

    public ObservableCollection<ConnectedAccountViewModel> Accounts { get; } = new();
    public bool HasAccounts => Accounts.Count > 0;

    public List<AccountKindViewModel> Kinds { get; } =
    [
        new() { Kind = "graph", Name = "Microsoft 365 / Outlook.com", Detail = "Work, school or personal Microsoft mail. You sign in with your browser; ThreadWeaver never sees your password." },
        new() { Kind = "imap", Name = "IMAP", Detail = "Any other mailbox: Gmail, iCloud, Yahoo, Fastmail or your own server. Every folder is read." },
        new() { Kind = "pop3", Name = "POP3", Detail = "Only the inbox, for servers without IMAP." },
        new() { Kind = "files", Name = "Saved mail", Detail = "A folder of .eml files, an mbox (Google Takeout, Thunderbird, Apple Mail) or a single .eml." },
        new() { Kind = "pst", Name = "Outlook data file (.pst)", Detail = "An Outlook archive or export, read once." },
    ];

    /// <summary>
    /// Rebuilds the whole list from the store rather than patching it. Each row gets fresh data and
    /// three callbacks: remove, sync in the background without waiting, and sign in again through
    /// the browser.
    /// </summary>
    private void LoadAccounts()
    {
        Accounts.Clear();
        foreach (var a in Main.Mail.Store.Accounts())
            Accounts.Add(new ConnectedAccountViewModel(a, RemoveAccount, x => _ = Main.SyncAccountAsync(x.Id), x => _ = SignInMicrosoftAsync(null)));
        // HasAccounts is computed from the collection, so it has to be announced by hand after the
        // rebuild.
        OnPropertyChanged(nameof(HasAccounts));
    }

    private void RemoveAccount(ConnectedAccountViewModel account)
    {
        // The store changes first, so the reload no longer sees the account and the main window's
        // refresh drops its people.
        Main.Mail.RemoveAccount(account.Id);
        LoadAccounts();
        Main.Refresh();
    }

    /// <summary>What happened to the last Microsoft sign-in, when it didn't work.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMicrosoftStatus))]
    private string? microsoftStatus;
    public bool HasMicrosoftStatus => !string.IsNullOrEmpty(MicrosoftStatus);

    /// <summary>Signs a Microsoft account in through the browser, then brings its mail down.</summary>
    public async Task SignInMicrosoftAsync(Window? owner)
    {
        // Shown while the browser sign-in is pending; HasMicrosoftStatus follows through the
        // attribute on the field.
        MicrosoftStatus = "Signing in: finish in your browser…";
        try
        {
            var id = await Main.Mail.AddMicrosoftAccountAsync("", CancellationToken.None);
            MicrosoftStatus = null;
            LoadAccounts();
            // A failure while syncing lands in the same catch as a failed sign-in, leaving the new
            // account listed with the error shown.
            await Main.SyncAccountAsync(id);
            Main.Refresh();
            // The window is asked to close only after sign-in, sync and refresh have all
            // succeeded.
            RequestClose?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            MicrosoftStatus = GraphAuth.Explain(ex);
        }
    }

    /// <summary>The Microsoft app registration's client ID; blank goes back to the built-in one.</summary>
    [ObservableProperty] private string graphClientId;
    /// <summary>
    /// Every keystroke is passed to the mail service straight away.
    /// </summary>
    partial void OnGraphClientIdChanged(string value) => Main.Mail.GraphClientId = value;

    /// <summary>
    /// Fire and forget: the import keeps running after this method returns.
    /// </summary>
    public void Import(string path) => _ = Main.ImportAsync(path);

    // ---- Hidden ----------------------------------------------------------------------------------

    public ObservableCollection<HiddenEntryViewModel> Hidden { get; } = new();
    public bool HasHidden => Hidden.Count > 0;

    private void Unhide(HiddenEntryViewModel entry)
    {
        Main.Mail.Store.Unhide(entry.Kind, entry.Value);
        Hidden.Remove(entry);
        // The row is removed locally instead of reloading the list. HasHidden is then re-announced
        // because it reads the collection.
        OnPropertyChanged(nameof(HasHidden));
        Main.Refresh();
    }

    // ---- AI summaries ----------------------------------------------------------------------------

    [ObservableProperty] private string aiKey = "";

    public string AiKeyStatus => Main.Mail.HasAiKey ? "A key is saved in your keyring." : "No key saved yet.";

    [ObservableProperty] private string? aiKeyError;

    [RelayCommand]
    private void SaveAiKey()
    {
        try
        {
            Main.Mail.SetAiKey(AiKey);
            // The box is cleared only once the key has been stored, so a failed save leaves the
            // typed key in place for another try.
            AiKey = "";
            AiKeyError = null;
        }
        catch (Exception ex) { AiKeyError = "Couldn't save the key: " + ex.Message; }
        // Raised whether or not the save worked, so the status line rereads HasAiKey.
        OnPropertyChanged(nameof(AiKeyStatus));
    }

    /// <summary>
    /// Built in the same order as ClaudeSummaryProvider.Models, so a list index here is the same
    /// index into Models.
    /// </summary>
    public List<string> ModelNames { get; } = ClaudeSummaryProvider.Models.Select(m => m.Value).ToList();

    public int SelectedModelIndex
    {
        // Gives -1, meaning no selection, when the saved model key isn't one of the known models.
        get => ClaudeSummaryProvider.Models.ToList().FindIndex(m => m.Key == Main.Mail.AiModel);
        set
        {
            // Ignores out-of-range indexes, including -1 from a cleared selection, so the saved
            // model is never replaced by nothing.
            if (value < 0 || value >= ClaudeSummaryProvider.Models.Count) return;
            Main.Mail.AiModel = ClaudeSummaryProvider.Models[value].Key;
            OnPropertyChanged();
        }
    }
}
