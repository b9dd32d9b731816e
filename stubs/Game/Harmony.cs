// Stand-in for the one HarmonyX member the code calls, Harmony.PatchAll(Type), handed on to Lib.Harmony.
using System;
using HarmonyLib;

public static class HarmonyXExtensions
{
    // Applies the patches declared by one [HarmonyPatch] class.
    public static void PatchAll(this Harmony harmony, Type type)
    {
        harmony.CreateClassProcessor(type).Patch();
    }
}
