// Stand-in for Vintage Story (not the game): the cloud renderer, which keeps the clouds' drift and draws nothing.
using System;
using System.Runtime.CompilerServices;
using Vintagestory.API.Config;

namespace Vintagestory.GameContent;

public class CloudRenderer
{
    public Random rand = new();
    public float targetCloudSpeedX;
    public float targetCloudSpeedZ;
    public float cloudSpeedX;
    public float cloudSpeedZ;
    public float cloudOffsetX;
    public float cloudOffsetZ;
    private float newTargetIn;

    /// <summary>Unpatched, the clouds drift along +X by the wind's strength, give or take a random target.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloudTick(float dt)
    {
        newTargetIn -= dt;
        if (newTargetIn <= 0)
        {
            newTargetIn = 30f;
            targetCloudSpeedX = (float)rand.NextDouble() - 0.5f;
            targetCloudSpeedZ = (float)rand.NextDouble() - 0.5f;
        }

        var windSpeed = 3f * MathF.Sqrt(GlobalConstants.CurrentSurfaceWindSpeedClient.X * GlobalConstants.CurrentSurfaceWindSpeedClient.X + GlobalConstants.CurrentSurfaceWindSpeedClient.Z * GlobalConstants.CurrentSurfaceWindSpeedClient.Z);
        cloudSpeedX = cloudSpeedX + (targetCloudSpeedX + windSpeed - cloudSpeedX) * dt;
        cloudSpeedZ = cloudSpeedZ + (targetCloudSpeedZ - cloudSpeedZ) * dt;

        cloudOffsetX += cloudSpeedX * dt;
        cloudOffsetZ += cloudSpeedZ * dt;
    }
}
