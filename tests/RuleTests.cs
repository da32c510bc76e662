/*
 * xUnit tests that fix the rules of the weekly contract feature: the Contract stage machine and
 * its grants, the Kingdom helpers that read, spend and refund game resources, the calendar API,
 * save and restore hooks, the relic reward policy and the overlay's input timing. ContractRules
 * works on bare Contract objects, while the classes deriving from Play drive a simulated game
 * through Run, Host, Dawn and Patch. Several tests call a method again from inside its own
 * callback to show that such nested calls are refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SuperFantasyKingdom;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using WeeklyContracts.Example;
using Xunit;

namespace WeeklyContracts.Tests
{
    /// <summary>The rules the jobs rest on, grouped by the class that holds them.</summary>
    public class ContractRules
    {
        /// <summary>
        /// Builds a contract of run "A" already in the Earned stage; with no rewards given, rewards
        /// stays null, which is how a coin order looks after Deliver.
        /// </summary>
        static Contract Earned(OrderKind kind, params string[] rewards) =>
            new Contract { run = "A", stage = Stage.Earned, selected = kind, rewards = rewards.Length > 0 ? rewards : null };

        [Fact]
        public void AtDawnOffersOnlyOnDays1To28AfterTheDeadlineAndNotWhileEarned()
        {
            // Day 0 and day 29 are both refused; day 9 opens an offer with deadline 14.
            var contract = new Contract();
            Assert.False(contract.AtDawn(0));
            Assert.False(contract.AtDawn(29));
            Assert.True(contract.AtDawn(9));
            Assert.Equal((Stage.Offered, 14), (contract.stage, contract.deadline));
            // On the deadline day AtDawn returns false and turns the offer to Expired; the next
            // day, 15, opens a new offer with deadline 21.
            Assert.False(contract.AtDawn(14));
            Assert.Equal(Stage.Expired, contract.stage);
            Assert.True(contract.AtDawn(15));
            Assert.Equal(21, contract.deadline);
            // A contract whose reward is earned but not yet collected is left untouched at dawn.
            var earned = Earned(OrderKind.Timber);
            Assert.False(earned.AtDawn(22));
            Assert.Equal(Stage.Earned, earned.stage);
        }

        [Fact]
        public void AcceptTakesOnlyAListedKindOfAnOffer()
        {
            var contract = new Contract { stage = Stage.Offered, offers = new[] { OrderKind.Timber } };
            // A kind not in offers is refused and the stage stays Offered; after Decide(false)
            // even a listed kind is refused.
            Assert.False(contract.Accept(OrderKind.Stone));
            Assert.Equal(Stage.Offered, contract.stage);
            contract.Decide(false);
            Assert.False(contract.Accept(OrderKind.Timber));
            Assert.Equal(Stage.Declined, contract.stage);
        }

        [Fact]
        public void DeliverNeedsThreeDistinctRelicsAndASpendThatWorks()
        {
            var contract = new Contract { stage = Stage.Active, selected = OrderKind.Bread };
            int spent = 0;
            Func<bool> spend = () => { spent++; return true; };
            // Duplicate, empty or missing relic ids fail before the spend callback runs, as spent
            // staying 0 shows.
            Assert.False(contract.Deliver(new[] { "a", "a", "b" }, spend));
            Assert.False(contract.Deliver(new[] { "a", "", "b" }, spend));
            Assert.False(contract.Deliver(null, spend));
            Assert.Equal(0, spent);
            // The spend callback here calls Deliver again; that nested call fails, so the outer
            // spend reports false and the contract stays Active.
            Assert.False(contract.Deliver(new[] { "a", "b", "c" }, () => contract.Deliver(new[] { "a", "b", "c" }, spend)));
            Assert.Equal((Stage.Active, 0), (contract.stage, spent));
            // The last argument is kept as paidType, and the three ids become rewards in the given
            // order.
            Assert.True(contract.Deliver(new[] { "a", "b", "c" }, spend, 9));
            Assert.Equal((Stage.Earned, 9, "a b c"), (contract.stage, contract.paidType, string.Join(" ", contract.rewards)));

            // A Timber order pays coins, so a successful delivery leaves rewards null.
            var coins = new Contract { stage = Stage.Active, selected = OrderKind.Timber };
            Assert.True(coins.Deliver(new[] { "a", "b", "c" }, spend));
            Assert.Null(coins.rewards);
        }

        [Fact]
        public void SettlingRefusesAGrantInsideAnotherAndTheWrongStageOrOrder()
        {
            var relic = Earned(OrderKind.Bread, "a", "b", "c");
            bool inner = true;
            // The grant action tries a nested Collect and a Refund, and both fail, so inner
            // becomes false. The check () => !inner is false before the grant and true after it,
            // which lets the outer Collect claim "a".
            Assert.True(relic.Collect("a", "A", () => inner = relic.Collect("b", "B", () => { }, () => false, e => { })
                || relic.Refund(id => false, () => true), () => !inner, e => { }));
            Assert.False(inner);
            Assert.Equal((Stage.Claimed, "a"), (relic.stage, relic.claimed));
            // Once Claimed, any further Collect fails.
            Assert.False(relic.Collect("b", "B", () => { }, () => false, e => { }));

            // Collect fails for an id outside the rewards, and also when the check is already true
            // before the grant runs.
            Assert.False(Earned(OrderKind.Bread, "a", "b", "c").Collect("d", "D", () => { }, () => false, e => { }));
            Assert.False(Earned(OrderKind.Bread, "a", "b", "c").Collect("a", "A", () => { }, () => true, e => { }));
            // CollectCoins is refused on a relic order and on a contract that is not yet Earned;
            // Refund is refused on a coin order and when the id test is true for a reward ("b"
            // here).
            Assert.False(Earned(OrderKind.Bread, "a").CollectCoins(() => 0, c => { }, e => { }));
            Assert.False(Earned(OrderKind.Timber).Refund(id => false, () => true));
            Assert.False(Earned(OrderKind.Bread, "a", "b", "c").Refund(id => id == "b", () => true));
            Assert.False(new Contract { stage = Stage.Active, selected = OrderKind.Timber }.CollectCoins(() => 0, c => { }, e => { }));

            var coins = Earned(OrderKind.Timber);
            // The balance goes from 40 to 42, so a Timber order pays 2 coins. The nested
            // CollectCoins inside the grant fails, which leaves inner false.
            int balance = 40;
            Assert.True(coins.CollectCoins(() => balance, c =>
            {
                balance += c;
                inner = coins.CollectCoins(() => balance, d => balance += d, e => { });
            }, e => { }));
            Assert.Equal((false, 42, Stage.Claimed), (inner, balance, coins.stage));
        }

        [Fact]
        public void AThrowingGrantClaimsOnlyWhenItApplied()
        {
            var warnings = new List<Exception>();
            int balance = 0;
            var applied = Earned(OrderKind.Timber);
            // The grant adds its coins and then throws: the claim stands and the exception goes to
            // the warn callback.
            Assert.True(applied.CollectCoins(() => balance, c => { balance += c; throw new InvalidOperationException("late"); }, warnings.Add));
            Assert.Equal(Stage.Claimed, applied.stage);
            var failed = Earned(OrderKind.Timber);
            // Here the grant throws before changing the balance, so the call fails and the stage
            // stays Earned; both exceptions are reported in order.
            Assert.False(failed.CollectCoins(() => balance, c => throw new InvalidOperationException("early"), warnings.Add));
            Assert.Equal(Stage.Earned, failed.stage);
            Assert.Equal(new[] { "late", "early" }, warnings.Select(e => e.Message));
        }

        [Fact]
        public void ForCheckpointSavesAClaimedCopyOnlyOnceTheGrantShows()
        {
            var relic = Earned(OrderKind.Bread, "a", "b", "c");
            // Outside a collect, ForCheckpoint returns the same contract object.
            Assert.Same(relic, relic.ForCheckpoint(0, new[] { "A" }));
            Contract before = null, after = null;
            relic.Collect("a", "RelicA", () =>
            {
                // Inside the grant, an owned list without "RelicA" still yields the same object;
                // once it holds "RelicA", a Claimed copy with claimed "a" comes back.
                before = relic.ForCheckpoint(0, new[] { "Other" });
                after = relic.ForCheckpoint(0, new[] { "RelicA" });
            }, () => after != null, e => { });
            Assert.Same(relic, before);
            Assert.Equal((Stage.Claimed, "a"), (after.stage, after.claimed));

            var coins = Earned(OrderKind.Timber);
            coins.CollectCoins(() => 40, c =>
            {
                // With 40 coins before the grant, a balance of 41 does not yet show the 2-coin
                // grant, while 42 yields a Claimed copy and the live contract stays Earned.
                before = coins.ForCheckpoint(41, null);
                after = coins.ForCheckpoint(42, null);
            }, e => { });
            Assert.Same(coins, before);
            Assert.Equal((Stage.Claimed, Stage.Earned), (after.stage, coins.stage));
        }

        [Fact]
        public void OrderTermsNameTheRewardAndTheDifficulty()
        {
            Assert.Equal(("Choose 1 of 3 run relics", "Hard"), (OrderTerms.Get(OrderKind.Bread).Reward, OrderTerms.Get(OrderKind.Bread).Difficulty));
            Assert.Equal(("1 coin", "Easy"), (OrderTerms.Get(OrderKind.Water).Reward, OrderTerms.Get(OrderKind.Water).Difficulty));
            Assert.Equal(("3 coins", "Standard"), (OrderTerms.Get(OrderKind.Stone).Reward, OrderTerms.Get(OrderKind.Stone).Difficulty));
            Assert.Equal("Hard", OrderTerms.Get(OrderKind.Boards).Difficulty);
        }
    }

    public class KingdomRules : Play
    {
        /// <summary>
        /// Looks up the game's ResourceData for a type through the race manager.
        /// </summary>
        static ResourceData Data(ResourceType type) => RaceManager.Instance.GetResourceData(type);

        [Fact]
        public void OffersRotateByWeekAndSkipUnsupportedAndShortResources()
        {
            // Day 7 and day 15 give the same list, while day 8 gives a different one.
            Assert.Equal(new[] { OrderKind.Timber, OrderKind.Stone, OrderKind.Bread }, Kingdom.Offers(7));
            Assert.Equal(new[] { OrderKind.Grain, OrderKind.Timber, OrderKind.Bread }, Kingdom.Offers(8));
            Assert.Equal(new[] { OrderKind.Timber, OrderKind.Stone, OrderKind.Bread }, Kingdom.Offers(15));
            // After two Water are stocked, day 15 lists Water first.
            Host.Execute("stock Water 2");
            Assert.Equal(new[] { OrderKind.Water, OrderKind.Timber, OrderKind.Bread }, Kingdom.Offers(15));
            // With these three relics locked, day 1 no longer offers the Bread order.
            RelicManager.Instance.unlocked.Remove("lucky_coin");
            RelicManager.Instance.unlocked.Remove("old_map");
            RelicManager.Instance.unlocked.Remove("iron_pot");
            Assert.Equal(new[] { OrderKind.Timber, OrderKind.Stone }, Kingdom.Offers(1));
        }

        [Fact]
        public void StockCountsFreePacketsPlainStorageAndStartingResources()
        {
            var bakery = CityManager.Instance.GetBuilding(BuildingID.Bakery).GetStorage();
            // The bakery's first packet is reserved, so the Bread count comes to 8; Brick counts
            // 0.
            bakery.GetAllResourcePackets()[0].reserved = true;
            Assert.Equal((8, 10, 5), (Kingdom.Stock(Kingdom.Bread), Kingdom.Stock(Data(ResourceType.Wood)), Kingdom.Stock(Data(ResourceType.Marble))));
            Assert.Equal(0, Kingdom.Stock(Data(ResourceType.Brick)));
        }

        /// <summary>
        /// Counts how often the patched TakeResourcePacket runs; reset before each use.
        /// </summary>
        static int takes;
        /// <summary>
        /// Harmony-style prefix: the first call returns true so the real method runs, and every
        /// later call skips it and yields a null packet.
        /// </summary>
        static bool TakeOnlyOnePacket(ref ResourcePacket __result)
        {
            if (takes++ == 0) return true;
            __result = null;
            return false;
        }

        [Fact]
        public void SpendTakesWholePacketsGivesBackTheOvershootAndPutsBackWhenShort()
        {
            Assert.True(Kingdom.Spend(Kingdom.Bread));
            // Bread drops to 6 and the bakery keeps two packets.
            Assert.Equal((6, 2), (Host.Stock("Bread"), CityManager.Instance.GetBuilding(BuildingID.Bakery).GetStorage().GetAllResourcePackets().Count));
            // Spending 4 Marble leaves 1 Stone; 5 Crops cannot be spent; Refund of Marble raises
            // Stone from 1 to 7.
            Assert.True(Kingdom.Spend(Data(ResourceType.Marble), 4));
            Assert.Equal(1, Host.Stock("Stone"));
            Assert.False(Kingdom.Spend(Data(ResourceType.Crops), 5));
            Assert.True(Kingdom.Refund(Data(ResourceType.Marble)));
            Assert.Equal(7, Host.Stock("Stone"));

            takes = 0;
            Patch(typeof(ResourceStorage), nameof(ResourceStorage.TakeResourcePacket), nameof(TakeOnlyOnePacket), patches: typeof(KingdomRules));
            // With the patch, only one packet can be taken, so Spend falls short and returns
            // false, and Bread is back at 6.
            Assert.False(Kingdom.Spend(Kingdom.Bread));
            Assert.Equal(6, Host.Stock("Bread"));
        }

        [Fact]
        public void ReadinessGivesTheFirstFailureInOrder()
        {
            var wood = Data(ResourceType.Wood);
            var timber = OrderTerms.Get(OrderKind.Timber);
            // The checks run in order: an unsupported resource, then the shortfall, then stock
            // that cannot be delivered, then the three relics.
            Assert.Equal("Resource unavailable", Kingdom.Readiness(timber, Data(ResourceType.Brick), 9, out var ready));
            Assert.Equal("Need 2 more (1 available)", Kingdom.Readiness(timber, wood, 1, out ready));
            // Passing false drops the "(1 available)" part of the message.
            Assert.Equal("Need 2 more", Kingdom.Readiness(timber, wood, 1, out ready, false));
            Host.Execute("stock Wood 2");
            Assert.Equal("Stock unavailable for delivery", Kingdom.Readiness(timber, wood, 3, out ready));
            RelicManager.Instance.unlocked.Clear();
            // With no relics unlocked, the Bread order cannot be readied and ready is false.
            Assert.Equal("Three eligible relics needed", Kingdom.Readiness(OrderTerms.Get(OrderKind.Bread), Kingdom.Bread, 12, out ready));
            Assert.False(ready);
            Assert.Equal("Ready to deliver", Kingdom.Readiness(OrderTerms.Get(OrderKind.Stone), Data(ResourceType.Marble), 5, out ready, false));
            Assert.True(ready);
        }

        [Fact]
        public void ClaimTargetGrantsTheRelicThenItsUpgradeThenNothing()
        {
            // An unowned relic is its own target; a "_plus" id and elf_bow give null.
            Assert.Equal("war_horn", Kingdom.ClaimTarget("war_horn").identifier);
            Assert.Null(Kingdom.ClaimTarget("war_horn_plus"));
            Assert.Null(Kingdom.ClaimTarget("elf_bow"));
            Host.Execute("own War Horn");
            // Once War Horn is owned, the target becomes its upgrade; once Old Map is owned, it
            // cannot be claimed.
            Assert.Equal("war_horn_plus", Kingdom.ClaimTarget("war_horn").identifier);
            Host.Execute("own Old Map");
            Assert.False(Kingdom.CanClaim("old_map"));
        }

        [Fact]
        public void PaidFoodFallsBackToBreadAndNeedsASupportedResource()
        {
            // A default paidType falls back to Bread, Wood maps to Wood, and an unsupported type
            // such as Brick gives null.
            Assert.Same(Kingdom.Bread, Kingdom.PaidFood(new Contract()));
            Assert.Same(Data(ResourceType.Wood), Kingdom.PaidFood(new Contract { paidType = (int)ResourceType.Wood }));
            Assert.Null(Kingdom.PaidFood(new Contract { paidType = (int)ResourceType.Brick }));
        }
    }

    public class ApiAndSaveRules : Play
    {
        [Fact]
        public void CalendarApiNeedsTheLoadedRunAndTheDaysOfTheOrder()
        {
            Run("run A\nnext");
            // With offeredDay 2 after "run A" and one "next", no delivery is reported.
            var contract = new Contract { run = "A", stage = Stage.Active, offeredDay = 2, deadline = 7, selected = OrderKind.Stone };
            Plugin.Current = contract;
            Assert.False(CalendarApi.TryGetActiveDelivery(out _, out _, out _, out _));
            contract.offeredDay = 1;
            Plugin.Current = null;
            // With offeredDay 1, a restored contract is enough even when Current is null; the
            // Stone order's title is "Mend the Wall".
            Plugin.Restored = contract;
            Assert.True(CalendarApi.TryGetActiveDelivery(out var title, out _, out var resource, out _));
            Assert.Equal(("Mend the Wall", "Stone"), (title, resource));
            // A contract of another run is ignored.
            contract.run = "B";
            Assert.False(CalendarApi.TryGetActiveDelivery(out _, out _, out _, out _));
            contract.run = "A";
            // Two more days past a deadline of 1 end the delivery.
            contract.deadline = 1;
            Run("next\nnext");
            Assert.False(CalendarApi.TryGetActiveDelivery(out _, out _, out _, out _));
        }

        /// <summary>
        /// A game save of run "A" with hash "h" holding a contract; stage 2 reads back as Active.
        /// </summary>
        const string Saved = "{\"runID\":\"A\",\"hash\":\"h\",\"sfkWeeklyContracts\":{\"run\":\"A\",\"stage\":2,\"deadline\":7}}";

        [Fact]
        public void RestoreAdoptsOnlyAReadSaveOfTheSameRunAndHash()
        {
            // Observed outside BeginRead, the save is not adopted.
            SaveHooks.Observe("s_game", Saved);
            SaveHooks.Restore(new GameData { runID = "A", hash = "h" });
            Assert.Null(Plugin.Restored);

            SaveHooks.BeginRead();
            SaveHooks.Observe("s_game", Saved);
            // Inside a read, a different hash or run restores nothing; an observed settings file
            // does not disturb the match.
            SaveHooks.Restore(new GameData { runID = "A", hash = "other" });
            SaveHooks.Restore(new GameData { runID = "B", hash = "h" });
            Assert.Null(Plugin.Restored);
            SaveHooks.Observe("s_settings", "{}");
            SaveHooks.Restore(new GameData { runID = "A", hash = "h" });
            Assert.Equal((Stage.Active, 7), (Plugin.Restored.stage, Plugin.Restored.deadline));

            SaveHooks.BeginRead();
            // A save whose contract belongs to run B is not adopted for run A.
            SaveHooks.Observe("s_game", Saved.Replace("\"run\":\"A\"", "\"run\":\"B\""));
            SaveHooks.Restore(new GameData { runID = "A", hash = "h" });
            SaveHooks.Observe("s_game", Saved);
            // After this malformed payload, the good s_game seen earlier in the same read does not
            // restore anything.
            SaveHooks.Observe("t_game", "{\"sfkWeeklyContracts\":");
            SaveHooks.Restore(new GameData { runID = "A", hash = "h" });
            SaveHooks.EndRead();
            Assert.Null(Plugin.Restored);
        }

        [Fact]
        public void SaveWritesTheContractOnlyIntoAGameFileOfItsRun()
        {
            Plugin.Current = new Contract { run = "B", stage = Stage.Active };
            string json = "{\"runID\":\"A\"}", settings = "{\"runID\":\"B\"}";
            // Only a game file whose runID matches the contract's run gets the contract; the
            // settings file stays unchanged even with runID B.
            SaveHooks.Save.Prefix("s_game", ref json);
            SaveHooks.Save.Prefix("s_settings", ref settings);
            Assert.Equal(("{\"runID\":\"A\"}", "{\"runID\":\"B\"}"), (json, settings));
            json = "{\"runID\":\"B\"}";
            SaveHooks.Save.Prefix("s_game", ref json);
            // The contract is inserted right after the runID field.
            Assert.StartsWith("{\"runID\":\"B\",\"sfkWeeklyContracts\":{\"run\":\"B\"", json);
        }
    }

    public class RewardPolicyRules : Play
    {
        /// <summary>
        /// Collects the warnings Bind reports.
        /// </summary>
        readonly List<string> warnings = new List<string>();

        [Fact]
        public void ABoundRegistryIsReadOnEveryCall()
        {
            var pot = global::MoreRelics.Registry.Add("iron_pot");
            global::MoreRelics.Registry.Add("boss_crown", bossOnly: true);
            RewardPolicy.Bind(typeof(global::MoreRelics.Registry).Assembly, warnings.Add);
            // A bound registry allows its own relics, refuses the boss-only one and allows relics
            // it does not list.
            Assert.Equal((true, false, true), (RewardPolicy.Allows("iron_pot"), RewardPolicy.Allows("boss_crown"), RewardPolicy.Allows("old_map")));
            // Changes made after Bind show up on the next call, so the registry is read each time.
            pot.Available = false;
            Assert.False(RewardPolicy.Allows("iron_pot"));
            // A row without Def refuses the relic and warns once, even when asked twice.
            pot.Def = null;
            Assert.False(RewardPolicy.Allows("iron_pot"));
            Assert.False(RewardPolicy.Allows("iron_pot"));
            Assert.Single(warnings, w => w.StartsWith("Cannot check iron_pot."));
        }

        [Fact]
        public void AMalformedRowOrNoAssemblyKeepsTheNativeRules()
        {
            global::MoreRelics.Registry.Add("boss_crown", bossOnly: true);
            // A row with a Def and no id makes Bind fall back to native rules, allowing boss_crown
            // and warning once.
            global::MoreRelics.Registry.Entries.Add(new global::MoreRelics.Entry { Def = new global::MoreRelics.RelicDef() });
            RewardPolicy.Bind(typeof(global::MoreRelics.Registry).Assembly, warnings.Add);
            Assert.True(RewardPolicy.Allows("boss_crown"));
            Assert.Single(warnings, w => w.StartsWith("MoreRelics metadata unavailable. Using native reward rules."));
            // Without the bad row, rebinding applies the registry again; Bind(null) restores
            // native rules without a new warning.
            global::MoreRelics.Registry.Entries.RemoveAt(1);
            RewardPolicy.Bind(typeof(global::MoreRelics.Registry).Assembly, warnings.Add);
            Assert.False(RewardPolicy.Allows("boss_crown"));
            RewardPolicy.Bind(null, warnings.Add);
            Assert.True(RewardPolicy.Allows("boss_crown"));
            Assert.Single(warnings);
        }
    }

    public class PluginRules : Play
    {
        [Fact]
        public void TheOffersCardWaitsForHalfASecondOfReadyWorld()
        {
            // A dialogue between two waits restarts the timer: 0.4s after it ends there is still
            // no overlay, and 0.6s shows the card.
            Run("run A\nnext\nwait 0.3");
            DialogueManager.Instance.inDialogue = true;
            Run("wait 0.3");
            DialogueManager.Instance.inDialogue = false;
            Assert.Equal("(no overlay)", Run("wait 0.4"));
            Assert.Contains("Choose one this morning.", Run("wait 0.2"));
        }

        [Fact]
        public void PressesOnTheOpeningFrameOrWhileTheOpeningSubmitIsHeldAreIgnored()
        {
            // Presses on the frame the card opens are ignored, so the stage stays Offered.
            Dawn();
            Host.Press("Mend the Wall");
            Host.Press("Accept");
            Assert.Equal(Stage.Offered, Current.stage);
            Host.Frame();
            Run("press Back");
            var submit = ((InputSystemUIInputModule)EventSystem.current.currentInputModule).submit.action;
            // While the submit action that opened the card is held, presses are ignored; after
            // release and 0.1s, Accept makes the order Active.
            submit.held = true;
            Run("press Mend the Wall\npress Accept");
            Assert.Equal(Stage.Offered, Current.stage);
            submit.held = false;
            Run("wait 0.1\npress Accept");
            Assert.Equal(Stage.Active, Current.stage);
        }
    }
}
