// Stand-in for Vintage Story (not the game): a singleplayer game, a server and a client in one process over one data folder.
using System;
using System.IO;
using Newtonsoft.Json;
using Vintagestory.API.Common;

namespace Vintagestory.Host;

public class Singleplayer(string dataFolder) : IDisposable
{
    public readonly ServerCoreAPI Server = new(dataFolder);
    public readonly ClientCoreAPI Client = new(dataFolder);

    /// <summary>Makes a mod system as the game loads a mod: its Info from the modinfo.json beside its assembly.</summary>
    public static T CreateMod<T>() where T : ModSystem, new()
    {
        var modInfoPath = Path.Combine(Path.GetDirectoryName(typeof(T).Assembly.Location)!, "modinfo.json");
        return new T { Mod = new Mod { Info = JsonConvert.DeserializeObject<ModInfo>(File.ReadAllText(modInfoPath)) } };
    }

    /// <summary>One instance of the mod on each side, the server's started first.</summary>
    public void StartMod<T>() where T : ModSystem, new()
    {
        Server.StartMods(CreateMod<T>());
        Client.StartMods(CreateMod<T>());
    }

    public void JoinPlayer() => Server.JoinPlayer(Client);

    public void Tick()
    {
        Server.Tick();
        Client.Tick();
    }

    public void Dispose()
    {
        Client.Dispose();
        Server.Dispose();
    }
}
