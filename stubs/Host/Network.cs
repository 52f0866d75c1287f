// Stand-in for Vintage Story (not the game): network channels by name; each packet crosses as protobuf bytes, so a client never holds the server's objects.
using System;
using System.Collections.Generic;
using System.IO;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Server;

namespace Vintagestory.Host;

public class ServerPlayer(ClientCoreAPI client) : IServerPlayer
{
    public readonly ClientCoreAPI Client = client;
}

public class ServerNetworkChannel(string name, List<ServerPlayer> players) : IServerNetworkChannel
{
    private readonly HashSet<Type> messageTypes = new();

    public IServerNetworkChannel RegisterMessageType(Type type)
    {
        messageTypes.Add(type);
        return this;
    }

    public void SendPacket<T>(T message, params IServerPlayer[] toPlayers)
    {
        if (!messageTypes.Contains(typeof(T)))
            throw new InvalidOperationException($"{typeof(T).Name} is not registered on channel {name}");

        using var stream = new MemoryStream();
        Serializer.Serialize(stream, message);
        var data = stream.ToArray();
        foreach (ServerPlayer player in toPlayers)
            player.Client.Receive(name, typeof(T), data);
    }

    public void BroadcastPacket<T>(T message) => SendPacket(message, players.ToArray());
}

public class ClientNetworkChannel : IClientNetworkChannel
{
    private readonly HashSet<Type> messageTypes = new();
    private readonly Dictionary<Type, Action<byte[]>> handlers = new();

    public IClientNetworkChannel RegisterMessageType(Type type)
    {
        messageTypes.Add(type);
        return this;
    }

    public IClientNetworkChannel SetMessageHandler<T>(Action<T> handler)
    {
        handlers[typeof(T)] = data => handler(Serializer.Deserialize<T>(new MemoryStream(data)));
        return this;
    }

    public void Receive(Type type, byte[] data)
    {
        if (messageTypes.Contains(type) && handlers.TryGetValue(type, out var handle))
            handle(data);
    }
}
