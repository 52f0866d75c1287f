// Stand-in for Vintage Story (not the game): the globals of Vintagestory.API.Config that the mod reads.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Config;

public static class GameVersion
{
    /// <summary>The version the host claims to be; set it to try another.</summary>
    public static string LongGameVersion = "v1.21.0";
}

public static class GlobalConstants
{
    /// <summary>The wind at the player, set by the client each frame.</summary>
    public static Vec3f CurrentSurfaceWindSpeedClient = new(0, 0, 0);
}
