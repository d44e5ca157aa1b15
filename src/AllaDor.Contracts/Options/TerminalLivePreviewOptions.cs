namespace AllaDor.Contracts.Options;

/// <summary>终端实时预览（MediaMTX WebRTC / WHEP 中转）。</summary>
public sealed class TerminalLivePreviewOptions
{
    /// <summary>
    /// Configuration key these options are bound from; renaming it detaches existing settings.
    /// </summary>
    public const string SectionName = "TerminalLivePreview";

    /// <summary>MediaMTX WebRTC 服务根地址（如 http://127.0.0.1:8889）；为空表示未启用。</summary>
    public string? MediaMtxWebrtcBaseUrl { get; set; }

    /// <summary>MediaMTX 控制 API 根地址（如 http://127.0.0.1:9997），按预览会话增删拉流路径。</summary>
    public string? MediaMtxApiBaseUrl { get; set; }

    /// <summary>终端媒体源地址模板，占位符 {ip}、{username}、{password}。</summary>
    public string TerminalSourceUrlTemplate { get; set; } = "rtsp://{username}:{password}@{ip}:554/live";
}
