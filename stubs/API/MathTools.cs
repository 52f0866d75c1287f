// Stand-in for Vintage Story (not the game): the vectors of Vintagestory.API.MathTools that the mod uses.
using System;
using ProtoBuf;

namespace Vintagestory.API.MathTools;

[ProtoContract]
public class Vec2f
{
    [ProtoMember(1)] public float X;
    [ProtoMember(2)] public float Y;

    public Vec2f() { }
    public Vec2f(float x, float y) { X = x; Y = y; }
}

public class Vec2d(double x, double y)
{
    public double X = x;
    public double Y = y;

    public Vec2d Normalize()
    {
        var length = Math.Sqrt(X * X + Y * Y);
        X /= length;
        Y /= length;
        return this;
    }
}

public class Vec3d(double x, double y, double z)
{
    public double X = x;
    public double Y = y;
    public double Z = z;

    /// <summary>
    /// A zero vector gives NaN components here, while the game's Vec3d.Normalize leaves a
    /// zero-length vector as it is.
    /// </summary>
    public Vec3d Normalize()
    {
        var length = Math.Sqrt(X * X + Y * Y + Z * Z);
        X /= length;
        Y /= length;
        Z /= length;
        return this;
    }
}

public class Vec3f(float x, float y, float z)
{
    public float X = x;
    public float Y = y;
    public float Z = z;
}
