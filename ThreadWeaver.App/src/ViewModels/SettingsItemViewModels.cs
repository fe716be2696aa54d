/*
 * Holds small view models for a settings screen: section entries, account types that can be added,
 * hidden entries that can be restored, and connected accounts. The rows that act take callbacks
 * and wrap them in commands that pass the row itself back. The owning view model then performs the
 * unhide, remove, sync or sign-in.
 */
using System.Globalization;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ThreadWeaver.App.Services;
using ThreadWeaver.Core;
using ThreadWeaver.Sync;

namespace ThreadWeaver.App.ViewModels;

public sealed class SettingsSection
{
    public string Name { get; set; }
    public Geometry Icon { get; set; }
}

public sealed class AccountKindViewModel
{
    public string Name { get; set; }
    public string Detail { get; set; }
    public string Phase { get; set; }
    public string Kind { get; set; }
    /// <summary>
    /// These kind flags choose which setup form the view shows; any kind other than files, imap,
    /// pop3, graph or pst counts as coming later.
    /// </summary>
    public bool IsFiles => Kind == "files";
    public bool IsServer => Kind == "imap" || Kind == "pop3";
    public bool IsMicrosoft => Kind == "graph";
    public bool IsPst => Kind == "pst";
    public bool IsComingLater => !IsFiles && !IsServer && !IsMicrosoft && !IsPst;
}

public sealed class HiddenEntryViewModel
{
    public HiddenEntryViewModel(string kind, string value, string label, Action<HiddenEntryViewModel> unhide)
    {
        Kind = kind;
        Value = value;
        Label = label;
        UnhideCommand = new RelayCommand(() => unhide(this));
    }

    public string Kind { get; }
    public string Value { get; }
    public string Label { get; }
    public IRelayCommand UnhideCommand { get; }
}

public sealed class ConnectedAccountViewModel
{
    public ConnectedAccountViewModel(AccountInfo a, Action<ConnectedAccountViewModel> remove,
                                     Action<ConnectedAccountViewModel> sync,
                                     Action<ConnectedAccountViewModel> signIn)
    {
        // Sync is offered for imap, pop3 and graph, sign-in only for graph, and editing only for
        // imap and pop3.
        CanSync = a.Kind == "imap" || a.Kind == "pop3" || a.Kind == "graph";
        CanSignIn = a.Kind == "graph";
        CanEdit = a.Kind == "imap" || a.Kind == "pop3";
        Account = a;
        Address = a.Address;
        SignInCommand = new RelayCommand(() => signIn(this));
        SyncCommand = new RelayCommand(() => sync(this));
        Id = a.Id;
        Name = a.Name;
        // Kinds not listed here fall through to the raw kind string as their label.
        var kindLabel = a.Kind == "file" ? "Imported files" : a.Kind == "pst" ? "Outlook data file" :
                a.Kind == "imap" ? "IMAP" : a.Kind == "pop3" ? "POP3" : a.Kind == "graph" ? "Microsoft" : a.Kind;
        // Invariant N0 formatting groups thousands with commas whatever the user's culture, so
        // 12345 becomes "12,345 emails"; the address is appended only when present.
        Detail = $"{kindLabel} · {a.MessageCount.ToString("N0", CultureInfo.InvariantCulture)} emails" +
                 (string.IsNullOrEmpty(a.Address) ? "" : " · " + a.Address);
        RemoveCommand = new RelayCommand(() => remove(this));
    }

    public long Id { get; }
    public string Name { get; }
    public string Detail { get; }
    public IRelayCommand RemoveCommand { get; }
    public bool CanSync { get; }
    public IRelayCommand SyncCommand { get; }
    public string Address { get; }
    public bool CanSignIn { get; }
    public bool CanEdit { get; }
    public AccountInfo Account { get; }
    public IRelayCommand SignInCommand { get; }
}
