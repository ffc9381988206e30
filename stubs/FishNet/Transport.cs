// Stand-in for the networking library: the loopback TCP transport (length-prefixed frames, reader threads), plain; only what the plug-ins call.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using FishNet.Connection;
using FishNet.Serializing;
using FishNet.Transporting;

namespace FishNet.Managing.Transport
{
    internal enum PacketKind
    {
        Message,
        Connected,
        Disconnected,
    }

    /// <summary>One received item, queued until the game thread drains it.</summary>
    internal readonly record struct Packet(PacketKind Kind, NetworkConnection Connection, string TypeName, Channel Channel, byte[] Payload);

    /// <summary>A TCP connection carrying frames: int32 length, then type name, channel byte and payload.</summary>
    internal sealed class Link
    {
        internal const string HandshakeType = "FishNet.Handshake";

        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly object _writeLock = new object();

        public Link(TcpClient client)
        {
            _client = client;
            _client.NoDelay = true;
            _stream = client.GetStream();
        }

        /// <summary>
        /// Every frame goes over one TCP stream, so messages on Channel.Unreliable arrive complete
        /// and in order here, while the library's usual transports may drop them; the channel is
        /// only carried along as a byte.
        /// </summary>
        public void Send(string typeName, Channel channel, byte[] payload)
        {
            var writer = new Writer();
            writer.WriteString(typeName);
            writer.WriteUInt8Unpacked((byte)channel);
            writer.WriteBytes(payload);
            byte[] body = writer.ToArray();
            byte[] frame = new byte[4 + body.Length];
            BitConverter.TryWriteBytes(frame.AsSpan(0, 4), body.Length);
            body.CopyTo(frame, 4);
            lock (_writeLock)
            {
                try
                {
                    _stream.Write(frame, 0, frame.Length);
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException)
                {
                    // The reader thread reports the disconnect.
                }
            }
        }

        /// <summary>Blocks for the next frame; null when the connection closed.</summary>
        public Packet? Receive(NetworkConnection from)
        {
            byte[] header = ReadExactly(4);
            if (header == null)
            {
                return null;
            }
            byte[] body = ReadExactly(BitConverter.ToInt32(header, 0));
            if (body == null)
            {
                return null;
            }
            var reader = new Reader(body);
            string typeName = reader.ReadStringAllocated();
            var channel = (Channel)reader.ReadUInt8Unpacked();
            return new Packet(PacketKind.Message, from, typeName, channel, reader.ReadBytes());
        }

        /// <summary>Reads frames on a background thread into the queue until the connection closes.</summary>
        public void StartReading(NetworkConnection from, ConcurrentQueue<Packet> queue)
        {
            var thread = new Thread(() =>
            {
                while (Receive(from) is Packet packet)
                {
                    queue.Enqueue(packet);
                }
                queue.Enqueue(new Packet(PacketKind.Disconnected, from, null, Channel.Reliable, null));
            });
            thread.IsBackground = true;
            thread.Name = "Network reader " + from.ClientId;
            thread.Start();
        }

        public void Close() => _client.Close();

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            try
            {
                while (read < count)
                {
                    int n = _stream.Read(buffer, read, count - read);
                    if (n <= 0)
                    {
                        return null;
                    }
                    read += n;
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException)
            {
                return null;
            }
            return buffer;
        }
    }
}
