// Stand-in for Vintage Story (not the game): the mod-facing API of Vintagestory.API.Client.
using System;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace Vintagestory.API.Client;

public interface IClientNetworkChannel
{
    IClientNetworkChannel RegisterMessageType(Type type);
    IClientNetworkChannel SetMessageHandler<T>(Action<T> handler);
}

public interface IClientNetworkAPI
{
    IClientNetworkChannel RegisterChannel(string channelName);
}

public interface ICoreClientAPI : ICoreAPI
{
    IClientNetworkAPI Network { get; }
}

public enum EnumShaderType
{
    VertexShader,
    FragmentShader
}

/// <summary>The values the game hands to every shader each frame; the stand-in draws nothing and only keeps them.</summary>
public class DefaultShaderUniforms
{
    public float WindSpeed;
    public float WindWaveCounter;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update(float dt)
    {
        WindSpeed = GlobalConstants.CurrentSurfaceWindSpeedClient.X;
        WindWaveCounter += GlobalConstants.CurrentSurfaceWindSpeedClient.X * dt;
    }
}
