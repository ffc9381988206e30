// Stand-in for the networking library: Writer/Reader and the GenericWriter/GenericReader delegates, plain; only what the plug-ins call.
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace FishNet.Serializing
{
    /// <summary>Little-endian binary writer for broadcast payloads.</summary>
    public class Writer
    {
        private readonly MemoryStream _stream = new MemoryStream();
        private readonly BinaryWriter _writer;

        public Writer()
        {
            _writer = new BinaryWriter(_stream, Encoding.UTF8, true);
        }

        public void WriteString(string value)
        {
            if (value == null)
            {
                _writer.Write(-1);
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            _writer.Write(bytes.Length);
            _writer.Write(bytes);
        }

        public void WriteSingle(float value) => _writer.Write(value);
        public void WriteBoolean(bool value) => _writer.Write(value);
        public void WriteInt32(int value) => _writer.Write(value);
        public void WriteUInt32(uint value) => _writer.Write(value);
        public void WriteUInt16(ushort value) => _writer.Write(value);
        public void WriteUInt64(ulong value) => _writer.Write(value);
        public void WriteUInt8Unpacked(byte value) => _writer.Write(value);

        public void WriteVector3(Vector3 value)
        {
            _writer.Write(value.x);
            _writer.Write(value.y);
            _writer.Write(value.z);
        }

        /// <summary>Writes a length (-1 for null) followed by the bytes.</summary>
        public void WriteBytes(byte[] value)
        {
            if (value == null)
            {
                _writer.Write(-1);
                return;
            }
            _writer.Write(value.Length);
            _writer.Write(value);
        }

        public byte[] ToArray()
        {
            _writer.Flush();
            return _stream.ToArray();
        }
    }

    /// <summary>Reads what Writer wrote, in the same order.</summary>
    public class Reader
    {
        private readonly BinaryReader _reader;

        public Reader(byte[] data)
        {
            _reader = new BinaryReader(new MemoryStream(data ?? Array.Empty<byte>(), false), Encoding.UTF8);
        }

        public string ReadStringAllocated()
        {
            int length = _reader.ReadInt32();
            return length < 0 ? null : Encoding.UTF8.GetString(ReadExactly(length));
        }

        public float ReadSingle() => _reader.ReadSingle();
        public bool ReadBoolean() => _reader.ReadBoolean();
        public int ReadInt32() => _reader.ReadInt32();
        public uint ReadUInt32() => _reader.ReadUInt32();
        public ushort ReadUInt16() => _reader.ReadUInt16();
        public ulong ReadUInt64() => _reader.ReadUInt64();
        public byte ReadUInt8Unpacked() => _reader.ReadByte();

        public Vector3 ReadVector3()
        {
            float x = _reader.ReadSingle();
            float y = _reader.ReadSingle();
            float z = _reader.ReadSingle();
            return new Vector3(x, y, z);
        }

        public byte[] ReadBytes()
        {
            int length = _reader.ReadInt32();
            return length < 0 ? null : ReadExactly(length);
        }

        private byte[] ReadExactly(int count)
        {
            byte[] bytes = _reader.ReadBytes(count);
            if (bytes.Length != count)
            {
                throw new EndOfStreamException("Reader ran past the end of the data.");
            }
            return bytes;
        }
    }

    /// <summary>Holds the writer delegate the plug-ins set for T.</summary>
    public static class GenericWriter<T>
    {
        public static Action<Writer, T> Write { get; private set; }

        public static void SetWrite(Action<Writer, T> write) => Write = write;
    }

    /// <summary>Holds the reader delegate the plug-ins set for T.</summary>
    public static class GenericReader<T>
    {
        public static Func<Reader, T> Read { get; private set; }

        public static void SetRead(Func<Reader, T> read) => Read = read;
    }
}
