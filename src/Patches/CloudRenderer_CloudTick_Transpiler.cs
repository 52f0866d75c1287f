using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using PelagusWinds.Systems;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace PelagusWinds.Patches
{
    /// <summary>
    /// Rewrites CloudTick so cloud target and current speeds follow
    /// CloudDirectionRandomizer.CloudDirection. The target magnitude comes from the renderer's
    /// random source, and the horizontal surface wind strength adds an extra push.
    /// </summary>
    public static class CloudRenderer_CloudTick_Transpiler
    {
        /// <summary>
        /// The same transpiler goes onto CloudRenderer.CloudTick and, when present,
        /// CloudRendererMap.CloudTick. Fields are resolved on whichever type is being patched.
        /// </summary>
        public static void ApplyCloudTickPatch(Harmony harmony)
        {
            // Get the original method
            MethodInfo original = AccessTools.Method(typeof(CloudRenderer), "CloudTick");
            // Create a patch method
            MethodInfo patch = AccessTools.Method(typeof(CloudRenderer_CloudTick_Transpiler), "Transpiler");
            // Apply the patch
            harmony.Patch(original, null, null, new HarmonyMethod(patch));

            // Return if the game version is 1.20 or earlier
            if (GameVersion.LongGameVersion.StartsWith("v1.1") || GameVersion.LongGameVersion.StartsWith("v1.20"))
            {
                // Version strings starting with "v1.1" (which also covers v1.10 to v1.19) or
                // "v1.20" get only the CloudRenderer patch.
                return;
            }

            // Get the CloudRendererMap type
            Type cloudRendererMapType = AccessTools.TypeByName("CloudRendererMap");
            // Check if the CloudRendererMap type exists
            if (cloudRendererMapType == null)
            {
                // TypeByName yields null when no loaded type has that name. The CloudRenderer
                // patch applied above stays in place.
                return;
            }

            // Get the original method
            original = AccessTools.Method(cloudRendererMapType, "CloudTick");
            // Check if the original method exists
            if (original != null)
            {
                // Apply the patch to the CloudRendererMap
                harmony.Patch(original, null, null, new HarmonyMethod(patch));
            }
        }

        /// <summary>
        /// Four passes run in this order: targetCloudSpeedX, targetCloudSpeedZ, cloudSpeedX,
        /// cloudSpeedZ. Each replaces at most its first match, and a pass whose pattern is not
        /// found leaves that assignment as it was. Later replacements read locals written by
        /// earlier ones, so in the method body the blocks must stay in the order X target, Z
        /// target, X speed, Z speed.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator ilGenerator, MethodBase original)
        {
            // Convert instructions to a list
            List<CodeInstruction> instructionList = new List<CodeInstruction>(instructions);

            // Create local variables for calculations
            LocalBuilder lenMul5Var = ilGenerator.DeclareLocal(typeof(float)); // Represents len * 5f
            // These locals carry values between replaced blocks. resultYVar is computed in the
            // cloudSpeedX block and only read in the cloudSpeedZ block.
            LocalBuilder resultXVar = ilGenerator.DeclareLocal(typeof(float)); // Represents newVec.X * len * 3f
            LocalBuilder resultYVar = ilGenerator.DeclareLocal(typeof(float)); // Represents newVec.Y * len * 3f
            LocalBuilder lenMul3Var = ilGenerator.DeclareLocal(typeof(float)); // Represents len * 3f

            // Create a new local variable for Vec2f
            LocalBuilder cloudDirectionVar = ilGenerator.DeclareLocal(typeof(Vec2f));

            // Get the type of the CloudRenderer
            Type cloudRendererType = original.DeclaringType;

            // Get the field information
            FieldInfo randField = AccessTools.Field(cloudRendererType, "rand");
            // Looked up on the declaring type so one transpiler serves both renderer classes. A
            // null here equals no operand, so the pass that needs it changes nothing.
            FieldInfo targetCloudSpeedXField = AccessTools.Field(cloudRendererType, "targetCloudSpeedX");
            FieldInfo targetCloudSpeedZField = AccessTools.Field(cloudRendererType, "targetCloudSpeedZ");
            FieldInfo cloudSpeedXField = AccessTools.Field(cloudRendererType, "cloudSpeedX");
            FieldInfo cloudSpeedZField = AccessTools.Field(cloudRendererType, "cloudSpeedZ");

            // Get the method information
            MethodInfo cloudDirectionGetter = AccessTools.Property(typeof(CloudDirectionRandomizer), "CloudDirection").GetGetMethod();
            // Matched against Callvirt below, since NextDouble is called on the rand instance.
            MethodInfo nextDoubleMethod = AccessTools.Method(typeof(Random), "NextDouble");
            MethodInfo sqrtMethod = AccessTools.Method(typeof(Math), "Sqrt", new[] { typeof(double) });
            FieldInfo windSpeedClientField = AccessTools.Field(typeof(GlobalConstants), "CurrentSurfaceWindSpeedClient");
            FieldInfo windSpeedClientXField = AccessTools.Field(typeof(Vec3f), "X");
            FieldInfo windSpeedClientZField = AccessTools.Field(typeof(Vec3f), "Z");
            // The direction getter is emitted once at method entry and cached in a Vec2f local.
            // All four replaced blocks read X and Y from that local, so they see the same
            // direction within one call.
            FieldInfo xField = AccessTools.Field(typeof(Vec2f), "X");
            FieldInfo yField = AccessTools.Field(typeof(Vec2f), "Y");

            // Create a list of new instructions
            List<CodeInstruction> newInstructions = new List<CodeInstruction>
            {
                // Get the current cloud direction
                new CodeInstruction(OpCodes.Call, cloudDirectionGetter),
                // Store the result in a variable
                new CodeInstruction(OpCodes.Stloc, cloudDirectionVar)
            };

            // Add the new instructions at the beginning of the method
            instructionList.InsertRange(0, newInstructions);

            // Iterate over the method's instructions
            for (int i = 0; i < instructionList.Count - 10; i++)
            {
                // Check if the current instruction is the start of the original calculation for targetCloudSpeedX
                if (instructionList[i].opcode == OpCodes.Ldarg_0 &&
                    instructionList[i + 1].opcode == OpCodes.Ldarg_0 &&
                    instructionList[i + 2].opcode == OpCodes.Ldfld &&
                    instructionList[i + 2].operand?.Equals(randField) == true &&
                    instructionList[i + 3].opcode == OpCodes.Callvirt &&
                    instructionList[i + 3].operand?.Equals(nextDoubleMethod) == true &&
                    instructionList[i + 7].opcode == OpCodes.Stfld &&
                    instructionList[i + 7].operand?.Equals(targetCloudSpeedXField) == true)
                {
                    // Find the end of the original calculation for targetCloudSpeedX
                    int endIndex = -1;
                    // The match already fixed a targetCloudSpeedX store at i+7, so this search
                    // always ends there at the latest. It starts at i+4 to skip the matched load
                    // sequence.
                    for (int j = i + 4; j < instructionList.Count && j < i + 50; j++)
                    {
                        if (instructionList[j].opcode == OpCodes.Stfld &&
                            instructionList[j].operand?.Equals(targetCloudSpeedXField) == true)
                        {
                            endIndex = j;
                            break;
                        }
                    }

                    // Check if the endIndex is found
                    if (endIndex != -1)
                    {
                        // Replace the calculation with a new calculation
                        List<CodeInstruction> newCalculation = new List<CodeInstruction>
                        {
                            new CodeInstruction(OpCodes.Ldarg_0),
                            new CodeInstruction(OpCodes.Ldfld, randField),
                            new CodeInstruction(OpCodes.Callvirt, nextDoubleMethod),
                            new CodeInstruction(OpCodes.Conv_R4),
                            new CodeInstruction(OpCodes.Ldc_R4, 5f),
                            new CodeInstruction(OpCodes.Mul),
                            new CodeInstruction(OpCodes.Stloc, lenMul5Var),
                            new CodeInstruction(OpCodes.Ldarg_0), // Load the 'this' object
                            // Load the stored cloud direction
                            new CodeInstruction(OpCodes.Ldloc, cloudDirectionVar),
                            new CodeInstruction(OpCodes.Ldfld, xField), // X
                            new CodeInstruction(OpCodes.Ldloc, lenMul5Var),
                            new CodeInstruction(OpCodes.Mul),
                            new CodeInstruction(OpCodes.Stfld, targetCloudSpeedXField) // Store in targetCloudSpeedX
                        };

                        // Ensure correct labeling of the new calculation
                        newCalculation[0].labels.AddRange(instructionList[i].labels);

                        // Remove the original calculation and replace it with the new calculation
                        instructionList.RemoveRange(i, endIndex - i + 1);
                        // Net effect: targetCloudSpeedX = dir.X * lenMul5, where lenMul5 =
                        // NextDouble() * 5, from 0 up to 5. Example: NextDouble 0.4 gives lenMul5
                        // 2, and dir.X 0.6 then gives 1.2. Labels on the removed first instruction
                        // were moved to the new first one, so branches to it still land.
                        instructionList.InsertRange(i, newCalculation);

                        // Exit the loop after the calculation is replaced
                        break;
                    }
                }
            }

            // Iterate over the method's instructions
            for (int i = 0; i < instructionList.Count - 10; i++)
            {
                // Check if the current instruction is the start of the original calculation for targetCloudSpeedZ
                if (instructionList[i].opcode == OpCodes.Ldarg_0 &&
                    instructionList[i + 1].opcode == OpCodes.Ldarg_0 &&
                    instructionList[i + 2].opcode == OpCodes.Ldfld &&
                    instructionList[i + 2].operand?.Equals(randField) == true &&
                    instructionList[i + 3].opcode == OpCodes.Callvirt &&
                    instructionList[i + 3].operand?.Equals(nextDoubleMethod) == true &&
                    instructionList[i + 7].opcode == OpCodes.Stfld &&
                    instructionList[i + 7].operand?.Equals(targetCloudSpeedZField) == true)
                {
                    // Find the end of the original calculation for targetCloudSpeedZ
                    int endIndex = -1;
                    // Same search as for X, bounded by the targetCloudSpeedZ store already matched
                    // at i+7.
                    for (int j = i + 4; j < instructionList.Count && j < i + 50; j++)
                    {
                        if (instructionList[j].opcode == OpCodes.Stfld &&
                            instructionList[j].operand?.Equals(targetCloudSpeedZField) == true)
                        {
                            endIndex = j;
                            break;
                        }
                    }

                    // Check if the endIndex is found
                    if (endIndex != -1)
                    {
                        // Replace the calculation with a new calculation
                        List<CodeInstruction> newCalculation = new List<CodeInstruction>
                        {
                            new CodeInstruction(OpCodes.Ldarg_0), // Load the 'this' object
                            // Load the stored cloud direction
                            new CodeInstruction(OpCodes.Ldloc, cloudDirectionVar),
                            new CodeInstruction(OpCodes.Ldfld, yField), // Y
                            new CodeInstruction(OpCodes.Ldloc, lenMul5Var),
                            new CodeInstruction(OpCodes.Mul),
                            new CodeInstruction(OpCodes.Stfld, targetCloudSpeedZField) // Store in targetCloudSpeedZ
                        };

                        // Ensure correct labeling of the new calculation
                        newCalculation[0].labels.AddRange(instructionList[i].labels);

                        // Remove the original calculation and replace it with the new calculation
                        instructionList.RemoveRange(i, endIndex - i + 1);
                        // This reuses lenMul5Var from the X block and makes no new random draw.
                        // Both targets therefore share one magnitude, and the target vector points
                        // along the cached direction. Example: direction (0.6, 0.8) with lenMul5 2
                        // gives targets (1.2, 1.6).
                        instructionList.InsertRange(i, newCalculation);

                        // Exit the loop after the calculation is replaced
                        break;
                    }
                }
            }

            // Iterate over the method's instructions
            for (int i = 0; i < instructionList.Count - 20; i++)
            {
                // Check if the current instruction is the start of the original calculation for cloudSpeedX more comprehensively
                if (instructionList[i].opcode == OpCodes.Ldc_R4 &&
                    instructionList[i].operand?.Equals(3f) == true &&
                    i + 14 < instructionList.Count &&
                    instructionList[i + 14].opcode == OpCodes.Stloc_0)
                {
                    // Look for the cloudSpeedX assignment
                    int endIndex = -1;
                    // The pattern is a float 3 constant whose 14th following instruction stores
                    // local 0. Everything from that constant up to the first cloudSpeedX store
                    // within 100 instructions is removed. Equals(3f) matches only a boxed float,
                    // not a double 3.
                    for (int j = i + 1; j < instructionList.Count && j < i + 100; j++)
                    {
                        if (instructionList[j].opcode == OpCodes.Stfld &&
                            instructionList[j].operand?.Equals(cloudSpeedXField) == true)
                        {
                            endIndex = j;
                            break;
                        }
                    }

                    // Check if the endIndex is found
                    if (endIndex != -1)
                    {
                        // Replace the calculation with a new calculation
                        List<CodeInstruction> newCalculation = new List<CodeInstruction>
                        {
                            // Calculate len = 3f * sqrt(GlobalConstants.CurrentSurfaceWindSpeedClient.X * GlobalConstants.CurrentSurfaceWindSpeedClient.X + GlobalConstants.CurrentSurfaceWindSpeedClient.Z * GlobalConstants.CurrentSurfaceWindSpeedClient.Z)
                            new CodeInstruction(OpCodes.Ldc_R4, 3f),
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
                            new CodeInstruction(OpCodes.Mul),
                            new CodeInstruction(OpCodes.Stloc, lenMul3Var),

                            // Load the stored cloud direction
                            new CodeInstruction(OpCodes.Ldloc, cloudDirectionVar),

                            // Calculate newVec.X * len
                            new CodeInstruction(OpCodes.Ldfld, xField), // newVec.X
                            new CodeInstruction(OpCodes.Ldloc, lenMul3Var),
                            new CodeInstruction(OpCodes.Mul),
                            new CodeInstruction(OpCodes.Stloc, resultXVar),

                            // Calculate newVec.Y * len
                            new CodeInstruction(OpCodes.Ldloc, cloudDirectionVar),
                            new CodeInstruction(OpCodes.Ldfld, yField), // newVec.Y
                            new CodeInstruction(OpCodes.Ldloc, lenMul3Var),
                            new CodeInstruction(OpCodes.Mul),
                            new CodeInstruction(OpCodes.Stloc, resultYVar),

                            // Assign to cloudSpeedX: cloudSpeedX += (targetCloudSpeedX + resultX - cloudSpeedX) * dt
                            new CodeInstruction(OpCodes.Ldarg_0),
                            new CodeInstruction(OpCodes.Ldarg_0), // Load instance again for stfld
                            new CodeInstruction(OpCodes.Ldfld, cloudSpeedXField),
                            new CodeInstruction(OpCodes.Ldarg_0),
                            new CodeInstruction(OpCodes.Ldfld, targetCloudSpeedXField),
                            new CodeInstruction(OpCodes.Ldloc, resultXVar),
                            new CodeInstruction(OpCodes.Add),
                            new CodeInstruction(OpCodes.Ldarg_0),
                            new CodeInstruction(OpCodes.Ldfld, cloudSpeedXField),
                            new CodeInstruction(OpCodes.Sub),
                            new CodeInstruction(OpCodes.Ldarg_1),
                            new CodeInstruction(OpCodes.Mul),
                            new CodeInstruction(OpCodes.Add),
                            new CodeInstruction(OpCodes.Stfld, cloudSpeedXField),
                            new CodeInstruction(OpCodes.Ldarg_0),
                            new CodeInstruction(OpCodes.Ldarg_0),
                            new CodeInstruction(OpCodes.Ldfld, cloudSpeedXField),
                            new CodeInstruction(OpCodes.Ldarg_0),
                            new CodeInstruction(OpCodes.Ldfld, targetCloudSpeedXField),
                            new CodeInstruction(OpCodes.Ldloc, resultXVar),
                            new CodeInstruction(OpCodes.Add),
                            new CodeInstruction(OpCodes.Ldarg_0),
                            new CodeInstruction(OpCodes.Ldfld, cloudSpeedXField),
                            new CodeInstruction(OpCodes.Sub),
                            new CodeInstruction(OpCodes.Ldarg_1),
                            new CodeInstruction(OpCodes.Mul),
                            new CodeInstruction(OpCodes.Add),
                            new CodeInstruction(OpCodes.Stfld, cloudSpeedXField)
                        };

                        // Ensure correct labeling of the new calculation
                        newCalculation[0].labels.AddRange(instructionList[i].labels);

                        // Remove the original calculation and replace it with the new calculation
                        instructionList.RemoveRange(i, endIndex - i + 1);
                        // lenMul3 = 3 * sqrt(windX² + windZ²), computed in double. Example: wind
                        // (0.3, 0, 0.4) gives sqrt(0.25) = 0.5, so lenMul3 is 1.5; direction (0.6,
                        // 0.8) then gives resultX 0.9 and resultY 1.2. The update is cloudSpeedX
                        // += (targetCloudSpeedX + resultX - cloudSpeedX) * arg1, with arg1 the
                        // method's first parameter. From 1, with target 1.2, resultX 0.9 and arg1
                        // 0.1: 1 + (2.1 - 1) * 0.1 = 1.11.
                        instructionList.InsertRange(i, newCalculation);

                        // Exit the loop after the calculation is replaced
                        break;
                    }
                }
            }

            // Iterate over the method's instructions
            for (int i = 0; i < instructionList.Count - 15; i++)
            {
                // Check if the current instruction is the start of the original calculation for cloudSpeedZ
                if (instructionList[i].opcode == OpCodes.Ldarg_0 &&
                    instructionList[i + 1].opcode == OpCodes.Ldarg_0 &&
                    instructionList[i + 2].opcode == OpCodes.Ldfld &&
                    instructionList[i + 2].operand?.Equals(cloudSpeedZField) == true)
                {
                    // Find the end of the original calculation for cloudSpeedZ
                    int endIndex = -1;
                    // This pattern is looser than the others: it takes the first this, this, ldfld
                    // cloudSpeedZ sequence left after the earlier rewrites. The rewritten
                    // cloudSpeedX block loads cloudSpeedX, not Z, so it cannot match here.
                    for (int j = i + 3; j < instructionList.Count && j < i + 50; j++)
                    {
                        if (instructionList[j].opcode == OpCodes.Stfld &&
                            instructionList[j].operand?.Equals(cloudSpeedZField) == true)
                        {
                            endIndex = j;
                            break;
                        }
                    }

                    // Check if the endIndex is found
                    if (endIndex != -1)
                    {
                        // Replace the calculation with a new calculation
                        List<CodeInstruction> newCalculation = new List<CodeInstruction>
                        {
                            // Assign to cloudSpeedZ: cloudSpeedZ += (targetCloudSpeedZ + resultY - cloudSpeedZ) * dt
                            new CodeInstruction(OpCodes.Ldarg_0),
                            new CodeInstruction(OpCodes.Ldarg_0), // Load instance again for stfld
                            new CodeInstruction(OpCodes.Ldfld, cloudSpeedZField),
                            new CodeInstruction(OpCodes.Ldarg_0),
                            new CodeInstruction(OpCodes.Ldfld, targetCloudSpeedZField),
                            new CodeInstruction(OpCodes.Ldloc, resultYVar),
                            new CodeInstruction(OpCodes.Add),
                            new CodeInstruction(OpCodes.Ldarg_0),
                            new CodeInstruction(OpCodes.Ldfld, cloudSpeedZField),
                            new CodeInstruction(OpCodes.Sub),
                            new CodeInstruction(OpCodes.Ldarg_1),
                            new CodeInstruction(OpCodes.Mul),
                            new CodeInstruction(OpCodes.Add),
                            new CodeInstruction(OpCodes.Stfld, cloudSpeedZField)
                        };

                        // Ensure correct labeling of the new calculation
                        newCalculation[0].labels.AddRange(instructionList[i].labels);

                        // Remove the original calculation and replace it with the new calculation
                        instructionList.RemoveRange(i, endIndex - i + 1);
                        // cloudSpeedZ eases toward targetCloudSpeedZ + resultY at rate arg1.
                        // Example: cloudSpeedZ 1, target 1.6, resultY 1.2 and arg1 0.1 give 1 +
                        // (2.8 - 1) * 0.1 = 1.18.
                        instructionList.InsertRange(i, newCalculation);

                        // Exit the loop after the calculation is replaced
                        break;
                    }
                }
            }

            // Return the modified instructions
            return instructionList;
        }
    }
}
