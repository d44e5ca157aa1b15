/*
 * Holds the default hotspot domain and a server port as shared constants.
 */
namespace AllaDor.Contracts.Sip;

public static class SipHotspotProtocol
{
    public const string DefaultDomain = "1.hotspot";
    public const int ServerPort = 15060;
}
