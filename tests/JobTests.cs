/*
 * Tests the weekly-contracts plug-in by driving the example Host with text commands through
 * Play.Run. Each test then checks the static Plugin.Current contract, the overlay text in Screen,
 * stock, coins and relics. Most tests follow the same order: Dawn opens the offers, Accept picks
 * one, Deliver spends the stock, and Collect Reward settles it. Tests that need a fresh start
 * dispose the shared Host before building a new one on the same save folder. Game methods patched
 * here through Play.Patch are unpatched when the test is disposed.
 */
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using SuperFantasyKingdom;
using UnityEngine;
using WeeklyContracts.Example;
using Xunit;

namespace WeeklyContracts.Tests
{
    /// <summary>One short test a job of PLAN.md, played as the example plays it.</summary>
    public class JobTests : Play
    {
        [Fact]
        public void Job01_StartPatchesAndSubscribesAndUnloadUndoesIt()
        {
            // The Host from the constructor must be disposed first, because the version has to be
            // set before a new Host starts the plug-in.
            Host.Dispose();
            // Play.Dispose resets the version to 0.8.071, so this value cannot leak into later
            // tests.
            Application.version = "0.9.0";
            Host = new Host(false, Saves);
            Assert.Contains(ManualLogSource.Lines, l => l.Contains("0.9.0 is untested"));
            Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.Name == "Save" && m.DeclaringType == typeof(SaveManager));
            Dawn();
            Assert.Equal(Stage.Offered, Current.stage);
            Object.Destroy(Host.Manager);
            // Destroying the manager and then running one frame is what unloads the plug-in, and
            // the unload removes every patch under the plug-in's Harmony id.
            Host.Frame();
            Assert.False(Harmony.HasAnyPatches("sfk.weeklycontracts"));
            Assert.Null(Current);
            // Three more day steps after unloading must not bring back a contract.
            Run("next\nnext\nnext");
            Assert.Null(Current);
        }

        [Fact]
        public void Job02_DawnOpensTheOffersBuiltFromTheKingdom()
        {
            // At 0.4 of waiting into the morning, no overlay is open yet.
            Run("run A\nnext\nwait 0.4");
            Assert.Equal("(no overlay)", Screen);
            // A further 0.2, which makes 0.6 and matches Dawn, opens the offers card.
            Run("wait 0.2");
            Assert.Equal(new[] { OrderKind.Timber, OrderKind.Stone, OrderKind.Bread }, Current.offers);
            Assert.Contains("Choose one this morning. Deliver before nightfall on day 7.", Screen);
            Assert.Contains("Deliver 3 Wood | Easy  ·  Before Night 7 | 2 coins | 10 available | Ready to deliver", Screen);
            Assert.Contains("Deliver 6 Bread | Hard  ·  Before Night 7 | Choose 1 of 3 relics | 12 available", Screen);
        }

        [Fact]
        public void Job02_NoOffersExpireTheContract()
        {
            // Zeroing these four stocks and clearing the unlocked relics leaves no order that can
            // be offered.
            foreach (var name in new[] { "Wood", "Stone", "Grain", "Water" }) Host.Execute($"stock {name} 0");
            RelicManager.Instance.unlocked.Clear();
            Dawn();
            // With no offers, the contract goes straight to Expired and no card is shown.
            Assert.Equal(Stage.Expired, Current.stage);
            Assert.Equal("(no overlay)", Screen);
        }

        [Fact]
        public void Job03_ReviewAcceptAndBackReturnsFocusedOnTheOffer()
        {
            Dawn();
            Assert.Contains("12 Bread available. Accepting costs nothing.", Run("press Bread for the Watch"));
            // In Screen text, a leading asterisk marks the button that has focus, so Back lands on
            // the offer that was reviewed.
            Assert.Contains("*[Bread for the Watch]", Run("press Back"));
            Accept("Mend the Wall");
            Assert.Equal((Stage.Active, OrderKind.Stone), (Current.stage, Current.selected));
            Assert.Equal("(no overlay)", Screen);
        }

