/*
 * Converts between float sample arrays and PCM WAV bytes. Encoding always writes a fixed 44-byte
 * header followed by mono 16-bit samples. Decoding reads format fields at fixed header offsets,
 * walks the RIFF chunks to find the data chunk, and averages mono or stereo frames into floats in
 * [-1, 1). Multi-byte fields use BitConverter byte order in both directions.
 */
using System;
using UnityEngine;

namespace EchoMimics;

internal static class AudioCodec
{
    internal static byte[] EncodeMonoWav(float[] samples, int sampleRate)
    {
        // Empty or null input yields null rather than a header-only file.
        if (samples == null || samples.Length == 0) return null;
        var wav = new byte[44 + samples.Length * 2];
        WriteAscii(wav, 0, "RIFF");
        // The RIFF size excludes the first 8 bytes. For example, 8800 samples produce 17644 bytes,
        // and 17636 is written here.
        WriteInt(wav, 4, wav.Length - 8);
        WriteAscii(wav, 8, "WAVE");
        WriteAscii(wav, 12, "fmt ");
        WriteInt(wav, 16, 16);
        WriteShort(wav, 20, 1);
        WriteShort(wav, 22, 1);
        WriteInt(wav, 24, sampleRate);
        // Byte rate is the sample rate times the 2-byte block of one mono 16-bit frame.
        WriteInt(wav, 28, sampleRate * 2);
        WriteShort(wav, 32, 2);
        WriteShort(wav, 34, 16);
        WriteAscii(wav, 36, "data");
        WriteInt(wav, 40, samples.Length * 2);
        for (int i = 0; i < samples.Length; i++)
            WriteShort(wav, 44 + i * 2, (short)Mathf.RoundToInt(Mathf.Clamp(samples[i], -0.98f, 0.98f) * 32767f));
        return wav;
    }

    internal static bool DecodeWav(byte[] wav, out float[] samples, out int sampleRate)
    {
        samples = null;
        sampleRate = 0;
        if (wav == null || wav.Length < 44 || System.Text.Encoding.ASCII.GetString(wav, 0, 4) != "RIFF") return false;
        // These offsets assume the fmt chunk comes first, right after the RIFF header.
        int channels = BitConverter.ToInt16(wav, 22);
        sampleRate = BitConverter.ToInt32(wav, 24);
        int bits = BitConverter.ToInt16(wav, 34);
        if (channels < 1 || channels > 2 || bits != 16) return false;
        int offset = 12;
        while (offset + 8 <= wav.Length)
        {
            string id = System.Text.Encoding.ASCII.GetString(wav, offset, 4);
            int size = BitConverter.ToInt32(wav, offset + 4);
            if (id == "data" && size >= 2 && offset + 8 + size <= wav.Length)
            {
                // Counts whole frames. For example, an 8000-byte stereo data chunk yields 2000
                // samples.
                int count = size / (2 * channels);
                samples = new float[count];
                for (int i = 0; i < count; i++)
                {
                    int sum = 0;
                    for (int ch = 0; ch < channels; ch++)
                        sum += BitConverter.ToInt16(wav, offset + 8 + (i * channels + ch) * 2);
                    samples[i] = sum / (32768f * channels);
                }
                // Samples are already filled in here, but the call still reports failure when the
                // rate is outside 8000–48000 Hz.
                return sampleRate >= 8000 && sampleRate <= 48000;
            }
            // RIFF chunks with an odd size carry one pad byte, which has to be skipped to reach
            // the next chunk header.
            offset += 8 + size + (size & 1);
        }
        return false;
    }

    private static void WriteAscii(byte[] target, int offset, string value) =>
        System.Text.Encoding.ASCII.GetBytes(value).CopyTo(target, offset);
    private static void WriteInt(byte[] target, int offset, int value) =>
        BitConverter.GetBytes(value).CopyTo(target, offset);
    private static void WriteShort(byte[] target, int offset, short value) =>
        BitConverter.GetBytes(value).CopyTo(target, offset);
}
