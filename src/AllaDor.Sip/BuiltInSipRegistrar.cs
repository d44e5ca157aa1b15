/*
 * Runs a standalone SIP registrar on a raw UDP socket. Start binds the socket and launches a
 * receive loop that hands each datagram to HandleDatagram on a pool task. HandleDatagram answers
 * only REGISTER requests: it challenges with a per-extension digest nonce, checks the client's
 * digest against the password in _accounts, and then stores or removes an entry in _registrations
 * and raises RegistrationChanged. The three concurrent dictionaries are shared by those handler
 * tasks and by callers of the query and prune methods. Stop, also reached from Start and Dispose,
 * closes the socket and forgets all registrations and nonces.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using AllaDor.Contracts.Logging;
using AllaDor.Contracts.Sip;

namespace AllaDor.Sip;

/// <summary>SIP Registrar و digest روی UDP.</summary>
public sealed class BuiltInSipRegistrarService : ISipRegistrarService, IDisposable
{
    /// <summary>
    /// Credentials keyed by the trimmed extension with ordinal, case-sensitive matching; only
    /// accounts with a non-blank extension and password are kept.
    /// </summary>
    private readonly ConcurrentDictionary<string, SipAccountCredential> _accounts = new(StringComparer.Ordinal);
    /// <summary>
    /// One binding per extension: a new REGISTER from the same extension replaces the entry rather
    /// than adding a second contact.
    /// </summary>
    private readonly ConcurrentDictionary<string, SipActiveRegistration> _registrations = new(StringComparer.Ordinal);
    /// <summary>
    /// The outstanding challenge nonce per known extension, created by ChallengeUnauthorized and
    /// removed once a digest that used it validates, so each stored nonce authorizes at most one
    /// REGISTER.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _nonces = new(StringComparer.Ordinal);
    /// <summary>
    /// Replaced by each Start, changed in place by SetDefaultExpiresSeconds, and read by every
    /// expiry check.
    /// </summary>
    private SipRegistrarOptions _options = new();
    private UdpClient? _udp;
    private CancellationTokenSource? _cts;
    private Task? _receiveLoop;

    /// <summary>
    /// Raised synchronously on the pool thread that handled the datagram, or on the thread calling
    /// PruneExpiredRegistrations; Stop clears bindings without raising it.
    /// </summary>
    public event EventHandler<SipRegistrationChangedEventArgs>? RegistrationChanged;

    public bool IsRunning => _udp != null;
    /// <summary>
    /// Counts stored entries, including expired ones not yet pruned, so it can be larger than the
    /// list GetActiveRegistrations returns.
    /// </summary>
    public int RegisteredCount => _registrations.Count;
    public string? ListenAddress { get; private set; }
    public int ListenPort { get; private set; }

    public void Start(SipRegistrarOptions options, IEnumerable<SipAccountCredential> accounts)
    {
        // Stopping first turns Start into a restart: any earlier socket is closed and old
        // registrations and nonces are dropped before rebinding.
        Stop();
        _options = options;
        SyncAccounts(accounts);
        // A blank BindAddress listens on all IPv4 interfaces; a non-blank one must parse as an IP
        // address, or IPAddress.Parse throws before anything is bound.
        var bindAddress = string.IsNullOrWhiteSpace(options.BindAddress)
            ? IPAddress.Any
            : IPAddress.Parse(options.BindAddress);
        var localEndpoint = new IPEndPoint(bindAddress, options.Port);

        // If the bind fails, for example because the port is taken, the field is reset and the
        // exception propagates, leaving IsRunning false.
        try
        {
            _udp = new UdpClient(localEndpoint);
        }
        catch
        {
            _udp = null;
            throw;
        }

        // A wildcard bind has no single address to show, so the primary LAN IPv4 from
        // SipLocalNetwork is advertised instead; a specific bind address is advertised as is.
        ListenAddress = bindAddress.Equals(IPAddress.Any)
            ? SipLocalNetwork.ResolvePrimaryIPv4()
            : bindAddress.ToString();
        ListenPort = options.Port;
        // Runs only after a successful bind, and its failures are just logged, so it cannot stop
        // startup.
        TryEnsureFirewallUdpAllow(options.Port);
        Log($"Registrar listen {ListenAddress}:{ListenPort} accounts={_accounts.Count} realm={_options.Realm}");

        _cts = new CancellationTokenSource();
        // The token both ends the loop and cancels a pending ReceiveAsync when Stop runs.
        _receiveLoop = Task.Run(() => ReceiveLoopAsync(_cts.Token));
    }

    public void Stop()
    {
        _cts?.Cancel();
        _udp?.Close();
        _udp?.Dispose();
        _udp = null;
        _cts?.Dispose();
        _cts = null;
        _receiveLoop = null;
        _registrations.Clear();
        _nonces.Clear();
    }

    /// <summary>ListenAddress را به IP LAN تغییر می‌دهد (listen روی همان سوکت می‌ماند).</summary>
    public void RefreshAdvertisedListenAddress()
    {
        // The socket keeps its original binding; only the advertised string is recomputed from the
        // options of the last Start.
        if (_udp == null)
        {
            return;
        }

        var bindAddress = string.IsNullOrWhiteSpace(_options.BindAddress)
            ? IPAddress.Any
            : IPAddress.Parse(_options.BindAddress);
        ListenAddress = bindAddress.Equals(IPAddress.Any)
            ? SipLocalNetwork.ResolvePrimaryIPv4()
            : bindAddress.ToString();
        Log($"Registrar advertised address -> {ListenAddress}:{ListenPort}");
    }

    public void SyncAccounts(IEnumerable<SipAccountCredential> accounts)
    {
        // The account set is replaced, not merged. Existing registrations and nonces stay, so an
        // extension dropped here remains listed until it expires, while its next REGISTER with
        // credentials gets 403.
        _accounts.Clear();
        foreach (var account in accounts)
        {
            if (string.IsNullOrWhiteSpace(account.Extension) || string.IsNullOrWhiteSpace(account.Password))
            {
                continue;
            }

            // A later account with the same trimmed extension overwrites an earlier one.
            _accounts[account.Extension.Trim()] = account;
        }
    }

    public void SetDefaultExpiresSeconds(int seconds)
    {
        // Values below 1 become 1, so 0 or -30 both give 1; the next Start replaces this with the
        // new options' value.
        _options.DefaultExpiresSeconds = Math.Max(1, seconds);
    }

    public IReadOnlyList<SipActiveRegistration> GetActiveRegistrations()
    {
        // One timestamp for the whole query, so every entry is judged against the same instant.
        var now = DateTimeOffset.UtcNow;
        var max = _options.DefaultExpiresSeconds;
        return _registrations.Values
            .Where(r => SipRegistrationExpiry.IsActive(r, now, max))
            .OrderBy(r => r.Extension, StringComparer.Ordinal)
            .ToList();
    }

    public SipActiveRegistration? FindActiveRegistration(string extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
        {
            return null;
        }

        // Looks up the trimmed extension, matching how keys are stored; an expired entry is
        // reported as missing but left in place for PruneExpiredRegistrations.
        if (!_registrations.TryGetValue(extension.Trim(), out var reg))
        {
            return null;
        }

        if (!SipRegistrationExpiry.IsActive(reg, DateTimeOffset.UtcNow, _options.DefaultExpiresSeconds))
        {
            return null;
        }

        return reg;
    }

    public IReadOnlyList<string> PruneExpiredRegistrations(DateTimeOffset now)
    {
        var pruned = new List<string>();
        var max = _options.DefaultExpiresSeconds;
        // Iterates a snapshot so entries can be removed during the loop. TryRemove with the whole
        // pair succeeds only if the stored registration is still the one tested, so an extension
        // that re-registered meanwhile is kept and gets no unregister event.
        foreach (var kvp in _registrations.ToArray())
        {
            if (!SipRegistrationExpiry.IsActive(kvp.Value, now, max))
            {
                if (_registrations.TryRemove(kvp))
                {
                    pruned.Add(kvp.Key);
                    RegistrationChanged?.Invoke(this, new SipRegistrationChangedEventArgs
                    {
                        Extension = kvp.Key,
                        Registered = false
                    });
                }
            }
        }
        return pruned;
    }

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested && _udp != null)
        {
            try
            {
                var result = await _udp.ReceiveAsync(cancellationToken).ConfigureAwait(false);
                // Each datagram is handled on its own pool task so a slow handler does not hold up
                // the next receive; handlers can therefore run at the same time, even for one
                // extension.
                _ = Task.Run(() => HandleDatagram(result.Buffer, result.RemoteEndPoint), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (SocketException)
            {
                // Other socket errors are skipped and receiving continues unless a stop was
                // requested.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
            }
        }
    }

    private void HandleDatagram(byte[] buffer, IPEndPoint remote)
    {
        // A handler task can start after Stop; with no socket there is nothing to reply on.
        if (_udp == null)
        {
            return;
        }

        var message = SipMessage.Parse(buffer);
        if (message == null)
        {
            return;
        }

        // SIP responses that reach the registrar are only logged by their status line and never
        // answered; a logging failure is swallowed so it cannot escape the pool task.
        if (!message.IsRequest)
        {
            try
            {
                var firstLine = Encoding.UTF8.GetString(buffer).Split('\n')[0].Trim();
                RenlelinFileLog.Warn("SIP.Registrar", $"Registrar got SIP response from {remote}: {firstLine}");
            }
            catch { }
            return;
        }

        if (!string.Equals(message.Method, "REGISTER", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                RenlelinFileLog.Warn("SIP.Registrar", $"Registrar got non-REGISTER {message.Method} from {remote}");
            }
            catch { }
            SendResponse(_udp, remote, BuildResponse(message, 405, "Method Not Allowed"));
            return;
        }

        Log($"REGISTER rx from={remote} to={message.GetHeader("To")}");

        // The extension comes from the To header's user part and must equal an _accounts key
        // exactly.
        var username = message.GetToUser();
        if (string.IsNullOrWhiteSpace(username))
        {
            SendResponse(_udp, remote, BuildResponse(message, 400, "Bad Request"));
            return;
        }

        // A first REGISTER normally carries no credentials and gets a 401 before any account
        // lookup, so unknown extensions are challenged too, only with a nonce that is never
        // stored.
        var auth = message.GetHeader("Authorization") ?? message.GetHeader("Proxy-Authorization");
        if (string.IsNullOrWhiteSpace(auth))
        {
            ChallengeUnauthorized(username, message, remote, "no Authorization");
            return;
        }

        // Once credentials are present, an unknown extension is refused with 403 instead of being
        // challenged again.
        if (!_accounts.TryGetValue(username, out var account))
        {
            Log($"REGISTER reject unknown user={username} from={remote}");
            SendResponse(_udp, remote, BuildResponse(message, 403, "Forbidden"));
            return;
        }

        var parts = SipDigestAuthenticator.ParseAuthorizationHeader(auth);
        if (!parts.TryGetValue("response", out var clientResponse) ||
            !parts.TryGetValue("uri", out var digestUri))
        {
            Log($"REGISTER bad Authorization user={username} from={remote}");
            SendResponse(_udp, remote, BuildResponse(message, 400, "Bad Authorization"));
            return;
        }

        parts.TryGetValue("nonce", out var nonce);
        parts.TryGetValue("qop", out var qop);
        parts.TryGetValue("nc", out var nc);
        parts.TryGetValue("cnonce", out var cnonce);
        parts.TryGetValue("username", out var authUsername);
        // The digest is computed with the username inside the Authorization header when present,
        // falling back to the To user; the password still comes from the To user's account.
        var digestUser = string.IsNullOrWhiteSpace(authUsername) ? username : authUsername!;

        // The nonce must be the one stored for this extension. A missing or different one, such as
        // a nonce already used or issued before a restart, gets a fresh 401 rather than 403 so the
        // client can retry.
        if (!_nonces.TryGetValue(username, out var expectedNonce) ||
            !string.Equals(expectedNonce, nonce, StringComparison.Ordinal))
        {
            ChallengeUnauthorized(username, message, remote, "stale/missing nonce (got=" + nonce + ")");
            return;
        }

        // The method is fixed to REGISTER and the uri is the one the client signed, so both sides
        // hash the same values.
        if (!SipDigestAuthenticator.ValidateResponse(
                digestUser,
                _options.Realm,
                account.Password,
                nonce ?? string.Empty,
                "REGISTER",
                digestUri,
                clientResponse!,
                qop,
                nc,
                cnonce))
        {
            Log($"REGISTER auth fail user={username} authUser={digestUser} from={remote}");
            SendResponse(_udp, remote, BuildResponse(message, 403, "Forbidden"));
            return;
        }

        // Removing only the exact pair makes the nonce single-use even when two requests carrying
        // it validate at once: one removal succeeds and the other request is challenged again.
        if (!_nonces.TryRemove(new KeyValuePair<string, string>(username, expectedNonce)))
        {
            ChallengeUnauthorized(username, message, remote, "stale nonce (got=" + nonce + ")");
            return;
        }

        // Unbind: Expires=0
        var messageExpires = message.GetExpiresOrDefault(_options.DefaultExpiresSeconds);
        // The requested expiry is capped against the configured default; a result of 0 means the
        // client is unbinding.
        var expires = SipRegistrationExpiry.CapRequestedExpires(messageExpires, _options.DefaultExpiresSeconds);
        if (expires == 0)
        {
            // The reply and the Registered=false event are sent even when no binding existed.
            _registrations.TryRemove(username, out _);
            SendResponse(_udp, remote, BuildOkResponse(message, expires));
            Log($"REGISTER unbound user={username} from={remote}");
            RegistrationChanged?.Invoke(this, new SipRegistrationChangedEventArgs
            {
                Extension = username,
                Registered = false
            });
            return;
        }

        // Without a Contact header, one is built from the packet's source, e.g. extension 101
        // sending from port 5062 gives <sip:101@source-ip:5062>.
        var contact = message.GetHeader("Contact") ?? $"<sip:{username}@{remote.Address}:{remote.Port}>";
        var now = DateTimeOffset.UtcNow;
        var registration = new SipActiveRegistration
        {
            Extension = username,
            Contact = contact,
            RemoteIp = remote.Address.ToString(),
            RegisteredAt = now,
            ExpiresAt = now.AddSeconds(expires),
            TerminalId = account.TerminalId,
            TerminalName = account.TerminalName
        };

        // The entry is stored before the 200 and the event, so event handlers already find it
        // through FindActiveRegistration.
        _registrations[username] = registration;
        SendResponse(_udp, remote, BuildOkResponse(message, expires));
        Log($"REGISTER ok user={username} from={remote} expires={expires}s contact={contact}");
        RegistrationChanged?.Invoke(this, new SipRegistrationChangedEventArgs
        {
            Extension = username,
            Registered = true,
            Registration = registration
        });
    }

    private void ChallengeUnauthorized(string username, SipMessage message, IPEndPoint remote, string reason)
    {
        // Known extensions reuse their outstanding nonce via GetOrAdd, so repeated or parallel
        // challenges hand out the same value; unknown ones get a one-off nonce that is never
        // stored and so never accepted.
        var nonce = _accounts.ContainsKey(username)
            ? _nonces.GetOrAdd(username, _ => SipDigestAuthenticator.CreateNonce())
            : SipDigestAuthenticator.CreateNonce();
        var response = BuildResponse(message, 401, "Unauthorized");
        response.Headers["WWW-Authenticate"] =
            $"Digest realm=\"{_options.Realm}\", nonce=\"{nonce}\", algorithm=MD5, qop=\"auth\"";
        SendResponse(_udp!, remote, response);
        Log($"REGISTER 401 challenge user={username} from={remote} reason={reason}");
    }

    /// <summary>
    /// Copies the headers a client uses to match the reply to its request, leaving out blank ones;
    /// replies carry no body, hence Content-Length 0.
    /// </summary>
    private static SipMessage BuildResponse(SipMessage request, int code, string text)
    {
        var response = new SipMessage
        {
            StatusCode = code,
            StatusText = text
        };

        CopyHeader(request, response, "Via");
        CopyHeader(request, response, "From");
        CopyHeader(request, response, "To");
        CopyHeader(request, response, "Call-ID");
        CopyHeader(request, response, "CSeq");
        response.Headers["Content-Length"] = "0";
        return response;
    }

    private SipMessage BuildOkResponse(SipMessage request, int expires)
    {
        var response = BuildResponse(request, 200, "OK");
        // Echoes the client's Contact, or an empty value if it sent none, plus the granted expiry
        // after capping.
        response.Headers["Contact"] = request.GetHeader("Contact") ?? string.Empty;
        response.Headers["Expires"] = expires.ToString();
        response.Headers["Server"] = "RENLELIN SIP/1.0";
        return response;
    }

    private static void CopyHeader(SipMessage source, SipMessage target, string name)
    {
        var value = source.GetHeader(name);
        if (!string.IsNullOrWhiteSpace(value))
        {
            target.Headers[name] = value;
        }
    }

    private static void SendResponse(UdpClient udp, IPEndPoint remote, SipMessage response)
    {
        var bytes = response.ToBytes();
        // Sent straight back to the request's source endpoint, not to any address named in its
        // headers.
        udp.Send(bytes, bytes.Length, remote);
    }

    /// <summary>
    /// Adds an inbound allow rule for the UDP port through netsh and waits at most 3 seconds. If
    /// netsh is still running by then, reading ExitCode throws and the catch logs it; no failure is
    /// thrown to the caller.
    /// </summary>
    private static void TryEnsureFirewallUdpAllow(int port)
    {
        try
        {
            var args = $"advfirewall firewall add rule name=\"RENLELIN SIP Registrar {port}\" " +
                       $"dir=in action=allow protocol=UDP localport={port}";
            var startInfo = new ProcessStartInfo
            {
                FileName = "netsh",
                Arguments = args,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using var process = Process.Start(startInfo);
            process?.WaitForExit(3000);
            Log($"Firewall rule ensure UDP {port} exit={process?.ExitCode}");
        }
        catch (Exception ex)
        {
            Log("Firewall rule ensure failed: " + ex.Message);
        }
    }

    private static void Log(string message)
    {
        RenlelinFileLog.Info("SIP.Registrar", message);
    }

    public void Dispose()
    {
        Stop();
    }
}
