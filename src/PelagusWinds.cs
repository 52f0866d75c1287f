/*
 * Wires two direction randomizers, one for wind and one for clouds, into the game's mod lifecycle.
 * Start loads the config and hands it to both before their Start runs, because each reads its
 * timing and sync settings from it. The wind randomizer starts first, since the cloud one may copy
 * the wind direction as its initial value. Each side then registers one channel that both
 * randomizers share, the server pushes state to joining players, and the client applies Harmony
 * patches once.
 */
using System;
using System.Numerics;
using HarmonyLib;
using PelagusWinds.Config;
using PelagusWinds.Systems;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace PelagusWinds;

public class PelagusWindsModSystem : ModSystem
{
    private readonly WindDirectionRandomizer windDirectionRandomizer = new();
    private readonly CloudDirectionRandomizer cloudDirectionRandomizer = new();
    
    private Harmony _harmony;
    private const string configFilename = "pelagus_winds.json";
    
    /// <summary>
    /// Initializes the Pelagus-Winds mod.
    /// </summary>
    public override void Start(ICoreAPI api)
    {
        var configManager = new ConfigurationManager<PelagusWindsConfig>(api, configFilename);
        var config = configManager.LoadConfiguration();
        
        windDirectionRandomizer.Initialize(config);
        cloudDirectionRandomizer.Initialize(config);
        
        windDirectionRandomizer.Start(api);
        cloudDirectionRandomizer.Start(api);
        
        api.Logger.Notification("Version Pelagus - 1.20.12 || " + Vintagestory.API.Config.GameVersion.LongGameVersion);
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        // The same channel name is registered on the client, and each randomizer registers its own
        // message type on it.
        var serverChannel = api.Network.RegisterChannel("pelaguswinds");
        
        windDirectionRandomizer.StartServerSide(api, serverChannel);
        cloudDirectionRandomizer.StartServerSide(api, serverChannel);

        // Sends each joining player the current wind and cloud state, so its interpolation starts
        // from the server's vectors.
        api.Event.PlayerJoin += OnPlayerJoined;
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        var clientChannel = api.Network.RegisterChannel("pelaguswinds");
        
        windDirectionRandomizer.StartClientSide(api, clientChannel);
        cloudDirectionRandomizer.StartClientSide(api, clientChannel);

        // When patches under this mod ID already exist, _harmony stays null, so the cloud
        // randomizer gets no instance for its tick patch and Dispose skips unpatching.
        if (Harmony.HasAnyPatches(Mod.Info.ModID)) return; // Return if patches already exist
        
        _harmony = new Harmony(Mod.Info.ModID);
        cloudDirectionRandomizer.SetHarmonyInstance(_harmony);
        _harmony.PatchAll();
    }

    private void OnPlayerJoined(IServerPlayer byPlayer)
    {
        windDirectionRandomizer.SendToPlayer(byPlayer);
        cloudDirectionRandomizer.SendToPlayer(byPlayer);
    }

    public override void Dispose()
    {
        base.Dispose();
        
        if (_harmony is not { })
            return;
        
        if (!Harmony.HasAnyPatches(Mod.Info.ModID))
            return;

        _harmony.UnpatchAll(_harmony.Id);
    }
}