        [Fact]
        public void Job04_DeclineAllAndKeepOffer()
        {
            Dawn();
            Run("press Mend the Wall\npress Back");
            // The first Decline only asks for confirmation, and Keep Offer returns to the offers
            // card.
            Assert.Contains("Decline all contracts for this week?", Run("press Decline"));
            Assert.Contains("*[Mend the Wall]", Run("press Keep Offer"));
            // Pressing Decline twice means asking and then confirming.
            Run("press Decline\npress Decline");
            Assert.Equal(Stage.Declined, Current.stage);
            Assert.Equal("(no overlay)", Screen);
        }

        [Fact]
        public void Job05_LaterAndTheCalendarButton()
        {
            // Before any contract exists, the calendar has no contract button.
            Run("run A\ncalendar");
            Assert.DoesNotContain("Contract", Screen);
            Run("cancel");
            Dawn();
            // Later closes the card but keeps the offer reachable from the calendar button.
            Assert.Equal("(no overlay)", Run("press Later"));
            Assert.Contains("*[Week 1 - Contract]", Run("calendar"));
            Assert.Contains("Choose one this morning.", Run("press Week 1 - Contract"));
            // Once the offers are declined, the calendar button is gone.
            Run("press Decline\npress Decline\ncalendar");
            Assert.DoesNotContain("Contract", Screen);
        }

        [Fact]
        public void Job06_DeliverSpendsTheStockAndEarnsTheReward()
        {
            Dawn();
            Accept("Firewood for Camp");
            Assert.Contains("Ready now (10 available). Deliver before nightfall on day 7.", Run("calendar\npress Week"));
            // The Wood order commits 3 of the 10 in stock, so 10 - 3 = 7 remain.
            Assert.Contains("Commit 3 Wood? Your available stock will go from 10 to 7.", Run("press Deliver"));
            Assert.Contains("Delivery complete. Collect 2 coins.", Run("press Confirm"));
            Assert.Equal((Stage.Earned, 7), (Current.stage, Host.Stock("Wood")));
        }

        [Fact]
        public void Job06_StalePromptRedrawsAndFailedDeliveryShowsWhy()
        {
            Dawn();
            Accept("Firewood for Camp");
            // The stock changes to 8 while the prompt still shows 10, which makes the prompt
            // stale.
            Run("calendar\npress Week\npress Deliver\nstock Wood 8");
            // Confirm redraws the ready state with 8 instead of delivering, and the stock stays at
            // 8.
            Assert.Contains("Ready now (8 available)", Run("press Confirm"));
            Assert.Equal((Stage.Active, 8), (Current.stage, Host.Stock("Wood")));
            Run("stock Wood 2\npress Back\ncalendar\npress Week");
            // The order needs 3 Wood, so a stock of 2 leaves 3 - 2 = 1 short, and the Deliver
            // button is hidden.
            Assert.Contains("Need 1 more (2 available)", Screen);
            Assert.DoesNotContain("[Deliver", Screen);

            Run("press Back\nrun B\nnext\nwait 0.6");
            Accept("Bread for the Watch");
            // The relics are owned after the prompt opens, so Confirm is refused with the Bread
            // and relic requirement and all 12 Bread stay in stock.
            Run("calendar\npress Week\npress Deliver\nown Lucky Coin\nown Old Map\nown Iron Pot\nown Boss Crown");
            Assert.Contains("Delivery unavailable. You need 6 spendable Bread and three eligible relics.", Run("press Confirm"));
            Assert.Equal((Stage.Active, 12), (Current.stage, Host.Stock("Bread")));
        }

