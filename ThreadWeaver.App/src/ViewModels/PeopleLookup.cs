/*
 * Answers name, colour and self checks for mail addresses from in-memory maps built once by the
 * constructor. Every lookup normalises the address first, and an address absent from the directory
 * gets a placeholder person instead of a failure.
 */
using Avalonia.Media;
using ThreadWeaver.Core;

namespace ThreadWeaver.App.ViewModels;

/// <summary>
/// Holds the people directory in memory for quick lookups.
/// </summary>
public sealed class PeopleLookup
{
    private readonly Dictionary<string, PersonInfo> _people;
    public HashSet<string> Me { get; }

    private readonly Dictionary<long, string> _accounts;

    public bool ShowAccounts => _accounts.Count > 1;
    public string AccountName(long id) => _accounts.TryGetValue(id, out var n) ? n : "";

    public PeopleLookup(Dictionary<string, PersonInfo> people, HashSet<string> me, List<AccountInfo> accounts)
    {
        _people = people;
        Me = me;
        _accounts = accounts.ToDictionary(a => a.Id, a => a.Name);
    }

    public PersonInfo Get(string address)
    {
        var key = MailAddress.Normalise(address);
        // The fallback colour is the key's hash reduced to 0–3; string hashes are randomised per
        // process, so it can differ between runs.
        return _people.TryGetValue(key, out var p) ? p : new PersonInfo { Address = key, Name = "", Colour = (int)((uint)key.GetHashCode() % 4) };
    }

    public string Name(string address) => Get(address).DisplayName;

    public string FirstName(string address)
    {
        var p = Get(address);
        return string.IsNullOrWhiteSpace(p.Name) ? p.Address : PersonPalette.FirstName(p.Name);
    }

    public IBrush Brush(string address) => PersonPalette.Brush(Get(address).Colour);

    public bool IsMe(string address) => Me.Contains(MailAddress.Normalise(address));
}
