/*
 * Drives the cloud drift direction on top of the shared randomizer, with config.Clouds.SyncType
 * choosing the behaviour: 0 is fixed, 1 follows the wind and 2 runs its own random changes. The
 * server only starts new changes under type 2 and sends the sync type along with the shared state.
 * On the client, each received message overwrites the local sync type and, for types 1 or 2,
 * applies the cloud tick patch once, using the Harmony instance handed over by the mod system.
 */
using HarmonyLib;
using PelagusWinds.Config;
using PelagusWinds.Network;
using PelagusWinds.Patches;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace PelagusWinds.Systems;

public class CloudDirectionRandomizer : DirectionRandomizer<CloudDirectionMessage>
{
    private PelagusWindsConfig config;
    private int _clientSyncType = 2;
    /// <summary>
    /// Set in Start, so the static CloudDirection reads the most recently started instance.
    /// </summary>
    private static CloudDirectionRandomizer Instance;
    private bool _cloudPatchApplied;
    private Harmony _harmonyInstance;
    
    public static Vec2f CloudDirection => Instance.GetEffectiveDirection();

    public void SetHarmonyInstance(Harmony harmony) => _harmonyInstance = harmony;

    public override void Start(ICoreAPI api)
    {
        Instance = this;
        base.Start(api);
    }

    public void Initialize(PelagusWindsConfig config) => this.config = config;

    protected override (int, int, int, int) GetTimingConfig() => (
        config.Clouds.StableTimeMin, config.Clouds.StableTimeMax,
        config.Clouds.ChangeTimeMin, config.Clouds.ChangeTimeMax
    );

    protected override Vec2f GetInitialDirection()
    {
        // For type 1 this reads the wind randomizer's current direction, which holds its random
        // start value only after that randomizer's Start has run.
        return config.Clouds.SyncType == 1 ? WindDirectionRandomizer.WindDirection : base.GetInitialDirection();
    }

    protected override bool ShouldUpdate() => config.Clouds.SyncType == 2;

    protected override CloudDirectionMessage CreateMessage()
    {
        var message = PopulateBaseMessage(new CloudDirectionMessage());
        message.syncType = config.Clouds.SyncType;
        return message;
    }

    protected override void RegisterMessageHandlers(IServerNetworkChannel serverChannel, IClientNetworkChannel clientChannel)
    {
        if (serverChannel != null)
            serverChannel.RegisterMessageType(typeof(CloudDirectionMessage));
        
        if (clientChannel != null)
            clientChannel.RegisterMessageType(typeof(CloudDirectionMessage))
                .SetMessageHandler<CloudDirectionMessage>(OnCloudMessageReceived);
    }

    public override void SendToPlayer(IServerPlayer player)
    {
        serverChannel?.SendPacket(CreateMessage(), player);
    }

    public Vec2f GetEffectiveDirection()
    {
        // Type 0 points along +X, types 1 and 2 return the live vectors, and any other value falls
        // back to (0.5, 0.5).
        return config.Clouds.SyncType switch
        {
            0 => new Vec2f(1, 0),
            1 => WindDirectionRandomizer.WindDirection,
            2 => CurrentDirection,
            _ => new Vec2f(0.5f, 0.5f)
        };
    }

    private void OnCloudMessageReceived(CloudDirectionMessage message)
    {
        // The server's sync type replaces the one the client loaded, so later
        // GetEffectiveDirection and ShouldUpdate calls on the client follow the server.
        config.Clouds.SyncType = message.syncType;
        
        if (!_cloudPatchApplied && (message.syncType == 1 || message.syncType == 2) && _harmonyInstance is { })
        {
            CloudRenderer_CloudTick_Transpiler.ApplyCloudTickPatch(_harmonyInstance);
            _cloudPatchApplied = true;
            clientApi?.Logger.Notification($"PelagusWinds: Cloud tick patch applied for syncType {message.syncType}");
        }
        
        OnMessageReceived(message);
    }
}
