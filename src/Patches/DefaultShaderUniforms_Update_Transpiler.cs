using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace PelagusWinds.Patches
{
    /// <summary>
    /// Makes WindSpeed the horizontal wind magnitude instead of CurrentSurfaceWindSpeedClient.X,
    /// and turns every later read of that X into a read of WindSpeed.
    /// </summary>
    [HarmonyPatch(typeof(DefaultShaderUniforms), nameof(DefaultShaderUniforms.Update))]
    public static class DefaultShaderUniforms_Update_Transpiler
    {
        /// <summary>
        /// Example: wind (0.3, 0, 0.4) gives WindSpeed sqrt(0.09 + 0.16) = 0.5 instead of 0.3. The
        /// computed block is prepended, then the method's own this, wind, X, store-WindSpeed
        /// sequences are removed.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Convert instructions to a list
            List<CodeInstruction> instructionList = new List<CodeInstruction>(instructions);

            // Inject the code to update WindSpeed at the start of the method
            FieldInfo windSpeedClientField = AccessTools.Field(typeof(GlobalConstants), "CurrentSurfaceWindSpeedClient");
            FieldInfo windSpeedClientXField = AccessTools.Field(typeof(Vec3f), "X");
            FieldInfo windSpeedClientZField = AccessTools.Field(typeof(Vec3f), "Z");
            FieldInfo windSpeedField = AccessTools.Field(typeof(DefaultShaderUniforms), "WindSpeed");
            // Both loops walk backward, so RemoveRange and in-place swaps never shift an index
            // still to be visited. The prepended block is never removed, because its X load is
            // followed by Conv_R8, not Stfld.
            MethodInfo sqrtMethod = AccessTools.Method(typeof(Math), "Sqrt", new[] { typeof(double) });

            // Create a list of new instructions
            List<CodeInstruction> newInstructions = new List<CodeInstruction>
            {
                // Calculate WindSpeed = sqrt(GlobalConstants.CurrentSurfaceWindSpeedClient.X * GlobalConstants.CurrentSurfaceWindSpeedClient.X + GlobalConstants.CurrentSurfaceWindSpeedClient.Z * GlobalConstants.CurrentSurfaceWindSpeedClient.Z)
                new CodeInstruction(OpCodes.Ldarg_0), // Load the 'this' object
                new CodeInstruction(OpCodes.Ldsfld, windSpeedClientField), // GlobalConstants.CurrentSurfaceWindSpeedClient
                new CodeInstruction(OpCodes.Ldfld, windSpeedClientXField), // X
                new CodeInstruction(OpCodes.Conv_R8),
                new CodeInstruction(OpCodes.Dup),
                new CodeInstruction(OpCodes.Mul),
                new CodeInstruction(OpCodes.Ldsfld, windSpeedClientField), // GlobalConstants.CurrentSurfaceWindSpeedClient
                new CodeInstruction(OpCodes.Ldfld, windSpeedClientZField), // Z
                new CodeInstruction(OpCodes.Conv_R8),
                new CodeInstruction(OpCodes.Dup),
                new CodeInstruction(OpCodes.Mul),
                new CodeInstruction(OpCodes.Add),
                new CodeInstruction(OpCodes.Call, sqrtMethod),
                new CodeInstruction(OpCodes.Conv_R4),
                new CodeInstruction(OpCodes.Stfld, windSpeedField) // Store the result in the correct field
            };

            // Add the new instructions at the beginning of the method
            instructionList.InsertRange(0, newInstructions);

            // Remove the original block of code
            for (int i = instructionList.Count - 2; i >= 0; i--)
            {
                // Check if the current instruction is the start of the original block
                if (instructionList[i].opcode == OpCodes.Ldarg_0 &&
                    i + 4 < instructionList.Count &&
                    instructionList[i + 1].opcode == OpCodes.Ldsfld &&
                    instructionList[i + 1].operand != null &&
                    instructionList[i + 1].operand.Equals(windSpeedClientField) &&
                    instructionList[i + 2].opcode == OpCodes.Ldfld &&
                    instructionList[i + 2].operand != null &&
                    instructionList[i + 2].operand.Equals(windSpeedClientXField) &&
                    instructionList[i + 3].opcode == OpCodes.Stfld &&
                    instructionList[i + 3].operand != null &&
                    instructionList[i + 3].operand.Equals(windSpeedField))
                {
                    // Remove the original block
                    instructionList.RemoveRange(i, 4);
                }
            }

            // Replace any remaining references to GlobalConstants.CurrentSurfaceWindSpeedClient.X with the new WindSpeed field
            for (int i = instructionList.Count - 2; i >= (newInstructions.Count); i--)
            {
                // Check if the current instruction is a reference to GlobalConstants.CurrentSurfaceWindSpeedClient.X
                if (instructionList[i].opcode == OpCodes.Ldsfld &&
                    instructionList[i].operand != null &&
                    instructionList[i].operand.Equals(windSpeedClientField) &&
                    i + 1 < instructionList.Count &&
                    instructionList[i + 1].opcode == OpCodes.Ldfld &&
                    instructionList[i + 1].operand != null &&
                    instructionList[i + 1].operand.Equals(windSpeedClientXField))
                {
                    // Replace the reference with the new WindSpeed field
                    instructionList[i] = new CodeInstruction(OpCodes.Ldarg_0);
                    // Ldarg_0 plus Ldfld WindSpeed pushes one float, just as Ldsfld plus Ldfld X
                    // did, so stack depth is unchanged. The loop stops at newInstructions.Count,
                    // so the prepended computation keeps reading the raw X.
                    instructionList[i + 1] = new CodeInstruction(OpCodes.Ldfld, windSpeedField);
                }
            }

            // Return the modified instructions
            return instructionList;
        }
    }
}
