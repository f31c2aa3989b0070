// Stand-in for HarmonyX's PatchAll(Type), the one overload that the Harmony shipped with BepInEx has and
// Lib.Harmony lacks. Everything else of Harmony is the real Lib.Harmony package.
using System;

namespace HarmonyLib;

public static class HarmonyXExtensions
{
    /// <summary>Applies the patches declared on one annotated class.</summary>
    public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
}
