/*
 * Polls a looping 20-second microphone clip on every Tick and copies only the samples written
 * since the last poll. It averages them to mono and runs them through an amplitude gate that
 * groups loud stretches into phrases. Tick has to be called repeatedly: it starts the microphone
 * once capture is allowed and the retry time has passed, and it calls Stop whenever the capture
 * conditions fail. Tick, Consume and Finish all work on the same static state. A phrase ends after
 * 0.7 s of quiet or at 8 s. Its trailing silence is cut, and it is encoded as WAV only if at least
 * 0.5 s remains.
 */
using System;
using System.Collections.Generic;
using Dissonance;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace EchoMimics;

// Records the local player's microphone and hands each finished phrase to the transport.
internal static class AmbientCapture
{
    private const int Rate = 16000;
    private const int LoopSeconds = 20;
    /// <summary>
    /// At Rate 16000 these counts are mono frames: MinSamples is 0.5 s, MaxSamples is 8 s and
    /// SilenceSamples is 0.7 s.
    /// </summary>
    private const int MinSamples = 8000;
    private const int MaxSamples = 128000;
    private const int SilenceSamples = 11200;

    /// <summary>
    /// A null clip means capture is not running, and Tick relies on that to decide between starting
    /// and reading.
    /// </summary>
    private static AudioClip _clip;
    private static string _device;
    /// <summary>
    /// Frame index in the looping clip up to which data has already been consumed.
    /// </summary>
    private static int _readPosition;
    private static bool _speaking;
    /// <summary>
    /// Consecutive quiet frames since the last loud one while a phrase is open; Finish subtracts it
    /// to trim the tail.
    /// </summary>
    private static int _silent;
    /// <summary>
    /// Unscaled time before which Tick will not try Start again.
    /// </summary>
    private static float _nextStart;

    private static readonly List<float> Utterance = new List<float>(64000);

    internal static void Tick()
    {
        if (!CanCapture()) { Stop(); return; }
        if (_clip == null)
        {
            if (Time.unscaledTime >= _nextStart) Start();
            return;
        }
        int position = Microphone.GetPosition(_device);
        if (position < 0) { Stop(); return; }
        // When the recording head has wrapped past the end of the loop, the new span runs to the
        // clip end and continues from zero. For example, with a 320000-frame clip, a read position
        // of 319000 and a head at 1000, read is 2000.
        int read = position >= _readPosition
            ? position - _readPosition
            : _clip.samples - _readPosition + position;
        // A value of zero means nothing new was recorded; returning here leaves the read position
        // unchanged.
        if (read <= 0 || read > _clip.samples) return;
        var input = new float[read * _clip.channels];
        // In the wrap example, first is 1000 frames up to the clip end, and the remaining 1000 are
        // fetched from index 0 below.
        int first = Math.Min(read, _clip.samples - _readPosition);
        var chunk = new float[first * _clip.channels];
        // If GetData fails, the read position is not advanced, so the same span is attempted again
        // on the next Tick.
        if (!_clip.GetData(chunk, _readPosition)) return;
        Array.Copy(chunk, input, chunk.Length);
        if (first < read)
        {
            var tail = new float[(read - first) * _clip.channels];
            if (!_clip.GetData(tail, 0)) return;
            Array.Copy(tail, 0, input, chunk.Length, tail.Length);
        }
        _readPosition = position;
        Consume(input, _clip.channels);
    }

    private static bool CanCapture()
    {
        var net = NetworkManager.Singleton;
        var player = GameNetworkManager.Instance?.localPlayerController;
        return Plugin.Enabled.Value && Plugin.CaptureConsent.Value && net != null &&
               net.IsListening && player != null && player.isPlayerControlled && !player.isPlayerDead;
    }

    private static void Start()
    {
        try
        {
            _device = ResolveDevice();
            _clip = Microphone.Start(_device, loop: true, LoopSeconds, Rate);
            _readPosition = 0;
            _speaking = false;
            _silent = 0;
            Utterance.Clear();
            Plugin.Log.LogInfo("Local voice capture started on '" + (_device ?? "system default") + "'.");
        }
        catch (Exception exc)
        {
            Plugin.Log.LogWarning("Voice capture unavailable: " + exc.Message);
            // A failed start is retried no sooner than 10 s later.
            _nextStart = Time.unscaledTime + 10f;
        }
    }

    internal static void Stop()
    {
        if (_clip != null)
        {
            try { Microphone.End(_device); } catch { }
            UnityEngine.Object.Destroy(_clip);
        }
        _clip = null;
        _speaking = false;
        _silent = 0;
        Utterance.Clear();
        // Tick calls Stop on every frame while capture is not allowed, so this keeps pushing the
        // restart forward, and capture resumes at least 2 s after the conditions hold again.
        _nextStart = Time.unscaledTime + 2f;
    }

    private static void Consume(float[] input, int channels)
    {
        int frames = input.Length / Math.Max(1, channels);
        for (int frame = 0; frame < frames; frame++)
        {
            float mono = 0f;
            for (int channel = 0; channel < channels; channel++)
                mono += input[frame * channels + channel];
            // Downmixes by averaging the channels, so the threshold compares a mono amplitude.
            mono /= channels;
            if (Mathf.Abs(mono) >= Plugin.VadThreshold.Value)
            {
                _speaking = true;
                _silent = 0;
            }
            else if (_speaking)
            {
                _silent++;
            }

            // Quiet frames inside a phrase are still appended, so the trailing silence sits in
            // Utterance until Finish trims it.
            if (_speaking) Utterance.Add(mono);
            if (_speaking && (_silent >= SilenceSamples || Utterance.Count >= MaxSamples))
                Finish();
        }
    }

    private static void Finish()
    {
        // For example, a 20000-frame phrase ended by 11200 quiet frames keeps 8800 frames, which
        // is at least 8000, so it is sent.
        int count = Math.Max(0, Utterance.Count - _silent);
        if (count >= MinSamples)
            MimicTransport.SendUtterance(AudioCodec.EncodeMonoWav(Utterance.GetRange(0, count).ToArray(), Rate));
        Utterance.Clear();
        _speaking = false;
        _silent = 0;
    }

    /// <summary>
    /// Tries the configured name first, then the device reported by Dissonance. Each is matched
    /// case-insensitively against Unity's device list so that Unity's own spelling is returned.
    /// Null selects the default device.
    /// </summary>
    private static string ResolveDevice()
    {
        string configured = Plugin.InputDevice.Value?.Trim();
        if (!string.IsNullOrEmpty(configured))
        {
            foreach (string device in Microphone.devices)
                if (string.Equals(device, configured, StringComparison.OrdinalIgnoreCase)) return device;
        }
        try
        {
            string shared = UnityEngine.Object.FindObjectOfType<DissonanceComms>()?.MicrophoneCapture?.Device;
            if (!string.IsNullOrEmpty(shared))
                foreach (string device in Microphone.devices)
                    if (string.Equals(device, shared, StringComparison.OrdinalIgnoreCase)) return device;
        }
        catch { }
        return null; // Unity default microphone
    }
}
