namespace AllaDor.Contracts.Devices;

/// <summary>下发到设备某条 SIP 线路的注册参数。</summary>
public sealed record SipLineRegistration
{
    /// <summary>
    /// As a record, equality compares LinesToDisable by reference, and a with-copy shares the same
    /// list.
    /// </summary>
    public int LineIndex { get; set; } = 1;

    public string Extension { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    public string? DisplayName { get; set; }

    public string? AuthUser { get; set; }

    public string ServerHost { get; set; } = string.Empty;

    public int ServerPort { get; set; } = 5060;

    public int RegisterTtlSeconds { get; set; } = 3600;

    /// <summary>需要同时关闭注册的其它线路。</summary>
    public IReadOnlyList<int> LinesToDisable { get; set; } = [];
}
