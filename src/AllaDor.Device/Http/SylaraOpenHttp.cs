/*
 * Sends POST requests with Basic authentication to a device over HTTP or HTTPS, building a new
 * client and handler for each call and disposing them before returning. The JSON sender returns
 * status and body. The drop-tolerant sender gives the device a short window to answer and reports
 * a transport failure as a dropped connection instead of throwing. The content sender takes any
 * body and a timeout set by the caller. IsConnectionDrop is the shared test for which exceptions
 * count as a drop.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using AllaDor.Contracts.Devices;

namespace AllaDor.Device.Http;

internal static class SylaraOpenHttp
{
    internal static async Task<(HttpStatusCode Status, string Body)> PostAsync(
        string ip,
        DeviceCredentials credentials,
        string path,
        string json,
        CancellationToken cancellationToken)
    {
        using var client = CreateClient(ip, credentials);
        using var request = CreateRequest(path, json);
        using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        return (response.StatusCode, body);
    }

    internal static async Task<SylaraOpenHttpResult> PostAllowingDropAsync(
        string ip,
        DeviceCredentials credentials,
        string path,
        string json,
        CancellationToken cancellationToken)
    {
        using var client = CreateClient(ip, credentials);
        using var request = CreateRequest(path, json);

        // The linked source cancels after 150 ms or when the caller cancels. If response headers
        // have not arrived by then, the send throws and is treated as a drop.
        using var flushCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        flushCts.CancelAfter(TimeSpan.FromMilliseconds(150));

        try
        {
            using var response = await client
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, flushCts.Token)
                .ConfigureAwait(false);
            // The body is read with the caller's token, so the 150 ms limit covers only the wait
            // for headers.
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return new SylaraOpenHttpResult(
                ConnectionDropped: false,
                Status: response.StatusCode,
                Body: body);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested && IsConnectionDrop(ex))
        {
            // The filter lets a real caller cancellation propagate. Any other matching exception,
            // including the 150 ms cancellation, gives a dropped result with status 0 and an empty
            // body.
            return new SylaraOpenHttpResult(ConnectionDropped: true, Status: 0, Body: string.Empty);
        }
    }

    /// <summary>发送任意请求体（如固件 multipart），超时由调用方给定。</summary>
    internal static async Task<(HttpStatusCode Status, string Body)> PostContentAsync(
        string ip,
        DeviceCredentials credentials,
        string path,
        HttpContent content,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        using var client = CreateClient(ip, credentials);
        // Replaces the 30-second default set in CreateClient.
        client.Timeout = timeout;
        // Disposing the request also disposes the supplied content, so it cannot be sent again
        // afterwards.
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = content };
        using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        return (response.StatusCode, body);
    }

    private static HttpRequestMessage CreateRequest(string path, string json) =>
        new(HttpMethod.Post, path)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };

    /// <summary>
    /// Relative paths resolve against a base address built from the IP, TLS flag and port. Cookies
    /// are off, so no session state carries between calls.
    /// </summary>
    private static HttpClient CreateClient(string ip, DeviceCredentials credentials)
    {
        var baseUri = SylaraHttpHelper.BuildBaseUri(ip, credentials.UseTls, credentials.HttpPort);
        var handler = new HttpClientHandler
        {
            UseCookies = false
        };
        if (credentials.UseTls)
        {
            handler.ServerCertificateCustomValidationCallback =
                (_, _, _, _) => true;
        }

        var client = new HttpClient(handler)
        {
            BaseAddress = baseUri,
            Timeout = TimeSpan.FromSeconds(30)
        };
        ApplyBasicAuth(client, credentials);
        return client;
    }

    private static void ApplyBasicAuth(HttpClient client, DeviceCredentials credentials)
    {
        // A blank or whitespace-only user name sends no Authorization header. The password is used
        // untrimmed, so user admin with no password encodes "admin:".
        var user = (credentials.Username ?? string.Empty).Trim();
        if (user.Length == 0)
        {
            return;
        }

        var pair = $"{user}:{credentials.Password ?? string.Empty}";
        var token = Convert.ToBase64String(Encoding.UTF8.GetBytes(pair));
        client.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Basic", token);
    }

    /// <summary>
    /// Walks the InnerException chain, so a wrapped IOException still matches.
    /// TaskCanceledException, including an HttpClient timeout, matches because it derives from
    /// OperationCanceledException.
    /// </summary>
    internal static bool IsConnectionDrop(Exception ex)
    {
        Exception? current = ex;
        while (current is not null)
        {
            if (current is OperationCanceledException
                or TimeoutException
                or IOException
                or HttpRequestException)
            {
                return true;
            }

            current = current.InnerException;
        }

        return false;
    }
}
