// Stand-in for Unity's UNet (UnityEngine.Networking): host flags, NetworkIdentity with netIds and a lookup, NetworkInstanceId, and a byte writer/reader (no real network).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    /// <summary>The host is both server and client; a test may flip these.</summary>
    public static class NetworkServer
    {
        public static bool active { get; set; } = true;
    }

    public static class NetworkClient
    {
        public static bool active { get; set; } = true;
    }

    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        readonly uint m_Value;
        public NetworkInstanceId(uint value) { m_Value = value; }
        public uint Value => m_Value;
        public bool Equals(NetworkInstanceId other) => m_Value == other.m_Value;
        public override bool Equals(object obj) => obj is NetworkInstanceId other && Equals(other);
        public override int GetHashCode() => (int)m_Value;
        public override string ToString() => m_Value.ToString();
    }

    /// <summary>Gets a unique netId (from 1 up) when it wakes, registered for Find until it is destroyed.</summary>
    public sealed class NetworkIdentity : MonoBehaviour
    {
        static uint lastId;
        static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        NetworkInstanceId id;

        public NetworkInstanceId netId => id;

        void Awake()
        {
            id = new NetworkInstanceId(++lastId);
            spawned[id.Value] = this;
        }

        void OnDestroy() { if (spawned.TryGetValue(id.Value, out var found) && ReferenceEquals(found, this)) spawned.Remove(id.Value); }

        /// <summary>The live object with this netId, or null (0 and destroyed objects give null).</summary>
        public static GameObject Find(NetworkInstanceId netId)
        {
            if (netId.Value == 0 || !spawned.TryGetValue(netId.Value, out var identity)) return null;
            return identity ? identity.gameObject : null;
        }
    }

    public sealed class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter writer;
        public NetworkWriter() { writer = new BinaryWriter(stream, Encoding.UTF8, true); }
        public byte[] ToArray() { writer.Flush(); return stream.ToArray(); }
        public void Write(bool value) => writer.Write(value);
        public void Write(byte value) => writer.Write(value);
        public void Write(float value) => writer.Write(value);
        public void Write(Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
        public void Write(NetworkInstanceId value) => writer.Write(value.Value);
    }

    /// <summary>Reads what NetworkWriter wrote, in the same order; reading past the end throws EndOfStreamException.</summary>
    public sealed class NetworkReader
    {
        readonly BinaryReader reader;
        public NetworkReader(byte[] buffer) { reader = new BinaryReader(new MemoryStream(buffer ?? new byte[0], false), Encoding.UTF8); }
        public bool ReadBoolean() => reader.ReadBoolean();
        public byte ReadByte() => reader.ReadByte();
        public float ReadSingle() => reader.ReadSingle();
        public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(reader.ReadUInt32());
    }
}
