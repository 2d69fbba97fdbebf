// Stand-in for Unity.Netcode: the network managers of one process share an in-memory wire, and
// named messages are written and read through fixed-size buffers.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode;

public enum NetworkDelivery { ReliableFragmentedSequenced }

public class NetworkObject : MonoBehaviour
{
    public ulong NetworkObjectId;
}

public class NetworkBehaviour : MonoBehaviour
{
    public NetworkObject NetworkObject => GetComponent<NetworkObject>();
    public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
}

public class NetworkClient
{
    public NetworkObject PlayerObject;
}

public class NetworkManager : MonoBehaviour
{
    public const ulong ServerClientId = 0;

    public NetworkManager() => CustomMessagingManager = new CustomMessagingManager(this);

    // One game runs at a time: the host sets which.
    public static NetworkManager Singleton { get; set; }
    /// <summary>
    /// These are plain fields set by hand in this stub. In Netcode they are read-only properties
    /// that starting the manager sets.
    /// </summary>
    public bool IsServer, IsListening;
    public ulong LocalClientId;
    public readonly Dictionary<ulong, NetworkClient> ConnectedClients = new();
    public IReadOnlyList<ulong> ConnectedClientsIds => ConnectedClients.Keys.ToList();
    public CustomMessagingManager CustomMessagingManager { get; }

    private void Update()
    {
        if (Singleton == this) CustomMessagingManager.Deliver();
    }
}

public class CustomMessagingManager
{
    /// <summary>
    /// Every message in flight between the managers of this process.
    /// </summary>
    public static readonly List<(string Name, ulong Sender, ulong Receiver, byte[] Bytes)> Wire = new();
    private readonly Dictionary<string, Action<ulong, FastBufferReader>> _handlers = new();
    private readonly NetworkManager _manager;

    internal CustomMessagingManager(NetworkManager manager) => _manager = manager;

    public void RegisterNamedMessageHandler(string name, Action<ulong, FastBufferReader> handler) => _handlers[name] = handler;

    public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

    /// <summary>
    /// The delivery mode is ignored. The message goes onto the in-process wire and reaches its
    /// receiver at that manager's Update, once it is Singleton.
    /// </summary>
    public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer, NetworkDelivery delivery) =>
        Wire.Add((name, _manager.LocalClientId, clientId, writer.ToArray()));

    // A message whose name has no handler here yet waits on the wire.
    internal void Deliver()
    {
        foreach (var message in Wire.Where(m => m.Receiver == _manager.LocalClientId && _handlers.ContainsKey(m.Name)).ToArray())
        {
            Wire.Remove(message);
            _handlers[message.Name](message.Sender, new FastBufferReader(message.Bytes));
        }
    }
}

public sealed class FastBufferWriter : IDisposable
{
    private readonly byte[] _buffer;
    private int _length;

    /// <summary>
    /// The allocator is ignored and the buffer is a managed array, so Dispose frees nothing, unlike
    /// Netcode's native buffer.
    /// </summary>
    public FastBufferWriter(int size, Allocator allocator) => _buffer = new byte[size];

    public void WriteValueSafe<T>(in T value) where T : unmanaged =>
        WriteBytesSafe(MemoryMarshal.AsBytes(new ReadOnlySpan<T>(in value)).ToArray());

    public void WriteBytesSafe(byte[] value)
    {
        if (_length + value.Length > _buffer.Length) throw new OverflowException("Writing past the end of the buffer");
        value.CopyTo(_buffer, _length);
        _length += value.Length;
    }

    internal byte[] ToArray() => _buffer[.._length];

    public void Dispose() { }
}

public sealed class FastBufferReader
{
    private readonly byte[] _buffer;

    internal FastBufferReader(byte[] buffer) => _buffer = buffer;

    public int Length => _buffer.Length;
    public int Position { get; private set; }

    public void ReadValueSafe<T>(out T value) where T : unmanaged => value = MemoryMarshal.Read<T>(Take(Unsafe.SizeOf<T>()));

    public void ReadBytesSafe(ref byte[] value, int size) => Take(size).CopyTo(value);

    private ReadOnlySpan<byte> Take(int size)
    {
        if (size < 0 || Position + size > _buffer.Length) throw new OverflowException("Reading past the end of the buffer");
        Position += size;
        return _buffer.AsSpan(Position - size, size);
    }
}
