namespace AllaDor.Api.Controllers
{
    /// <summary>
    /// 新增分区请求。
    /// </summary>
    public sealed record CreateZoneRequest(string Name, string ParentId);

    /// <summary>
    /// 批量新增分区请求。
    /// </summary>
    public sealed record BatchCreateZonesRequest(IReadOnlyList<string> Names, string ParentId);

    /// <summary>
    /// 分区重命名请求。
    /// </summary>
    public sealed record RenameZoneRequest(string Name);

    /// <summary>
    /// 分配终端节点请求。
    /// </summary>
    public sealed record AssignTerminalsRequest(IReadOnlyList<string> TerminalIds);

    /// <summary>
    /// 更新广播分区组请求。
    /// </summary>
    public sealed record UpdateZoneMulticastRequest(string MulticastHost, int MulticastPort);
}
