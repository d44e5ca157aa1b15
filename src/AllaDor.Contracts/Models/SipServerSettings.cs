/*
 * Persisted SIP server configuration for both the built-in registrar and an external server, with
 * defaults for extension numbering, password generation, ports, realm and the console extension.
 */
namespace AllaDor.Contracts.Models;

/// <summary>SIP 服务器设置（内置注册服务器或外部服务器）。</summary>
public sealed class SipServerSettings
{
    public bool UseBuiltInServer { get; set; } = true;

    public bool AutoStart { get; set; } = true;

    /// <summary>新终端自动分配分机号与密码。</summary>
    public bool AutoProvisionCredentials { get; set; } = true;

    public int ExtensionNumberStart { get; set; } = 1001;

    public int AutoPasswordLength { get; set; } = 8;

    /// <summary>项目统一 SIP 密码；为空则按终端各自生成。</summary>
    public string DefaultSipPassword { get; set; } = string.Empty;

    /// <summary>外部 SIP 服务器地址（仅 <see cref="UseBuiltInServer"/> 为 false 时使用）。</summary>
    public string? ServerHost { get; set; }

    public int ServerPort { get; set; } = 5060;

    /// <summary>内置注册服务器监听 UDP 端口。</summary>
    public int ListenPort { get; set; } = 2066;

    public int RegisterTtlSeconds { get; set; } = 3600;

    public string? DisplayName { get; set; }

    public string? SipName { get; set; }

    public string Realm { get; set; } = "RENLELIN";

    /// <summary>调度台分机号（终端呼叫平台时的被叫号码）。</summary>
    public string ConsoleExtension { get; set; } = "0";

    /// <summary>
    /// Blank or whitespace falls back to "0", the same as the default; other values are trimmed, so
    /// " 800 " yields "800".
    /// </summary>
    public string ResolveConsoleExtension() =>
        string.IsNullOrWhiteSpace(ConsoleExtension) ? "0" : ConsoleExtension.Trim();
}
