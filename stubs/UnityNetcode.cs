// Stand-in for Unity Netcode for GameObjects (Unity.Netcode.Runtime) and Unity.Collections' Allocator,
// not the package itself. NetworkManager runs a real TCP transport between processes at
// ConnectionAddress:ConnectionPort: the host is client 0 and gives each client the next id, named
// messages carry the bytes that FastBufferWriter wrote to the handler registered for the name on the
// receiving side, on the main thread inside the frame loop, and a client that goes away raises
// OnClientDisconnectCallback on the host. A seam for tests: StartOffline runs a peer with no sockets,
// Sent lists what it sent (name, targets, bytes) and Receive hands it a message from a sender.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    /// <summary>
    /// Allocator.Dispose on FastBufferWriter does nothing here and the allocator argument is
    /// ignored, because the buffer is a managed array. Netcode's FastBufferWriter allocates native
    /// memory with that allocator and frees it in Dispose.
    /// </summary>
    public enum Allocator
    {
        Invalid,
        None,
        Temp,
        TempJob,
        Persistent,
    }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced,
        ReliableFragmentedSequenced,
    }

    public sealed class FastBufferWriter : IDisposable
    {
        private readonly int maxSize;
        private byte[] buffer;
        private int position;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            buffer = new byte[size];
            this.maxSize = Math.Max(size, maxSize);
        }

        public unsafe void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            Reserve(sizeof(T));
            var copy = value;
            MemoryMarshal.Write(buffer.AsSpan(position), ref copy);
            position += sizeof(T);
        }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            if (size < 0) size = value.Length;
            Reserve(size);
            Buffer.BlockCopy(value, offset, buffer, position, size);
            position += size;
        }

        public byte[] ToArray() => buffer.AsSpan(0, position).ToArray();

        /// <summary>
        /// Does nothing in this stub. In Netcode, Dispose frees the writer's native buffer.
        /// </summary>
        public void Dispose()
        {
        }

        private void Reserve(int bytes)
        {
            if (position + bytes > maxSize) throw new OverflowException("Writing past the end of the buffer");
            if (position + bytes > buffer.Length) Array.Resize(ref buffer, Math.Min(maxSize, Math.Max(buffer.Length * 2, position + bytes)));
        }
    }

    public sealed class FastBufferReader(byte[] buffer, Allocator allocator, int length = -1, int offset = 0) : IDisposable
    {
        private readonly int end = length < 0 ? buffer.Length : offset + length;
        private int position = offset;

        public bool TryBeginRead(int bytes) => position + bytes <= end;

        public unsafe void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            Need(sizeof(T));
            value = MemoryMarshal.Read<T>(buffer.AsSpan(position));
            position += sizeof(T);
        }

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            Need(size);
            Buffer.BlockCopy(buffer, position, value, offset, size);
            position += size;
        }

        public void Dispose()
        {
        }

        private void Need(int bytes)
        {
            if (!TryBeginRead(bytes)) throw new OverflowException("Reading past the end of the buffer");
        }
    }

    public sealed class CustomMessagingManager
    {
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        private readonly NetworkManager manager;

        internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        /// <summary>
        /// This stub ignores the delivery argument. Every message uses the one TCP stream, so it
        /// arrives reliably and in order whatever kind is asked for. Netcode sends each message on
        /// the channel its delivery names.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => manager.Send(messageName, new[] { clientId }, messageStream.ToArray());

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => manager.Send(messageName, clientIds.ToArray(), messageStream.ToArray());

        internal void Invoke(string name, ulong sender, byte[] payload)
        {
            if (!handlers.TryGetValue(name, out var handler)) return;
            try
            {
                handler(sender, new FastBufferReader(payload, Allocator.None));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Error  :   Netcode] Handler for {name} failed: {ex}");
            }
        }
    }

    public sealed class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();
    }

    /// <summary>A named message as this peer sent it (the test seam).</summary>
    public sealed class SentMessage(string name, ulong[] targets, byte[] bytes)
    {
        public string Name { get; } = name;
        public ulong[] Targets { get; } = targets;
        public byte[] Bytes { get; } = bytes;
    }

    public class NetworkManager : MonoBehaviour
    {
        private const string Welcome = "__welcome";

        private readonly ConcurrentQueue<Action> inbox = new ConcurrentQueue<Action>();
        private readonly Dictionary<ulong, Stream> links = new Dictionary<ulong, Stream>();
        private readonly List<ulong> connected = new List<ulong>();
        private TcpListener listener;
        private ulong nextClientId = 1;
        private bool offline;

        /// <summary>The transport's connection data (UnityTransport's address and port).</summary>
        public string ConnectionAddress = "127.0.0.1";
        public ushort ConnectionPort = 7777;

        public static NetworkManager Singleton { get; private set; }

        public event Action<ulong> OnClientDisconnectCallback;

        public bool IsServer { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => connected;
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();

        /// <summary>Test seam: every named message this peer sent while offline.</summary>
        public List<SentMessage> Sent { get; } = new List<SentMessage>();

        public bool StartHost()
        {
            listener = new TcpListener(IPAddress.Parse(ConnectionAddress), ConnectionPort);
            listener.Start();
            IsServer = IsConnectedClient = true;
            LocalClientId = 0;
            connected.Add(0);
            var l = listener;
            Background(() =>
            {
                while (true)
                {
                    var tcp = l.AcceptTcpClient();
                    inbox.Enqueue(() => Accept(tcp));
                }
            });
            return true;
        }

        /// <summary>
        /// This stub connects synchronously and returns false on a refused connection. Netcode's
        /// StartClient returns before any connection is made and reports failure later.
        /// </summary>
        public bool StartClient()
        {
            var tcp = new TcpClient();
            try
            {
                tcp.Connect(ConnectionAddress, ConnectionPort);
            }
            catch (SocketException ex)
            {
                Console.WriteLine($"[Error  :   Netcode] Could not connect to {ConnectionAddress}:{ConnectionPort}: {ex.Message}");
                return false;
            }

            links[0] = tcp.GetStream();
            Read(0, links[0]);
            return true;
        }

        /// <summary>Test seam: runs this peer without sockets as the host (0) or as client <paramref name="localId"/>.</summary>
        public void StartOffline(ulong localId, params ulong[] others)
        {
            offline = IsConnectedClient = true;
            IsServer = localId == 0;
            LocalClientId = localId;
            connected.AddRange(new[] { localId }.Concat(others).Distinct().OrderBy(id => id));
        }

        /// <summary>Test seam: hands this peer a named message from <paramref name="sender"/>.</summary>
        public void Receive(ulong sender, string name, byte[] bytes) => CustomMessagingManager.Invoke(name, sender, bytes);

        public void DisconnectClient(ulong clientId)
        {
            // Called on a non-server, this stub returns silently. Netcode's DisconnectClient
            // throws NotServerException.
            if (!IsServer || !connected.Remove(clientId)) return;
            if (links.TryGetValue(clientId, out var link)) link.Dispose();
            links.Remove(clientId);
            OnClientDisconnectCallback?.Invoke(clientId);
        }

        public void Shutdown()
        {
            listener?.Stop();
            listener = null;
            foreach (var link in links.Values) link.Dispose();
            links.Clear();
            connected.Clear();
            IsServer = IsConnectedClient = offline = false;
        }

        internal void Send(string name, ulong[] targets, byte[] bytes)
        {
            if (offline)
            {
                Sent.Add(new SentMessage(name, targets, bytes));
                return;
            }

            foreach (var target in targets)
                if ((IsServer || target == 0) && links.TryGetValue(target, out var link)) Write(link, name, bytes);
        }

        private void Awake()
        {
            Singleton = this;
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        private void Update()
        {
            while (inbox.TryDequeue(out var action)) action();
        }

        private void OnDestroy()
        {
            Shutdown();
            if (Singleton == this) Singleton = null;
        }

        private void Accept(TcpClient tcp)
        {
            if (!IsServer) return;
            var id = nextClientId++;
            links[id] = tcp.GetStream();
            connected.Add(id);
            Write(links[id], Welcome, BitConverter.GetBytes(id));
            Read(id, links[id]);
        }

        private void Arrived(ulong peer, string name, byte[] bytes)
        {
            if (name != Welcome)
            {
                CustomMessagingManager.Invoke(name, peer, bytes);
                return;
            }

            LocalClientId = BitConverter.ToUInt64(bytes, 0);
            connected.Add(0);
            connected.Add(LocalClientId);
            IsConnectedClient = true;
        }

        private void Lost(ulong peer, Stream link)
        {
            if (!links.TryGetValue(peer, out var current) || current != link) return;
            if (IsServer)
            {
                DisconnectClient(peer);
                return;
            }

            Shutdown();
            OnClientDisconnectCallback?.Invoke(LocalClientId);
        }

        private static void Write(Stream link, string name, byte[] bytes)
        {
            var frame = new MemoryStream();
            using (var w = new BinaryWriter(frame, System.Text.Encoding.UTF8, true))
            {
                w.Write(name);
                w.Write(bytes.Length);
                w.Write(bytes);
            }

            try
            {
                link.Write(frame.ToArray(), 0, (int)frame.Length);
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                // The reader notices the lost link.
            }
        }

        private void Read(ulong peer, Stream link) => Background(() =>
        {
            try
            {
                var r = new BinaryReader(link);
                while (true)
                {
                    var name = r.ReadString();
                    var bytes = r.ReadBytes(r.ReadInt32());
                    inbox.Enqueue(() => Arrived(peer, name, bytes));
                }
            }
            finally
            {
                inbox.Enqueue(() => Lost(peer, link));
            }
        });

        private static void Background(Action loop) => new Thread(() =>
        {
            try
            {
                loop();
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException || ex is EndOfStreamException)
            {
                // The socket closed.
            }
        }) { IsBackground = true }.Start();
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        /// <summary>Set by the host program before Spawn, so that every process names the object alike.</summary>
        public ulong NetworkObjectId { get; set; }

        public bool IsSpawned { get; private set; }

        /// <summary>
        /// This stub only files the object under the id the caller set, on whichever peer calls it.
        /// Netcode's Spawn is server-only, assigns NetworkObjectId itself and replicates the object
        /// to clients.
        /// </summary>
        public void Spawn(bool destroyWithScene = false)
        {
            NetworkManager.Singleton.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            IsSpawned = true;
        }

        private void OnDestroy()
        {
            if (IsSpawned && NetworkManager.Singleton != null) NetworkManager.Singleton.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>
        /// This stub looks only on this GameObject. Netcode's NetworkBehaviour also finds a
        /// NetworkObject on a parent.
        /// </summary>
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();

        public ulong NetworkObjectId => NetworkObject.NetworkObjectId;

        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
    }
}
