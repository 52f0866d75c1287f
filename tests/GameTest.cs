/*
 * Base class for the mod's xunit tests. Each test's constructor creates its own temp folder and
 * game, and Dispose tears them down. A test can write pelagus_winds.json before the mod starts,
 * start the mod on both sides and join the one player, and then tick the game against a stopwatch
 * it started before the mod. It checks each side's wind at the player's position along the way.
 * Dispose also puts back the static game version, because some tests change it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using PelagusWinds.Config;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.Host;
using Xunit;

// Harmony patches and the randomizers' static instances are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelagusWinds.Tests;

/// <summary>A singleplayer game of the stand-in over a fresh data folder, with a base wind of strength 1.</summary>
public abstract class GameTest : IDisposable
{
    protected readonly string DataFolder = Directory.CreateTempSubdirectory("pelaguswinds-").FullName;
    protected readonly Singleplayer Game;
    /// <summary>
    /// GameVersion.LongGameVersion is a static field shared by every test, so the value found at
    /// construction is saved for Dispose to restore.
    /// </summary>
    private readonly string gameVersion = GameVersion.LongGameVersion;

    protected GameTest()
    {
        Game = new Singleplayer(DataFolder);
        Game.Server.WindStrength = Game.Client.WindStrength = 1;
    }

    protected string ConfigPath => Path.Combine(DataFolder, "ModConfig", "pelagus_winds.json");

    /// <summary>
    /// Must run before the mod starts so that its file is found there; it is written unindented,
    /// unlike the defaults that StoreModConfig writes.
    /// </summary>
    protected void WriteConfig(PelagusWindsConfig config)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(config));
    }

    protected void StartAndJoin()
    {
        Game.StartMod<PelagusWindsModSystem>();
        Game.JoinPlayer();
    }

    protected Vec3d ServerWind() => Game.Server.GetWindSpeedAt(Game.Client.PlayerPos);
    protected Vec3d ClientWind() => Game.Client.GetWindSpeedAt(Game.Client.PlayerPos);

    /// <summary>
    /// The target is total seconds on the caller's clock, not time from this call. So calls with
    /// 1.2, then 2.6, then 3.7 mark points on one timeline, each side ticking about every 20 ms
    /// until it is reached.
    /// </summary>
    protected void TickUntil(Stopwatch clock, double seconds)
    {
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            Game.Tick();
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// A Vec2f direction's Y is checked against a world Z, so the direction (x, y) matches a wind
    /// of (x, 0, y).
    /// </summary>
    protected static void AssertDirection(Vec2f expected, double x, double z, double precision = 1e-5)
    {
        Assert.Equal(expected.X, x, precision);
        Assert.Equal(expected.Y, z, precision);
    }

    public void Dispose()
    {
        // Singleplayer.Dispose disposes the client's mods before the server's.
        Game.Dispose();
        GameVersion.LongGameVersion = gameVersion;
        Directory.Delete(DataFolder, true);
    }
}
