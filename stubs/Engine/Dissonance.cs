// Stand-in for Dissonance voice chat: the microphone that its capture uses.
using UnityEngine;

namespace Dissonance;

public class DissonanceComms : MonoBehaviour
{
    public MicrophoneCapture MicrophoneCapture = new();
}

public class MicrophoneCapture
{
    public string Device;
}
