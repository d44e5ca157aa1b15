/*
 * Declares a local SIP registrar that is started with options and account credentials and can
 * later resync its accounts, change its default expiry, or stop. Callers read active
 * registrations, look them up by extension and prune them.
 */
namespace AllaDor.Contracts.Sip;

/// <summary>
/// 本机 SIP Registrar。
/// </summary>
public interface ISipRegistrarService : IDisposable
{
    bool IsRunning { get; }
    int RegisteredCount { get; }
    string ListenAddress { get; }
    int ListenPort { get; }

    event EventHandler<SipRegistrationChangedEventArgs>? RegistrationChanged;

    void Start(SipRegistrarOptions options, IEnumerable<SipAccountCredential> accounts);
    void Stop();
    void RefreshAdvertisedListenAddress();
    void SyncAccounts(IEnumerable<SipAccountCredential> accounts);
    void SetDefaultExpiresSeconds(int seconds);

    /// <summary>
    /// 当前仍在有效期内的设备登记快照。
    /// </summary>
    IReadOnlyList<SipActiveRegistration> GetActiveRegistrations();

    /// <summary>
    /// 按分机查询当前是否持有有效登记；未登记或已过期返回 null。
    /// </summary>
    SipActiveRegistration? FindActiveRegistration(string extension);

    /// <summary>
    /// 剔除所有已超时的登记，返回被剔除的设备码列表。
    /// </summary>
    IReadOnlyList<string> PruneExpiredRegistrations(DateTimeOffset now);
}
