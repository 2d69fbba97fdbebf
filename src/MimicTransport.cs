/*
 * Moves crewmate speech from clients to the server and mimic replies back to every client. A
 * client sends a WAV clip as a named message to the server, and a host processes its own clip
 * directly. The server resolves the speaker, lets MimicDirector pick a Masked, builds a
 * RuntimeRequest and runs one LocalRuntimeClient call at a time. A reply with audio is queued onto
 * Plugin.MainThread, played locally and split into chunks for each remote client. Each client
 * reassembles the chunks by transfer id and plays the clip once every byte has arrived. Tick must
 * run each frame so handlers follow the current NetworkManager and stale transfers expire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace EchoMimics;

internal static class MimicTransport
{
    private const string UtteranceMessage = "EchoMimics_Utterance_v1";
    private const string SpeechStartMessage = "EchoMimics_SpeechStart_v1";
    private const string SpeechChunkMessage = "EchoMimics_SpeechChunk_v1";

    /// <summary>
    /// Size caps checked by both sender and receiver; 44 bytes, the minimum accepted elsewhere, is
    /// the size of a canonical WAV header.
    /// </summary>
    private const int MaxUtteranceBytes = 300 * 1024;
    private const int MaxSpeechBytes = 900 * 1024;
    /// <summary>
    /// Chunk payload size. A 20,000-byte reply goes out as chunks at offsets 0, 7000 and 14000
    /// carrying 7000, 7000 and 6000 bytes.
    /// </summary>
    private const int ChunkBytes = 7000;

    /// <summary>
    /// Single slot. RunInference waits zero time, so an utterance that arrives while an inference
    /// is running is dropped, not queued.
    /// </summary>
    private static readonly SemaphoreSlim InferenceGate = new(1, 1);
    /// <summary>
    /// Client-side partial transfers keyed by the server's transfer id.
    /// </summary>
    private static readonly Dictionary<ulong, IncomingSpeech> Incoming = new();
    /// <summary>
    /// Compared by reference in Tick, so a new NetworkManager instance causes handlers to be
    /// registered again.
    /// </summary>
    private static NetworkManager? _registeredOn;
    /// <summary>
    /// Starts at 1 because OnSpeechStart rejects transfer id 0.
    /// </summary>
    private static ulong _nextTransferId = 1;
    private static string _sessionId = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Reassembly buffer. Offsets records the chunk offsets already copied, so a repeated chunk is
    /// ignored and is not counted twice toward Received.
    /// </summary>
    private sealed class IncomingSpeech
    {
        internal byte[] Data = null!;
        internal int Received;
        internal ulong MimicId;
        internal float ExpiresAt;
        internal readonly HashSet<int> Offsets = new();
    }

    /// <summary>
    /// Called every frame by EchoMimicsHost while the plugin is enabled.
    /// </summary>
    internal static void Tick()
    {
        var manager = NetworkManager.Singleton;
        if (manager == null || !manager.IsListening || manager.CustomMessagingManager == null)
        {
            // With networking down, the registration and partial transfers are forgotten so the
            // next session starts clean.
            _registeredOn = null;
            Incoming.Clear();
            return;
        }
        if (!ReferenceEquals(_registeredOn, manager)) Register(manager);

        // Expired keys are copied to an array first because the dictionary cannot change while it
        // is being enumerated.
        foreach (var key in Incoming.Where(p => p.Value.ExpiresAt < Time.unscaledTime)
                                    .Select(p => p.Key).ToArray()) Incoming.Remove(key);
    }

    private static void Register(NetworkManager manager)
    {
        // Unregistering first, with failures ignored, avoids stacking a second handler on a
        // messaging manager that already has one.
        try { manager.CustomMessagingManager.UnregisterNamedMessageHandler(UtteranceMessage); } catch { }
        try { manager.CustomMessagingManager.UnregisterNamedMessageHandler(SpeechStartMessage); } catch { }
        try { manager.CustomMessagingManager.UnregisterNamedMessageHandler(SpeechChunkMessage); } catch { }

        manager.CustomMessagingManager.RegisterNamedMessageHandler(UtteranceMessage, OnUtterance);
        manager.CustomMessagingManager.RegisterNamedMessageHandler(SpeechStartMessage, OnSpeechStart);
        manager.CustomMessagingManager.RegisterNamedMessageHandler(SpeechChunkMessage, OnSpeechChunk);
        _registeredOn = manager;
    }

    internal static void SendUtterance(byte[] wav)
    {
        if (wav == null || wav.Length < 44 || wav.Length > MaxUtteranceBytes) return;
        var manager = NetworkManager.Singleton;
        if (manager == null || !manager.IsListening || manager.CustomMessagingManager == null) return;

        // The server skips the network and handles its own clip in place.
        if (manager.IsServer)
        {
            ProcessUtterance(manager.LocalClientId, wav);
            return;
        }

        // Payload is an int length prefix followed by the raw bytes; the 16 spare bytes cover the
        // prefix.
        using var writer = new FastBufferWriter(wav.Length + 16, Allocator.Temp);
        var length = wav.Length;
        writer.WriteValueSafe(in length);
        writer.WriteBytesSafe(wav);
        manager.CustomMessagingManager.SendNamedMessage(UtteranceMessage, NetworkManager.ServerClientId,
                                                        writer, NetworkDelivery.ReliableFragmentedSequenced);
    }

    private static void OnUtterance(ulong senderId, FastBufferReader reader)
    {
        try
        {
            var manager = NetworkManager.Singleton;
            // Only the server accepts clips, and only from connected clients other than itself.
            if (manager == null || !manager.IsServer || senderId == NetworkManager.ServerClientId ||
                !manager.ConnectedClientsIds.Contains(senderId)) return;

            reader.ReadValueSafe(out int length);
            // The declared length is bounds-checked and compared with the unread bytes before any
            // buffer is allocated.
            if (length < 44 || length > MaxUtteranceBytes || reader.Length - reader.Position < length) return;

            var wav = new byte[length];
            reader.ReadBytesSafe(ref wav, length);
            ProcessUtterance(senderId, wav);
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Rejected remote utterance: {e.Message}"); }
    }

    /// <summary>
    /// With no mimic chosen, the request still carries a basic scene and mimic_id "none", and the
    /// copied player falls back to the speaker.
    /// </summary>
    private static void ProcessUtterance(ulong senderId, byte[] wav)
    {
        var speaker = MimicDirector.ResolvePlayer(senderId);
        if (speaker == null) return;
        var mimic = MimicDirector.ChooseForSpeaker(senderId);
        var scene = mimic == null ? BasicScene(speaker) : MimicDirector.BuildScene(senderId, mimic);

        var request = new RuntimeRequest {
            session_id = _sessionId,
            speaker_id = senderId.ToString(),
            speaker_name = speaker.playerUsername ?? $"Crewmate {senderId}",
            scene = scene,
            language = Plugin.Language.Value,
            audio_wav = Convert.ToBase64String(wav),
            mimic_id = mimic?.Enemy?.NetworkObjectId.ToString() ?? "none",
            copied_player_id = mimic?.CopiedClientId.ToString() ?? senderId.ToString(),
            copied_player_name = mimic?.CopiedName ?? speaker.playerUsername ?? "crewmate"
        };

        // Not awaited; RunInference catches and logs its own failures.
        _ = RunInference(request, mimic);
    }

    private static async Task RunInference(RuntimeRequest request, MimicIdentity? mimic)
    {
        // Returns before the try block, so Release runs only when the gate was actually taken.
        if (!await InferenceGate.WaitAsync(0).ConfigureAwait(false)) return;
        try
        {
            // ObserveAsync when no mimic will answer, TurnAsync when one will.
            var response = mimic == null
                ? await LocalRuntimeClient.ObserveAsync(request).ConfigureAwait(false)
                : await LocalRuntimeClient.TurnAsync(request).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(response.heard))
                Plugin.Log.LogInfo($"Heard {request.speaker_name}: {response.heard}");
            // Only mimic turns produce audio to play.
            if (mimic == null || string.IsNullOrEmpty(response.audio_wav)) return;

            var audio = Convert.FromBase64String(response.audio_wav);
            // Oversized speech throws into the catch below and is logged as a warning.
            if (audio.Length > MaxSpeechBytes)
                throw new InvalidOperationException("generated speech exceeded network limit");

            var mimicId = mimic.Enemy!.NetworkObjectId;
            // Playback and sending touch Unity objects, so they are handed to the main-thread
            // queue instead of running on this task's thread.
            Plugin.MainThread.Enqueue(() => {
                SpatialVoice.Play(mimicId, audio);
                BroadcastSpeech(mimicId, audio);
            });
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Local mimic inference: {e.Message}"); }
        finally { InferenceGate.Release(); }
    }

    private static string BasicScene(PlayerControllerB speaker)
    {
        var moon = StartOfRound.Instance?.currentLevel?.PlanetName ?? "unknown moon";
        return $"Moon: {moon}. {speaker.playerUsername} is {(speaker.isInsideFactory ? "inside the facility" : "outside")}.";
    }

    private static void BroadcastSpeech(ulong mimicId, byte[] wav)
    {
        var manager = NetworkManager.Singleton;
        if (manager == null || !manager.IsServer || manager.CustomMessagingManager == null) return;

        // One transfer id is shared by every client for this reply.
        var transferId = _nextTransferId++;
        foreach (var clientId in manager.ConnectedClientsIds)
        {
            if (clientId == NetworkManager.ServerClientId) continue;

            // Each client gets the start message before its chunks so the receive buffer exists
            // when chunks arrive; both use the same sequenced reliable delivery.
            using (var start = new FastBufferWriter(32, Allocator.Temp))
            {
                start.WriteValueSafe(in transferId);
                start.WriteValueSafe(in mimicId);
                var total = wav.Length;
                start.WriteValueSafe(in total);
                manager.CustomMessagingManager.SendNamedMessage(SpeechStartMessage, clientId,
                                                                start, NetworkDelivery.ReliableFragmentedSequenced);
            }

            // Offsets advance by ChunkBytes, and the last chunk takes whatever remains.
            for (int offset = 0; offset < wav.Length; offset += ChunkBytes)
            {
                var bytes = Math.Min(ChunkBytes, wav.Length - offset);
                var chunk = new byte[bytes];
                Buffer.BlockCopy(wav, offset, chunk, 0, bytes);

                using var writer = new FastBufferWriter(bytes + 32, Allocator.Temp);
                writer.WriteValueSafe(in transferId);
                writer.WriteValueSafe(in offset);
                writer.WriteValueSafe(in bytes);
                writer.WriteBytesSafe(chunk);
                manager.CustomMessagingManager.SendNamedMessage(SpeechChunkMessage, clientId,
                                                                writer, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }
    }

    private static void OnSpeechStart(ulong senderId, FastBufferReader reader)
    {
        var manager = NetworkManager.Singleton;
        // Clients accept speech only from the server.
        if (manager == null || manager.IsServer || senderId != NetworkManager.ServerClientId) return;
        reader.ReadValueSafe(out ulong transferId);
        reader.ReadValueSafe(out ulong mimicId);
        reader.ReadValueSafe(out int total);
        // Same bounds the sender enforces; id 0 is never issued.
        if (transferId == 0 || total < 44 || total > MaxSpeechBytes) return;

        // A repeated start with the same id replaces the earlier buffer and its progress.
        Incoming[transferId] = new IncomingSpeech {
            Data = new byte[total],
            MimicId = mimicId,
            ExpiresAt = Time.unscaledTime + 15f
        };
    }

    private static void OnSpeechChunk(ulong senderId, FastBufferReader reader)
    {
        var manager = NetworkManager.Singleton;
        if (manager == null || manager.IsServer || senderId != NetworkManager.ServerClientId) return;
        reader.ReadValueSafe(out ulong transferId);
        reader.ReadValueSafe(out int offset);
        reader.ReadValueSafe(out int length);
        // A chunk is dropped when its transfer is unknown, its range falls outside the buffer, or
        // its offset was already received.
        if (!Incoming.TryGetValue(transferId, out var transfer) || length <= 0 || length > ChunkBytes ||
            offset < 0 || offset + length > transfer.Data.Length || !transfer.Offsets.Add(offset)) return;

        var chunk = new byte[length];
        reader.ReadBytesSafe(ref chunk, length);
        Buffer.BlockCopy(chunk, 0, transfer.Data, offset, length);
        transfer.Received += length;

        // Completion is judged by byte count: the clip plays once Received equals the declared
        // total.
        if (transfer.Received != transfer.Data.Length) return;
        Incoming.Remove(transferId);
        SpatialVoice.Play(transfer.MimicId, transfer.Data);
    }

    internal static void ResetSession()
    {
        var old = _sessionId;
        _sessionId = Guid.NewGuid().ToString("N");
        Incoming.Clear();
        // The old session is cleared on the runtime in the background, and a failure is only
        // logged at debug level.
        _ = LocalRuntimeClient.ClearSessionAsync(old).ContinueWith(task => {
            if (task.IsFaulted)
                Plugin.Log.LogDebug($"Session cleanup skipped: {task.Exception?.GetBaseException().Message}");
        });
    }
}
