/*
 * Adds a "windDirection" uniform to every shader program when ShaderProgramBase.Use runs, by
 * rewriting its IL with a Harmony transpiler. The transpiler finds where
 * "perceptionEffectIntensity" is loaded, then the Uniform call that follows it, and inserts a
 * second Uniform call right after that. The value comes from the static
 * WindDirectionRandomizer.WindDirection getter, so it is read on each Use call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using PelagusWinds.Systems;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Client.NoObf;

namespace PelagusWinds.Patches;

[HarmonyPatch(typeof(ShaderProgramBase), "Use")]
public class ShaderProgramBase_Use_Transpiler
{
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        // Convert instructions to a list
        List<CodeInstruction> instructionList = new List<CodeInstruction>(instructions);

        // Get the WindDirection property
        PropertyInfo windDirectionProperty = AccessTools.Property(typeof(WindDirectionRandomizer), nameof(WindDirectionRandomizer.WindDirection));

        // Iterate over the instructions to find where the "perceptionEffectIntensity" uniform is set
        for (int i = 0; i < instructionList.Count - 1; i++)
        {
            if (instructionList[i].opcode == OpCodes.Ldstr && instructionList[i].operand.ToString() == "perceptionEffectIntensity")
            {
                // Find the call to Uniform
                for (int j = i + 1; j < Math.Min(i + 10, instructionList.Count); j++)
                {
                    // The call is matched by its operand's text containing "Uniform", and only
                    // within the nine instructions after the string.
                    if (instructionList[j].opcode == OpCodes.Call && instructionList[j].operand.ToString()?.Contains("Uniform") == true)
                    {
                        // Inject after the call to Uniform
                        int injectIndex = j + 1;
                        // Pushes this, the uniform name and the current Vec2f, then calls the
                        // Uniform(string, Vec2f) overload with them.
                        List<CodeInstruction> newInstructions = new List<CodeInstruction>
                        {
                            new CodeInstruction(OpCodes.Ldarg_0),
                            new CodeInstruction(OpCodes.Ldstr, "windDirection"),
                            new CodeInstruction(OpCodes.Call, windDirectionProperty.GetGetMethod()),
                            new CodeInstruction(OpCodes.Call, typeof(ShaderProgramBase).GetMethod("Uniform", new Type[] { typeof(string), typeof(Vec2f) }))
                        };

                        // Insert the new instructions
                        instructionList.InsertRange(injectIndex, newInstructions);
                        break;
                    }
                }

                // Only the first "perceptionEffectIntensity" string is examined; if no matching
                // call follows it, nothing is inserted.
                break;
            }
        }

        // If no match was found, the instructions are returned unchanged.
        return instructionList;
    }
}
