using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using WeeklyContracts.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeeklyContracts.Tests
{
    /// <summary>Each test plays the plug-in through the example host, with its own save folder.</summary>
    public abstract class Play : IDisposable
    {
        protected readonly string Saves = Path.Combine(Path.GetTempPath(), "weekly-contracts-" + Guid.NewGuid().ToString("N"));
        protected Host Host;
        readonly Harmony testPatches = new Harmony("weeklycontracts.tests");

        protected Play() { Host = new Host(MoreRelics, Saves); }
        protected virtual bool MoreRelics => false;

        public void Dispose()
        {
            testPatches.UnpatchAll(testPatches.Id);
            Host.Dispose();
            UnityEngine.Application.version = "0.8.071";
            if (Directory.Exists(Saves)) Directory.Delete(Saves, true);
        }

        /// <summary>Runs commands, one a line, and returns what the last printed.</summary>
        protected string Run(string commands) => commands.Split('\n').Select(Host.Execute).ToArray().Last();

        internal static Contract Current => Plugin.Current;
        protected string Screen => Host.Describe();

        /// <summary>A new run, at the morning of day 1, with the offers card open.</summary>
        protected string Dawn() => Run("run A\nnext\nwait 0.6");

        protected void Accept(string title) => Run($"press {title}\npress Accept");

        /// <summary>Accepts the order, then delivers it through the calendar's contract button.</summary>
        protected string Deliver(string title)
        {
            Dawn();
            Accept(title);
            return Run("calendar\npress Week\npress Deliver\npress Confirm");
        }

        /// <summary>Runs a test's own code in place of (or after) a game method.</summary>
        protected void Patch(Type type, string method, string prefix = null, string postfix = null, Type patches = null) =>
            testPatches.Patch(AccessTools.Method(type, method),
                prefix == null ? null : new HarmonyMethod(AccessTools.Method(patches, prefix)),
                postfix == null ? null : new HarmonyMethod(AccessTools.Method(patches, postfix)));

        /// <summary>Makes the three relic rewards of the bread order war_horn, lucky_coin and old_map.</summary>
        protected static void OnlyThreeRelics()
        {
            SuperFantasyKingdom.RelicManager.Instance.unlocked.Remove("iron_pot");
            SuperFantasyKingdom.RelicManager.Instance.unlocked.Remove("boss_crown");
        }
    }
}
