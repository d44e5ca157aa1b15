/*
 * Holds registrar settings with settable properties. By default it binds all IPv4 interfaces on
 * port 2066, with a 3600-second default expiry.
 */
namespace AllaDor.Contracts.Sip;

public sealed class SipRegistrarOptions
{
    public string BindAddress { get; set; } = "0.0.0.0";

    /// <summary>终端 / 热点 SIP 上注册 UDP；广播呼叫使用 5066。</summary>
    public int Port { get; set; } = 2066;

    public string Realm { get; set; } = "RENLELIN";

    public int DefaultExpiresSeconds { get; set; } = 3600;
}
