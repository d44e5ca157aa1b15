/*
 * Relays WHEP requests from clients to a MediaMTX WebRTC endpoint whose base URL comes from live
 * preview options, and only for stream paths the live preview service reports as active. Each call
 * checks the path, builds the upstream URI, forwards the body and If-Match, and sends through one
 * shared static HttpClient. It then copies back the status, a fixed set of headers, a rewritten
 * Location and the body. Three records are also declared for bulk terminal id, password and
 * command-result payloads.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using AllaDor.Contracts.Options;

namespace AllaDor.Api.Controllers;

public sealed record BulkTerminalIdsRequest(IReadOnlyList<string> Ids);

public sealed record BulkTerminalPasswordRequest(
    IReadOnlyList<string> Ids,
    string NewPassword);

/// <summary>
/// DeviceCleared defaults to false, so results built without it report no device clearing.
/// </summary>
public sealed record TerminalBulkCommandResultDto(
    string Id,
    string Name,
    string IpAddress,
    bool Success,
    string Message,
    bool DeviceCleared = false);

/// <summary>
/// WHEP 反向代理：由本服务转发到 MediaMTX WebRTC 端口。
/// </summary>
[ApiController]
[AllowAnonymous]
[Route("api/terminals/live-preview/relay")]
public sealed class TerminalLivePreviewWhepRelayController(
    AllaDor.Core.Services.LivePreview.TerminalLivePreviewService livePreviewService,
    IOptionsMonitor<TerminalLivePreviewOptions> optionsMonitor,
    ILogger<TerminalLivePreviewWhepRelayController> logger) : ControllerBase
{
    /// <summary>
    /// One client serves every request and controller instance; the 30-second timeout bounds each
    /// upstream call.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        HttpClient client = new()
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
        // Turns off Expect: 100-continue so request bodies go out at once instead of waiting for
        // an interim response.
        client.DefaultRequestHeaders.ExpectContinue = false;
        return client;
    }

    [AcceptVerbs("OPTIONS", "POST", "PATCH", "DELETE")]
    [Route("{**path}")]
    public async Task RelayAsync(string path, CancellationToken cancellationToken)
    {
        // Example: "/cam1/whep " becomes "cam1/whep"; a path that is empty or only slashes yields
        // 404.
        string relative = (path ?? string.Empty).Trim().TrimStart('/');
        if (relative.Length == 0)
        {
            Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        // The first segment is the stream path, e.g. "cam1" from "cam1/whep/abc"; inactive paths
        // get 404 just like unknown ones.
        string requestedPath = relative.Split('/', 2, StringSplitOptions.RemoveEmptyEntries)[0];
        if (!livePreviewService.IsActiveRelayPath(requestedPath))
        {
            Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        // Read per request through CurrentValue, so configuration changes apply to the next call.
        string webrtcBase = (optionsMonitor.CurrentValue.MediaMtxWebrtcBaseUrl ?? string.Empty).Trim().TrimEnd('/');
        if (webrtcBase.Length == 0 || !Uri.TryCreate(webrtcBase + "/", UriKind.Absolute, out Uri? baseUri))
        {
            Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            return;
        }

        Uri upstreamUri = new(baseUri, relative);
        using HttpRequestMessage upstream = new(new HttpMethod(Request.Method), upstreamUri);

        if (HttpMethods.IsPost(Request.Method) || HttpMethods.IsPatch(Request.Method) || HttpMethods.IsPut(Request.Method))
        {
            await using Stream body = Request.Body;
            byte[] bytes = await ReadAllBytesAsync(body, cancellationToken).ConfigureAwait(false);
            upstream.Content = new ByteArrayContent(bytes);
            if (!string.IsNullOrEmpty(Request.ContentType))
            {
                // Only the media type is kept, so "application/sdp; charset=utf-8" is sent as
                // "application/sdp".
                string mediaType = Request.ContentType.Split(';', 2)[0].Trim();
                upstream.Content.Headers.ContentType =
                    new System.Net.Http.Headers.MediaTypeHeaderValue(mediaType);
            }
        }

        // Forwarded without validation so upstream sees the client's precondition values
        // unchanged.
        if (Request.Headers.TryGetValue("If-Match", out Microsoft.Extensions.Primitives.StringValues ifMatch))
        {
            upstream.Headers.TryAddWithoutValidation("If-Match", ifMatch.ToArray());
        }

        HttpResponseMessage sent;
        try
        {
            // ResponseHeadersRead returns as soon as headers arrive; the body is read further
            // down.
            sent = await Http.SendAsync(upstream, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Every send failure, including timeout and cancellation, is answered with 502.
            logger.LogWarning(ex, "WHEP relay failed path={Path}", relative);
            Response.StatusCode = StatusCodes.Status502BadGateway;
            return;
        }

        using HttpResponseMessage response = sent;

        Response.StatusCode = (int)response.StatusCode;
        // Only these headers and Link are passed back; all other upstream headers are dropped.
        CopyResponseHeader(response, "Content-Type");
        CopyResponseHeader(response, "ETag");
        CopyResponseHeader(response, "ID");
        CopyResponseHeader(response, "Accept-Patch");
        CopyLinkHeaders(response);

        // Keeps clients talking to this relay: a relative "cam1/whep/abc" becomes
        // "/api/terminals/live-preview/relay/cam1/whep/abc".
        if (response.Headers.Location is { } location)
        {
            string rewritten = location.IsAbsoluteUri
                ? RewriteAbsoluteLocation(location, webrtcBase)
                : "/api/terminals/live-preview/relay/" + location.OriginalString.TrimStart('/');
            Response.Headers.Location = rewritten;
        }

        // Lets browser scripts read these headers on cross-origin responses.
        Response.Headers.Append(
            "Access-Control-Expose-Headers",
            "ETag, ID, Accept-Patch, Link, Location");

        if (response.Content is not null)
        {
            // The whole upstream body is buffered, then written; an empty body writes nothing.
            byte[] responseBytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            if (responseBytes.Length > 0)
            {
                await Response.Body.WriteAsync(responseBytes, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private void CopyResponseHeader(HttpResponseMessage response, string name)
    {
        // Looks in response headers first, then content headers, where Content-Type lives; any
        // existing value is replaced.
        if (response.Headers.TryGetValues(name, out IEnumerable<string>? values) ||
            response.Content?.Headers.TryGetValues(name, out values) == true)
        {
            Response.Headers[name] = values.ToArray();
        }
    }

    private void CopyLinkHeaders(HttpResponseMessage response)
    {
        // Link can repeat, so each value is appended as its own header.
        if (!response.Headers.TryGetValues("Link", out IEnumerable<string>? links))
        {
            return;
        }

        foreach (string link in links)
        {
            Response.Headers.Append("Link", link);
        }
    }

    private static string RewriteAbsoluteLocation(Uri location, string webrtcBase)
    {
        string baseStr = webrtcBase.TrimEnd('/');
        string locStr = location.ToString();
        if (locStr.StartsWith(baseStr, StringComparison.OrdinalIgnoreCase))
        {
            string suffix = locStr[baseStr.Length..].TrimStart('/');
            return "/api/terminals/live-preview/relay/" + suffix;
        }

        return "/api/terminals/live-preview/relay/" +
               location.AbsolutePath.TrimStart('/') +
               location.Query;
    }

    /// <summary>
    /// Copies the stream into memory and returns one array; an empty body gives a zero-length
    /// array.
    /// </summary>
    private static async Task<byte[]> ReadAllBytesAsync(Stream stream, CancellationToken ct)
    {
        using MemoryStream ms = new();
        await stream.CopyToAsync(ms, ct).ConfigureAwait(false);
        return ms.ToArray();
    }
}
