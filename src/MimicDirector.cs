/*
 * Keys each masked enemy by its network object id and records the player it copies, and adds
 * helpers that choose which mimic answers a speaker and describe the surroundings in text. Tick
 * only rescans on the server, every 2 s of unscaled time. It registers new enemies and drops
 * entries whose enemy object has been destroyed. ChooseForSpeaker reads the registry and sets each
 * mimic's reply cooldown. Reset empties everything so the next Tick scans immediately.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace EchoMimics;

internal sealed class MimicIdentity
{
    internal MaskedPlayerEnemy Enemy;
    internal ulong CopiedClientId;
    internal string CopiedName;
    /// <summary>
    /// Unscaled time before which ChooseForSpeaker skips this mimic. It starts at 0, so a newly
    /// registered mimic can answer at once.
    /// </summary>
    internal float NextReplyAt;
}

// Host-side registry from masked entities to the player appearance they copied.
internal static class MimicDirector
{
    private static readonly Dictionary<ulong, MimicIdentity> Mimics =
        new Dictionary<ulong, MimicIdentity>();
    private static float _nextScan;

    internal static void Tick()
    {
        var net = NetworkManager.Singleton;
        if (net == null || !net.IsServer || !net.IsListening || Time.unscaledTime < _nextScan) return;
        _nextScan = Time.unscaledTime + 2f;
        // Register skips ids it already holds, so a mimic's copied identity is fixed the first
        // time it is seen.
        foreach (var enemy in UnityEngine.Object.FindObjectsOfType<MaskedPlayerEnemy>()) Register(enemy);
        // Keys are copied to an array first because removing from a dictionary while enumerating
        // it throws. Destroyed Unity objects compare equal to null.
        foreach (var key in Mimics.Keys.Where(id => Mimics[id].Enemy == null).ToArray())
            Mimics.Remove(key);
    }

    private static void Register(MaskedPlayerEnemy enemy)
    {
        if (enemy == null || enemy.NetworkObject == null) return;
        ulong networkId = enemy.NetworkObjectId;
        if (Mimics.ContainsKey(networkId)) return;

        PlayerControllerB source = null;
        try { source = enemy.mimickingPlayer; } catch { }
        if (source == null)
        {
            var players = StartOfRound.Instance?.allPlayerScripts?
                .Where(p => p != null && p.isPlayerControlled).ToArray();
            if (players != null && players.Length > 0)
                source = players[(int)(networkId % (ulong)players.Length)];
        }
        if (source == null) return;
        Mimics[networkId] = new MimicIdentity
        {
            Enemy = enemy,
            CopiedClientId = source.actualClientId,
            CopiedName = source.playerUsername ?? "crewmate",
        };
        Plugin.Log.LogInfo($"Masked {networkId} copied {source.playerUsername} ({source.actualClientId}).");
    }

    internal static MimicIdentity ChooseForSpeaker(ulong clientId)
    {
        var net = NetworkManager.Singleton;
        if (net == null || !net.IsServer || !net.ConnectedClients.TryGetValue(clientId, out var client)) return null;
        var speaker = client.PlayerObject?.GetComponent<PlayerControllerB>();
        if (speaker == null) return null;
        MimicIdentity best = null;
        float bestDistance = float.MaxValue;
        foreach (var mimic in Mimics.Values)
        {
            // Mimics that are destroyed, dead or still cooling down are skipped.
            if (mimic.Enemy == null || mimic.Enemy.isEnemyDead || Time.unscaledTime < mimic.NextReplyAt) continue;
            float distance = Vector3.Distance(speaker.transform.position, mimic.Enemy.transform.position);
            // Because the comparison is strict, the first mimic found wins a distance tie.
            if (distance <= Plugin.HearingRange.Value && distance < bestDistance)
            {
                best = mimic;
                bestDistance = distance;
            }
        }
        // With ReplyChance 0.3, a random value above 0.3 means no reply. No cooldown is set in
        // that case, so the same mimic can be picked for the next phrase.
        if (best == null || UnityEngine.Random.value > Mathf.Clamp01(Plugin.ReplyChance.Value)) return null;
        // The configured cooldown is raised to at least 2 s.
        best.NextReplyAt = Time.unscaledTime + Mathf.Max(2f, Plugin.ReplyCooldown.Value);
        return best;
    }

    internal static string BuildScene(ulong speakerId, MimicIdentity mimic)
    {
        var speaker = ResolvePlayer(speakerId);
        var nearby = new List<string>();
        foreach (var player in StartOfRound.Instance?.allPlayerScripts ?? Array.Empty<PlayerControllerB>())
        {
            if (player == null || !player.isPlayerControlled) continue;
            // The 45 m radius is measured around the mimic, not the speaker. mimic.Enemy must be
            // non-null here.
            float distance = Vector3.Distance(mimic.Enemy.transform.position, player.transform.position);
            if (distance <= 45f)
                nearby.Add($"{player.playerUsername}: {(player.isPlayerDead ? "dead" : "alive")}, " +
                           $"{distance:0}m away, {(player.isInsideFactory ? "inside" : "outside")}");
        }
        string moon = StartOfRound.Instance?.currentLevel?.PlanetName ?? "unknown moon";
        return $"Moon: {moon}. Mimic is {(mimic.Enemy.isOutside ? "outside" : "inside")}. " +
               $"Speaker is {(speaker != null && speaker.isInsideFactory ? "inside" : "outside")}. " +
               $"Nearby crew: {string.Join("; ", nearby)}.";
    }

    internal static PlayerControllerB ResolvePlayer(ulong clientId)
    {
        var net = NetworkManager.Singleton;
        return net != null && net.ConnectedClients.TryGetValue(clientId, out var client)
            ? client.PlayerObject?.GetComponent<PlayerControllerB>()
            : null;
    }

    internal static MaskedPlayerEnemy ResolveMimic(ulong networkId)
    {
        // Ids missing from the registry, such as enemies not yet scanned or on a client whose
        // registry stays empty, fall back to a scene search.
        if (Mimics.TryGetValue(networkId, out var identity) && identity.Enemy != null) return identity.Enemy;
        foreach (var enemy in UnityEngine.Object.FindObjectsOfType<MaskedPlayerEnemy>())
            if (enemy.NetworkObjectId == networkId) return enemy;
        return null;
    }

    internal static void Reset()
    {
        Mimics.Clear();
        _nextScan = 0f;
    }
}
