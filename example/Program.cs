// The start: does the host game's and BepInEx's part for one round, with a Masked near each player
// copying the other player, frames paced on the real clock.
using System.Diagnostics;
using System.Text;
using EchoMimics.Example;
using Unity.Netcode;
using UnityEngine;

if (args.Length != 2)
{
    Console.WriteLine("usage: dotnet run --project example -- HOST.wav CREW.wav (16 kHz, 16-bit mono)");
    return 1;
}
var hostSpeech = ReadWav(args[0]);
var crewSpeech = ReadWav(args[1]);

var round = new Round();
round.Masked(7, 4, round.Crew);
round.Masked(8, 104, round.Host);
var plugin = Round.LoadPlugin();

Run(round.HostGame, round.Host, hostSpeech);
Run(round.CrewGame, round.Crew, crewSpeech);
Run(round.HostGame, round.Host, Array.Empty<float>());

StartOfRound.Instance.ShipLeave();
RoundManager.Instance.DespawnPropsAtEndOfRound();
UnityEngine.Object.Destroy(plugin.gameObject);
Run(round.HostGame, round.Host, Array.Empty<float>());
return 0;

// One game runs while its player says the speech, and 3 s more for the runtime to answer.
void Run(NetworkManager game, GameNetcodeStuff.PlayerControllerB player, float[] speech)
{
    Console.WriteLine(speech.Length > 0 ? $"-- {game.name}: {player.playerUsername} speaks for {speech.Length / 16000f:0.0} s" : $"-- {game.name}");
    round.Switch(game, player);
    Microphone.Speak(speech);
    var clock = Stopwatch.StartNew();
    double last = 0;
    while (last < speech.Length / 16000f + 3f)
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
