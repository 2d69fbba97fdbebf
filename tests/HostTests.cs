using UnityEngine;
using static EchoMimics.Tests.TestRound;

namespace EchoMimics.Tests;

public class HostTests
{
    [Fact]
    public void HostSpeechIsAnsweredAtTheNearestMaskedAndSentToEachClient()
    {
        // The config token matches the server's, so the turn request is accepted.
        using var round = new TestRound(Consent + "[Local runtime]\nToken = secret\n", runtime: true, serverToken: "secret");
        var masked = round.Masked(7, 4f, round.Crew);
        Say(1f);
        // GetComponent may give null until the Masked has a speaker, so the condition uses ?. and
        // simply keeps running frames until then.
        FramesUntil(() => masked.GetComponent<AudioSource>()?.played.Count == 1);

        var (path, request) = round.Runtime.Requests.Single();
        Assert.Equal("/v1/turn", path);
        // The copied player's id is the crewmate's client id, 1, sent as a string.
        Assert.Equal(("1", "Crewmate"), ((string)request["copied_player_id"], (string)request["copied_player_name"]));
        // The Masked stands at (4, 0, 3) and the host at the origin, so the distance is √(16 + 9)
        // = 5 m. The Masked's isOutside and the host's isInsideFactory are both false, which gives
        // "inside" for the mimic and "outside" for the speaker and the host.
        Assert.Equal("Moon: Vale. Mimic is inside. Speaker is outside. Nearby crew: Host: alive, 5m away, outside.",
            (string)request["scene"]);
        // The crewmate has no voice kept yet, so the reply is in the host's: 1 s, 32044 bytes of WAV.
        Assert.Equal(16000, masked.GetComponent<AudioSource>().played[0].samples);
        // The reply goes to client 1 as one start message followed by five chunk messages.
        Assert.Single(OnWire(SpeechStart, 1));
        Assert.Equal(5, OnWire(SpeechChunk, 1).Length);
    }

    [Fact]
    public void ClientSpeechReachesTheHostWhichObservesWhenNoMaskedIsNear()
    {
        using var round = new TestRound(Consent, runtime: true);
        // The crewmate stands at x = 100 and this Masked at x = 4, which puts it about 96 m away.
        // That is beyond the default HearingRange of 32, so the host only observes.
        round.Masked(7, 4f, round.Crew);
        round.Switch(round.CrewGame, round.Crew);
        Say(1f);
        // Switching back lets the host's manager, now Singleton, take the crewmate's message off
        // the wire.
        round.Switch(round.HostGame, round.Host);
        FramesUntil(() => round.Log.ToString().Contains("Heard Crewmate: 1.0 s of speech"));

        var (path, request) = round.Runtime.Requests.Single();
        Assert.Equal(("/v1/observe", "1"), (path, (string)request["speaker_id"]));
    }

    [Fact]
    public void RoundEndForgetsMimicsStopsCaptureAndClearsTheSession()
    {
        using var round = new TestRound(Consent, runtime: true);
        var masked = round.Masked(7, 4f, round.Crew);
        Say(1f);
        FramesUntil(() => masked.GetComponent<AudioSource>()?.played.Count == 1);
        string session = (string)round.Runtime.Requests.Single().Body["session_id"];
        Frames(8f);

        StartOfRound.Instance.ShipLeave();
        // Right after ShipLeave, no mimic is chosen for the host's speech.
        Assert.Null(MimicDirector.ChooseForSpeaker(0));
        RoundManager.Instance.DespawnPropsAtEndOfRound();
        Frames(2.5f);
        // Splitting on the phrase and subtracting one counts how often it appears; here it must
        // appear twice.
        Assert.Equal(2, round.Log.ToString().Split("capture started").Length - 1);
        FramesUntil(() => round.Runtime.Requests.Count(r => r.Path == "/v1/session/clear") == 2);
        // Skip(1) passes over the first request, the turn itself, so the turn's session id must
        // appear in a later request.
        Assert.Contains(session, round.Runtime.Requests.Select(r => (string)r.Body["session_id"]).Skip(1));
    }

    [Fact]
    public void ABlankTokenSendsNoHeaderAndTheServiceErrorIsLogged()
    {
        // The token is only spaces, so no Authorization header is sent. The server, which expects
        // "secret", answers 401 with "no bearer token was sent", and that text must appear in the
        // log.
        using var round = new TestRound(Consent + "[Local runtime]\nToken =  \n", runtime: true, serverToken: "secret");
        round.Masked(7, 4f, round.Crew);
        Say(1f);
        FramesUntil(() => round.Log.ToString().Contains("Local mimic inference: no bearer token was sent"));
    }
}
