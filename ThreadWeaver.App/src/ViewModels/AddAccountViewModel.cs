/*
 * Backs a dialog that collects incoming POP3/IMAP and outgoing SMTP settings, checks them, then
 * tests or saves them through MailService. Typing an address looks up a provider preset that fills
 * in the host, user name and SMTP server, and changing a security choice switches the matching
 * port. Each automatic value is remembered in an _auto field, and a field still holding that value
 * counts as untouched, so anything the user typed is never overwritten. Test and Add both run
 * Check first, then go through Work, which sets IsWorking (disabling CanAct) and turns any
 * exception into Status text.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ThreadWeaver.App.Services;
using ThreadWeaver.Core;
using ThreadWeaver.Sync;

namespace ThreadWeaver.App.ViewModels;

/// <summary>
/// Adding (or editing) a POP3 or plain-IMAP mailbox. Server names and ports are filled in from
/// <see cref="ProviderPresets"/> where the address matches a known provider.
/// </summary>
public sealed partial class AddAccountViewModel : ObservableObject
{
    private readonly MailService _mail;
    /// <summary>
    /// The last value filled in automatically; while the property still equals it, the next
    /// auto-fill may replace it.
    /// </summary>
    private string? _autoHost;
    private string? _autoUser;
    private string? _autoSmtpHost;
    private int _autoPort;
    private int _autoSmtpPort;
    /// <summary>
    /// Zero means adding; IsEditing tests this against 0.
    /// </summary>
    private readonly long _editingId;

    /// <summary>
    /// List order is what Index and Of translate: 0 SslOnConnect, 1 StartTls, 2 None.
    /// </summary>
    public List<string> SecurityOptions { get; } =
        new() { "SSL/TLS", "STARTTLS", "None (test servers only)" };

    public AddAccountViewModel(MailService mail, string kind)
    {
        _mail = mail;
        Kind = kind;
        // Port and _autoPort are set together, so the first security change still counts the port
        // as untouched; SecurityIndex starts at 0, which matches SslOnConnect.
        Port = _autoPort = ServerSettings.DefaultPort(kind, ServerSecurity.SslOnConnect);
        // This fires OnSmtpSecurityIndexChanged while SmtpPort and _autoSmtpPort are both 0, so
        // they already match and get the StartTls default there.
        SmtpSecurityIndex = 1;
        SmtpPort = _autoSmtpPort = ServerSettings.DefaultPort("smtp", ServerSecurity.StartTls);
    }

    /// <summary>Sets up the dialog to edit an existing POP3/IMAP account.</summary>
    public AddAccountViewModel(MailService mail, AccountInfo account)
        : this(mail, account.Kind)
    {
        _editingId = account.Id;

        // When the stored JSON yields null, the fallback carries only kind and address, leaving
        // the other fields at their defaults.
        var s = ServerSettings.FromJson(account.Settings) ?? new ServerSettings
        {
            Kind = account.Kind,
            Address = account.Address,
        };
        // Setting Address runs OnAddressChanged, which may fill Host, UserName and SMTP values
        // from a preset and set IsBlocked; the assignments below then overwrite those with the
        // saved values.
        Address = s.Address;
        Host = s.Host;
        SecurityIndex = Index(s.Security);
        // Assigned after SecurityIndex, because changing the index can reset Port to a default.
        Port = s.Port;
        UserName = s.UserName;
        s.Outgoing(out var smtpHost, out var smtpPort, out var smtpSecurity);
        SmtpHost = smtpHost;
        SmtpSecurityIndex = Index(smtpSecurity);
        // Assigned after SmtpSecurityIndex for the same reason as Port.
        SmtpPort = smtpPort;
    }

    public string Kind { get; }
    public bool IsPop3 => Kind == "pop3";
    // Editing an existing account: Save instead of a second "Add and sync".
    public bool IsEditing => _editingId != 0;

    public string Title =>
        IsEditing ? $"Edit {Address}" : IsPop3 ? "Add a POP3 mailbox" : "Add an IMAP mailbox";

    public string SaveLabel => IsEditing ? "Save" : "Add and sync";

    public string PasswordHint => IsEditing
        ? "Leave blank to keep the saved password"
        : "Saved in Windows Credential Manager";

    [ObservableProperty] private string? _smtpHost;
    [ObservableProperty] private int _smtpPort;

    [ObservableProperty]
    private int _smtpSecurityIndex;

    /// <summary>
    /// A port still on its last automatic value follows the new method; a typed port such as 2525
    /// no longer equals _autoSmtpPort and stays.
    /// </summary>
    partial void OnSmtpSecurityIndexChanged(int value)
    {
        // Switch the outgoing port along with the method — only if the user hasn't typed their own.
        if (SmtpPort == _autoSmtpPort)
            SmtpPort = _autoSmtpPort = ServerSettings.DefaultPort("smtp", Of(value));
    }

    /// <summary>
    /// Index and Of are inverses for 0 to 2; any other index maps to SslOnConnect, and SslOnConnect
    /// maps back to 0.
    /// </summary>
    private static int Index(ServerSecurity s) => s switch
    {
        ServerSecurity.None => 2,
        ServerSecurity.StartTls => 1,
        _ => 0,
    };

    private static ServerSecurity Of(int index) => index switch
    {
        2 => ServerSecurity.None,
        1 => ServerSecurity.StartTls,
        _ => ServerSecurity.SslOnConnect,
    };

    public string Intro => IsPop3
        ? "POP3 only reads your inbox: there's no Sent Items, so your replies need to come from another account or an import. Nothing is ever deleted from the server."
        : "ThreadWeaver opens every folder read-only, so nothing on the server is moved, deleted or marked as read. Replies you send go through the outgoing server below, with a copy saved in Sent.";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNote))]
    private string? _note;

    public bool HasNote => !string.IsNullOrEmpty(Note);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatus))]
    private string? _status;

    public bool HasStatus => !string.IsNullOrEmpty(Status);

    [ObservableProperty]
    private bool _statusIsError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAct))]
    private bool _isWorking;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAct))]
    private bool _isBlocked;

    /// <summary>Add/Test are pointless while a step is running or once the provider refuses the login.</summary>
    public bool CanAct => !IsWorking && !IsBlocked;

    // Fills in the server name and user name from the address, unless the user typed their own.
    partial void OnAddressChanged(string? value)
    {
        var preset = ProviderPresets.For(value);
        // No password route that works any more — say so instead of letting it fail.
        IsBlocked = preset is { Blocked: true };
        // For a blocked provider this fixed message replaces the preset's own note.
        Note = IsBlocked
            ? "Microsoft has switched off password sign-in for IMAP and POP on Outlook.com and Microsoft 365. Add this mailbox with \"Microsoft 365 / Outlook.com\" in Settings ▸ Accounts instead."
            : preset?.Note;

        var incoming = IsPop3 ? preset?.Pop3Host : preset?.ImapHost;
        // Added after any preset note, separated by a space.
        if (preset is { Blocked: false } && incoming is null)
            Note = (Note is null ? "" : Note + " ") + "This provider has no POP3: use IMAP.";

        // An address with no preset gives an empty incoming host, clearing a host that was filled
        // in automatically earlier.
        if (string.IsNullOrEmpty(Host) || Host == _autoHost)
            Host = _autoHost = incoming ?? "";
        if (string.IsNullOrEmpty(UserName) || UserName == _autoUser)
            UserName = _autoUser = (value ?? "").Trim();

        // Outgoing mail: take the provider's SMTP server, unless the user typed their own.
        if (preset is { Blocked: false } && (string.IsNullOrEmpty(SmtpHost) || SmtpHost == _autoSmtpHost))
        {
            SmtpHost = _autoSmtpHost = preset.SmtpHost ?? "";
            // This can in turn move SmtpPort through OnSmtpSecurityIndexChanged.
            SmtpSecurityIndex = Index(preset.SmtpSecurity);
        }
    }

    partial void OnSecurityIndexChanged(int value)
    {
        // Switch the port along with the method — only if the user hasn't typed their own.
        if (Port == _autoPort)
            Port = _autoPort = ServerSettings.DefaultPort(Kind, Security);
    }

    [ObservableProperty]
    private string? _address;

    [ObservableProperty]
    private string? _host;

    [ObservableProperty]
    private int _port;

    [ObservableProperty]
    private int _securityIndex;

    [ObservableProperty]
    private string? _userName;

    [ObservableProperty]
    private string? _password;

    private ServerSecurity Security => Of(SecurityIndex);

    /// <summary>
    /// Trims every text field and turns nulls into empty strings before handing the settings to the
    /// service.
    /// </summary>
    private ServerSettings Settings() => new()
    {
        Kind = Kind,
        Address = (Address ?? "").Trim(),
        Host = (Host ?? "").Trim(),
        Port = Port,
        Security = Security,
        UserName = (UserName ?? "").Trim(),
        SmtpHost = (SmtpHost ?? "").Trim(),
        SmtpPort = SmtpPort,
        SmtpSecurity = Of(SmtpSecurityIndex),
    };

    /// <summary>
    /// Returns the first problem in this order, or null when all checks pass; ports must be 1 to
    /// 65535, and a password is required only when adding.
    /// </summary>
    private string? Missing()
    {
        if (string.IsNullOrWhiteSpace(Address) || !Address.Contains("@"))
            return "Enter the email address.";
        if (string.IsNullOrWhiteSpace(Host))
            return "Enter the server name.";
        if (Port <= 0 || Port > 65535)
            return "Enter a port number.";
        if (string.IsNullOrWhiteSpace(UserName))
            return "Enter the user name (usually the email address).";
        if (string.IsNullOrEmpty(Password) && !IsEditing)
            return "Enter the password.";
        return null;
    }

    [RelayCommand]
    private async Task TestAsync()
    {
        if (!Check()) return;
        // Uses PasswordToUse, so an edit with a blank password is tested with the saved one.
        await Work("Connecting…", async () =>
            Show(await _mail.TestAsync(Settings(), PasswordToUse(), CancellationToken.None), error: false));
    }

    [RelayCommand]
    private async Task AddAsync()
    {
        if (!Check()) return;
        await Work("Connecting…", async () =>
        {
            // When editing, a blank password goes to the service as null; when adding, Check has
            // already required a non-empty one.
            AddedAccountId = IsEditing
                ? await _mail.UpdateServerAccountAsync(_editingId, Settings(),
                      string.IsNullOrEmpty(Password) ? null : Password, CancellationToken.None)
                : await _mail.AddServerAccountAsync(Settings(), Password, CancellationToken.None);
            // Reached only if the save did not throw; on failure the error stays in Status and the
            // dialog does not finish.
            Finished?.Invoke(this, EventArgs.Empty);
        });
    }

    public long AddedAccountId { get; private set; }

    public event EventHandler? Finished;

    // Editing while leaving the password blank keeps the one already saved.
    private string? PasswordToUse() =>
        string.IsNullOrEmpty(Password) && IsEditing ? _mail.SavedPassword(_editingId) : Password;

    /// <summary>Shows a missing-field message and returns false, or returns true.</summary>
    private bool Check()
    {
        var problem = Missing();
        if (problem is not null) Show(problem, error: true);
        return problem is null;
    }

    private async Task Work(string status, Func<Task> body)
    {
        IsWorking = true;
        Show(status, error: false);
        try
        {
            await body();
        }
        catch (Exception e)
        {
            // Prefers the inner exception's message, falling back to the outer one.
            Show($"Couldn't connect: {e.InnerException?.Message ?? e.Message}", error: true);
        }
        finally
        {
            // Runs on success and failure alike, so the buttons come back on after an error.
            IsWorking = false;
        }
    }

    private void Show(string text, bool error)
    {
        // Text and error flag are always set together, so a success message never shows with the
        // error look left over from a previous failure.
        Status = text;
        StatusIsError = error;
    }
}
