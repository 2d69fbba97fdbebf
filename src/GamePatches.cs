/*
 * Harmony prefixes that clear mimic, transport and voice state when the ship leaves or round props
 * despawn; the round-end prefix calls AmbientCapture.Stop before the rest.
 */
using HarmonyLib;

namespace EchoMimics;

[HarmonyPatch(typeof(StartOfRound), "ShipLeave")]
internal static class ShipLeavePatch
{
    private static void Prefix()
    {
        MimicDirector.Reset();
        // Starts a fresh runtime session and drops any speech transfers still being reassembled.
        MimicTransport.ResetSession();
        SpatialVoice.Reset();
    }
}

[HarmonyPatch(typeof(RoundManager), "DespawnPropsAtEndOfRound")]
internal static class RoundEndPatch
{
    private static void Prefix()
    {
        AmbientCapture.Stop();
        MimicDirector.Reset();
        MimicTransport.ResetSession();
        SpatialVoice.Reset();
    }
}
