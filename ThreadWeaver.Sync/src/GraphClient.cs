/*
 * Sends requests to Microsoft Graph v1.0 through one private SendAsync. It resolves relative paths
 * against Root, attaches a freshly fetched bearer token, and always asks for immutable ids through
 * the Prefer header. It retries 429, 503 and 504 responses with a wait, and turns any other
 * failure into a GraphException with a readable message. The public methods just shape the
 * successful body as JSON, bytes, or nothing.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace ThreadWeaver.Sync;

/// <summary>Microsoft Graph said no, and why.</summary>
public sealed class GraphException : Exception
{
    /// <summary>
    /// Status lets callers tell failures apart, for example a missing item from a refused token.
    /// </summary>
    public GraphException(HttpStatusCode status, string message) : base(message) => Status = status;
    public HttpStatusCode Status { get; }
}

/// <summary>
/// The parts of Graph's Mail API ThreadWeaver uses.
/// </summary>
public sealed class GraphClient
{
    public const string Root = "https://graph.microsoft.com/v1.0";

    /// <summary>
    /// This counts every send, including the first, so a request waits at most five times before
    /// the error is thrown.
    /// </summary>
    private const int MaxAttempts = 6;
    private readonly HttpClient _http;
    private readonly Func<CancellationToken, Task<string>> _getToken;

    /// <summary>
    /// The wait used between retries; it defaults to Task.Delay and can be replaced.
    /// </summary>
    public Func<TimeSpan, CancellationToken, Task> Delay { get; set; } = Task.Delay;

    /// <summary>
    /// The token callback runs before every attempt, not once per client.
    /// </summary>
    public GraphClient(HttpClient http, Func<CancellationToken, Task<string>> token)
    {
        _http = http;
        _getToken = token;
    }

    /// <summary>
    /// GETs a Graph path (or a fully qualified nextLink) and returns the JSON document.
    /// Retries on 429 and 503/504, honouring Retry-After; anything else is a GraphException
    /// whose message says what happened in plain words where Graph gave a message.
    /// </summary>
    public async Task<JsonDocument> GetJsonAsync(string pathOrUrl, string? prefer, CancellationToken cancel)
    {
        // The response and stream are disposed after parsing; the returned JsonDocument belongs to
        // the caller.
        using var r = await SendAsync(pathOrUrl, prefer, cancel);
        using var s = await r.Content.ReadAsStreamAsync(cancel);
        return await JsonDocument.ParseAsync(s, cancellationToken: cancel);
    }

    /// <summary>
    /// The whole body is buffered in memory and rewound to position 0 before the caller gets it.
    /// </summary>
    public async Task<MemoryStream> GetBytesAsync(string pathOrUrl, CancellationToken cancel)
    {
        using var r = await SendAsync(pathOrUrl, null, cancel);
        var ms = new MemoryStream();
        await r.Content.CopyToAsync(ms, cancel);
        ms.Position = 0;
        return ms;
    }

    public async Task PostJsonAsync(string path, string json, CancellationToken cancel)
    {
        // Only success matters here; the response body is discarded.
        using var _ = await SendAsync(path, null, cancel, HttpMethod.Post, json);
    }

    private async Task<HttpResponseMessage> SendAsync(string pathOrUrl, string? prefer, CancellationToken cancel,
                                                      HttpMethod? method = null, string? json = null)
    {
        // Absolute URLs, such as paging links Graph returns, are used as given; anything else must
        // start with "/".
        var url = pathOrUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? pathOrUrl : Root + pathOrUrl;

        int attempt = 1;
        while (true)
        {
            // A fresh HttpRequestMessage is built each attempt, because HttpClient won't send the
            // same one twice.
            var request = new HttpRequestMessage(method ?? HttpMethod.Get, url);
            if (json is not null)
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _getToken(cancel));
            // With prefer "odata.maxpagesize=50" the header becomes: IdType="ImmutableId",
            // odata.maxpagesize=50.
            var preferences = "IdType=\"ImmutableId\"" + (string.IsNullOrEmpty(prefer) ? "" : ", " + prefer);
            request.Headers.TryAddWithoutValidation("Prefer", preferences);

            // ResponseHeadersRead returns as soon as headers arrive, so bodies are streamed rather
            // than buffered here.
            var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
            if (response.IsSuccessStatusCode)
                return response;

            if ((response.StatusCode == HttpStatusCode.TooManyRequests
                 || response.StatusCode == HttpStatusCode.ServiceUnavailable
                 || response.StatusCode == HttpStatusCode.GatewayTimeout)
                && attempt < MaxAttempts)
            {
                // Without a Retry-After delta, waits double: 2, 4, 8, 16, then 32 seconds; the
                // 60-second cap is never reached with six attempts.
                var wait = response.Headers.RetryAfter?.Delta
                           ?? TimeSpan.FromSeconds(Math.Min(60, Math.Pow(2, attempt)));
                // Disposing before the wait frees the connection while sleeping.
                response.Dispose();
                await Delay(wait, cancel);
                attempt++;
                continue;
            }

            // The error body is read before disposal, since disposing releases the content.
            var message = await ErrorMessage(response);
            var status = response.StatusCode;
            response.Dispose();
            throw new GraphException(status, message);
        }
    }

    private static async Task<string> ErrorMessage(HttpResponseMessage r)
    {
        var body = "";
        try { body = await r.Content.ReadAsStringAsync(); } catch { }
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Graph errors look like {"error":{"message":"…"}}, giving "Microsoft Graph: … (404)".
            if (doc.RootElement.TryGetProperty("error", out var err)
                && err.TryGetProperty("message", out var msg))
                return "Microsoft Graph: " + msg.GetString() + $" ({(int)r.StatusCode})";
        }
        catch (JsonException) { }
        // When no message can be read, this gives a line such as "Microsoft Graph returned 503
        // Service Unavailable".
        return "Microsoft Graph returned " + (int)r.StatusCode + " " + r.ReasonPhrase;
    }
}
