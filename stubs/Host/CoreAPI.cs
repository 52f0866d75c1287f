// Stand-in for Vintage Story (not the game): what the server's and the client's API share: mods, config files, logger, wind.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.Host;

public abstract class CoreAPI : ICoreAPI, IDisposable
{
    private readonly string modConfigFolder;
    private readonly List<ModSystem> mods = new();

    public readonly EventAPI Events = new();
    /// <summary>The base wind is (WindStrength, 0, 0) before the OnGetWindSpeed handlers turn it.</summary>
    public double WindStrength = 0.5;

    public Logger Logger { get; }
    IEventAPI ICoreAPI.Event => Events;

    protected CoreAPI(string side, string dataFolder)
    {
        Logger = new Logger(side);
        modConfigFolder = Path.Combine(dataFolder, "ModConfig");
    }

    public T LoadModConfig<T>(string filename)
    {
        var path = Path.Combine(modConfigFolder, filename);
        return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : default;
    }

    public void StoreModConfig<T>(T jsonSerializeableData, string filename)
    {
        Directory.CreateDirectory(modConfigFolder);
        File.WriteAllText(Path.Combine(modConfigFolder, filename), JsonConvert.SerializeObject(jsonSerializeableData, Formatting.Indented));
    }

    public Vec3d GetWindSpeedAt(Vec3d pos) => Events.GetWindSpeed(pos, new Vec3d(WindStrength, 0, 0));

    /// <summary>As the game does: Start on every mod, then the side's own start on every mod.</summary>
    public void StartMods(params ModSystem[] systems)
    {
        mods.AddRange(systems);
        foreach (var mod in systems) mod.Start(this);
        foreach (var mod in systems) StartSide(mod);
        AfterModsStarted();
    }

    protected abstract void StartSide(ModSystem mod);

    protected virtual void AfterModsStarted() { }

    public virtual void Tick() => Events.TickListeners();

    public void Dispose()
    {
        foreach (var mod in mods) mod.Dispose();
        mods.Clear();
    }
}
