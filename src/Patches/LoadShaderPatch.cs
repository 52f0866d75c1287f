using System;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.Client.NoObf;

namespace PelagusWinds.Patches
{
    /// <summary>
    /// Postfix on ShaderRegistry.LoadShader, so it rewrites shader source text that the game has
    /// already loaded.
    /// </summary>
    [HarmonyPatch(typeof(ShaderRegistry), "LoadShader")]
    public static class LoadShaderPatch
    {
        /// <summary>
        /// StartsWith("v1.1") also covers every v1.1x version, so only versions other than v1.1x
        /// and v1.20 are patched.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(ShaderProgram program, EnumShaderType shaderType)
        {
            // Check if the game version is 1.20 or earlier
            if (GameVersion.LongGameVersion.StartsWith("v1.1") || GameVersion.LongGameVersion.StartsWith("v1.20"))
            {
                // If it is, return without doing anything
                return;
            }

            // If the shader is a vertex shader and the program is ShaderProgramParticlesquad
            if (shaderType == EnumShaderType.VertexShader && program is ShaderProgramParticlesquad)
            {
                // If the shader code was not loaded, return
                if (program.VertexShader == null || string.IsNullOrEmpty(program.VertexShader.Code)) return;

                // Get the vertex shader code
                string result = program.VertexShader.Code;

                // Swap the attribute locations of the existing inputs
                result = result.Replace("layout (location = 6) in vec4 rgbaLightIn;", "layout (location = 6) in vec4 particleDir;");
                // Each search string contains its own location number, so a line renamed earlier
                // never matches a later Replace. The net result is 6 particleDir, 7 rgbaLightIn, 8
                // rgbaBlockIn. Text that differs even in spacing is left unchanged.
                result = result.Replace("layout (location = 7) in vec4 rgbaBlockIn;", "layout (location = 7) in vec4 rgbaLightIn;");
                result = result.Replace("layout (location = 8) in vec4 particleDir;", "layout (location = 8) in vec4 rgbaBlockIn;");

                // Put back the result into the vertex shader code
                program.VertexShader.Code = result;
            }
        }
    }
}