        [Fact]
        public void Job07_OfferLapsesAfterItsMorningAndOrderAfterItsDeadlineNight()
        {
            Dawn();
            Run("press Later\nnext");
            Assert.Equal(Stage.Expired, Current.stage);
            Run("run B\nnext\nwait 0.6");
            Accept("Firewood for Camp");
            // 3 * 6 + 1 is 19 steps, and the assertion pins that point on day 7 with the order
            // still Active.
            for (int i = 0; i < 3 * 6 + 1; i++) Run("next");
            Assert.Equal((7, Stage.Active), (DaytimeManager.Instance.CurrentDay(), Current.stage));
            // The 20th step after accepting is the one that expires the order.
            Run("next");
            Assert.Equal(Stage.Expired, Current.stage);
        }

        [Fact]
        public void Job08_CollectCoinsCreditsAndClaims()
        {
            Deliver("Firewood for Camp");
            Assert.Equal("(no overlay)", Run("press Collect Reward"));
            // The 2-coin reward lifts the starting 10 coins to 12, and the same 2 is recorded as
            // coins earned.
            Assert.Equal((12, 2, Stage.Claimed), (ResourceManager.Instance.coins, StatisticsManager.Instance.coinsEarned, Current.stage));
        }

        /// <summary>
        /// As a Harmony prefix, returning false skips the patched method, so AddToCoins never runs.
        /// </summary>
        static bool Skip() => false;

        [Fact]
        public void Job08_FailedGrantShowsTheRetryCard()
        {
            Deliver("Firewood for Camp");
            // With the grant blocked, the coins stay at 10 and the contract stays Earned, which
            // lets it be collected again.
            Patch(typeof(ResourceManager), nameof(ResourceManager.AddToCoins), nameof(Skip), patches: typeof(JobTests));
            Assert.Contains("Your reward was not received. You can collect it again.", Run("press Collect Reward"));
            Assert.Equal((10, Stage.Earned), (ResourceManager.Instance.coins, Current.stage));
        }

        [Fact]
        public void Job09_RelicPickerConfirmBackAndCollect()
        {
            OnlyThreeRelics();
            Deliver("Bread for the Watch");
            // A relic that is already owned is still listed in the picker but marked off.
            Run("own Old Map");
            var picker = Run("press Collect Reward");
            Assert.Contains("Choose Your Relic", picker);
            Assert.Contains("[Old Map](off)", picker);
            Assert.Contains("[Lucky Coin]", picker);
            Assert.Contains("Collect Lucky Coin as your contract reward?", Run("press Lucky Coin"));
            Assert.Contains("*[Lucky Coin]", Run("press Back"));
            // Owning War Horn before it is picked changes its confirm choice to War Horn+.
            Assert.Contains("[War Horn+]", Run("own War Horn\npress War Horn"));
            Run("press War Horn+\npress Collect");
            Assert.Equal(new[] { "Old Map", "War Horn+" }, RelicManager.Instance.owned.Select(r => r.title));
            // The claimed id stays war_horn even though the owned title is War Horn+.
            Assert.Equal((Stage.Claimed, "war_horn"), (Current.stage, Current.claimed));
        }

        [Fact]
        public void Job10_RefundReturnsSixOfThePaidFood()
        {
            OnlyThreeRelics();
            Deliver("Bread for the Watch");
            // Clearing the unlocked relics after delivery makes the relic reward impossible, so
            // the Refund card is shown.
            RelicManager.Instance.unlocked.Clear();
            Assert.Contains("Your relics are currently unavailable. Take your six Bread back", Run("press Collect Reward"));
            Run("press Refund");
            // Bread goes 12 - 6 = 6 on delivery, and the refund returns 6, which makes it 12
            // again.
            Assert.Equal((Stage.Refunded, 12), (Current.stage, Host.Stock("Bread")));
        }

        [Fact]
        public void Job11_ClosedStages()
        {
            OnlyThreeRelics();
            Deliver("Bread for the Watch");
            // Claiming directly through Kingdom, outside the overlay, makes the card's later
            // Collect Reward report the contract as already claimed.
            Kingdom.CollectRelic(Current, "old_map", Kingdom.ClaimTarget("old_map"), e => { });
            Assert.Contains("Reward already collected.", Run("press Collect Reward"));

            Run("press Back\nrun B\nnext\nwait 0.6");
            Accept("Firewood for Camp");
            // These 20 steps match the 20 from Job07 that expire the order, while the calendar
            // card stays open.
            Run("calendar\npress Week\n" + string.Join("\n", Enumerable.Repeat("next", 20)));
            Assert.Contains("This contract is closed.", Run("press Deliver"));
        }

