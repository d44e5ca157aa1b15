/*
 * Returns a new list holding one Call-Info answer-after=0 header.
 */
namespace AllaDor.Contracts.Sip;

public static class SipAutoAnswerHeaders
{
    public static List<string> Build(string localIp) => [$"Call-Info: answer-after=0"];
}
