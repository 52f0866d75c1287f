// Stand-in for Vintage Story (not the game): the client side of a singleplayer game; its frame keeps the values the game would draw with.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.GameContent;

namespace Vintagestory.Host;

public class ClientCoreAPI : CoreAPI, ICoreClientAPI, IClientNetworkAPI
{
    private readonly Dictionary<string, ClientNetworkChannel> channels = new();
    private readonly Stopwatch frameClock = Stopwatch.StartNew();
    private long lastFrame;

    /// <summary>
    /// The player never moves here, unlike in the game, so every wind query at PlayerPos uses the
    /// same point.
    /// </summary>
    public readonly Vec3d PlayerPos = new(0, 110, 0);
    public readonly DefaultShaderUniforms ShaderUniforms = new();
    public readonly CloudRenderer CloudRenderer = new();
    public readonly ShaderProgramParticlesquad ParticleProgram = new();

    /// <summary>Shader sources are read from the data folder's shaders/.</summary>
    public ClientCoreAPI(string dataFolder) : base("Client", dataFolder)
    {
        ShaderRegistry.ShaderFolder = Path.Combine(dataFolder, "shaders");
    }

    public IClientNetworkAPI Network => this;

    public IClientNetworkChannel RegisterChannel(string channelName) => channels[channelName] = new ClientNetworkChannel();

    public void Receive(string channelName, Type type, byte[] data)
    {
        if (channels.TryGetValue(channelName, out var channel))
            channel.Receive(type, data);
    }

    protected override void StartSide(ModSystem mod) => mod.StartClientSide(this);

    protected override void AfterModsStarted()
    {
        ShaderRegistry.LoadShader(ParticleProgram, EnumShaderType.VertexShader);
        ShaderRegistry.LoadShader(ParticleProgram, EnumShaderType.FragmentShader);
    }

    /// <summary>Runs the tick listeners, then one frame.</summary>
    public override void Tick()
    {
        base.Tick();
        var now = frameClock.ElapsedMilliseconds;
        var dt = (now - lastFrame) / 1000f;
        lastFrame = now;

        var wind = GetWindSpeedAt(PlayerPos);
        GlobalConstants.CurrentSurfaceWindSpeedClient = new Vec3f((float)wind.X, (float)wind.Y, (float)wind.Z);
        ShaderUniforms.Update(dt);
        CloudRenderer.CloudTick(dt);
        ParticleProgram.Use();
    }
}
