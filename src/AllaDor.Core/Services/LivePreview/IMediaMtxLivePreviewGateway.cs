namespace AllaDor.Core.Services.LivePreview;

/// <summary>MediaMTX 拉流路径管理。</summary>
public interface IMediaMtxLivePreviewGateway
{
    /// <summary>WebRTC 与控制 API 地址均已配置。</summary>
    bool IsConfigured { get; }

    /// <summary>新增按需拉取 <paramref name="sourceUrl"/> 的路径；失败抛 <see cref="InvalidOperationException"/>。</summary>
    Task AddPathAsync(string pathName, string sourceUrl, CancellationToken cancellationToken);

    /// <summary>
    /// Removes the path added by AddPathAsync under the same pathName.
    /// </summary>
    Task RemovePathAsync(string pathName, CancellationToken cancellationToken);
}
