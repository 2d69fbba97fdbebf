using Dissonance;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace EchoMimics.Example;

/// <summary>
/// The host game's part of a round: a level, the host's player (client 0) at the origin, a crewmate
/// (client 1) 100 m away, voice chat on the one microphone, the host's game and the crewmate's.
/// </summary>
public class Round
{
    public readonly PlayerControllerB Host, Crew;
    public readonly NetworkManager HostGame, CrewGame;

    public Round()
    {
        Host = Player("Host", 0, new Vector3(0, 0, 0));
        Crew = Player("Crewmate", 1, new Vector3(100, 0, 0));
        StartOfRound.Instance = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        StartOfRound.Instance.allPlayerScripts = new[] { Host, Crew };
        StartOfRound.Instance.currentLevel = new SelectableLevel { PlanetName = "Vale" };
        RoundManager.Instance = new GameObject("RoundManager").AddComponent<RoundManager>();
        GameNetworkManager.Instance = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        new GameObject("Voice chat").AddComponent<DissonanceComms>().MicrophoneCapture.Device = Microphone.devices[0];

        HostGame = new GameObject("Host's game").AddComponent<NetworkManager>();
        HostGame.IsServer = HostGame.IsListening = true;
        HostGame.ConnectedClients[0] = new NetworkClient { PlayerObject = Host.NetworkObject };
        HostGame.ConnectedClients[1] = new NetworkClient { PlayerObject = Crew.NetworkObject };
        CrewGame = new GameObject("Crewmate's game").AddComponent<NetworkManager>();
        CrewGame.IsListening = true;
        CrewGame.LocalClientId = 1;
        Switch(HostGame, Host);
    }

    public MaskedPlayerEnemy Masked(ulong networkId, float x, PlayerControllerB copied)
    {
        var body = new GameObject($"Masked {networkId}");
        body.transform.position = new Vector3(x, 0, 3);
        body.AddComponent<NetworkObject>().NetworkObjectId = networkId;
        var masked = body.AddComponent<MaskedPlayerEnemy>();
        masked.mimickingPlayer = copied;
        return masked;
    }

    // One game runs at a time, with its own local player.
    public void Switch(NetworkManager game, PlayerControllerB player)
    {
        NetworkManager.Singleton = game;
        GameNetworkManager.Instance.localPlayerController = player;
    }

    // BepInEx loads the plug-in onto a GameObject of its own.
    public static Plugin LoadPlugin() => new GameObject("BepInEx_Manager").AddComponent<Plugin>();

    private static PlayerControllerB Player(string name, ulong clientId, Vector3 position)
    {
        var body = new GameObject(name);
        body.transform.position = position;
        body.AddComponent<NetworkObject>().NetworkObjectId = 100 + clientId;
        var player = body.AddComponent<PlayerControllerB>();
        player.playerUsername = name;
        player.actualClientId = clientId;
        player.isPlayerControlled = true;
        return player;
    }
}
