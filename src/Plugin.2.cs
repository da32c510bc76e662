/*
 * Runs one weekly contract per game run. Awake applies the listed Harmony patches and subscribes
 * to game-init and day-phase events. Dawn adopts a matching Restored contract or starts a fresh
 * one for the run id and fills its offers. Update then waits for the world to stay interactable in
 * the morning for half a second before showing the contract. Every page is built by Page on a
 * reused overlay message, and its callbacks ignore clicks from replaced pages, the frame the page
 * opened, a still-held submit, or a changed contract. The calendar gets a button that reopens the
 * contract, and ContractBack turns cancel into "back" on nested pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using SuperFantasyKingdom;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization.Components;
using UnityEngine.UI;
using SuperFantasyKingdom.UI;
using TMPro;

namespace WeeklyContracts {
    /// <summary>
    /// The soft dependency lets the plugin load with or without the relic plugin.
    /// </summary>
    [BepInPlugin("sfk.weeklycontracts", "Weekly Contracts", "0.1.3")]
    [BepInDependency("ownly.morerelics", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Current is the active run's contract. Restored waits to be adopted at the next dawn if
        /// its run id matches. Both are static so the static handlers and the patch classes can
        /// reach them.
        /// </summary>
        internal static Contract Current, Restored;
        /// <summary>
        /// Lets the static Harmony patches call back into the live plugin; OnDestroy clears it.
        /// </summary>
        internal static Plugin Instance;
        Harmony harmony;
        /// <summary>
        /// The overlay page this plugin owns right now. Button callbacks compare it with the page
        /// they were built on, so a replaced or closed page does nothing.
        /// </summary>
        UIOverlayMessage card;
        bool announce;
        /// <summary>
        /// Set when a page opens while submit is held and cleared by Update on release, so the
        /// press that opened a page cannot also activate a button on it.
        /// </summary>
        bool waitForRelease;
        /// <summary>
        /// Unscaled time at which all readiness conditions in Update first held; -1 means the wait
        /// has not started.
        /// </summary>
        float worldReadySince = -1f;
        /// <summary>
        /// True while the shown page is nested, so ContractBack routes the cancel input to that
        /// page's own secondary action.
        /// </summary>
        bool backToParent;

        void Awake() {
            Instance = this;
            // If the relic plugin is not loaded, morerelics stays null and the null-conditional
            // chain passes a null assembly to RewardPolicy.Bind.
            BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("ownly.morerelics", out var morerelics);
            RewardPolicy.Bind(morerelics?.Instance?.GetType().Assembly,
                message => Logger.LogWarning(message));
            harmony = new Harmony("sfk.weeklycontracts");
            // Only these nested classes are patched, one call each, rather than everything in the
            // assembly.
            harmony.PatchAll(typeof(SaveHooks.Read));
            harmony.PatchAll(typeof(SaveHooks.Raw));
            harmony.PatchAll(typeof(SaveHooks.Tavern));
            harmony.PatchAll(typeof(SaveHooks.TavernData));
            harmony.PatchAll(typeof(SaveHooks.Save));
            harmony.PatchAll(typeof(CalendarLink));
            harmony.PatchAll(typeof(ContractBack));
            // Clearing state on game init keeps a new game from inheriting the previous run's
            // contract or pending announcement.
            GameManager.OnGameInit += ResetRun;
            DaytimeManager.OnMorningStart += Dawn;
            DaytimeManager.OnDayStart += Day;
            DaytimeManager.OnNightStart += Night;
            Logger.LogInfo("Weekly Contracts ready.");
        }
        void OnDestroy() {
            GameManager.OnGameInit -= ResetRun;
            DaytimeManager.OnMorningStart -= Dawn;
            DaytimeManager.OnDayStart -= Day;
            DaytimeManager.OnNightStart -= Night;
            harmony?.UnpatchSelf();
            ResetRun();
            Instance = null;
        }
        /// <summary>
        /// waitForRelease and backToParent are left as they are; only run-bound state is cleared.
        /// </summary>
        void ResetRun() {
            Current = null;
            Restored = null;
            card = null;
            announce = false;
            worldReadySince = -1;
        }
        void Dawn(int day) {
            var id = GameDataManager.Instance.GetRunID();
            // An empty run id means no run is active, so nothing is created.
            if (string.IsNullOrEmpty(id)) return;
            // A contract from another run is replaced. For example, with Current for run A and a
            // dawn in run B, Restored is adopted only if its run is B; otherwise a new contract
            // starts. Restored is then dropped either way, so it cannot be adopted at a later
            // dawn.
            if (Current == null || Current.run != id) Current = Restored != null && Restored.run == id ? Restored : new() { run = id };
            Restored = null;
            if (Current.AtDawn(day)) {
                announce = true;
                // Resetting the timer makes the new announcement wait the full half second.
                worldReadySince = -1;
            }
            // Offers are fetched only once, while the contract is Offered and has none. An empty
            // result expires the contract at once and cancels the announcement.
            if (Current.stage == Stage.Offered && (Current.offers == null || Current.offers.Length == 0)) {
                Current.offers = Kingdom.Offers(day);
                if (Current.offers.Length == 0) {
                    Current.stage = Stage.Expired;
                    announce = false;
                }
            }
        }
        /// <summary>
        /// Day and Night pass morning as false and set the night flag only at night. Before the
        /// first dawn, Current is null and nothing advances.
        /// </summary>
        static void Day(int day) => Current?.Advance(day, false, false);
        static void Night(int day) => Current?.Advance(day, false, true);

        void Update() {
            // Runs every frame, even with nothing to announce, so a held submit is always
            // released.
            if (waitForRelease && !SubmitHeld()) waitForRelease = false;
            if (!announce || Current == null) return;
            // If the stage moved on before the page could appear, the announcement is dropped
            // rather than showing a non-offer page.
            if (Current.stage != Stage.Offered) {
                announce = false;
                return;
            }
            if (GameManager.Instance == null || !GameManager.Instance.IsGameRunning()
                || UIManager.Instance == null || !UIManager.Instance.IsWorldInteractable()
                || DaytimeManager.Instance == null || !DaytimeManager.Instance.IsMorning()
                || DialogueManager.Instance != null && DialogueManager.Instance.IsInDialogue()) {
                // Any failed condition restarts the wait, so the half second must be continuous.
                worldReadySince = -1;
                return;
            }
            if (worldReadySince < 0) worldReadySince = Time.unscaledTime;
            // If readiness first holds at 10.0 seconds, the page appears on the first frame at or
            // after 10.5. Unscaled time keeps pausing or time scale from stretching this.
            if (Time.unscaledTime - worldReadySince < .5f) return;
            announce = false;
            Show();
        }
        /// <summary>
        /// Brings the contract's stage in line with the clock before a page is shown or a button
        /// acts, so a late click sees a passed deadline.
        /// </summary>
        void Refresh() {
            var clock = DaytimeManager.Instance;
            if (Current != null && clock != null) Current.Advance(clock.CurrentDay(), clock.IsMorning(), clock.IsNight());
        }
        /// <summary>
        /// The stages in which the calendar button is offered.
        /// </summary>
        internal static bool Accessible => Current != null && (Current.stage == Stage.Offered || Current.stage == Stage.Active || Current.stage == Stage.Earned);
        void Close() {
            // Clearing card first makes any pending callback on the old page fail its card check.
            card = null;
            OverlayManager.Instance.CloseOverlay(false);
        }
        void Show() {
            announce = false;
            Refresh();
            var order = Current.Terms;
            var material = Kingdom.Material(Current.selected);
            // order and material are computed before the switch, even for stages that do not use
            // them.
            switch (Current.stage) {
            case Stage.Offered:
                ShowOffers();
                break;
            case Stage.Active:
                var stock = Kingdom.Stock(material);
                var state = Kingdom.Readiness(order, material, stock, out var ready);
                // The deliver button appears only when Readiness reports ready. A null primary
                // removes the accept button.
                Page($"{state}. Deliver before nightfall on day {Current.deadline}.", ready ? $"Deliver {order.Quantity}…" : null,
                    ReviewDelivery, "Back", Close, null, "Accepted Contract", Current.selected);
                break;
            case Stage.Earned:
                // A coin reward is paid directly, and a failed payment leads to the retry page. A
                // zero-coin order leads to the relic picker.
                Page(order.Coins > 0 ? $"Delivery complete. Collect {order.Reward}." : "Delivery complete. Open your relic reward.", "Collect Reward",
                    () => {
                        if (order.Coins > 0) {
                            if (Kingdom.CollectCoins(Current, WarnReward)) Close();
                            else RetryReward();
                        } else Reward();
                    }, "Later", Close, null, "Contract Reward");
                break;
            default:
                // Claimed gets its own text; every other stage, such as Expired, gets the generic
                // closed message.
                Page(Current.stage == Stage.Claimed ? "Reward already collected." : "This contract is closed.",
                    null, null, "Back", Close);
                break;
            }
        }
        /// <summary>
        /// focus re-selects the offer row the player came back from in ReviewOffer. If the contract
        /// is no longer Offered, it falls through to Show.
        /// </summary>
        void ShowOffers(OrderKind? focus = null) {
            if (Current.stage != Stage.Offered) {
                Show();
                return;
            }
            // Primary is "Later" and secondary opens the decline check. The offer rows become
            // their own buttons inside Page.
            Page(Current.OfferMessage, "Later", Close, "Decline…", Decline, Current.offers, "Weekly Contracts", preferredOffer: focus);
        }
        void ReviewOffer(OrderKind kind) {
            if (Current.stage != Stage.Offered) {
                Show();
                return;
            }
            var terms = OrderTerms.Get(kind);
            var product = Kingdom.Material(kind);
            // An unsupported material falls back to the slot's name.
            var name = Kingdom.Supported(product) ? product.GetName() : terms.Slot.ToString();
            Page($"{Kingdom.Stock(product)} {name} available. Accepting costs nothing.", "Accept", () => {
                // If accepting fails, Show redraws whatever stage the contract is now in.
                if (Current.Accept(kind)) Close();
                else Show();
            }, "Back", () => ShowOffers(kind), null, "Contract Terms", kind, nested: true);
        }
        /// <summary>
        /// Nested, so the cancel input acts like "Keep Offer" and returns to Show.
        /// </summary>
        void Decline() => Page("Decline all contracts for this week? Your stock stays the same.", "Decline", () => {
            Current.Decide(false);
            Close();
        }, "Keep Offer", Show, nested: true);
        void ReviewDelivery() {
            var material = Kingdom.Material(Current.selected);
            var order = Current.Terms;
            var cost = order.Quantity;
            var before = Kingdom.Stock(material);
            // Delivery needs an Active contract and enough stock; otherwise the current stage is
            // redrawn.
            if (Current.stage != Stage.Active || before < cost) {
                Show();
                return;
            }
            var selected = material.type;
            // Material type and stock are captured here. For example, with 10 in stock and a cost
            // of 6, the text reads "from 10 to 4".
            Page($"Commit {cost} {material.GetName()}? Your available stock will go from {before} to {before - cost}.", "Confirm", () => {
                var current = Kingdom.Material(Current.selected);
                // The confirm step checks again against the captured values. If the stage, the
                // material or the stock changed while the page was open (say, stock is now 9), it
                // redraws instead of delivering on old numbers.
                if (Current.stage != Stage.Active || !Kingdom.Supported(current) || current.type != selected || Kingdom.Stock(current) != before) Show();
                else if (Kingdom.Deliver(Current, current)) Show();
                else Page($"Delivery unavailable. You need {cost} spendable {current.GetName()}" + (order.Coins == 0 ? " and three eligible relics." : "."),
                    null, null, "Back", Show);
            }, "Back", Show, nested: true, heading: "Confirm Delivery", summary: Current.selected);
        }
        /// <summary>
        /// preferred is the relic id to focus again after backing out of ConfirmReward.
        /// </summary>
        void Reward(string preferred = null) {
            if (Current.stage != Stage.Earned) {
                Show();
                return;
            }
            // With no claimable relic, a refund of the paid food is offered when its definition
            // can be found; otherwise only "Later" is shown.
            if (Current.rewards == null || !Current.rewards.Any(Kingdom.CanClaim)) {
                var paid = Kingdom.PaidFood(Current);
                var refund = paid != null ? $"Take your six {paid.GetName()} back or keep the reward for later."
                                   : "Restore the paid resource definition to collect a refund, or keep the reward for later.";
                Page($"Your relics are currently unavailable. {refund}", paid != null ? "Refund" : null,
                    () => { if (Kingdom.ReturnPayment(Current)) Close(); else Show(); }, "Later", Close);
                return;
            }
            // origin is captured so relic clicks are ignored once Current is replaced.
            var origin = Current;
            Close();
            var overlay = OverlayManager.Instance; var merchant = overlay.GetMerchantScreen();
            merchant.Init("Choose Your Relic");
            merchant.SetText("Choose one relic as your contract reward.");
            overlay.SetCanCloseOverlay(true);
            var cancel = merchant.SetCancel("Later", transform: false)
                .GetComponent<Button>();
            var buttons = new List<Button>();
            Button target = null;
            // Same-frame and held-submit guards as in Page, since the merchant screen is not built
            // by Page.
            var opened = Time.frameCount;
            waitForRelease = SubmitHeld();
            var offset = 0;
            foreach (var id in origin.rewards) {
                // A non-null ClaimTarget means the relic can be claimed. Otherwise the relic is
                // looked up only so it can be shown disabled.
                var claimed = Kingdom.ClaimTarget(id);
                var relic = claimed ?? (string.IsNullOrEmpty(id) ? null : AddressablesManager.Instance.GetRelic(id));
                if (relic == null) continue;
                var card = merchant.AddRelic(relic).GetComponent<UICardRelic>();
                // Each card's child rows shift left by 12 units per earlier card; the third card
                // moves 24.
                foreach (RectTransform row in card.transform) row.anchoredPosition += Vector2.left * (offset * 12);
                ++offset;
                var button = card.GetCardButton();
                // Replacing onClick drops the merchant screen's own listeners before the
                // contract's listener is added.
                button.onClick = new();
                button.enabled = true;
                button.interactable = claimed != null;
                // Unclaimable cards are faded to 55% opacity and left out of navigation.
                if (!button.interactable) {
                    card.GetCanvasGroup().alpha = .55f;
                    continue;
                }
                buttons.Add(button);
                ContractCards.MarkFocusedRelic(button);
                if (id == preferred) target = button;
                // Title and description are captured so ConfirmReward can check that the relic did
                // not change.
                string title = relic.GetTitle(), detail = relic.GetDescription();
                button.onClick.AddListener(() => {
                        if (!button.isActiveAndEnabled || !button.interactable || Current != origin || Current.stage != Stage.Earned
                            || Time.frameCount == opened || waitForRelease || GameManager.Instance.IsUnloading()) return;
                        Close();
                        // If the claim target changed since the picker opened, the picker is
                        // rebuilt.
                        if (Kingdom.ClaimTarget(id) == claimed) ConfirmReward(id, claimed, title, detail);
                        else Reward();
                    });
            }
            // Cards link left and right in a chain with no wrap, and down goes to the cancel
            // button.
            for (int i = 0; i < buttons.Count; ++i)
                buttons[i].navigation = new() { mode = Navigation.Mode.Explicit,
                    selectOnLeft = i > 0 ? buttons[i - 1] : null,
                    selectOnRight = i + 1 < buttons.Count ? buttons[i + 1] : null,
                    selectOnDown = cancel };
            // Focus goes to the preferred card, else the first claimable card, else cancel.
            var selected = target ?? buttons.FirstOrDefault() ?? cancel;
            Navigate(cancel, selected, null, null);
            merchant.Display();
            GamepadManager.Instance.SetGameObjectToSelect(selected.gameObject, true);
            EventSystem.current?.SetSelectedGameObject(selected.gameObject);
        }
        /// <summary>
        /// The confirm step claims only if the same relic instance is still the claim target and
        /// its title and description still match.
        /// </summary>
        void ConfirmReward(string id, Relic target, string title, string description) {
            Page($"Collect {title} as your contract reward?", "Collect", () => {
                if (target != null && Kingdom.ClaimTarget(id) == target
                    && target.GetTitle() == title && target.GetDescription() == description) {
                    if (Kingdom.CollectRelic(Current, id, target, WarnReward)) Close();
                    else RetryReward();
                }
                else Reward();
            }, "Back", () => Reward(id), heading: "Collect Relic", summary: null, art: target.GetIcon(), nested: true);
        }
        /// <summary>
        /// Logs only the innermost exception's message.
        /// </summary>
        void WarnReward(Exception error) => Logger.LogWarning("Contract reward provider: " + error.GetBaseException().Message);
        /// <summary>
        /// Back goes to Show, which for an Earned contract offers collection again.
        /// </summary>
        void RetryReward() => Page("Your reward was not received. You can collect it again.", "Back", Show, "Later", Close);

        /// <summary>
        /// True only under the Input System UI module while its submit action is pressed; any other
        /// module gives false.
        /// </summary>
        static bool SubmitHeld() => EventSystem.current?.currentInputModule is UnityEngine.InputSystem.UI.InputSystemUIInputModule module
            && module.submit != null && module.submit.action.IsPressed();

        void Page(string message, string primary, Action accept, string secondary, Action other, OrderKind[] rows = null, string heading = null, OrderKind? summary = null, Sprite art = null, OrderKind? preferredOffer = null, bool nested = false) {
            // The previous page is hidden rather than closed, and a new message page is then
            // requested from the overlay.
            if (card != null && card.gameObject.activeInHierarchy) card.gameObject.SetActive(false);
            var next = OverlayManager.Instance.OverlayMessage(true);
            card = next;
            backToParent = nested;
            // The opening frame, the contract and the submit state are captured for the click
            // guards below.
            var opened = Time.frameCount;
            var origin = Current;
            waitForRelease = SubmitHeld();
            next.SetMessage(message);
            if (heading != null) ContractCards.Heading(next, heading);
            if (art != null) ContractCards.RelicArt(next, art);
            var accepting = ((RectTransform)next.transform.Find("Buttons/BuyButton")).GetComponent<Button>();
            var canceling = ((RectTransform)next.transform.Find("Buttons/Cancel")).GetComponent<Button>();
            // Fresh click events remove listeners left from the page's earlier use.
            accepting.onClick = new(); canceling.onClick = new();
            if (primary != null) next.SetAccept(primary, () => {
                // Runs only if this page is still the shown one, the contract is unchanged, this
                // is not the opening frame, submit has been released, and the game is not
                // unloading. Refresh runs before the action.
                if (card == next && next.gameObject.activeInHierarchy && Current == origin && Time.frameCount != opened
                    && !waitForRelease && !GameManager.Instance.IsUnloading()) { Refresh(); accept(); }
            });
            else next.RemoveAccept();
            next.SetCancel(secondary, () => {
                if (card == next && next.gameObject.activeInHierarchy && Current == origin && Time.frameCount != opened
                    && !waitForRelease && !GameManager.Instance.IsUnloading()) { Refresh(); other(); }
            });
            var initial = primary != null ? accepting : canceling;
            // The summary card uses the accept button and the deadline; the rows below pass true
            // for their last argument.
            if (summary is { } kind) ContractCards.Order(next, accepting, kind, Current.deadline, false);
            if (rows != null && rows.Length > 0) {
                var buttons = new Button[rows.Length];
                for (int i = 0; i < rows.Length; ++i) {
                    var choice = rows[i];
                    buttons[i] = ContractCards.Order(next, accepting, choice, Current.deadline, true);
                    buttons[i].onClick.AddListener(() => {
                        if (card == next && next.gameObject.activeInHierarchy && Current == origin && Time.frameCount != opened
                            && !waitForRelease && !GameManager.Instance.IsUnloading()) { Refresh(); ReviewOffer(choice); }
                    });
                }
                for (int i = 0; i < buttons.Length; ++i)
                    Navigate(buttons[i], i == 0 ? accepting : buttons[i - 1], i + 1 == buttons.Length ? accepting : buttons[i + 1], null);
                Navigate(accepting, buttons[^1], buttons[0], canceling);
                Navigate(canceling, buttons[^1], buttons[0], accepting);
                // A focus offer not found in rows falls back to the first row.
                var index = preferredOffer is { } preferred ? Array.IndexOf(rows, preferred) : -1;
                initial = buttons[index >= 0 ? index : 0];
            }
            // Focus is set for both the gamepad manager and the event system.
            GamepadManager.Instance.SetGameObjectToSelect(initial.gameObject, true);
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(initial.gameObject);
        }
        /// <summary>
        /// Left and right both go to side.
        /// </summary>
        static void Navigate(Button button, Button up, Button down, Button side) => button.navigation = new() {
            mode = Navigation.Mode.Explicit, selectOnUp = up, selectOnDown = down, selectOnLeft = side, selectOnRight = side };

        /// <summary>
        /// On a nested page, when neither relic details nor rename is open, the overlay's cancel
        /// triggers the page's own cancel and skips the original method.
        /// </summary>
        [HarmonyPatch(typeof(OverlayManager), "Cancel")]
        static class ContractBack {
            static bool Prefix(UIRelicDetails ___relicDetails, UIRename ___rename) {
                var self = Instance;
                if (self == null || !self.backToParent || self.card == null || !self.card.gameObject.activeInHierarchy
                    || ___relicDetails.IsActive() || ___rename.IsActive()) return true;
                self.card.TriggerCancel();
                return false;
            }
        }

        /// <summary>
        /// Adds, updates or hides the contract button each time the calendar is enabled.
        /// </summary>
        [HarmonyPatch(typeof(UICalendar), "OnEnable")]
        static class CalendarLink {
            static void Postfix(UICalendar __instance, TextMeshProUGUI ___textCycle, GameObject ___firstDay) {
                var row = __instance.transform.Find("Contract row") as RectTransform;
                var existing = __instance.transform.Find("Weekly contract")?.GetComponent<Button>();
                // Objects built on an earlier enable are hidden, not destroyed, while no contract
                // is accessible.
                if (!Accessible) {
                    if (row != null) row.gameObject.SetActive(false);
                    if (existing != null) existing.gameObject.SetActive(false);
                    return;
                }
                // Built once per calendar and found by name afterward. The spacer row's height is
                // the button's height plus 16, which reserves room for the button. The button is a
                // copy of the overlay's buy button that ignores layout, sits bottom-centre 8 units
                // up, and keeps only its Text child.
                if (row == null) {
                    var frame = new GameObject("Contract row", typeof(RectTransform), typeof(LayoutElement));
                    row = (RectTransform)frame.transform;
                    row.SetParent(__instance.transform, false);
                    var prefab = Resources.Load<GameObject>("UI/OverlayMessage");
                    var rect = (RectTransform)UnityEngine.Object.Instantiate(prefab.transform.Find("Buttons/BuyButton"), __instance.transform, false);
                    rect.name = "Weekly contract";
                    rect.GetComponent<LayoutElement>().ignoreLayout = true;
                    rect.anchorMin = rect.anchorMax = rect.pivot = new(.5f, 0);
                    rect.anchoredPosition = new(0, 8);
                    foreach (Transform child in rect) child.gameObject.SetActive(child.name == "Text");
                    existing = rect.GetComponent<Button>();
                    var height = rect.rect.height + 16;
                    row.sizeDelta = new(1, height);
                    row.GetComponent<LayoutElement>().preferredHeight = height;
                }
                row.gameObject.SetActive(true);
                existing.gameObject.SetActive(true);
                var text = existing.transform.Find("Text").GetComponent<TextMeshProUGUI>();
                // Disabling localization stops it from overwriting the custom label.
                text.GetComponent<LocalizeStringEvent>().enabled = false;
                text.text = ___textCycle.text + " - Contract";
                existing.interactable = true;
                existing.onClick = new();
                existing.onClick.AddListener(() => {
                    // A stale click after the contract closes, or after the calendar has already
                    // closed, does nothing.
                    if (!Accessible || !OverlayManager.Instance.IsCalendarOpen()) return;
                    OverlayManager.Instance.CloseOverlay(false);
                    Instance.Show();
                });
                var first = ___firstDay.GetComponent<Selectable>();
                if (first != null) {
                    var navigation = existing.navigation;
                    navigation.mode = Navigation.Mode.Explicit;
                    navigation.selectOnDown = first;
                    var month = ___firstDay.transform.parent;
                    // Checks the grid's children at indexes 21 to 27, or fewer if the grid is
                    // smaller. Automatic navigation is first copied into explicit links. A cell
                    // whose down link already points elsewhere is left alone, and the others point
                    // down to the button.
                    for (int i = 21; i < Math.Min(28, month.childCount); ++i) {
                        var neighbour = month.GetChild(i).GetComponent<Selectable>();
                        if (neighbour == null) continue;
                        var edge = neighbour.navigation;
                        if (edge.mode != Navigation.Mode.Explicit) {
                            edge.selectOnLeft = neighbour.FindSelectableOnLeft();
                            edge.selectOnRight = neighbour.FindSelectableOnRight();
                            edge.selectOnUp = neighbour.FindSelectableOnUp();
                            edge.selectOnDown = neighbour.FindSelectableOnDown();
                        }
                        if (edge.selectOnDown != null && edge.selectOnDown != existing) continue;
                        edge.mode = Navigation.Mode.Explicit;
                        edge.selectOnDown = existing;
                        neighbour.navigation = edge;
                        // Up from the button goes to the first linked cell, replaced by index 24
                        // if that cell is linked.
                        if (navigation.selectOnUp == null || i == 24) navigation.selectOnUp = neighbour;
                    }
                    existing.navigation = navigation;
                    var firstNavigation = first.navigation;
                    if (firstNavigation.mode != Navigation.Mode.Explicit) {
                        firstNavigation.selectOnRight = first.FindSelectableOnRight();
                        firstNavigation.selectOnDown = first.FindSelectableOnDown();
                        firstNavigation.selectOnLeft = first.FindSelectableOnLeft();
                    }
                    firstNavigation.mode = Navigation.Mode.Explicit;
                    // The first day's up link goes to the button; its other automatic links are
                    // kept as explicit ones.
                    firstNavigation.selectOnUp = existing;
                    first.navigation = firstNavigation;
                }
                GamepadManager.Instance.SetGameObjectToSelect(existing.gameObject, true);
                if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(existing.gameObject);
            }
        }
    }
}
