/*
 * Runs the plug-in in a TestRound, made from config text that is either null or Consent, with
 * speech handed to the microphone by Say. The tests check the cfg file written on load, that no
 * utterance goes out without consent or while the local player is dead, and how phrase length
 * decides what is sent. Outgoing utterances are read with OnWire, using 0, the host's client id.
 */
using static EchoMimics.Tests.TestRound;

namespace EchoMimics.Tests;

public class CaptureTests
{
    [Fact]
    public void LoadingWritesEveryKeyWithItsDefaultAndLogsTheConsent()
    {
        using var round = new TestRound(null);
        var cfg = File.ReadAllText("BepInEx/config/com.zendelia.echomimics.cfg");
        string[] defaults = { "Enabled = true", "AllowVoiceCapture = false", "Url = http://127.0.0.1:17841", "Token = ",
            "InputDevice = ", "ActivityThreshold = 0.018", "MimicVolume = 1.2", "Language = en", "HearingRange = 32",
            "ReplyChance = 0.58", "ReplyCooldownSeconds = 8" };
        // Only lines holding " = " are compared, which leaves out section headers. Both sides are
        // sorted, so the order in which keys were bound does not matter. Blank defaults such as
        // Token are written as "Token = ".
        Assert.Equal(defaults.Order(), cfg.Split('\n').Where(line => line.Contains(" = ")).Order());
        // The stub log pads the level to seven characters, hence "Info   ". No config text means
        // consent is False.
        Assert.Contains("[Info   : EchoMimics] EchoMimics 0.1.1 loaded. Voice capture consent: False", round.Log.ToString());
    }

    [Fact]
    public void NothingIsRecordedWithoutConsentOrWhileDead()
    {
        using (var round = new TestRound(null))
        {
            // Switching to the crewmate's game makes the crewmate the local player, whose speech
            // would go to the host.
            round.Switch(round.CrewGame, round.Crew);
            Say(1f);
            Assert.Empty(OnWire(Utterance, 0));
            Assert.DoesNotContain("capture started", round.Log.ToString());
        }
        using (var round = new TestRound(Consent))
        {
            round.Switch(round.CrewGame, round.Crew);
            // Speech while dead gives nothing. After revival one phrase gives exactly one message,
            // so nothing from the dead phrase was held back.
            round.Crew.isPlayerDead = true;
            Say(1f);
            Assert.Empty(OnWire(Utterance, 0));
            round.Crew.isPlayerDead = false;
            Say(1f);
            Assert.Single(OnWire(Utterance, 0));
        }
    }

    [Fact]
    public void ShortPhrasesAreDroppedLongOnesCappedAndTrailingQuietTrimmed()
    {
        using var round = new TestRound(Consent);
        round.Switch(round.CrewGame, round.Crew);
        Say(0.4f);
        Assert.Empty(OnWire(Utterance, 0));
        // At 16 kHz, the 1 s phrase gives 16000 samples. The 10 s phrase arrives as 128000 samples
        // (8 s) and 32000 samples (the remaining 2 s).
        Say(1f);
        Say(10f);
        // Each message is a length prefix and a WAV of 16-bit samples.
        Assert.Equal(new[] { 16000, 128000, 32000 }, OnWire(Utterance, 0).Select(message => (message.Length - 4 - 44) / 2));
    }
}
