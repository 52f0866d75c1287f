/*
 * Drives the wind direction with the shared randomizer, allowing a new change whenever the stable
 * time has passed. It also turns the game's wind speed into a vector along that direction, and its
 * static WindDirection lets the cloud randomizer follow the wind.
 */
using PelagusWinds.Config;
using PelagusWinds.Network;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace PelagusWinds.Systems;

public class WindDirectionRandomizer : DirectionRandomizer<WindDirectionMessage>
{
    private PelagusWindsConfig config;
    private static WindDirectionRandomizer Instance;

    public static Vec2f WindDirection => Instance.CurrentDirection;

    public override void Start(ICoreAPI api)
    {
        Instance = this;
        base.Start(api);
        // Hooked on both sides, since Start runs on each, so each side shapes wind with its own
        // copy of the direction.
        api.Event.OnGetWindSpeed += OnGetWindSpeed;
    }

    public void Initialize(PelagusWindsConfig config) => this.config = config;

    protected override (int, int, int, int) GetTimingConfig() => (
        config.Wind.StableTimeMin, config.Wind.StableTimeMax,
        config.Wind.ChangeTimeMin, config.Wind.ChangeTimeMax
    );

    protected override bool ShouldUpdate() => true;

    protected override WindDirectionMessage CreateMessage() => PopulateBaseMessage(new WindDirectionMessage());

    protected override void RegisterMessageHandlers(IServerNetworkChannel serverChannel, IClientNetworkChannel clientChannel)
    {
        if (serverChannel != null)
            serverChannel.RegisterMessageType(typeof(WindDirectionMessage));
        
        if (clientChannel != null)
            clientChannel.RegisterMessageType(typeof(WindDirectionMessage))
                .SetMessageHandler<WindDirectionMessage>(OnMessageReceived);
    }

    public override void SendToPlayer(IServerPlayer player)
    {
        serverChannel?.SendPacket(CreateMessage(), player);
    }

    private void OnGetWindSpeed(Vec3d pos, ref Vec3d windSpeed)
    {
        // Treats the incoming X as the wind strength and splits it along the direction; Z must be
        // written first because X is overwritten next. With X = 0.4 and direction (0.6, 0.8), Z
        // becomes 0.32 and X becomes 0.24.
        windSpeed.Z = currentDirection.Y * windSpeed.X;
        windSpeed.X = currentDirection.X * windSpeed.X;
    }

    protected override void OnMessageReceived(WindDirectionMessage message)
    {
        base.OnMessageReceived(message);
    }
}
