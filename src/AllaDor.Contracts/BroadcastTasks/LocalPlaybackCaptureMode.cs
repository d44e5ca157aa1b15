/*
 * Chooses where local playback audio is captured: in the browser or on the server.
 */
namespace AllaDor.Contracts.BroadcastTasks;

/// <summary>本机播放采集方式：服务器本机回环，或浏览器采集。</summary>
public enum LocalPlaybackCaptureMode
{
    BrowserCapture,
    ServerLoopback
}
