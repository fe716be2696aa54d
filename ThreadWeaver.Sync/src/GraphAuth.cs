using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;

namespace ThreadWeaver.Sync;

/// <summary>
/// Settings for one Microsoft mail account, read through Microsoft Graph's mail API.
/// </summary>
public sealed class GraphAccountSettings
{
    /// <summary>App registration's client ID. Left empty, the default one is used.</summary>
    public string? ClientId { get; set; }

    /// <summary>MSAL's home account id, so a silent token can be fetched without asking again.</summary>
    public string? HomeAccountId { get; set; }

    /// <summary>Shown in the setup dialog once signed in.</summary>
    public string? Address { get; set; }
    /// <summary>
    /// Shown together with Address once signed in.
    /// </summary>
    public string? DisplayName { get; set; }

    public string ToJson() => JsonSerializer.Serialize(this);

    /// <summary>
    /// Returns null for empty or whitespace JSON, so callers must handle an unconfigured account.
    /// </summary>
    public static GraphAccountSettings? FromJson(string? json)
        => string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<GraphAccountSettings>(json);
}

/// <summary>
/// The account has to be signed in again before a token can be had for it.
/// </summary>
public sealed class SignInRequiredException(string message) : Exception(message);

/// <summary>
/// The user hasn't allowed ThreadWeaver to send mail yet. Only raised once they actually
/// ask to send one (or reply), not at sign-in.
/// </summary>
public sealed class SendConsentRequiredException : Exception
{
    public SendConsentRequiredException() : base("Microsoft needs you to allow ThreadWeaver to send mail as you (once).") { }
}

/// <summary>
/// Signs an account in through the system browser and caches tokens per account.
/// </summary>
public sealed class GraphAuth
{
    /// <summary>The client ID used when no other is set.</summary>
    public const string DefaultClientId = "00000000-0000-0000-0000-000000000000";

    /// <summary>
    /// Requested at sign-in. Mail.Send is deliberately absent.
    /// </summary>
    public static readonly string[] Scopes = { "Mail.Read", "User.Read" };

    /// <summary>Requested only when the user actually sends a message or a reply. Read-only users never consent to this.</summary>
    public static readonly string[] SendScopes = { "Mail.Send" };

    private readonly IPublicClientApplication _app;

    public GraphAuth(string clientId, string cacheFolder)
    {
        // A blank ID falls back to the default, and others are trimmed.
        ClientId = string.IsNullOrWhiteSpace(clientId) ? DefaultClientId : clientId.Trim();

        _app = PublicClientApplicationBuilder.Create(ClientId)
            // Personal Microsoft accounts and any Entra tenant. The app registration
            // must allow both: "Accounts in any organizational directory and personal
            // Microsoft accounts".
            .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
            .WithRedirectUri("http://localhost")   // system browser loopback redirect
            .Build();

        Directory.CreateDirectory(cacheFolder);
        // One token cache file per client ID. Accounts signed in under different client IDs never
        // share tokens. The constructor blocks until the cache helper is ready.
        var helper = MsalCacheHelper.CreateAsync(
            new StorageCreationPropertiesBuilder("msal-" + ClientId + ".cache", cacheFolder)
                // On Linux the cache is kept in the same keyring as the passwords (SecretStore).
                .WithLinuxKeyring("threadweaver.msal", MsalCacheHelper.LinuxKeyRingDefaultCollection, "ThreadWeaver Microsoft sign-in",
                    new KeyValuePair<string, string>("target", "ThreadWeaver:msal"), new KeyValuePair<string, string>("client", ClientId))
                .Build()).GetAwaiter().GetResult();
        helper.RegisterCache(_app.UserTokenCache);
    }

    public string ClientId { get; }

    /// <summary>
    /// Opens the system browser and returns a result. Throws on cancel, consent refusal or
    /// a tenant that blocks the app; <see cref="Explain"/> turns those into sentences.
    /// </summary>
    public Task<AuthenticationResult> SignInAsync(string? loginHint, CancellationToken cancel)
    {
        var request = _app.AcquireTokenInteractive(Scopes)
            .WithUseEmbeddedWebView(false)
            .WithPrompt(Prompt.SelectAccount);
        if (!string.IsNullOrEmpty(loginHint))
            request = request.WithLoginHint(loginHint);
        return request.ExecuteAsync(cancel);
    }

