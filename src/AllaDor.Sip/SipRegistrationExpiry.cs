/*
 * Clamps client-requested registration lifetimes to the server maximum, and uses that maximum to
 * decide whether a stored registration is still current.
 */
using AllaDor.Contracts.Sip;

namespace AllaDor.Sip;

internal static class SipRegistrationExpiry
{
    /// <summary>
    /// クライアントの <c>Expires</c> を、サーバー上限（秒）に丸める。
    /// <c>Expires: 0</c>（解除）はそのまま 0。
    /// </summary>
    public static int CapRequestedExpires(int expires, int maxExpiresSeconds)
    {
        if (expires == 0)
        {
            return 0;
        }

        // A maximum below 1 becomes 1. A request of 7200 gives 3600 with a maximum of 3600, and
        // gives 1 with a maximum of 0. A negative request passes through Min unchanged.
        var cap = Math.Max(1, maxExpiresSeconds);
        return Math.Min(expires, cap);
    }

    /// <summary>
    /// 登録記録が、サーバー上限に基づく期限内か。
    /// </summary>
    public static bool IsActive(SipActiveRegistration registration, DateTimeOffset now, int maxExpiresSeconds)
    {
        // Expiry counts from RegisteredAt using the server maximum, not the client's requested
        // value. With a maximum of 3600, a registration is active until just before 3600 seconds
        // after RegisteredAt.
        var effectiveExpires = Math.Max(1, maxExpiresSeconds);
        return registration.RegisteredAt.AddSeconds(effectiveExpires) > now;
    }
}
