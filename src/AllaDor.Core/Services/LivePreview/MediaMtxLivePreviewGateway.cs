/*
 * Adds and removes MediaMTX paths through its v3 control API under the configured API base URL.
 * Add posts the source URL with on-demand pulling and throws InvalidOperationException on a
 * non-success status. Remove logs failures instead of throwing. SendAsync reads the base URL from
 * the current options on every call, and turns transport errors and a missing base URL into
 * InvalidOperationException.
 */
using System.Net;
using System.Net.Http.Json;
using AllaDor.Contracts.Logging;
using AllaDor.Contracts.Options;
using Microsoft.Extensions.Options;

namespace AllaDor.Core.Services.LivePreview;

/// <summary>经 MediaMTX 控制 API（v3）增删预览路径。</summary>
public sealed class MediaMtxLivePreviewGateway : IMediaMtxLivePreviewGateway
{
    /// <summary>
    /// One static client is shared by all instances, with a 10-second timeout. A timeout surfaces
    /// as TaskCanceledException, which SendAsync does not convert.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private readonly IOptionsMonitor<TerminalLivePreviewOptions> _options;

    public MediaMtxLivePreviewGateway(IOptionsMonitor<TerminalLivePreviewOptions> options)
    {
        _options = options;
    }

    /// <summary>
    /// Both URLs are required here, although this class itself uses only the API one.
    /// </summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(_options.CurrentValue.MediaMtxWebrtcBaseUrl)
        && !string.IsNullOrWhiteSpace(_options.CurrentValue.MediaMtxApiBaseUrl);

    public async Task AddPathAsync(string pathName, string sourceUrl, CancellationToken cancellationToken)
    {
        // With sourceOnDemand, MediaMTX pulls the source only while a reader is connected.
        using var response = await SendAsync(
                HttpMethod.Post,
                "v3/config/paths/add/" + pathName,
                JsonContent.Create(new { source = sourceUrl, sourceOnDemand = true }),
                cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"实时预览服务添加路径失败（HTTP {(int)response.StatusCode}）。");
    }

    public async Task RemovePathAsync(string pathName, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await SendAsync(HttpMethod.Delete, "v3/config/paths/delete/" + pathName, null, cancellationToken)
                .ConfigureAwait(false);
            // NotFound means the path is already gone, so it is not logged.
            if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NotFound)
                RenlelinFileLog.Warn("LivePreview", $"MediaMTX delete path {pathName} failed HTTP {(int)response.StatusCode}");
        }
        catch (InvalidOperationException ex)
        {
            RenlelinFileLog.Warn("LivePreview", $"MediaMTX delete path {pathName} failed: {ex.Message}");
        }
    }

    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method,
        string relative,
        HttpContent? content,
        CancellationToken cancellationToken)
    {
        // Trailing slashes are stripped and exactly one is added back. This way new Uri(baseUri,
        // relative) appends to the base path instead of replacing its last segment, so a base
        // ending in /mtx keeps /mtx before v3/….
        var apiBase = (_options.CurrentValue.MediaMtxApiBaseUrl ?? string.Empty).Trim().TrimEnd('/');
        if (!Uri.TryCreate(apiBase + "/", UriKind.Absolute, out var baseUri))
            throw new InvalidOperationException("未配置 MediaMTX 控制 API 地址（TerminalLivePreview:MediaMtxApiBaseUrl）。");

        // The request is disposed here; the caller owns and disposes the returned response.
        using var request = new HttpRequestMessage(method, new Uri(baseUri, relative)) { Content = content };
        try
        {
            return await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidOperationException("实时预览服务（MediaMTX）不可用：" + ex.Message);
        }
    }
}
