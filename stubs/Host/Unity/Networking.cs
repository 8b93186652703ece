// Stand-in for the host (Unity engine, UNet): not the real library. Written from the mod's calls.
// One process is the host: the server is active, every object has authority, nothing is sent.
// NetworkWriter/NetworkReader are a real binary pair over a byte buffer.

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public partial struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        private readonly uint value;

        public NetworkInstanceId(uint value) { this.value = value; }

        public uint Value => value;
        public bool IsEmpty() => value == 0;
        public static NetworkInstanceId Invalid => new NetworkInstanceId(uint.MaxValue);

        public bool Equals(NetworkInstanceId other) => value == other.value;
        public override bool Equals(object obj) => obj is NetworkInstanceId o && Equals(o);
        public override int GetHashCode() => (int)value;
        public override string ToString() => value.ToString();
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.value == b.value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.value != b.value;
    }

    public static partial class NetworkServer
    {
        // Tests may turn this off to see the client side of a server check.
        public static bool HostActive = true;
        public static bool active => HostActive;

        private static uint nextId = 1;
        private static readonly Dictionary<uint, GameObject> byId = new Dictionary<uint, GameObject>();
        private static readonly Dictionary<GameObject, uint> ids = new Dictionary<GameObject, uint>(new HostByReference());

        private sealed class HostByReference : IEqualityComparer<GameObject>
        {
            public bool Equals(GameObject a, GameObject b) => ReferenceEquals(a, b);
            public int GetHashCode(GameObject o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }

        // The host's id table: each object sent by reference gets one id for its lifetime.
        public static NetworkInstanceId HostRegister(GameObject go)
        {
            if (go is null) return new NetworkInstanceId(0);
            if (!ids.TryGetValue(go, out uint id))
            {
                id = nextId++;
                ids[go] = id;
                byId[id] = go;
            }
            return new NetworkInstanceId(id);
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId)
        {
            if (!byId.TryGetValue(netId.Value, out GameObject go)) return null;
            if (!go)
            {
                byId.Remove(netId.Value);
                ids.Remove(go);
                return null;
            }
            return go;
        }

        public static void Spawn(GameObject obj)
        {
            if (!obj) throw new ArgumentNullException(nameof(obj), "NetworkServer.Spawn: no object");
            HostRegister(obj);
        }

        public static void Destroy(GameObject obj)
        {
            // This only destroys the local object. UNet's NetworkServer.Destroy also tells clients
            // to destroy their copies.
            if (obj) Object.Destroy(obj);
        }

        /// <summary>
        /// The body is empty here, so the object keeps its id and stays in the table; UNet's
        /// UnSpawn tells clients to remove the object and resets its network state, while leaving
        /// it alive on the server.
        /// </summary>
        public static void UnSpawn(GameObject obj) { }
    }

    public partial class NetworkIdentity : MonoBehaviour
    {
        /// <summary>
        /// Reading this registers the object, so any object gets a nonzero id even if it was never
        /// spawned. In UNet, netId stays empty until the object is spawned.
        /// </summary>
        public NetworkInstanceId netId => NetworkServer.HostRegister(gameObject);
        public bool hasAuthority => true;
        public bool isServer => NetworkServer.active;
        public bool isClient => true;
        public bool isLocalPlayer => false;
        public bool localPlayerAuthority { get; set; }
        public bool serverOnly { get; set; }
        public NetworkHash128 assetId { get; set; }
    }

    public partial struct NetworkHash128
    {
        public ulong HostValue;
        public bool IsValid() => HostValue != 0;
        public override string ToString() => HostValue.ToString("x16");
    }

    public partial class NetworkBehaviour : MonoBehaviour
    {
        public bool isServer => NetworkServer.active;
        public bool isClient => true;
        public bool hasAuthority => true;
        public bool isLocalPlayer => false;
        /// <summary>
        /// This is fixed at true and ignores NetworkIdentity.localPlayerAuthority; UNet reads the
        /// value from the object's NetworkIdentity.
        /// </summary>
        public bool localPlayerAuthority => true;
        public NetworkInstanceId netId => NetworkServer.HostRegister(gameObject);
        public NetworkIdentity netIdentity => GetComponent<NetworkIdentity>();
        public uint syncVarDirtyBits { get; private set; }
        public void SetDirtyBit(uint dirtyBit) => syncVarDirtyBits |= dirtyBit;
        public void ClearAllDirtyBits() => syncVarDirtyBits = 0;
    }

    public partial class NetworkWriter
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter w;

        public NetworkWriter() { w = new BinaryWriter(stream, Encoding.UTF8); }

        public short Position => (short)stream.Position;
        public byte[] ToArray() { w.Flush(); return stream.ToArray(); }
        public byte[] AsArray() => ToArray();
        public void SeekZero() { w.Flush(); stream.SetLength(0); }

        public void Write(byte value) => w.Write(value);
        public void Write(sbyte value) => w.Write(value);
        public void Write(bool value) => w.Write(value);
        public void Write(char value) => w.Write((ushort)value);
        public void Write(short value) => w.Write(value);
        public void Write(ushort value) => w.Write(value);
        public void Write(int value) => w.Write(value);
        public void Write(uint value) => w.Write(value);
        public void Write(long value) => w.Write(value);
        public void Write(ulong value) => w.Write(value);
        public void Write(float value) => w.Write(value);
        public void Write(double value) => w.Write(value);

        public void Write(string value)
        {
            // The stub writes a bool flag, then a BinaryWriter string with its 7-bit length
            // prefix, so null reads back as null. UNet writes a two-byte byte count and writes
            // null as a count of zero, which reads back as an empty string.
            w.Write(value != null);
            if (value != null) w.Write(value);
        }

        public void WriteBytesAndSize(byte[] buffer, int count)
        {
            w.Write((ushort)count);
            w.Write(buffer, 0, count);
        }

        public void Write(byte[] buffer, int offset, int count) => w.Write(buffer, offset, count);
        public void WriteBytesFull(byte[] buffer) => WriteBytesAndSize(buffer ?? new byte[0], buffer?.Length ?? 0);

        public void WritePackedUInt32(uint value)
        {
            // Seven bits a byte, the high bit saying more follow.
            do
            {
                // These LEB128-style bytes differ from UNet's packed format, where the first byte
                // chooses the length and values up to 240 fit in a single byte. Byte counts and
                // layouts therefore do not match the real library.
                byte b = (byte)(value & 0x7F);
                value >>= 7;
                if (value != 0) b |= 0x80;
                w.Write(b);
            } while (value != 0);
        }

        public void WritePackedUInt64(ulong value)
        {
            do
            {
                byte b = (byte)(value & 0x7F);
                value >>= 7;
                if (value != 0) b |= 0x80;
                w.Write(b);
            } while (value != 0);
        }

        public void Write(Vector2 value) { w.Write(value.x); w.Write(value.y); }
        public void Write(Vector3 value) { w.Write(value.x); w.Write(value.y); w.Write(value.z); }
        public void Write(Vector4 value) { w.Write(value.x); w.Write(value.y); w.Write(value.z); w.Write(value.w); }
        public void Write(Quaternion value) { w.Write(value.x); w.Write(value.y); w.Write(value.z); w.Write(value.w); }
        public void Write(Color value) { w.Write(value.r); w.Write(value.g); w.Write(value.b); w.Write(value.a); }
        public void Write(Color32 value) { w.Write(value.r); w.Write(value.g); w.Write(value.b); w.Write(value.a); }
        public void Write(NetworkInstanceId value) => WritePackedUInt32(value.Value);
        public void Write(NetworkHash128 value) => w.Write(value.HostValue);
        public void Write(GameObject value) => Write(value ? NetworkServer.HostRegister(value) : new NetworkInstanceId(0));
        public void Write(Transform value) => Write(value ? value.gameObject : null);
        public void Write(NetworkIdentity value) => Write(value ? value.gameObject : null);
    }

    public partial class NetworkReader
    {
        private readonly BinaryReader r;
        private readonly MemoryStream stream;

        public NetworkReader() : this(new byte[0]) { }

        public NetworkReader(byte[] buffer)
        {
            stream = new MemoryStream(buffer ?? new byte[0], false);
            r = new BinaryReader(stream, Encoding.UTF8);
        }

        public NetworkReader(NetworkWriter writer) : this(writer.ToArray()) { }

        public uint Position => (uint)stream.Position;
        public int Length => (int)stream.Length;
        public void SeekZero() => stream.Position = 0;

        private void Need(int bytes)
        {
            if (stream.Position + bytes > stream.Length)
                throw new IndexOutOfRangeException($"NetworkReader: read of {bytes} bytes past the end ({stream.Position}/{stream.Length})");
        }

        public byte ReadByte() { Need(1); return r.ReadByte(); }
        public sbyte ReadSByte() { Need(1); return r.ReadSByte(); }
        public bool ReadBoolean() { Need(1); return r.ReadBoolean(); }
        public char ReadChar() { Need(2); return (char)r.ReadUInt16(); }
        public short ReadInt16() { Need(2); return r.ReadInt16(); }
        public ushort ReadUInt16() { Need(2); return r.ReadUInt16(); }
        public int ReadInt32() { Need(4); return r.ReadInt32(); }
        public uint ReadUInt32() { Need(4); return r.ReadUInt32(); }
        public long ReadInt64() { Need(8); return r.ReadInt64(); }
        public ulong ReadUInt64() { Need(8); return r.ReadUInt64(); }
        public float ReadSingle() { Need(4); return r.ReadSingle(); }
        public double ReadDouble() { Need(8); return r.ReadDouble(); }

        public string ReadString()
        {
            if (!ReadBoolean()) return null;
            try { return r.ReadString(); }
            catch (EndOfStreamException e) { throw new IndexOutOfRangeException("NetworkReader: string past the end", e); }
        }

        public byte[] ReadBytes(int count) { Need(count); return r.ReadBytes(count); }
        public byte[] ReadBytesAndSize() => ReadBytes(ReadUInt16());

        public uint ReadPackedUInt32() => (uint)ReadPacked(32);
        public ulong ReadPackedUInt64() => ReadPacked(64);

        private ulong ReadPacked(int bits)
        {
            ulong value = 0;
            for (int shift = 0; shift < bits + 7; shift += 7)
            {
                byte b = ReadByte();
                value |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) return value;
            }
            throw new InvalidDataException("NetworkReader: packed integer too long");
        }

        public Vector2 ReadVector2() => new Vector2(ReadSingle(), ReadSingle());
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        public Vector4 ReadVector4() => new Vector4(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public Color ReadColor() => new Color(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public Color32 ReadColor32() => new Color32(ReadByte(), ReadByte(), ReadByte(), ReadByte());
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadPackedUInt32());
        public NetworkHash128 ReadNetworkHash128() => new NetworkHash128 { HostValue = ReadUInt64() };

        public GameObject ReadGameObject()
        {
            var id = ReadNetworkId();
            return id.IsEmpty() ? null : NetworkServer.FindLocalObject(id);
        }

        public Transform ReadTransform()
        {
            var go = ReadGameObject();
            return go ? go.transform : null;
        }

        public NetworkIdentity ReadNetworkIdentity()
        {
            var go = ReadGameObject();
            return go ? go.GetComponent<NetworkIdentity>() : null;
        }
    }
}
