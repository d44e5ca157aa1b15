using AllaDor.Contracts.Sip;

namespace AllaDor.Tests.Core;

/// <summary>内存 Registrar 替身：记录启动参数与账号，登记可手动到期（不开 UDP 端口）。</summary>
internal sealed class FakeSipRegistrar : ISipRegistrarService
{
    private readonly Dictionary<string, SipActiveRegistration> _registrations = new();

    public SipRegistrarOptions? Options { get; private set; }
    public List<SipAccountCredential> Accounts { get; } = [];
    public int StartCount { get; private set; }
    public Exception? StartFailure { get; set; }
    public bool IsRunning { get; private set; }
    public int RegisteredCount => _registrations.Count;
    public string ListenAddress => "127.0.0.1";
    public int ListenPort => Options?.Port ?? 0;

    public event EventHandler<SipRegistrationChangedEventArgs>? RegistrationChanged;

    public void Start(SipRegistrarOptions options, IEnumerable<SipAccountCredential> accounts)
    {
        if (StartFailure != null)
            throw StartFailure;
        (Options, IsRunning) = (options, true);
        StartCount++;
        SyncAccounts(accounts);
    }

    public void Stop() => IsRunning = false;
    public void RefreshAdvertisedListenAddress() { }

    public void SyncAccounts(IEnumerable<SipAccountCredential> accounts)
    {
        Accounts.Clear();
        Accounts.AddRange(accounts);
    }

    public void SetDefaultExpiresSeconds(int seconds) => Options!.DefaultExpiresSeconds = seconds;

    public void Register(string extension)
    {
        var now = DateTimeOffset.UtcNow;
        _registrations[extension] = new SipActiveRegistration
        {
            Extension = extension,
            RegisteredAt = now,
            ExpiresAt = now.AddSeconds(Options!.DefaultExpiresSeconds)
        };
        RegistrationChanged?.Invoke(this, new SipRegistrationChangedEventArgs { Extension = extension, Registered = true });
    }

    /// <summary>让登记过期（不触发事件，交给 Prune）。</summary>
    public void Expire(string extension)
    {
        var past = DateTimeOffset.UtcNow.AddSeconds(-1);
        _registrations[extension] = new SipActiveRegistration { Extension = extension, RegisteredAt = past, ExpiresAt = past };
    }

    public IReadOnlyList<SipActiveRegistration> GetActiveRegistrations() =>
        _registrations.Values.Where(r => r.ExpiresAt > DateTimeOffset.UtcNow).ToList();

    public SipActiveRegistration? FindActiveRegistration(string extension) =>
        GetActiveRegistrations().FirstOrDefault(r => r.Extension == extension);

    public IReadOnlyList<string> PruneExpiredRegistrations(DateTimeOffset now)
    {
        var expired = _registrations.Values.Where(r => r.ExpiresAt <= now).Select(r => r.Extension).ToList();
        foreach (var extension in expired)
        {
            _registrations.Remove(extension);
            RegistrationChanged?.Invoke(this, new SipRegistrationChangedEventArgs { Extension = extension, Registered = false });
        }

        return expired;
    }

    public void Dispose() => Stop();
}