    /// <summary>Current access token for the account, refreshing silently. Throws <see cref="SignInRequiredException"/> if that's not possible.</summary>
    public Task<string> TokenAsync(string homeAccountId, CancellationToken cancel)
        => TokenAsync(homeAccountId, Scopes, cancel);

    public async Task<string> TokenAsync(string homeAccountId, string[] scopes, CancellationToken cancel)
    {
        // Looked up in the persistent cache. An unknown id means the user has to sign in again.
        var account = await _app.GetAccountAsync(homeAccountId);
        if (account is null)
            throw new SignInRequiredException("Not signed in. Use Sign in again in Settings ▸ Accounts.");

        try
        {
            var result = await _app.AcquireTokenSilent(scopes, account).ExecuteAsync(cancel);
            return result.AccessToken;
        }
        catch (MsalUiRequiredException)
        {
            // This is a reference comparison. Only the SendScopes array itself produces
            // SendConsentRequiredException. Any other array, even one with the same contents,
            // produces SignInRequiredException.
            if (scopes == SendScopes)
                throw new SendConsentRequiredException();
            throw new SignInRequiredException("Microsoft wants you to sign in again. Use Sign in again in Settings ▸ Accounts.");
        }
    }

    /// <summary>Shows the consent screen for the extra <see cref="SendScopes"/>, for the account where it's known.</summary>
    public async Task ConsentToSendAsync(string homeAccountId, CancellationToken cancel)
    {
        var account = await _app.GetAccountAsync(homeAccountId);
        // Read and send scopes are requested together so the consented grant covers both.
        var request = _app.AcquireTokenInteractive(Scopes.Concat(SendScopes).ToArray())
            .WithUseEmbeddedWebView(false);
        // When the account is unknown, the user picks one in the browser.
        if (account is not null)
            request = request.WithAccount(account);
        await request.ExecuteAsync(cancel);
    }

    public async Task SignOutAsync(string homeAccountId)
    {
        var account = await _app.GetAccountAsync(homeAccountId);
        // An unknown account is left alone without error.
        if (account is not null)
            await _app.RemoveAsync(account);
    }

    /// <summary>The reasons people actually hit, instead of a GUID. Public so tests can pin the wording.</summary>
    public static string Explain(Exception ex)
    {
        // Cancellation is checked first, before any MSAL-specific case.
        if (ex is OperationCanceledException)
            return "Sign-in timed out or was cancelled.";
        if (ex is MsalClientException { ErrorCode: "authentication_canceled" })
            return "Sign-in was cancelled.";
        if (ex is MsalServiceException svc)
        {
            var msg = svc.Message ?? "";
            // Tenants that require admin approval, and conditional access policies.
            if (msg.Contains("AADSTS65001") || msg.Contains("AADSTS90094") || msg.Contains("AADSTS90095")
                || msg.IndexOf("admin", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Your organisation needs an administrator to approve ThreadWeaver before you can sign in (it asks to read your mail). Ask IT to grant consent, or to register ThreadWeaver in your own tenant and put that client ID in Settings ▸ Accounts.";
            if (msg.Contains("AADSTS700016"))
                return "This client ID isn't registered for that kind of account. Check the client ID in Settings ▸ Accounts.";
            if (msg.Contains("AADSTS50020") || msg.Contains("AADSTS50194"))
                return "The app registration only allows one organisation. Set it to \"any organisational directory and personal Microsoft accounts\".";
            return "Microsoft sign-in failed: " + FirstLine(msg);
        }
        return ex.Message;
    }

    private static string FirstLine(string s)
    {
        var line = (s ?? "").Split('\n').FirstOrDefault() ?? "";
        // The first line is kept, cut to 300 characters with an ellipsis added.
        return line.Length <= 300 ? line : line[..300] + "…";
    }
}
