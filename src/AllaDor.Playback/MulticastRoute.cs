namespace AllaDor.Playback;

/// <summary>一路组播出口：组播通道及其地址。</summary>
public sealed record MulticastRouteTarget(string ChannelId, string Host, int Port);

/// <summary>一条组播路由 = 一个组播通道 + 经该通道收听的终端。</summary>
public sealed record MulticastRoute(MulticastRouteTarget Target, IReadOnlyList<string> TerminalIds);
