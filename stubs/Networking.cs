// Stand-in for the engine's old high-level networking API (UnityEngine.Networking): the server
// and its clients live in one process, and every message is written with NetworkWriter and read
// back with NetworkReader on the receiving side.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId
    {
        public uint Value;
        public NetworkInstanceId(uint value) { Value = value; }
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;
        public override bool Equals(object o) => o is NetworkInstanceId n && n.Value == Value;
        public override int GetHashCode() => (int)Value;
    }

    public sealed class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream(); readonly BinaryWriter w;
        public NetworkWriter() { w = new BinaryWriter(stream); }
        public void Write(float v) => w.Write(v);
        public void Write(uint v) => w.Write(v);
        public void Write(bool v) => w.Write(v);
        public void Write(byte v) => w.Write(v);
        public void Write(NetworkInstanceId v) => w.Write(v.Value);
        public void Write(Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        public byte[] ToArray() { w.Flush(); return stream.ToArray(); }
    }

    public sealed class NetworkReader
    {
        readonly BinaryReader r;
        public NetworkReader(byte[] data) { r = new BinaryReader(new MemoryStream(data)); }
        public float ReadSingle() => r.ReadSingle();
        public uint ReadUInt32() => r.ReadUInt32();
        public bool ReadBoolean() => r.ReadBoolean();
        public byte ReadByte() => r.ReadByte();
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(r.ReadUInt32());
        public Vector3 ReadVector3() => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    }

    public abstract class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
    }

    public sealed class NetworkMessage
    {
        public short msgType; public NetworkConnection conn; public NetworkReader reader;
        public T ReadMessage<T>() where T : MessageBase, new() { var m = new T(); m.Deserialize(reader); return m; }
    }
    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    /// <summary>The server's end of one client's connection.</summary>
    public sealed class NetworkConnection
    {
        public int connectionId; internal NetworkClient client;
        /// <summary>
        /// The message is serialized and read back within the same call, so the handler runs before
        /// Send or SendToAll returns, instead of after a trip through the network transport; a
        /// message type with no handler is dropped with no error.
        /// </summary>
        internal static void Deliver(Dictionary<short, NetworkMessageDelegate> handlers, short msgType, MessageBase message, NetworkConnection conn)
        {
            var writer = new NetworkWriter(); message.Serialize(writer);
            if (handlers.TryGetValue(msgType, out var handler)) handler(new NetworkMessage { msgType = msgType, conn = conn, reader = new NetworkReader(writer.ToArray()) });
        }
    }

    public sealed class NetworkClient
    {
        internal readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        public NetworkConnection connection { get; internal set; }
        public static bool active => NetworkServer.connections.Count > 0;
        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public void UnregisterHandler(short msgType) => handlers.Remove(msgType);
        /// <summary>
        /// This stub always returns true and passes this client's connection to the server handler.
        /// </summary>
        public bool Send(short msgType, MessageBase message) { NetworkConnection.Deliver(NetworkServer.handlers, msgType, message, connection); return true; }
    }

    public static class NetworkServer
    {
        internal static readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        internal static readonly Dictionary<NetworkInstanceId, GameObject> spawned = new Dictionary<NetworkInstanceId, GameObject>();
        public static readonly List<NetworkConnection> connections = new List<NetworkConnection>();
        static uint nextId;
        public static bool active { get; private set; }
        public static void Listen() => active = true;
        public static void Shutdown() { active = false; connections.Clear(); handlers.Clear(); spawned.Clear(); }
        /// <summary>Connects a new client in this process and returns it.</summary>
        public static NetworkClient Connect()
        {
            var client = new NetworkClient();
            client.connection = new NetworkConnection { connectionId = connections.Count, client = client };
            connections.Add(client.connection);
            return client;
        }
        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public static void UnregisterHandler(short msgType) => handlers.Remove(msgType);
        public static void SendToAll(short msgType, MessageBase message) { foreach (var c in connections.ToArray()) NetworkConnection.Deliver(c.client.handlers, msgType, message, c); }
        /// <summary>
        /// Only gives the object the next id and records it on the server; unlike the engine, no
        /// spawn message reaches any client.
        /// </summary>
        public static void Spawn(GameObject go) { var id = go.GetComponent<NetworkIdentity>(); id.netId = new NetworkInstanceId(++nextId); spawned[id.netId] = go; }
        public static void Destroy(GameObject go) { var id = go.GetComponent<NetworkIdentity>(); if (id != null) spawned.Remove(id.netId); Object.Destroy(go); }
    }

    public static class ClientScene
    {
        /// <summary>
        /// Looks in the server's own spawned table, so client and server share the same objects.
        /// </summary>
        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkServer.spawned.TryGetValue(netId, out var go) && go ? go : null;
    }

    public sealed class NetworkIdentity : MonoBehaviour { public NetworkInstanceId netId; }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkInstanceId netId => GetComponent<NetworkIdentity>().netId;
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton;
        public NetworkClient client;
        void Awake() => singleton = this;
    }
}
