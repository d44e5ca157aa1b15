/*
 * Holds value-equal parameters for a hotspot music notify. Defaults are client "1", volume 5,
 * priority 10 and SIP port 5060.
 */
namespace AllaDor.Contracts.Sip;

public readonly record struct SipHotspotMusicNotifyTarget(
    string DeviceIp,
    string MulticastHost,
    int MulticastPort,
    string HotspotClientId = "1",
    int PhoneVolume = 5,
    int Priority = 10,
    string? McEntryName = null,
    int DeviceSipPort = 5060);
