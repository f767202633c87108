// Stand-in for the Unity.Netcode package: named messages. With no second game to talk to,
// sent messages are recorded and incoming ones are handed in by the host's part.
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        ReliableFragmentedSequenced,
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers =
            new Dictionary<string, HandleNamedMessageDelegate>();
        private readonly List<SentMessage> _sent = new List<SentMessage>();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate handler)
        {
            // A second registration under the same name replaces the first.
            _handlers[name] = handler;
        }

        public void SendNamedMessageToAll(string name, FastBufferWriter writer, NetworkDelivery delivery)
        {
            _sent.Add(new SentMessage(name, null, delivery, writer.ToArray()));
        }

        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer, NetworkDelivery delivery)
        {
            _sent.Add(new SentMessage(name, clientId, delivery, writer.ToArray()));
        }

        // ---- Host's part. ----

        /// <summary>Every message sent through this manager, oldest first.</summary>
        public IReadOnlyList<SentMessage> Sent
        {
            get { return _sent; }
        }

        /// <summary>
        /// Hands a message to the handler registered under name, as if it came from senderClientId
        /// (ServerClientId for the server). The string is written as WriteValueSafe writes it.
        /// Returns false, doing nothing, when no handler is registered under that name.
        /// </summary>
        public bool Deliver(string name, ulong senderClientId, string payload)
        {
            // Written as the real sender would, so the handler reads it the same way.
            using (FastBufferWriter writer = new FastBufferWriter(128, Allocator.Temp, int.MaxValue))
            {
                writer.WriteValueSafe(payload);
                return Deliver(name, senderClientId, writer.ToArray());
            }
        }

        /// <summary>Same as Deliver(string, ulong, string), with the raw payload bytes.</summary>
        public bool Deliver(string name, ulong senderClientId, byte[] payload)
        {
            if (!_handlers.TryGetValue(name, out HandleNamedMessageDelegate handler) || handler == null) return false;
            handler(senderClientId, new FastBufferReader(payload));
            return true;
        }

        /// <summary>One recorded send. TargetClientId is null for a send to all.</summary>
        public sealed class SentMessage
        {
            public string Name { get; }
            public ulong? TargetClientId { get; }
            public NetworkDelivery Delivery { get; }
            public byte[] Bytes { get; }

            internal SentMessage(string name, ulong? targetClientId, NetworkDelivery delivery, byte[] bytes)
            {
                Name = name;
                TargetClientId = targetClientId;
                Delivery = delivery;
                Bytes = bytes;
            }

            /// <summary>Reads the payload back as the string WriteValueSafe wrote.</summary>
            public string ReadString()
            {
                new FastBufferReader(Bytes).ReadValueSafe(out string s);
                return s;
            }
        }
    }
}
