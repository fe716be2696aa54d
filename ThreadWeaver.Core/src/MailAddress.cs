/*
 * Models a mail address with a display name and derives a comparison key from the address alone.
 * Pack and Unpack turn a list into newline-separated "key<tab>name" lines and back again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ThreadWeaver.Core;

public sealed class MailAddress
{
    public MailAddress() { }
    public MailAddress(string name, string address) { Name = name; Address = address; }

    public string Name { get; set; }
    public string Address { get; set; }

    public string Key => Normalise(Address);

    public static string Normalise(string address) => (address ?? "").Trim().Trim('<', '>').ToLowerInvariant();

    public override string ToString() => string.IsNullOrEmpty(Name) ? Address : $"{Name} <{Address}>";

    // Packing: for plain-text DB columns we serialise a list as "addr\tname" lines.
    internal static string Pack(IEnumerable<MailAddress> list) =>
        string.Join("\n", (list ?? Enumerable.Empty<MailAddress>()).Where(a => a != null && a.Key.Length > 0)
                                                                   .Select(a => a.Key + "\t" + (a.Name ?? "").Replace("\t", " ").Replace("\n", " ")));

    internal static List<MailAddress> Unpack(string packed)
    {
        var list = new List<MailAddress>();
        foreach (var line in (packed ?? "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var i = line.IndexOf('\t');
            // The address is the text before the first tab and the name is everything after it. A
            // line with no tab gets an empty name. Because Pack writes Key, unpacked addresses
            // come back already normalised.
            list.Add(i < 0 ? new MailAddress("", line) : new MailAddress(line.Substring(i + 1), line.Substring(0, i)));
        }
        return list;
    }
}
