using System.IO;
using PelagusWinds.Config;
using PelagusWinds.Systems;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.GameContent;
using Xunit;

namespace PelagusWinds.Tests;

public class PatchTests : GameTest
{
    /// <summary>
    /// Turned is Layout with particleDir moved from location 8 to 6 and the other two lines each
    /// shifted down by one.
    /// </summary>
    private const string Layout = "layout (location = 6) in vec4 rgbaLightIn;\nlayout (location = 7) in vec4 rgbaBlockIn;\nlayout (location = 8) in vec4 particleDir;\n";
    private const string Turned = "layout (location = 6) in vec4 particleDir;\nlayout (location = 7) in vec4 rgbaLightIn;\nlayout (location = 8) in vec4 rgbaBlockIn;\n";

    public PatchTests()
    {
        // Hence the 6 below for clouds (3 × 2) and the 2 for WindSpeed.
        Game.Client.WindStrength = 2;
        var shaders = Directory.CreateDirectory(Path.Combine(DataFolder, "shaders")).FullName;
        File.WriteAllText(Path.Combine(shaders, "particlesquad.vsh"), Layout);
        File.WriteAllText(Path.Combine(shaders, "particlesquad.fsh"), Layout);
    }

    /// <summary>A frame sets the wind at the player; then a new renderer's clouds ease until they settle.</summary>
    private CloudRenderer DriftClouds()
    {
        // The tick sets CurrentSurfaceWindSpeedClient, which the CloudTick calls below read.
        Game.Tick();
        // A fresh renderer picks its random target on the first call, because newTargetIn starts
        // at 0. Its 20 × 0.5 s = 10 s stays under the 30 s before a new target.
        var renderer = new CloudRenderer();
        // Each step moves a speed halfway to its goal (speed += (goal − speed) × 0.5), so after 20
        // steps the gap is 2^-20 of the start, about 1e-6, well inside three places.
        for (var i = 0; i < 20; i++)
            renderer.CloudTick(0.5f);
        return renderer;
    }

    /// <summary>As the game moves them: random targets within half a unit, and X three times the wind's strength beyond its target.</summary>
    private static void AssertCloudsAsTheGameMovesThem(CloudRenderer renderer)
    {
        // The unpatched target is NextDouble() − 0.5, so it lies in [−0.5, 0.5). Its goal for X is
        // target + 3 × |wind| = target + 6 at strength 2, and for Z just the target.
        Assert.InRange(renderer.targetCloudSpeedZ, -0.5f, 0.5f);
        Assert.NotEqual(0, renderer.targetCloudSpeedZ);
        Assert.Equal(renderer.targetCloudSpeedX + 6, renderer.cloudSpeedX, 3);
        Assert.Equal(renderer.targetCloudSpeedZ, renderer.cloudSpeedZ, 3);
    }

    [Fact]
    public void CloudsDriftAlongTheCloudDirectionByThreeTimesTheWindsStrength()
    {
        StartAndJoin();
        var renderer = DriftClouds();

        var direction = CloudDirectionRandomizer.CloudDirection;
        // The target speed must be parallel to the cloud direction (their cross product is zero),
        // and the speed beyond the target must be the direction times 6.
        Assert.Equal(renderer.targetCloudSpeedX * direction.Y, renderer.targetCloudSpeedZ * direction.X, 4);
        Assert.Equal(direction.X * 6, renderer.cloudSpeedX - renderer.targetCloudSpeedX, 3);
        Assert.Equal(direction.Y * 6, renderer.cloudSpeedZ - renderer.targetCloudSpeedZ, 3);
    }

    [Fact]
    public void WithSyncType0TheCloudsMoveAsTheGameMovesThem()
    {
        // SyncType 0 must leave the unpatched drift described by AssertCloudsAsTheGameMovesThem.
        WriteConfig(new PelagusWindsConfig { Clouds = { SyncType = 0 } });
        StartAndJoin();

        AssertCloudsAsTheGameMovesThem(DriftClouds());
    }

    [Fact]
    public void ShadersGetTheWindsHorizontalStrength()
    {
        StartAndJoin();
        Game.Tick();

        // WindSpeed is the wind's horizontal length, 2. A new DefaultShaderUniforms updated with
        // dt 0.5 must reach a WindWaveCounter of 2 × 0.5 = 1, using the wind the tick left in
        // GlobalConstants.
        Assert.Equal(2, Game.Client.ShaderUniforms.WindSpeed, 5);
        var uniforms = new DefaultShaderUniforms();
        uniforms.Update(0.5f);
        Assert.Equal(1, uniforms.WindWaveCounter, 5);
    }

    [Fact]
    public void ShadersGetTheWindsDirection()
    {
        StartAndJoin();
        Game.Tick();

        var uniforms = Game.Client.ParticleProgram.Uniforms;
        // Use still sets perceptionEffectIntensity, so windDirection is added alongside it, and it
        // must equal the client's WindDirection.
        Assert.Equal(1f, uniforms["perceptionEffectIntensity"]);
        var windDirection = (Vec2f)uniforms["windDirection"];
        AssertDirection(WindDirectionRandomizer.WindDirection, windDirection.X, windDirection.Y);
    }

    [Fact]
    public void OnlyTheParticleVertexShadersLayoutIsTurnedAndOnlyAfterV120()
    {
        // No player joins: the client loads its shaders right after its mods start, so the turned
        // layout comes from the mod's own direction alone.
        Game.StartMod<PelagusWindsModSystem>();

        Assert.Equal(Turned, Game.Client.ParticleProgram.VertexShader.Code);
        Assert.Equal(Layout, Game.Client.ParticleProgram.FragmentShader.Code);
        // Only the particle vertex shader is turned: the fragment shader keeps its layout, and so
        // does a plain ShaderProgram with the same PassName. A missing file gives false and leaves
        // VertexShader null.
        var other = new ShaderProgram { PassName = "particlesquad" };
        Assert.True(ShaderRegistry.LoadShader(other, EnumShaderType.VertexShader));
        Assert.Equal(Layout, other.VertexShader.Code);
        var missing = new ShaderProgramParticlesquad { PassName = "missing" };
        Assert.False(ShaderRegistry.LoadShader(missing, EnumShaderType.VertexShader));
        Assert.Null(missing.VertexShader);

        // GameTest.Dispose restores this static version; with v1.20.12 the layout must stay as
        // written.
        GameVersion.LongGameVersion = "v1.20.12";
        var onV120 = new ShaderProgramParticlesquad();
        ShaderRegistry.LoadShader(onV120, EnumShaderType.VertexShader);
        Assert.Equal(Layout, onV120.VertexShader.Code);
    }

    [Fact]
    public void AfterTheClientsDisposeThePatchedMethodsBehaveAsUnpatched()
    {
        StartAndJoin();
        // The first test-level Dispose removes the patches; GameTest.Dispose later calls it again
        // to no effect.
        Game.Dispose();

        AssertCloudsAsTheGameMovesThem(DriftClouds());
        var uniforms = new DefaultShaderUniforms();
        // Unpatched, WindSpeed is just the X component of the wind from DriftClouds' tick, not the
        // horizontal length.
        uniforms.Update(1f);
        Assert.Equal(GlobalConstants.CurrentSurfaceWindSpeedClient.X, uniforms.WindSpeed);
        var program = new ShaderProgramParticlesquad();
        program.Use();
        // After the dispose, Use sets only perceptionEffectIntensity.
        Assert.False(program.Uniforms.ContainsKey("windDirection"));
        ShaderRegistry.LoadShader(program, EnumShaderType.VertexShader);
        Assert.Equal(Layout, program.VertexShader.Code);
    }
}
