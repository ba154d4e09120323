// Stand-in for R2API.Networking: message registration and a Send that delivers to the host's own client (no real network).
using System;
using System.Collections.Generic;
using R2API.Networking.Interfaces;
using UnityEngine.Networking;

namespace R2API.Networking
{
    public enum NetworkDestination : byte { Clients = 1 }

    public static class NetworkingAPI
    {
        internal static readonly Dictionary<Type, Func<INetMessage>> messageTypes = new Dictionary<Type, Func<INetMessage>>();
        /// <summary>Registers a message type so it can be sent; a second registration is ignored.</summary>
        public static void RegisterMessageType<TMessage>() where TMessage : INetMessage, new() => messageTypes.TryAdd(typeof(TMessage), () => new TMessage());
    }
}

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
    }

    public interface INetMessage : ISerializableObject
    {
        void OnReceived();
    }

    public static class NetMessageExtensions
    {
        /// <summary>Serialized, read back into a new instance and handed to OnReceived, as the host's own client gets it.</summary>
        public static void Send(this INetMessage message, NetworkDestination destination)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            if (!NetworkingAPI.messageTypes.TryGetValue(message.GetType(), out Func<INetMessage> create))
                throw new InvalidOperationException("Message type " + message.GetType().FullName + " is not registered with NetworkingAPI");
            if (destination == NetworkDestination.Clients && NetworkClient.active) Deliver(message, create);
        }

        private static void Deliver(INetMessage message, Func<INetMessage> create)
        {
            var writer = new NetworkWriter();
            message.Serialize(writer);
            INetMessage received = create();
            received.Deserialize(new NetworkReader(writer.ToArray()));
            received.OnReceived();
        }
    }
}
