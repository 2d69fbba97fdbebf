// The start: does the host game's and BepInEx's part for one round. Two players, a Masked near
// each copying the other player, the host's game and the crewmate's, frames on the real clock.
using System.Diagnostics;
using System.Text;
using Dissonance;
using EchoMimics;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

if (args.Length != 2)
{
    Console.WriteLine("usage: dotnet run --project example -- HOST.wav CREW.wav (16 kHz, 16-bit mono)");
    return 1;
}

var host = Player("Host", 0, new Vector3(0, 0, 0));
var crew = Player("Crewmate", 1, new Vector3(100, 0, 0));
Masked(7, new Vector3(4, 0, 3), crew);
Masked(8, new Vector3(104, 0, 3), host);
var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
round.allPlayerScripts = new[] { host, crew };
round.currentLevel = new SelectableLevel { PlanetName = "Vale" };
StartOfRound.Instance = round;
RoundManager.Instance = new GameObject("RoundManager").AddComponent<RoundManager>();
GameNetworkManager.Instance = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
new GameObject("Voice chat").AddComponent<DissonanceComms>().MicrophoneCapture.Device = Microphone.devices[0];

var hostGame = new GameObject("Host's game").AddComponent<NetworkManager>();
hostGame.IsServer = hostGame.IsListening = true;
hostGame.ConnectedClients[0] = new NetworkClient { PlayerObject = host.NetworkObject };
hostGame.ConnectedClients[1] = new NetworkClient { PlayerObject = crew.NetworkObject };
var crewGame = new GameObject("Crewmate's game").AddComponent<NetworkManager>();
crewGame.IsListening = true;
crewGame.LocalClientId = 1;

// BepInEx loads the plug-in onto a GameObject of its own.
var plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();

var hostSpeech = ReadWav(args[0]);
var crewSpeech = ReadWav(args[1]);
Run(hostGame, host, hostSpeech, hostSpeech.Length / 16000f + 3f);
Run(crewGame, crew, crewSpeech, crewSpeech.Length / 16000f + 3f);
Run(hostGame, host, Array.Empty<float>(), 3f);

round.ShipLeave();
RoundManager.Instance.DespawnPropsAtEndOfRound();
UnityEngine.Object.Destroy(plugin.gameObject);
Run(hostGame, host, Array.Empty<float>(), 1f);
return 0;

PlayerControllerB Player(string name, ulong clientId, Vector3 position)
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

void Masked(ulong networkId, Vector3 position, PlayerControllerB copied)
{
    var body = new GameObject($"Masked {networkId}");
    body.transform.position = position;
    body.AddComponent<NetworkObject>().NetworkObjectId = networkId;
    body.AddComponent<MaskedPlayerEnemy>().mimickingPlayer = copied;
}

// One game runs while its player says the speech into the microphone.
void Run(NetworkManager game, PlayerControllerB player, float[] speech, float seconds)
{
    Console.WriteLine(speech.Length > 0 ? $"-- {game.name}: {player.playerUsername} speaks for {speech.Length / 16000f:0.0} s" : $"-- {game.name}");
    NetworkManager.Singleton = game;
    GameNetworkManager.Instance.localPlayerController = player;
    Microphone.Speak(speech);
    var clock = Stopwatch.StartNew();
    double last = 0;
    while (last < seconds)
    {
        Thread.Sleep(15);
        double now = clock.Elapsed.TotalSeconds;
        PlayerLoop.Frame((float)(now - last));
        last = now;
    }
}

static float[] ReadWav(string path)
{
    var wav = File.ReadAllBytes(path);
    int at = 12;
    while (Encoding.ASCII.GetString(wav, at, 4) != "data") at += 8 + BitConverter.ToInt32(wav, at + 4);
    var samples = new float[BitConverter.ToInt32(wav, at + 4) / 2];
    for (int i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(wav, at + 8 + 2 * i) / 32768f;
    return samples;
}
