using System.Net;
using System.Net.Sockets;
using EchoMimics.Runtime;
using Unity.Netcode;
using UnityEngine;

// The plug-in's state is static, so one test runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EchoMimics.Tests;

/// <summary>
/// The start's round in a folder of its own, with the cfg file as the user left it, the log read off
/// the console, and on request the runtime stand-in on a free loopback port.
/// </summary>
internal sealed class TestRound : Example.Round, IDisposable
{
    internal const string Consent = "[Privacy]\nAllowVoiceCapture = true\n[Mimics]\nReplyChance = 1\n";
    internal const string Utterance = "EchoMimics_Utterance_v1";
    internal const string SpeechStart = "EchoMimics_SpeechStart_v1";
    internal const string SpeechChunk = "EchoMimics_SpeechChunk_v1";
    internal readonly StringWriter Log = new();
    internal RuntimeServer Runtime;
    private readonly TextWriter _console = Console.Out;
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    internal TestRound(string cfg, bool runtime = false, string serverToken = null)
    {
        Directory.SetCurrentDirectory(_folder);
        Console.SetOut(Log);
        if (runtime)
        {
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}";
            port.Stop();
            Runtime = new RuntimeServer(url, serverToken);
            cfg = $"[Local runtime]\nUrl = {url}\n" + cfg;
        }
        if (cfg != null)
        {
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText("BepInEx/config/com.zendelia.echomimics.cfg", cfg);
        }
        MimicDirector.Reset();
        LoadPlugin();
    }

    internal static void Frames(float seconds)
    {
        for (float run = 0; run < seconds; run += 0.05f) PlayerLoop.Frame(0.05f);
    }

    /// <summary>
    /// Runs frames while the runtime works, until the condition holds.
    /// </summary>
    internal static void FramesUntil(Func<bool> done)
    {
        for (int i = 0; i < 500 && !done(); i++)
        {
            Thread.Sleep(10);
            PlayerLoop.Frame(0.05f);
        }
        Assert.True(done());
    }

    /// <summary>
    /// The local player says loud samples, then is quiet; capture may start 2 s after a stop, so
    /// that much runs first.
    /// </summary>
    internal static void Say(float seconds)
    {
        Frames(2.5f);
        Microphone.Speak(Enumerable.Repeat(0.3f, (int)(seconds * 16000)).ToArray());
        Frames(seconds + 1f);
    }

    internal static byte[][] OnWire(string name, ulong receiver) =>
        CustomMessagingManager.Wire.Where(m => m.Name == name && m.Receiver == receiver).Select(m => m.Bytes).ToArray();

    public void Dispose()
    {
        foreach (var obj in UnityEngine.Object.FindObjectsOfType<UnityEngine.Object>()) UnityEngine.Object.Destroy(obj);
        PlayerLoop.Frame(0f);
        CustomMessagingManager.Wire.Clear();
        Runtime?.Dispose();
        Console.SetOut(_console);
        Directory.Delete(_folder, true);
    }
}
