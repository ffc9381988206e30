// Stand-in for the networking library: serializing broadcasts with the plug-ins' writers/readers and dispatching them to handlers, plain; only what the plug-ins call.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing.Transport;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Managing
{
    internal static class Codec
    {
        public static string Name<T>() => typeof(T).FullName;

        public static byte[] Write<T>(T message)
        {
            Action<Writer, T> write = GenericWriter<T>.Write
                ?? throw new InvalidOperationException($"No GenericWriter set for broadcast {Name<T>()}.");
            if (GenericReader<T>.Read == null)
            {
                throw new InvalidOperationException($"No GenericReader set for broadcast {Name<T>()}.");
            }
            var writer = new Writer();
            write(writer, message);
            return writer.ToArray();
        }

        public static T Read<T>(byte[] payload)
        {
            Func<Reader, T> read = GenericReader<T>.Read
                ?? throw new InvalidOperationException($"No GenericReader set for broadcast {Name<T>()}.");
            return read(new Reader(payload));
        }

        /// <summary>Handles the packets queued so far, one at a time; a failing one is printed and the rest go on.</summary>
        public static void Drain(ConcurrentQueue<Packet> inbox, Action<Packet> handle)
        {
            for (int count = inbox.Count; count > 0 && inbox.TryDequeue(out Packet packet); count--)
            {
                try
                {
                    handle(packet);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }

    /// <summary>The handlers registered for one broadcast type; reads the payload and calls them.</summary>
    internal abstract class HandlerSet
    {
        public abstract void Deliver(NetworkConnection from, byte[] payload, Channel channel);

        protected static void Call(Action call)
        {
            try
            {
                call();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }

    internal sealed class ServerHandlerSet<T> : HandlerSet
    {
        public readonly List<Action<NetworkConnection, T, Channel>> Handlers = new();

        public override void Deliver(NetworkConnection from, byte[] payload, Channel channel)
        {
            if (Handlers.Count == 0)
            {
                return;
            }
            T message = Codec.Read<T>(payload);
            foreach (Action<NetworkConnection, T, Channel> handler in Handlers.ToArray())
            {
                Call(() => handler(from, message, channel));
            }
        }
    }

    internal sealed class ClientHandlerSet<T> : HandlerSet
    {
        public readonly List<Action<T, Channel>> Handlers = new();

        public override void Deliver(NetworkConnection from, byte[] payload, Channel channel)
        {
            if (Handlers.Count == 0)
            {
                return;
            }
            T message = Codec.Read<T>(payload);
            foreach (Action<T, Channel> handler in Handlers.ToArray())
            {
                Call(() => handler(message, channel));
            }
        }
    }
}
