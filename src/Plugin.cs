/*
 * BepInEx entry point that binds the config entries, applies every Harmony patch in the assembly
 * and attaches an EchoMimicsHost. Each frame the host first runs actions queued on MainThread by
 * background tasks. If the plugin is enabled, it then ticks transport, capture, director and voice
 * in that order. OnDestroy stops capture and removes the patches.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using System.Collections.Concurrent;

namespace EchoMimics;

[BepInPlugin(Guid, Name, Version)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "com.zendelia.echomimics";
    public const string Name = MyPluginInfo.PLUGIN_NAME;
    public const string Version = MyPluginInfo.PLUGIN_VERSION;

    /// <summary>
    /// Assigned in Awake; null before that.
    /// </summary>
    internal static ManualLogSource Log = null!;
    /// <summary>
    /// Lets async inference code hand work back to the Unity thread, where EchoMimicsHost.Update
    /// runs it.
    /// </summary>
    internal static readonly ConcurrentQueue<Action> MainThread = new();

    internal static ConfigEntry<bool> Enabled = null!;
    internal static ConfigEntry<bool> CaptureConsent = null!;
    internal static ConfigEntry<string> RuntimeUrl = null!;
    internal static ConfigEntry<string> RuntimeToken = null!;
    internal static ConfigEntry<string> InputDevice = null!;
    internal static ConfigEntry<float> VadThreshold = null!;
    internal static ConfigEntry<float> HearingRange = null!;
    internal static ConfigEntry<float> ReplyChance = null!;
    internal static ConfigEntry<float> ReplyCooldown = null!;
    internal static ConfigEntry<float> VoiceVolume = null!;
    internal static ConfigEntry<string> Language = null!;

    private Harmony? _harmony;

    private void Awake()
    {
        Log = Logger;
        Enabled = Config.Bind("General", "Enabled", true, "Enable EchoMimics.");
        // Defaults to false, so voice capture stays off until a player opts in.
        CaptureConsent = Config.Bind("Privacy", "AllowVoiceCapture", false, "Required opt-in. Captures speech during active rounds for local transcription and voice cloning. Raw clips remain on the host computer.");
        RuntimeUrl = Config.Bind("Local runtime", "Url", "http://127.0.0.1:17841", "Loopback URL for the local EchoMimics runtime.");
        RuntimeToken = Config.Bind("Local runtime", "Token", "", "Optional bearer token shared with the local runtime.");
        InputDevice = Config.Bind("Voice", "InputDevice", "", "Microphone name; blank follows the game's selected input where possible.");
        VadThreshold = Config.Bind("Voice", "ActivityThreshold", 0.018f, "RMS threshold used to detect speech.");
        HearingRange = Config.Bind("Mimics", "HearingRange", 32f, "Maximum distance at which a Masked can hear a crewmate.");
        ReplyChance = Config.Bind("Mimics", "ReplyChance", 0.58f, "Chance that an eligible Masked answers an utterance.");
        ReplyCooldown = Config.Bind("Mimics", "ReplyCooldownSeconds", 8f, "Minimum time between replies from one Masked.");
        VoiceVolume = Config.Bind("Voice", "MimicVolume", 1.2f, "Spatial playback volume.");
        Language = Config.Bind("Voice", "Language", "en", "Whisper language code; blank enables detection.");

        _harmony = new Harmony(Guid);
        // PatchAll finds the HarmonyPatch classes in this assembly, such as ShipLeavePatch and
        // RoundEndPatch.
        _harmony.PatchAll();
        // The host component drives every per-frame tick.
        gameObject.AddComponent<EchoMimicsHost>();
        Log.LogInfo($"{Name} {Version} loaded. Voice capture consent: {CaptureConsent.Value}");
    }

    private void OnDestroy()
    {
        AmbientCapture.Stop();
        _harmony?.UnpatchSelf();
    }

}

internal sealed class EchoMimicsHost : MonoBehaviour
{
    private void Update()
    {
        // The queue is drained before the Enabled check, so queued actions still run while the
        // plugin is disabled. Each action's exception is logged on its own, so one failure does
        // not stop the rest.
        while (Plugin.MainThread.TryDequeue(out var action))
        {
            try { action(); }
            catch (Exception e) { Plugin.Log.LogWarning($"Main-thread action: {e.Message}"); }
        }
        if (!Plugin.Enabled.Value) return;
        // Transport ticks first so message handlers are registered before the other systems run
        // this frame.
        MimicTransport.Tick();
        AmbientCapture.Tick();
        MimicDirector.Tick();
        SpatialVoice.Tick();
    }
}