        [Fact]
        public void Job12_SaveAndLoadCarryTheContract()
        {
            Dawn();
            Accept("Mend the Wall");
            Run("next\nsave s1");
            // The save stores the contract under its own key, together with the run it belongs to.
            Assert.Contains("\"sfkWeeklyContracts\":{\"run\":\"A\"", File.ReadAllText(Path.Combine(Saves, "s1_game.json")));
            Host.Dispose();
            Host = new Host(false, Saves);
            Run("load s1");
            // Plugin.Restored holds the loaded contract before the following steps make it
            // Current.
            Assert.Equal(Stage.Active, Plugin.Restored.stage);
            Run("next\nnext");
            Assert.Equal((Stage.Active, OrderKind.Stone, 7, 2), (Current.stage, Current.selected, Current.deadline, DaytimeManager.Instance.CurrentDay()));

            Host.Dispose();
            Host = new Host(false, Saves);
            // Starting run B and then loading s1 from the tavern still brings back run A's
            // contract.
            Run("run B\ntavern s1\nnext\nnext");
            Assert.Equal((Stage.Active, "A"), (Current.stage, Current.run));
        }

        /// <summary>
        /// Used as a postfix, this writes a save right after AddToCoins runs, while Collect Reward
        /// is still in progress.
        /// </summary>
        static void SaveMidGrant() => GameDataManager.Instance.SaveGame("mid");

        [Fact]
        public void Job12_SaveDuringTheGrantStoresTheClaimedCopy()
        {
            Deliver("Firewood for Camp");
            Patch(typeof(ResourceManager), nameof(ResourceManager.AddToCoins), postfix: nameof(SaveMidGrant), patches: typeof(JobTests));
            Run("press Collect Reward");
            // The stage written at that moment is the one this test checks in the stored file.
            Assert.Contains("\"stage\":6", File.ReadAllText(Path.Combine(Saves, "mid_game.json")));
        }

        [Fact]
        public void Job13_CancelPressesBackAndAClickBehindKeepsTheCard()
        {
            Dawn();
            Run("press Mend the Wall");
            // Cancel acts as Back on the review card, returning focus to the offer.
            Assert.Contains("*[Mend the Wall]", Run("cancel"));
            // A click behind the offers card leaves it open.
            Assert.Contains("Choose one this morning.", Run("click-behind"));
            Assert.Equal("(no overlay)", Run("cancel"));
            // A click behind the calendar closes it.
            Run("calendar\nclick-behind");
            Assert.Equal("(no overlay)", Screen);
        }

        [Fact]
        public void Job14_CalendarApiReportsTheActiveDelivery()
        {
            Dawn();
            // Only the first line of the api output is checked.
            Assert.Equal("No active delivery", Run("api").Split('\n')[0]);
            Accept("Mend the Wall");
            Assert.Equal("Active delivery: Mend the Wall, 4 Stone by day 7", Run("api").Split('\n')[0]);
        }
    }

    public class MoreRelicsJobTests : Play
    {
        /// <summary>
        /// This builds the Host with the larger relic set, so boss_crown and iron_pot are present.
        /// </summary>
        protected override bool MoreRelics => true;

        [Fact]
        public void Job15_BossOnlyAndUnavailableRelicsAreNotOffered()
        {
            Deliver("Bread for the Watch");
            // The Bread order's relic rewards are sorted before comparing, which makes the check
            // independent of their order.
            Assert.Equal(new[] { "lucky_coin", "old_map", "war_horn" }, Current.rewards.OrderBy(id => id));
            Assert.False(Kingdom.CanClaim("boss_crown"));
            Assert.False(Kingdom.CanClaim("iron_pot"));
        }
    }
}
