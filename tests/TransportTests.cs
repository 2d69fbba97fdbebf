using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using static EchoMimics.Tests.TestRound;

namespace EchoMimics.Tests;

public class TransportTests
{
    [Fact]
    public void ClientPlaysTheReplyOnlyOnceAllItsBytesArrived()
    {
        using var round = new TestRound(Consent, runtime: true);
        var masked = round.Masked(7, 4f, round.Crew);
        Say(1f);
        // Waits until five chunk messages addressed to client 1 are on the wire.
        FramesUntil(() => OnWire(SpeechChunk, 1).Length == 5);

        round.Switch(round.CrewGame, round.Crew);
        var wire = CustomMessagingManager.Wire;
        // Holds back the final message and repeats the one before it, so the client has every
        // chunk but one, plus a duplicate.
        var last = wire.Last();
        wire.Remove(last);
        wire.Add(wire.Last());
        Frames(0.1f);
        // Still one play, so neither the duplicate nor the partial transfer started playback.
        Assert.Single(masked.GetComponent<AudioSource>().played);
        wire.Add(last);
        Frames(0.1f);
        // Once the held-back message arrives, the second play has 16000 samples: the one second
        // said at 16 kHz.
        Assert.Equal(16000, masked.GetComponent<AudioSource>().played[1].samples);
    }

    [Fact]
    public void TransportRejectsForgedLengthsStrangersAndStaleTransfers()
    {
        using var round = new TestRound(Consent, runtime: true);
        var masked = round.Masked(7, 4f, round.Crew);
        var wav = AudioCodec.EncodeMonoWav(new float[16000], 16000);
        var stranger = new GameObject("Stranger's game").AddComponent<NetworkManager>();
        // Declares one byte more than it sends, so this message must not reach the runtime.
        Send(round.CrewGame, Utterance, 0, writer => { writer.WriteValueSafe(wav.Length + 1); writer.WriteBytesSafe(wav); });
        // Sends from a foreign NetworkManager under ids 0 and 5; neither send may count.
        foreach (ulong id in new ulong[] { 0, 5 })
        {
            stranger.LocalClientId = id;
            Send(stranger, Utterance, 0, writer => { writer.WriteValueSafe(wav.Length); writer.WriteBytesSafe(wav); });
        }
        Send(round.CrewGame, Utterance, 0, writer => { writer.WriteValueSafe(wav.Length); writer.WriteBytesSafe(wav); });
        FramesUntil(() => round.Runtime.Requests.Count == 1);
        Frames(0.5f);
        var (_, request) = round.Runtime.Requests.Single();
        // The single request is the valid send from the crew's game, client 1.
        Assert.Equal("1", (string)request["speaker_id"]);

        // A transfer still incomplete 15 s after its start is dropped.
        Send(round.HostGame, SpeechStart, 1, writer => { writer.WriteValueSafe(9UL); writer.WriteValueSafe(7UL); writer.WriteValueSafe(wav.Length); });
        Send(round.HostGame, SpeechChunk, 1, writer => { writer.WriteValueSafe(9UL); writer.WriteValueSafe(0); writer.WriteValueSafe(44); writer.WriteBytesSafe(wav[..44]); });
        round.Switch(round.CrewGame, round.Crew);
        // Sixteen seconds pass the 15 s limit before the remaining bytes, sent in 7000-byte pieces
        // from offset 44, arrive.
        Frames(16f);
        for (int offset = 44; offset < wav.Length; offset += 7000)
        {
            int length = Math.Min(7000, wav.Length - offset);
            Send(round.HostGame, SpeechChunk, 1, writer =>
            {
                writer.WriteValueSafe(9UL);
                writer.WriteValueSafe(offset);
                writer.WriteValueSafe(length);
                writer.WriteBytesSafe(wav[offset..(offset + length)]);
            });
        }
        Frames(0.1f);
        Assert.Null(masked.GetComponent<AudioSource>());
    }

    [Fact]
    public void TheNearestMaskedInRangeAnswersUnlessCoolingDownOrDead()
    {
        using var round = new TestRound(Consent);
        var near = round.Masked(7, 10f, round.Crew);
        var farther = round.Masked(8, 20f, round.Crew);
        round.Masked(9, 40f, round.Crew);
        Frames(0.1f);

        Assert.Same(near, MimicDirector.ChooseForSpeaker(0)?.Enemy);
        Assert.Same(farther, MimicDirector.ChooseForSpeaker(0)?.Enemy);
        // The enemy at 40 is out of range, and the other two are cooling down after answering.
        Assert.Null(MimicDirector.ChooseForSpeaker(0));
        Frames(8.1f);
        near.isEnemyDead = true;
        // After 8.1 s the nearest one is free again but dead, so the farther one answers.
        Assert.Same(farther, MimicDirector.ChooseForSpeaker(0)?.Enemy);
    }

    private static void Send(NetworkManager from, string name, ulong to, Action<FastBufferWriter> write)
    {
        // Room for 40000 bytes; the using frees the temporary buffer after sending.
        using var writer = new FastBufferWriter(8000 * 5, Allocator.Temp);
        write(writer);
        from.CustomMessagingManager.SendNamedMessage(name, to, writer, NetworkDelivery.ReliableFragmentedSequenced);
    }
}
