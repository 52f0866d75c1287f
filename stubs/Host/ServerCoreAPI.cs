// Stand-in for Vintage Story (not the game): the server side of a singleplayer game.
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Vintagestory.Host;

public class ServerCoreAPI(string dataFolder) : CoreAPI("Server", dataFolder), ICoreServerAPI, IServerNetworkAPI
{
    private readonly List<ServerPlayer> players = new();

    IServerEventAPI ICoreServerAPI.Event => Events;
    public IServerNetworkAPI Network => this;

    public IServerNetworkChannel RegisterChannel(string channelName) => new ServerNetworkChannel(channelName, players);

    protected override void StartSide(ModSystem mod) => mod.StartServerSide(this);

    /// <summary>Connects the client's channels to the server's, then fires PlayerJoin.</summary>
    public void JoinPlayer(ClientCoreAPI client)
    {
        var player = new ServerPlayer(client);
        players.Add(player);
        Events.TriggerPlayerJoin(player);
    }
}
