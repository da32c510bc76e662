/*
 * Carries the active contract inside game save JSON and restores it on load only when the run and
 * hash match. On save, the contract is appended as an extra sfkWeeklyContracts field to each _game
 * file whose runID matches. On load, BeginRead resets state, the raw Load postfix captures the
 * parsed file, Restore adopts its contract, and EndRead closes the window. The finalizers run
 * EndRead even when loading throws. The shared selected and reading fields tie these patches
 * together.
 */
using HarmonyLib;
using Newtonsoft.Json;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Tavern;
using System;
using System.Reflection;

namespace WeeklyContracts
{
    internal static class SaveHooks
    {
        /// <summary>
        /// Field names mirror the save's JSON keys; sfkWeeklyContracts must match the key written
        /// in Save and searched for in Observe.
        /// </summary>
        [Serializable]
        private sealed class Envelope
        {
            public string runID;
            public string hash;
            public int coins;
            public string[] relics;
            public Contract sfkWeeklyContracts;
        }
        [HarmonyPatch(typeof(GameDataManager), "PositionWorldBuildings")]
        internal static class Read
        {
            private static void Prefix() { BeginRead(); }
            private static void Postfix(GameData ___m_GameData) { Restore(___m_GameData); }
            private static void Finalizer() { EndRead(); }
        }
        [HarmonyPatch(typeof(TavernSaveManager), "Load")]
        internal static class Tavern
        {
            private static void Prefix() { BeginRead(); }
            private static void Finalizer() { EndRead(); }
        }
        [HarmonyPatch(typeof(SaveManager), "LoadGameData")]
        internal static class TavernData
        {
            /// <summary>
            /// Only restores while a tavern load has opened the read window, so other LoadGameData
            /// calls are ignored.
            /// </summary>
            private static void Postfix(GameData __result) { if (reading) Restore(__result); }
        }
        private static Envelope selected;
        private static bool reading;
        /// <summary>
        /// Clearing both contracts first keeps a contract from a previous run from surviving a load
        /// that carries none.
        /// </summary>
        internal static void BeginRead() { selected = null; Plugin.Restored = null; Plugin.Current = null; reading = true; }
        [HarmonyPatch]
        internal static class Raw
        {
            private static MethodBase TargetMethod()
            {
                return AccessTools.FirstMethod(typeof(SaveManager),
                    method => method.Name == "Load" && !method.IsGenericMethod && method.ReturnType == typeof(string));
            }
            private static void Postfix(string __0, string __result) { Observe(__0, __result); }
        }

        [HarmonyPatch]
        internal static class Save
        {
            private static MethodBase TargetMethod() => ResolveTarget(typeof(SaveManager));
            internal static MethodInfo ResolveTarget(Type manager)
            {
                // Library implementations disagree on bool arity; never rely on candidate order here.
                return AccessTools.DeclaredMethod(manager, "Save", new[] { typeof(string), typeof(string), typeof(bool) }) ??
                    AccessTools.DeclaredMethod(manager, "Save", new[] { typeof(string), typeof(string) });
            }
            internal static void Prefix(string __0, ref string __1)
            {
                Contract active = Plugin.Current ?? Plugin.Restored;
                if (active == null || __0 == null || !__0.EndsWith("_game", StringComparison.Ordinal) || string.IsNullOrEmpty(__1))
                {
                    return;
                }
                // Inserting before the last brace appends a member, so {"runID":"a"} becomes
                // {"runID":"a","sfkWeeklyContracts":{...}}.
                int end = __1.LastIndexOf('}');
                if (end < 0)
                {
                    return;
                }
                Envelope game = UnityEngine.JsonUtility.FromJson<Envelope>(__1);
                // A contract from another run is never written into this save.
                if (game.runID != active.run)
                {
                    return;
                }
                active = active.ForCheckpoint(game.coins, game.relics);
                __1 = __1.Insert(end, ",\"sfkWeeklyContracts\":" + UnityEngine.JsonUtility.ToJson(active));
            }
        }

        internal static void Observe(string path, string json)
        {
            if (!reading || path == null || !path.EndsWith("_game", StringComparison.Ordinal))
            {
                return;
            }
            Envelope candidate = null;
            // Reset before parsing so a later file without the field, or with bad JSON, drops an
            // earlier selection.
            selected = null;
            if (!string.IsNullOrEmpty(json) && json.Contains("\"sfkWeeklyContracts\""))
            {
                try { candidate = JsonConvert.DeserializeObject<Envelope>(json); }
                catch (JsonException) { }
            }
            selected = candidate;
        }
        internal static void Restore(GameData game)
        {
            Envelope data = selected;
            // All three must agree: the file's runID and hash match the loaded game, and the
            // contract belongs to that run.
            if (game != null && data != null && data.runID == game.runID && data.hash == game.hash &&
                data.sfkWeeklyContracts?.run == game.runID)
            {
                Plugin.Restored = data.sfkWeeklyContracts;
            }
        }
        internal static void EndRead() { reading = false; selected = null; }
    }
}
