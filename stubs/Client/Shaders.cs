// Stand-in for Vintage Story (not the game): shader programs of Vintagestory.Client.NoObf, which keep their sources and uniforms and draw nothing.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace Vintagestory.Client.NoObf;

public class Shader
{
    public string Code;
}

public class ShaderProgramBase
{
    public readonly Dictionary<string, object> Uniforms = new();

    public void Uniform(string uniformName, float value) => Uniforms[uniformName] = value;

    public void Uniform(string uniformName, Vec2f value) => Uniforms[uniformName] = new Vec2f(value.X, value.Y);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Use()
    {
        Uniform("perceptionEffectIntensity", 1f);
    }
}

public class ShaderProgram : ShaderProgramBase
{
    public string PassName;
    public Shader VertexShader;
    public Shader FragmentShader;
}

public class ShaderProgramParticlesquad : ShaderProgram
{
    public ShaderProgramParticlesquad() => PassName = "particlesquad";
}

public static class ShaderRegistry
{
    /// <summary>The folder that holds each program's PassName.vsh and PassName.fsh; the host sets it.</summary>
    public static string ShaderFolder;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool LoadShader(ShaderProgram program, EnumShaderType shaderType)
    {
        var vertex = shaderType == EnumShaderType.VertexShader;
        var path = Path.Combine(ShaderFolder, program.PassName + (vertex ? ".vsh" : ".fsh"));
        if (!File.Exists(path)) return false;

        var shader = new Shader { Code = File.ReadAllText(path) };
        if (vertex) program.VertexShader = shader;
        else program.FragmentShader = shader;
        return true;
    }
}
