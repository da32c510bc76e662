/*
 * Stand-in for the two HarmonyX calls that Lib.Harmony lacks: PatchAll(Type) and UnpatchSelf(),
 * handed on to Lib.Harmony.
 */
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
