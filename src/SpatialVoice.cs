/*
 * Plays WAV replies as 3D sound from the Masked that matches a network id. Each mimic keeps one
 * AudioSource that is reused across replies, and Tick prunes sources whose objects were destroyed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EchoMimics;

internal static class SpatialVoice
{
    private static readonly Dictionary<ulong, AudioSource> Sources = new();

    internal static void Play(ulong mimicId, byte[] wav)
    {
        var enemy = MimicDirector.ResolveMimic(mimicId);
        // Nothing plays if the mimic cannot be resolved or the WAV fails to decode.
        if (enemy == null || !AudioCodec.DecodeWav(wav, out float[] samples, out int rate)) return;

        var clip = AudioClip.Create($"EchoMimics-{mimicId}", samples.Length, 1, rate, false);
        clip.SetData(samples, 0);
        // A cached source can be destroyed along with its enemy; Unity's null check then causes a
        // fresh one to be added.
        if (!Sources.TryGetValue(mimicId, out var source) || source == null)
        {
            source = enemy.gameObject.AddComponent<AudioSource>();
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 2f;
            source.maxDistance = 45f;
            Sources[mimicId] = source;
        }
        // The configured volume is clamped to 0 through 2.
        source.volume = Mathf.Clamp(Plugin.VoiceVolume.Value, 0f, 2f);
        // PlayOneShot lets overlapping replies from one mimic mix instead of cutting each other
        // off.
        source.PlayOneShot(clip);
        // The clip is freed one second after its length ends.
        UnityEngine.Object.Destroy(clip, clip.length + 1f);
    }

    internal static void Tick()
    {
        var stale = new List<ulong>();
        foreach (var pair in Sources) if (pair.Value == null) stale.Add(pair.Key);
        foreach (var id in stale) Sources.Remove(id);
    }

    internal static void Reset() => Sources.Clear();
}
