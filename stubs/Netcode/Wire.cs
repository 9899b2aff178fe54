// Stand-in for Unity's Netcode for GameObjects: the messages peers exchange and how values are
// written into them (little-endian binary, one message per transport frame).
using System;
using System.Collections.Generic;
using System.IO;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>First byte of every message.</summary>
    internal enum MessageKind : byte
    {
        /// <summary>Client to server: connection payload.</summary>
        ConnectRequest,
        /// <summary>Server to client: the client's id and the server time.</summary>
        Approved,
        /// <summary>Server to client: the refusal reason; the connection closes after it.</summary>
        Rejected,
        /// <summary>Server to client: every object spawned so far has been sent.</summary>
        Synced,
        /// <summary>Server to client: prefab hash, object id, owner, player flag, pose, variable values.</summary>
        Spawn,
        /// <summary>Server to client: object id.</summary>
        Despawn,
        /// <summary>Server to client: object id, behaviour index, variable index, value.</summary>
        Variable,
        /// <summary>Client to server: object id, behaviour index, method name, arguments.</summary>
        ServerRpc,
        /// <summary>Server to client: object id, behaviour index, method name, arguments.</summary>
        ClientRpc,
        /// <summary>Server to client: the server time.</summary>
        Time
    }

    internal static class Wire
    {
        private static readonly Dictionary<Type, (Action<BinaryWriter, object> Write, Func<BinaryReader, object> Read)> codecs =
            new Dictionary<Type, (Action<BinaryWriter, object>, Func<BinaryReader, object>)>
            {
                [typeof(bool)] = ((w, v) => w.Write((bool)v), r => r.ReadBoolean()),
                [typeof(byte)] = ((w, v) => w.Write((byte)v), r => r.ReadByte()),
                [typeof(int)] = ((w, v) => w.Write((int)v), r => r.ReadInt32()),
                [typeof(long)] = ((w, v) => w.Write((long)v), r => r.ReadInt64()),
                [typeof(ulong)] = ((w, v) => w.Write((ulong)v), r => r.ReadUInt64()),
                [typeof(float)] = ((w, v) => w.Write((float)v), r => r.ReadSingle()),
                [typeof(double)] = ((w, v) => w.Write((double)v), r => r.ReadDouble()),
                // A null string arrives as an empty one.
                [typeof(string)] = ((w, v) => w.Write((string)v ?? string.Empty), r => r.ReadString()),
                [typeof(Vector2)] = ((w, v) => WriteFloats(w, ((Vector2)v).x, ((Vector2)v).y),
                    r => new Vector2(r.ReadSingle(), r.ReadSingle())),
                [typeof(Vector3)] = ((w, v) => WriteFloats(w, ((Vector3)v).x, ((Vector3)v).y, ((Vector3)v).z),
                    r => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle())),
                [typeof(Quaternion)] = ((w, v) => WriteFloats(w, ((Quaternion)v).x, ((Quaternion)v).y, ((Quaternion)v).z, ((Quaternion)v).w),
                    r => new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle())),
                [typeof(FixedString64Bytes)] = ((w, v) => w.Write(v.ToString()), r => new FixedString64Bytes(r.ReadString())),
                [typeof(FixedString128Bytes)] = ((w, v) => w.Write(v.ToString()), r => new FixedString128Bytes(r.ReadString())),
            };

        /// <summary>Builds one message: its kind, then what the body writes.</summary>
        internal static byte[] Build(MessageKind kind, Action<BinaryWriter> body)
        {
            MemoryStream stream = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write((byte)kind);
                body?.Invoke(writer);
            }
            return stream.ToArray();
        }

        /// <summary>Writes a value of a supported type; enums go as their integer value.</summary>
        internal static void WriteValue(BinaryWriter writer, Type type, object value)
        {
            if (type.IsEnum)
            {
                writer.Write(Convert.ToInt64(value));
                return;
            }
            Codec(type).Write(writer, value);
        }

        internal static object ReadValue(BinaryReader reader, Type type)
        {
            if (type.IsEnum)
            {
                return Enum.ToObject(type, reader.ReadInt64());
            }
            return Codec(type).Read(reader);
        }

        private static (Action<BinaryWriter, object> Write, Func<BinaryReader, object> Read) Codec(Type type)
        {
            if (!codecs.TryGetValue(type, out var codec))
            {
                throw new NotSupportedException("[Netcode] Tipo no soportado en red: " + type.FullName);
            }
            return codec;
        }

        private static void WriteFloats(BinaryWriter writer, params float[] values)
        {
            foreach (float value in values)
            {
                writer.Write(value);
            }
        }
    }
}
