// Stand-in for HarmonyX's Harmony.PatchAll(Type), the one call the plug-in makes that the real
// Lib.Harmony package lacks; it hands on to Lib.Harmony's class processor.
using System;

namespace HarmonyLib;

public static class HarmonyExtensions {
    /// <summary>Applies the patches declared in one class.</summary>
    public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
}
