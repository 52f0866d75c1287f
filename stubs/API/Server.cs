// Stand-in for Vintage Story (not the game): the mod-facing API of Vintagestory.API.Server.
using System;
using Vintagestory.API.Common;

namespace Vintagestory.API.Server;

/// <summary>
/// The game's IServerPlayer carries the player's identity, entity and connection; this one has no
/// members.
/// </summary>
public interface IServerPlayer { }

public interface IServerEventAPI : IEventAPI
{
    event Action<IServerPlayer> PlayerJoin;
}

public interface IServerNetworkChannel
{
    IServerNetworkChannel RegisterMessageType(Type type);
    void SendPacket<T>(T message, params IServerPlayer[] players);
    void BroadcastPacket<T>(T message);
}

public interface IServerNetworkAPI
{
    IServerNetworkChannel RegisterChannel(string channelName);
}

public interface ICoreServerAPI : ICoreAPI
{
    new IServerEventAPI Event { get; }
    IServerNetworkAPI Network { get; }
}
