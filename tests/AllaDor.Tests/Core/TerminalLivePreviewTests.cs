using AllaDor.Contracts.Models;
using AllaDor.Contracts.Options;
using AllaDor.Core.Services;
using AllaDor.Core.Services.LivePreview;
using MediaMtx.StandIn;
using Microsoft.Extensions.Options;

namespace AllaDor.Tests.Core;

public sealed class TerminalLivePreviewTests
{
    private sealed class FixedOptions(TerminalLivePreviewOptions value) : IOptionsMonitor<TerminalLivePreviewOptions>
    {
        public TerminalLivePreviewOptions CurrentValue => value;
        public TerminalLivePreviewOptions Get(string? name) => value;
        public IDisposable? OnChange(Action<TerminalLivePreviewOptions, string?> listener) => null;
    }

    [Fact]
    public async Task Session_AddsMediaMtxPath_GatesRelay_AndStops()
    {
        using var mediaMtx = new MediaMtxStandIn();
        var options = new FixedOptions(new TerminalLivePreviewOptions
        {
            MediaMtxWebrtcBaseUrl = mediaMtx.BaseUrl,
            MediaMtxApiBaseUrl = mediaMtx.BaseUrl
        });
        var state = new AppState();
        var terminal = new Terminal { Name = "cam", IpAddress = "127.0.0.31", Password = "p@ss" };
        state.Config.Terminals.Add(terminal);
        var service = new TerminalLivePreviewService(
            new TerminalService(state), new TerminalLivePreviewSessionStore(), new MediaMtxLivePreviewGateway(options), options);

        var session = await service.StartSessionAsync(terminal.Id, default);

        Assert.Equal("rtsp://admin:p%40ss@127.0.0.31:554/live", mediaMtx.Paths[session.RelayPath]);
        Assert.True(service.IsActiveRelayPath(session.RelayPath));
        Assert.Equal(1, service.GetStatus().ActiveSessionCount);
        Assert.Equal($"/api/terminals/live-preview/relay/{session.RelayPath}/whep", session.WhepUrl);

        await service.StopSessionAsync("other-terminal", session.SessionId, default);
        Assert.True(service.IsActiveRelayPath(session.RelayPath));
        await service.StopSessionAsync(terminal.Id, session.SessionId, default);
        Assert.False(service.IsActiveRelayPath(session.RelayPath));
        Assert.Empty(mediaMtx.Paths);
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.StartSessionAsync("missing", default));
    }
}
