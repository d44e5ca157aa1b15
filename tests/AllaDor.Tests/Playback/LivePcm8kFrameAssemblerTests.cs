/*
 * Checks how LivePcm8kFrameAssembler cuts appended bytes into 320-byte frames. TryTakeFrame yields
 * only whole frames, TryTakeOrPadSilence also flushes a partial tail zero-padded, and Reset
 * discards buffered bytes.
 */
using AllaDor.Playback;

namespace AllaDor.Tests.Playback;

public sealed class LivePcm8kFrameAssemblerTests
{
    [Fact]
    public void TakesWhole20msFrames_PadsTheRestWithSilence()
    {
        var assembler = new LivePcm8kFrameAssembler(1);
        var frame = new byte[320];
        assembler.Append(Enumerable.Range(0, 500).Select(i => (byte)(i % 251 + 1)).ToArray());

        Assert.True(assembler.TryTakeFrame(frame));
        Assert.Equal(1, frame[0]);
        Assert.False(assembler.TryTakeFrame(frame));

        Assert.True(assembler.TryTakeOrPadSilence(frame));
        // 500 bytes minus one 320-byte frame leaves 180, starting at value 320 % 251 + 1; bytes
        // 180 onward are padding.
        Assert.Equal((byte)(320 % 251 + 1), frame[0]);
        Assert.NotEqual(0, frame[179]);
        Assert.All(frame[180..], b => Assert.Equal(0, b));
        Assert.False(assembler.TryTakeOrPadSilence(frame));

        assembler.Append(new byte[100]);
        assembler.Reset();
        Assert.False(assembler.TryTakeOrPadSilence(frame));
    }
}
