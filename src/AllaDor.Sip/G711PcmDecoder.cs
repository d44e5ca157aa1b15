/*
 * Converts G.711 RTP payload bytes into 16-bit linear PCM samples, one sample per byte, appended
 * to a caller-supplied collection; payload type 8 is decoded as A-law and any other type as
 * mu-law.
 */
using System.Collections.Generic;

namespace AllaDor.Sip;

internal static class G711PcmDecoder
{
    private const int PcmaPayloadType = 8;

    public static void AppendPcm8kMono(ICollection<short> output, byte[] payload, int payloadType)
    {
        if (payload.Length == 0)
        {
            return;
        }

        // Only type 8 selects A-law; every other payload type falls through to mu-law.
        if (payloadType == PcmaPayloadType)
        {
            foreach (var b in payload)
            {
                output.Add(ALawToLinear(b));
            }

            return;
        }

        foreach (var b in payload)
        {
            output.Add(MuLawToLinear(b));
        }
    }

    private static short MuLawToLinear(byte muLaw)
    {
        // Mu-law bytes are stored inverted, so 0xFF becomes 0x00, giving mantissa 132 and sample
        // 132 - 132 = 0.
        muLaw = (byte)~muLaw;
        var sign = muLaw & 0x80;
        var exponent = (muLaw >> 4) & 0x07;
        var mantissa = (short)(((muLaw & 0x0F) << 3) + 132);
        var sample = (short)(mantissa << exponent);
        sample -= 132;
        return sign != 0 ? (short)-sample : sample;
    }

    private static short ALawToLinear(byte aLaw)
    {
        aLaw ^= 0x55;
        var sign = aLaw & 0x80;
        var exponent = (aLaw >> 4) & 0x07;
        var mantissa = aLaw & 0x0F;

        short sample = exponent switch
        {
            0 => (short)((mantissa << 4) + 8),
            1 => (short)((mantissa << 4) + 0x108),
            _ => (short)(((mantissa << 4) + 0x108) << (exponent - 1))
        };

        // Here a set sign bit means positive, the reverse of mu-law: 0xD5 ^ 0x55 = 0x80 yields +8.
        return sign != 0 ? sample : (short)-sample;
    }
}
