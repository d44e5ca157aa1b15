/*
 * Wraps the text summary of an offline SIP status query.
 */
namespace AllaDor.Core.Services;

/// <summary>SIP 离线状态查询结果。</summary>
public sealed class SipStatusQueryResult
{
    public required string Summary { get; init; }
}
