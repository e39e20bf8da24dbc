using System.Diagnostics;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using NetMon.Core.Abstractions;

namespace NetMon.Services.Notifications;

/// <summary>
/// The HTTP side of the webhook, Slack, Teams, Discord and SMS senders: sends one request and
/// turns the answer into a NotificationDeliveryResult whose Target is the URL. A 2xx answer is a
/// success; any other status, or no answer, is a failure with the status and the start of the
/// answer's body as its error.
/// </summary>
internal static class WebhookTransport
{
    /// <summary>Readable JSON: non-ASCII text and characters such as &lt; stay as they are.</summary>
    public static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    // Rules with AllowUntrustedCertificate use this client of their own, which accepts any server
    // certificate; the clients of IHttpClientFactory keep the normal validation.
    private static readonly Lazy<HttpClient> Untrusted = new(() => new HttpClient(new SocketsHttpHandler
    {
        SslOptions = { RemoteCertificateValidationCallback = (_, _, _, _) => true },
        PooledConnectionLifetime = TimeSpan.FromMinutes(5)
    }));

    public static HttpClient UntrustedClient => Untrusted.Value;

    /// <summary>Posts <paramref name="payload"/> as JSON, the way the chat services' webhooks take a message.</summary>
    public static Task<NotificationDeliveryResult> PostJsonAsync(IHttpClientFactory httpClientFactory, string? url, object payload, CancellationToken ct)
        => SendAsync(httpClientFactory.CreateClient(), url, HttpMethod.Post, JsonSerializer.Serialize(payload, Json), null, ct);

    /// <summary>
    /// Sends <paramref name="body"/> (none when null) as application/json unless
    /// <paramref name="headers"/> names another Content-Type; the other headers go on the request.
    /// </summary>
    public static async Task<NotificationDeliveryResult> SendAsync(HttpClient client, string? url, HttpMethod method, string? body,
        IReadOnlyDictionary<string, string>? headers, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(url))
            return new NotificationDeliveryResult(false, string.Empty, null, "The rule has no URL (WebhookUrl).", TimeSpan.Zero);

        var watch = Stopwatch.StartNew();
        try
        {
            using var request = new HttpRequestMessage(method, url.Trim());
            if (body is not null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            foreach (var (name, value) in headers ?? new Dictionary<string, string>())
            {
                // Content headers (Content-Type...) cannot go on the request itself; without a
                // body they have nowhere to go.
                if (request.Headers.TryAddWithoutValidation(name, value) || request.Content is null) continue;
                request.Content.Headers.Remove(name);
                request.Content.Headers.TryAddWithoutValidation(name, value);
            }

            using var response = await client.SendAsync(request, ct);
            var code = (int)response.StatusCode;
            if (response.IsSuccessStatusCode)
                return new NotificationDeliveryResult(true, url, code, null, watch.Elapsed);

            var answer = (await response.Content.ReadAsStringAsync(ct)).Trim();
            var error = $"HTTP {code} {response.ReasonPhrase}".TrimEnd()
                        + (answer.Length == 0 ? string.Empty : ": " + (answer.Length > 500 ? answer[..500] : answer));
            return new NotificationDeliveryResult(false, url, code, error, watch.Elapsed);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // No answer: refused or failed connection, TLS failure, a malformed URL, or the
            // client's timeout (a TaskCanceledException while the caller's token is not cancelled).
            return new NotificationDeliveryResult(false, url, null, ex.Message, watch.Elapsed);
        }
    }
}
