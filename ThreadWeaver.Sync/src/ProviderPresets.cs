namespace ThreadWeaver.Sync;

/// <summary>How the connection to a mail server is secured.</summary>
public enum ServerSecurity
{
    /// <summary>The connection is wrapped in TLS from the first byte (port 993 / 465).</summary>
    SslOnConnect,

    /// <summary>Plain connection that is upgraded with STARTTLS (143 / 587, POP3 110).</summary>
    StartTls,

    /// <summary>No encryption at all.</summary>
    None,
}

/// <summary>Server settings a provider is known to need.</summary>
public static class ProviderPresets
{
    /// <summary>Shared note attached to the Microsoft entries.</summary>
    public const string MicrosoftNote =
        "Microsoft has switched off password sign-in for IMAP and POP on Outlook.com and " +
        "Microsoft 365. Add this mailbox with \"Microsoft 365 / Outlook.com\" in Settings ▸ " +
        "Accounts instead.";

    /// <summary>
    /// The preset for an address, or <c>null</c> when the address has no domain. An unknown
    /// domain — a custom / on-premises server — gets <c>imap.</c> / <c>pop.</c> /
    /// <c>smtp.</c> plus the domain.
    /// </summary>
    public static Preset? For(string address)
    {
        var at = (address ?? "").LastIndexOf('@');

        if (at < 0)
        {
            return null;
        }

        // Surrounding whitespace is trimmed before lookup, so "user@ gmail.com " still matches the
        // gmail.com entry; case is ignored by the dictionary comparer.
        var domain = address[(at + 1)..].Trim();

        // An address ending in '@' has no domain to build host names from, so it gets no preset.
        if (domain.Length == 0)
        {
            return null;
        }

        // Any domain missing from the table falls through to built-in names, so a mistyped known
        // domain yields guessed hosts such as "imap.gmial.com" instead of null.
        if (!ByDomain.TryGetValue(domain, out var preset))
        {
            // A new instance is built on every call, so callers may edit it. Table entries are
            // shared, so changing a returned known preset changes it for every later caller.
            return new Preset
                {
                    ImapHost = "imap." + domain,
                    Pop3Host = "pop." + domain,
                    SmtpHost = "smtp." + domain,
                };
        }

        // A Blocked entry is returned as-is with all hosts null; callers must check Blocked before
        // reading hosts.
        return preset;
    }

    /// <summary>
    /// One known domain. <c>Blocked</c> entries carry no server settings.
    /// </summary>
    public sealed class Preset
    {
        public string? ImapHost { get; set; }

        /// <summary>
        /// Null for providers without POP3, as with iCloud.
        /// </summary>
        public string? Pop3Host { get; set; }

        public string? SmtpHost { get; set; }

        /// <summary>SMTP submission is STARTTLS by default; Gmail / Yahoo / AOL / Fastmail need TLS-on-connect.</summary>
        public ServerSecurity SmtpSecurity { get; set; } = ServerSecurity.StartTls;

        /// <summary>
        /// Shown to the user; the Microsoft entries leave it unset, so MicrosoftNote has to be
        /// supplied elsewhere.
        /// </summary>
        public string? Note { get; set; }

        public bool Blocked { get; set; }
    }

    /// <summary>
    /// Keys are bare domains matched exactly; subdomains and regional variants not listed fall back
    /// to the generated hosts.
    /// </summary>
    private static readonly Dictionary<string, Preset> ByDomain =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["gmail.com"] = new()
                {
                    ImapHost = "imap.gmail.com",
                    Pop3Host = "pop.gmail.com",
                    SmtpHost = "smtp.gmail.com",
                    SmtpSecurity = ServerSecurity.SslOnConnect,
                    Note = "Gmail needs an app password (Google Account ▸ Security ▸ 2-Step Verification ▸ App passwords).",
                },
            ["googlemail.com"] = new()
                {
                    ImapHost = "imap.gmail.com",
                    Pop3Host = "pop.gmail.com",
                    SmtpHost = "smtp.gmail.com",
                    SmtpSecurity = ServerSecurity.SslOnConnect,
                    Note = "Gmail needs an app password (Google Account ▸ Security ▸ 2-Step Verification ▸ App passwords).",
                },
            ["icloud.com"] = new()
                {
                    ImapHost = "imap.mail.me.com",
                    SmtpHost = "smtp.mail.me.com",
                    Note = "iCloud needs an app-specific password (appleid.apple.com). iCloud has no POP3.",
                },
            ["me.com"] = new()
                {
                    ImapHost = "imap.mail.me.com",
                    SmtpHost = "smtp.mail.me.com",
                    Note = "iCloud needs an app-specific password (appleid.apple.com). iCloud has no POP3.",
                },
            ["yahoo.com"] = new()
                {
                    ImapHost = "imap.mail.yahoo.com",
                    Pop3Host = "pop.mail.yahoo.com",
                    SmtpHost = "smtp.mail.yahoo.com",
                    SmtpSecurity = ServerSecurity.SslOnConnect,
                    Note = "Yahoo needs an app password.",
                },
            ["yahoo.co.uk"] = new()
                {
                    ImapHost = "imap.mail.yahoo.com",
                    Pop3Host = "pop.mail.yahoo.com",
                    SmtpHost = "smtp.mail.yahoo.com",
                    SmtpSecurity = ServerSecurity.SslOnConnect,
                    Note = "Yahoo needs an app password.",
                },
            ["aol.com"] = new()
                {
                    ImapHost = "imap.aol.com",
                    Pop3Host = "pop.aol.com",
                    SmtpHost = "smtp.aol.com",
                    SmtpSecurity = ServerSecurity.SslOnConnect,
                    Note = "AOL needs an app password.",
                },
            ["fastmail.com"] = new()
                {
                    ImapHost = "imap.fastmail.com",
                    Pop3Host = "pop.fastmail.com",
                    SmtpHost = "smtp.fastmail.com",
                    SmtpSecurity = ServerSecurity.SslOnConnect,
                    Note = "Fastmail needs an app password.",
                },

            ["outlook.com"] = new() { Blocked = true },
            ["hotmail.com"] = new() { Blocked = true },
            ["hotmail.co.uk"] = new() { Blocked = true },
            ["live.com"] = new() { Blocked = true },
            ["live.co.uk"] = new() { Blocked = true },
            ["msn.com"] = new() { Blocked = true },
        };
}
