// Stand-in for Vintage Story (not the game): the mod-facing API of Vintagestory.API.Common.
using System;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common;

public class ModInfo
{
    public string ModID { get; set; }
}

public class Mod
{
    public ModInfo Info { get; set; }
}

public abstract class ModSystem
{
    public Mod Mod { get; set; }

    public virtual void Start(ICoreAPI api) { }
    public virtual void StartServerSide(Server.ICoreServerAPI api) { }
    public virtual void StartClientSide(Client.ICoreClientAPI api) { }
    public virtual void Dispose() { }
}

public delegate void GetWindSpeedDelegate(Vec3d pos, ref Vec3d windSpeed);

public interface IEventAPI
{
    event GetWindSpeedDelegate OnGetWindSpeed;
    long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval);
    void UnregisterGameTickListener(long listenerId);
}

public interface ICoreAPI
{
    Logger Logger { get; }
    IEventAPI Event { get; }
    T LoadModConfig<T>(string filename);
    void StoreModConfig<T>(T jsonSerializeableData, string filename);
}

/// <summary>
/// The game's logger has more levels than Notification and writes to log files; this one only
/// prints notifications to the console.
/// </summary>
public class Logger(string side)
{
    public void Notification(string message) => Console.WriteLine($"[{side} Notification] {message}");
}
