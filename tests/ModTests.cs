using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelagusWinds.Config;
using PelagusWinds.Systems;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.Host;
using Xunit;

namespace PelagusWinds.Tests;

public class ModTests : GameTest
{
    /// <summary>
    /// Empty prefix that the last test patches in under another Harmony id, to show that unpatching
    /// this mod leaves other mods' patches in place.
    /// </summary>
    private static void OtherModsPrefix() { }

    /// <summary>
    /// Horizontal distance only, ignoring Y: from (1, 0, 0) to (0, 5, 1) it gives sqrt(1 + 1) ≈
    /// 1.414.
    /// </summary>
    private static double Distance(Vec3d a, Vec3d b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));

    [Fact]
    public void FirstStartWritesTheDefaultsAndAnEditedFilesTimingsAreUsed()
    {
        // A first game over the still-empty folder, disposed at once, so that the defaults file
        // exists and the second game below reads an edited copy of it.
        using (var first = new Singleplayer(DataFolder))
            first.StartMod<PelagusWindsModSystem>();
        Assert.Equal(JsonConvert.SerializeObject(new PelagusWindsConfig(), Formatting.Indented), File.ReadAllText(ConfigPath));

        var edited = JObject.Parse(File.ReadAllText(ConfigPath));
        // With StableTimeMin and StableTimeMax both 0, the wind may turn at once, so the client's
        // X must differ from its start within half a second.
        edited["Wind"]!["StableTimeMin"] = edited["Wind"]!["StableTimeMax"] = 0;
        File.WriteAllText(ConfigPath, edited.ToString());
        var clock = Stopwatch.StartNew();
        StartAndJoin();
        var before = ClientWind();
        TickUntil(clock, 0.5);

        Assert.NotEqual(before.X, ClientWind().X);
    }

    [Fact]
    public void ServerTurnsTheWindAfterItsStableTimeAndTheClientTurnsWithIt()
    {
        // Stable 2 s, then a 1 s turn: at 1.2 s the wind is unchanged, at 2.6 s it is turning on
        // both sides, and by 3.7 s (2 + 1 plus margin) the turn is over.
        WriteConfig(new PelagusWindsConfig { Wind = { StableTimeMin = 2, StableTimeMax = 2, ChangeTimeMin = 1, ChangeTimeMax = 1 } });
        var clock = Stopwatch.StartNew();
        StartAndJoin();
        var before = ClientWind();

        TickUntil(clock, 1.2);
        Assert.Equal(before.X, ServerWind().X);
        // Counted during the stable phase; the end of the test requires the client to hold exactly
        // one tick listener fewer once the turn is done.
        var listeners = Game.Client.Events.ListenerCount;

        TickUntil(clock, 2.6);
        Assert.NotEqual(before.X, ServerWind().X);
        Assert.NotEqual(before.X, ClientWind().X);

        // Each side ends its turn on its own last tick, within a tenth of the change time of the other.
        TickUntil(clock, 3.7);
        var after = ServerWind();
        // After the turn the wind still has length 1, the base strength, to five places: it is
        // turned, not scaled.
        Assert.Equal(1, Distance(after, new(0, 0, 0)), 5);
        // The two sides may differ by up to a quarter of how far the server's wind moved during
        // the turn.
        Assert.InRange(Distance(after, ClientWind()), 0, 0.25 * Distance(after, before));
        Assert.Equal(listeners - 1, Game.Client.Events.ListenerCount);
    }

    [Fact]
    public void WindQueriesTurnTheBaseWindIntoEachSidesDirection()
    {
        // With strength 2, the client's wind halved must be the unit WindDirection. The server's
        // wind is only checked to keep length 2.
        Game.Server.WindStrength = Game.Client.WindStrength = 2;
        StartAndJoin();

        var client = ClientWind();
        AssertDirection(WindDirectionRandomizer.WindDirection, client.X / 2, client.Z / 2);
        Assert.Equal(0, client.Y);
        var server = ServerWind();
        Assert.Equal(2, Math.Sqrt(server.X * server.X + server.Z * server.Z), 5);
    }

    [Fact]
    public void AJoiningPlayersClientGetsTheWindAndCloudStateAtOnce()
    {
        // Started with no player, so the client first has a wind and cloud direction of its own;
        // joining alone, with no tick, must replace both with the server's.
        Game.StartMod<PelagusWindsModSystem>();
        var ownWind = ClientWind();
        var ownClouds = CloudDirectionRandomizer.CloudDirection.X;

        Game.JoinPlayer();

        Assert.NotEqual(ownWind.X, ClientWind().X);
        Assert.Equal(ServerWind().X, ClientWind().X);
        Assert.Equal(ServerWind().Z, ClientWind().Z);
        Assert.NotEqual(ownClouds, CloudDirectionRandomizer.CloudDirection.X);
    }

    [Fact]
    public void TheClientTakesTheServersSyncTypeAndItsCloudsGoEastOrWithTheWind()
    {
        // The server reads SyncType 1, then the file is rewritten so that the client reads 0 and
        // its clouds point east, (1, 0). After joining, the client takes the server's 1, and its
        // CloudDirection becomes the very object WindDirection refers to.
        WriteConfig(new PelagusWindsConfig { Clouds = { SyncType = 1 } });
        Game.Server.StartMods(Singleplayer.CreateMod<PelagusWindsModSystem>());
        WriteConfig(new PelagusWindsConfig { Clouds = { SyncType = 0 } });
        Game.Client.StartMods(Singleplayer.CreateMod<PelagusWindsModSystem>());
        AssertDirection(new(1, 0), CloudDirectionRandomizer.CloudDirection.X, CloudDirectionRandomizer.CloudDirection.Y);

        Game.JoinPlayer();

        Assert.Same(WindDirectionRandomizer.WindDirection, CloudDirectionRandomizer.CloudDirection);
    }

    [Fact]
    public void WithSyncType2TheServerTurnsTheCloudsOnTheirOwnTimings()
    {
        // Cloud stable time 0 lets the clouds turn at once, while the wind keeps its default
        // stable time of 180 to 600 s, so within 0.6 s only the clouds change.
        WriteConfig(new PelagusWindsConfig { Clouds = { StableTimeMin = 0, StableTimeMax = 0, ChangeTimeMin = 1, ChangeTimeMax = 1 } });
        var clock = Stopwatch.StartNew();
        StartAndJoin();
        var wind = ClientWind();
        var clouds = CloudDirectionRandomizer.CloudDirection.X;

        TickUntil(clock, 0.6);

        Assert.NotEqual(clouds, CloudDirectionRandomizer.CloudDirection.X);
        Assert.Equal(wind.X, ClientWind().X);
    }

    [Fact]
    public void StartLogsTheVersionAndTheClientPatchesOnceUntilDisposed()
    {
        // The stub logger writes to Console, so stdout is captured to find the version line, then
        // restored even if starting throws.
        var log = new StringWriter();
        var stdout = Console.Out;
        Console.SetOut(log);
        try
        {
            StartAndJoin();
            // A second client start, after which exactly one transpiler owned by pelaguswinds must
            // be on DefaultShaderUniforms.Update.
            Game.Client.StartMods(Singleplayer.CreateMod<PelagusWindsModSystem>());
        }
        finally
        {
            Console.SetOut(stdout);
        }

        Assert.Contains("Version Pelagus - 1.20.12 || " + GameVersion.LongGameVersion, log.ToString());
        var update = AccessTools.Method(typeof(DefaultShaderUniforms), nameof(DefaultShaderUniforms.Update));
        Assert.Equal(["pelaguswinds"], Harmony.GetPatchInfo(update).Transpilers.Select(patch => patch.owner));
        var otherMod = new Harmony("othermod");
        otherMod.Patch(update, prefix: new HarmonyMethod(typeof(ModTests), nameof(OtherModsPrefix)));

        // Disposing the game disposes the client mod, which must remove every pelaguswinds patch
        // but not othermod's. The test removes that one itself so that later tests start
        // unpatched. GameTest.Dispose then calls Game.Dispose again, which does nothing because
        // the mod lists are already cleared.
        Game.Dispose();

        Assert.False(Harmony.HasAnyPatches("pelaguswinds"));
        Assert.True(Harmony.HasAnyPatches("othermod"));
        otherMod.UnpatchAll(otherMod.Id);
    }
}
