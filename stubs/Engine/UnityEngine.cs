// Stand-in for UnityEngine: objects and components, a frame loop on a virtual clock, audio clips, a
// speaker that prints what it plays and a microphone that hears the samples handed to it.
using System.Reflection;

namespace UnityEngine;

#pragma warning disable CS0660, CS0661 // == follows Unity: a destroyed object equals null.
public class Object
{
    internal static readonly List<Object> Live = new();
    internal float DestroyAt = float.PositiveInfinity;
    private bool _destroyed;

    public Object() => Live.Add(this);

    public string name { get; set; } = "";

    public static bool operator ==(Object a, Object b)
    {
        bool aGone = a is null || a._destroyed, bGone = b is null || b._destroyed;
        return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);

    // As in Unity, the object goes at the end of the frame in which the delay runs out.
    public static void Destroy(Object obj, float t = 0f)
    {
        if (obj is not null) obj.DestroyAt = Math.Min(obj.DestroyAt, Time.unscaledTime + t);
    }

    public static T FindObjectOfType<T>() where T : Object => Live.OfType<T>().FirstOrDefault();

    public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>().ToArray();

    internal virtual void End()
    {
        _destroyed = true;
        Live.Remove(this);
    }
}

public class GameObject : Object
{
    private readonly List<Component> _components = new();

    public GameObject(string name)
    {
        this.name = name;
        transform = AddComponent<Transform>();
    }

    public Transform transform { get; }

    public T AddComponent<T>() where T : Component, new()
    {
        var component = new T { name = name, gameObject = this };
        _components.Add(component);
        (component as MonoBehaviour)?.Call("Awake");
        return component;
    }

    public T GetComponent<T>() where T : Component => _components.OfType<T>().FirstOrDefault();

    internal void Remove(Component component) => _components.Remove(component);

    internal override void End()
    {
        foreach (var component in _components.ToArray()) component.End();
        base.End();
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;

    public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

    internal override void End()
    {
        gameObject.Remove(this);
        base.End();
    }
}

public class Transform : Component
{
    public Vector3 position { get; set; }
}

public class MonoBehaviour : Component
{
    // The engine finds Awake, Update and OnDestroy by name, private or not.
    internal void Call(string method) =>
        GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);

    internal override void End()
    {
        base.End();
        Call("OnDestroy");
    }
}

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static float Distance(Vector3 a, Vector3 b) =>
        MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
}

public static class Time
{
    public static float unscaledTime { get; internal set; }
}

/// <summary>
/// The host's frame: the clock advances, the microphone records, due objects end, then every live
/// behaviour's Update runs.
/// </summary>
public static class PlayerLoop
{
    public static void Frame(float seconds)
    {
        Time.unscaledTime += seconds;
        Microphone.Record(seconds);
        foreach (var obj in Object.Live.Where(o => o.DestroyAt <= Time.unscaledTime).ToArray()) obj.End();
        foreach (var behaviour in Object.Live.OfType<MonoBehaviour>().ToArray()) behaviour.Call("Update");
    }
}

public static class Mathf
{
    public static float Abs(float f) => Math.Abs(f);
    public static int RoundToInt(float f) => (int)Math.Round(f);
    public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    public static float Max(float a, float b) => Math.Max(a, b);
}

public static class Random
{
    public static float value => System.Random.Shared.NextSingle();
}

public class AudioClip : Object
{
    private float[] _data;

    public int samples { get; private set; }
    public int channels { get; private set; }
    public int frequency { get; private set; }
    public float length => (float)samples / frequency;

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                _data = new float[lengthSamples * channels] };

    // Reads and writes wrap around the end, as on a looping clip.
    public bool GetData(float[] data, int offsetSamples)
    {
        for (int i = 0; i < data.Length; i++) data[i] = _data[(offsetSamples * channels + i) % _data.Length];
        return true;
    }

    public bool SetData(float[] data, int offsetSamples)
    {
        for (int i = 0; i < data.Length; i++) _data[(offsetSamples * channels + i) % _data.Length] = data[i];
        return true;
    }
}

public enum AudioRolloffMode { Linear }

/// <summary>
/// The speaker: prints each clip it plays and keeps it for a test to read.
/// </summary>
public class AudioSource : Component
{
    public readonly List<AudioClip> played = new();
    public float spatialBlend, minDistance, maxDistance, volume = 1f;
    public AudioRolloffMode rolloffMode;

    public void PlayOneShot(AudioClip clip)
    {
        played.Add(clip);
        Console.WriteLine($"[Speaker] {gameObject.name} plays {clip.name}: {clip.length:0.00} s at {clip.frequency} Hz, volume {volume:0.00}");
    }
}

/// <summary>
/// The one stand-in microphone. Speech handed to it passes in real time, heard or not; while it
/// records, each frame writes that speech, then silence, into the looping clip.
/// </summary>
public static class Microphone
{
    private static readonly Queue<float> Speech = new();
    private static AudioClip _clip;
    private static int _position;
    private static float _due;

    public static string[] devices => new[] { "Stand-in Microphone" };

    public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
    {
        _clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
        _position = 0;
        return _clip;
    }

    public static int GetPosition(string deviceName) => _position;

    public static void End(string deviceName) => _clip = null;

    public static void Speak(float[] samples)
    {
        foreach (var sample in samples) Speech.Enqueue(sample);
    }

    internal static void Record(float seconds)
    {
        _due += seconds * (_clip?.frequency ?? 16000);
        var frame = new float[(int)_due];
        _due -= frame.Length;
        for (int i = 0; i < frame.Length && Speech.Count > 0; i++) frame[i] = Speech.Dequeue();
        if (_clip == null) return;
        _clip.SetData(frame, _position);
        _position = (_position + frame.Length) % _clip.samples;
    }
}
