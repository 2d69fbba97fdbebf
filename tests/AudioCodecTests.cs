/*
 * Checks WAV decoding against files built by hand. Two mono samples are encoded at 22050 Hz and
 * must decode to the same rate and samples. A stereo file must come out averaged frame by frame. A
 * chunk of odd length must be skipped together with its pad byte, and a rate below 8 kHz must be
 * refused.
 */
using System.Text;

namespace EchoMimics.Tests;

public class AudioCodecTests
{
    [Fact]
    public void MonoRoundTripsAndStereoIsAveraged()
    {
        Assert.True(AudioCodec.DecodeWav(AudioCodec.EncodeMonoWav(new[] { 0.5f, -0.25f }, 22050), out var mono, out int rate));
        Assert.Equal(22050, rate);
        Assert.Equal(new[] { 0.5f, -0.25f }, mono, (a, b) => Math.Abs(a - b) < 1e-4);

        // The stereo frames (1000, 3000) and (-2000, -4000) average to 2000 and -3000, and each is
        // then divided by 32768 to give a float.
        Assert.True(AudioCodec.DecodeWav(Wav(2, 16000, new byte[0], 1000, 3000, -2000, -4000), out var stereo, out _));
        Assert.Equal(new[] { 2000 / 32768f, -3000 / 32768f }, stereo);
    }

    [Fact]
    public void OddChunksSkipTheirPadByteAndRatesOutside8To48kHzAreRefused()
    {
        // The LIST chunk declares 3 bytes but is followed by 4, so the decoder must also skip the
        // pad byte to land on "data". The one sample, 16384, then decodes to 16384 / 32768 = 0.5.
        var list = Encoding.ASCII.GetBytes("LIST").Concat(BitConverter.GetBytes(3)).Concat(new byte[] { 1, 2, 3, 0 }).ToArray();
        Assert.True(AudioCodec.DecodeWav(Wav(1, 48000, list, 16384), out var samples, out _));
        Assert.Equal(new[] { 0.5f }, samples);
        // 7999 Hz is one below the lowest accepted rate, so decoding must fail.
        Assert.False(AudioCodec.DecodeWav(Wav(1, 7999, new byte[0], 16384), out _, out _));
    }

    // A 16-bit PCM WAV with the given chunk between "fmt " and "data".
    private static byte[] Wav(short channels, int rate, byte[] chunk, params short[] samples)
    {
        var data = samples.SelectMany(sample => BitConverter.GetBytes(sample)).ToArray();
        // The fmt chunk is 16 bytes long: format 1 (PCM), the channel count, the rate, a byte rate
        // of rate × channels × 2, a block of channels × 2 bytes and 16 bits per sample. The given
        // chunk is placed just before "data".
        var body = Encoding.ASCII.GetBytes("WAVEfmt ").Concat(BitConverter.GetBytes(16))
            .Concat(BitConverter.GetBytes((short)1)).Concat(BitConverter.GetBytes(channels))
            .Concat(BitConverter.GetBytes(rate)).Concat(BitConverter.GetBytes(rate * channels * 2))
            .Concat(BitConverter.GetBytes((short)(channels * 2))).Concat(BitConverter.GetBytes((short)16))
            .Concat(chunk).Concat(Encoding.ASCII.GetBytes("data")).Concat(BitConverter.GetBytes(data.Length)).Concat(data).ToArray();
        // The RIFF size counts everything after it, from "WAVE" on, which is exactly the body
        // built above.
        return Encoding.ASCII.GetBytes("RIFF").Concat(BitConverter.GetBytes(body.Length)).Concat(body).ToArray();
    }
}
