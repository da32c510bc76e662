/*
 * Runs the weekly contract lifecycle on top of the game's day cycle and overlay UI. At dawn it
 * picks the contract for the current run, reusing the one restored from a save when the run ids
 * match, and fills offers lazily. Update then waits for the world to stay interactable through the
 * morning before it opens a card. Show sends each contract stage to a Page card or to the relic
 * picker. Every button callback re-checks the shared static Current, the open card and the input
 * state before acting. Harmony patches add the calendar button and send Cancel and pointer clicks
 * back to the parent card.
 */
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Localization.Components;
using UnityEngine.EventSystems;
using TMPro;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace WeeklyContracts {
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("ownly.morerelics", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin {
        const string Guid = "sfk.weeklycontracts", Name = "Weekly Contracts", Version = "0.1.5";
        /// <summary>
        /// Negative means the settle timer is not running. It is set to the unscaled time when
        /// every readiness check in Update first passes.
        /// </summary>
        float worldReadySince = -1;
        internal static Contract Current;
        /// <summary>
        /// Only read at dawn. It is adopted when its run id matches the current run, and cleared at
        /// every dawn either way.
        /// </summary>
        internal static Contract Restored;
        internal static Plugin Instance;
        Harmony harmony;
        UIOverlayMessage card;
        ContractModal modal;
        OfferChooser chooser;
        /// <summary>
        /// announce asks Update to open offers once the world is ready. waitForRelease blocks card
        /// callbacks while the submit press that opened the card is still held. backToParent marks
        /// a nested card, so Cancel goes to its Back button.
        /// </summary>
        bool announce, waitForRelease, backToParent;

        void Awake() {
            string version = Application.version;
            // The plugin still loads when the version string fails to parse or is newer than the
            // last tested build; it only logs a warning.
            if (!System.Version.TryParse(version, out System.Version parsed) || parsed > new System.Version("0.8.071")) Logger.LogWarning(
                $"Super Fantasy Kingdom {version} is untested for this mod. Last tested on 0.8.071. If you encounter an issue while playing with this mod, report it at https://mods.example/weekly-contracts/issues");
            Instance = this;
            // When the optional relic plugin is absent, more stays null and the null-conditionals
            // pass a null assembly to RewardPolicy.Bind.
            BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("ownly.morerelics", out var more);
            RewardPolicy.Bind(more?.Instance?.GetType().Assembly, Logger.LogWarning);
            harmony = new(Guid);
            // Each patch class is registered by type. UnpatchSelf in OnDestroy removes all of them
            // under the same Guid.
            harmony.PatchAll(typeof(SaveHooks.Read));
            harmony.PatchAll(typeof(SaveHooks.Raw));
            harmony.PatchAll(typeof(SaveHooks.Tavern));
            harmony.PatchAll(typeof(SaveHooks.TavernData));
            harmony.PatchAll(typeof(SaveHooks.Save));
            harmony.PatchAll(typeof(CalendarLink));
            harmony.PatchAll(typeof(ContractBack));
            harmony.PatchAll(typeof(PointerBack));
            GameManager.OnGameInit += ResetRun;
            DaytimeManager.OnMorningStart += Dawn;
            DaytimeManager.OnDayStart += Day;
            DaytimeManager.OnNightStart += Night;
            Logger.LogInfo("Weekly Contracts ready.");
        }

        /// <summary>
        /// Undoes Awake: it detaches the same four events, unpatches, and clears the run state.
        /// </summary>
        void OnDestroy() {
            GameManager.OnGameInit -= ResetRun;
            DaytimeManager.OnMorningStart -= Dawn;
            DaytimeManager.OnDayStart -= Day;
            DaytimeManager.OnNightStart -= Night;
            harmony?.UnpatchSelf();
            ResetRun();
            Instance = null;
        }

        void ResetRun() {
            Current = Restored = null; card = null; chooser = null;
            announce = false;
            worldReadySince = -1;
        }

        /// <summary>
        /// Example: at dawn of run "A", an existing Current for run "B" is replaced by Restored if
        /// Restored.run is "A", else by a fresh contract. When AtDawn returns true, announce is set
        /// and the settle timer restarts. An offer list that comes back empty expires the contract
        /// so nothing is announced.
        /// </summary>
        void Dawn(int day) {
            var run = GameDataManager.Instance.GetRunID();
            if (string.IsNullOrEmpty(run)) return;
            if (Current == null || Current.run != run) Current = Restored?.run == run ? Restored : new Contract { run = run };
            Restored = null;
            if (Current.AtDawn(day)) { announce = true; worldReadySince = -1; }
            if (Current.stage == Stage.Offered && (Current.offers == null || Current.offers.Length == 0)) {
                Current.offers = Kingdom.Offers(day);
                if (Current.offers.Length == 0) { Current.stage = Stage.Expired; announce = false; }
            }
        }
        /// <summary>
        /// Arguments follow the same (day, morning, night) order that Refresh reads from the clock.
        /// </summary>
        static void Day(int day) => Current?.Advance(day, false, false);
        static void Night(int day) => Current?.Advance(day, false, true);

        void Update() {
            // Runs before the announce checks, so the flag clears on the first frame the submit
            // button is up.
            if (waitForRelease && !SubmitHeld()) waitForRelease = false;
            chooser?.Fit();
            if (!announce || Current == null) return;
            if (Current.stage != Stage.Offered) { announce = false; return; }
            // Any unmet condition resets the timer, so the half second must be continuous.
            // Example: ready at 10.0s, dialogue at 10.3s, ready again at 11.0s, card opens at
            // 11.5s.
            if (GameManager.Instance == null || !GameManager.Instance.IsGameRunning() || UIManager.Instance == null ||
                !UIManager.Instance.IsWorldInteractable() || DaytimeManager.Instance == null || !DaytimeManager.Instance.IsMorning() || DialogueManager.Instance != null && DialogueManager.Instance.IsInDialogue()) { worldReadySince = -1; return; }
            if (worldReadySince < 0) worldReadySince = Time.unscaledTime;
            if (Time.unscaledTime - worldReadySince < .5f) return;
            announce = false; Show();
        }

        /// <summary>
        /// Brings the contract stage up to the live clock before a card is built or a button action
        /// runs.
        /// </summary>
        void Refresh() {
            var clock = DaytimeManager.Instance;
            if (Current != null && clock != null) Current.Advance(clock.CurrentDay(), clock.IsMorning(), clock.IsNight());
        }

        /// <summary>
        /// Gates the calendar button, both when it is created and when it is clicked.
        /// </summary>
        internal static bool Accessible => Current != null && (Current.stage == Stage.Offered || Current.stage == Stage.Active || Current.stage == Stage.Earned);

        /// <summary>
        /// Nulling card first makes the Do guards of the closing card reject any late callbacks.
        /// </summary>
        void Close() { card = null; chooser = null; OverlayManager.Instance.CloseOverlay(false); }
        /// <summary>
        /// Terms and material are read once before the switch and shared by the Active and Earned
        /// branches.
        /// </summary>
        void Show() {
            announce = false;
            Refresh();
            var order = Current.Terms;
            var material = Kingdom.Material(Current.selected);
            switch (Current.stage) {
                case Stage.Offered: ShowOffers(); break;
                case Stage.Active:
                    int stock = Kingdom.Stock(material);
                    // Readiness returns the status text and sets ready. The Deliver button exists
                    // only when ready is true.
                    string status = Kingdom.Readiness(order, material, stock, out bool ready, true);
                    Page($"{status}. Deliver before nightfall on day {Current.deadline}.", ready ? $"Deliver {order.Quantity}…" : null,
                        ReviewDelivery, "Back", Close, null, "Accepted Contract", Current.selected);
                    break;
                case Stage.Earned:
                    Page(order.Coins > 0 ? $"Delivery complete. Collect {order.Reward}." : "Delivery complete. Open your relic reward.",
                        "Collect Reward", () => {
                            // Coin rewards are collected in place and show a retry card on
                            // failure. Relic rewards go through the Reward picker.
                            if (order.Coins > 0) { if (Kingdom.CollectCoins(Current, WarnReward)) Close(); else RetryReward(); }
                            else Reward();
                        }, "Later", Close, null, "Contract Reward");
                    break;
                default:
                    Page(Current.stage == Stage.Claimed ? "Reward already collected." : "This contract is closed.", null, null, "Back", Close);
                    break;
            }
        }
        /// <summary>
        /// focus is the offer to reselect when returning from its terms card.
        /// </summary>
        void ShowOffers(OrderKind? focus = null) {
            if (Current.stage != Stage.Offered) { Show(); return; }
            Page(Current.OfferMessage, "Later", Close, "Decline…", Decline, Current.offers, preferredOffer: focus);
        }
        void ReviewOffer(OrderKind kind) {
            if (Current.stage != Stage.Offered) { Show(); return; }
            var order = OrderTerms.Get(kind);
            var material = Kingdom.Material(kind);
            // When the material is not supported, the order slot's name is shown in place of a
            // resource name.
            string resourceName = Kingdom.Supported(material) ? material.GetName() : order.Slot.ToString();
            Page($"{Kingdom.Stock(material)} {resourceName} available. Accepting costs nothing.", "Accept",
                () => { if (Current.Accept(kind)) Close(); else Show(); }, "Back", () => ShowOffers(kind),
                null, "Contract Terms", kind, art: null, nested: true);
        }
        void Decline() {
            // Captured before Page runs, because Page resets chooser, so Keep Offer returns to the
            // same offer.
            var focus = chooser?.FocusedOrder;
            Page("Decline all contracts for this week? Your stock stays the same.", "Decline",
                () => { Current.Decide(false); Close(); }, "Keep Offer", () => ShowOffers(focus), nested: true);
        }
        /// <summary>
        /// Stock and material type are snapshotted for the prompt. Example: stock 20 and cost 6
        /// reads "from 20 to 14".
        /// </summary>
        void ReviewDelivery() {
            var material = Kingdom.Material(Current.selected);
            OrderTerms order = Current.Terms;
            int cost = order.Quantity;
            int stock = Kingdom.Stock(material);
            if (Current.stage != Stage.Active || stock < cost) { Show(); return; }
            var type = material.type;
            Page($"Commit {cost} {material.GetName()}? Your available stock will go from {stock} to {stock - cost}.", "Confirm",
                () => {
                    var revalidated = Kingdom.Material(Current.selected);
                    // If the stage, material support, type or stock changed since the prompt, for
                    // example stock now 18, the card is redrawn and nothing is committed.
                    if (Current.stage != Stage.Active || !Kingdom.Supported(revalidated) || revalidated.type != type ||
                    Kingdom.Stock(revalidated) != stock) Show();
                    else if (Kingdom.Deliver(Current, revalidated)) Show();
                    else Page($"Delivery unavailable. You need {cost} spendable {revalidated.GetName()}" +
                        (order.Coins == 0 ? " and three eligible relics." : "."), null, null, "Back", Show);
                }, "Back", Show, null, "Confirm Delivery", Current.selected, nested: true);
        }
        void Reward(string preferred = null) {
            if (Current.stage != Stage.Earned) { Show(); return; }
            // Without any claimable reward id the picker cannot open, so a refund card is offered.
            // Its Refund button appears only when PaidFood resolves a definition.
            if (Current.rewards == null || !Current.rewards.Any(Kingdom.CanClaim)) {
                var food = Kingdom.PaidFood(Current);
                string foodChoice = food != null ? $"Take your six {food.GetName()} back or keep the reward for later." :
                        "Restore the paid resource definition to collect a refund, or keep the reward for later.";
                Page("Your relics are currently unavailable. " + foodChoice,
                    food != null ? "Refund" : null, () => { if (Kingdom.ReturnPayment(Current)) Close(); else Show(); }, "Later", Close);
                return;
            }
            // origin is kept so relic clicks can tell whether the contract was replaced while the
            // picker was open.
            var origin = Current;
            Close();
            var overlay = OverlayManager.Instance;
            var merchant = overlay.GetMerchantScreen();
            merchant.Init("Choose Your Relic");
            merchant.SetText("Choose one relic as your contract reward.");
            overlay.SetCanCloseOverlay(true);
            // Reuses a ContractModal already attached to the merchant screen and adds one only
            // when none exists.
            modal = merchant.GetComponent<ContractModal>() ?? merchant.gameObject.AddComponent<ContractModal>();
            modal.Bind(merchant.transform);
            // The Later button's listeners are replaced, so it only calls merchant.Cancel.
            var later = modal.ReplaceMerchantLater(merchant.SetCancel("Later").GetComponent<Button>());
            later.onClick = new Button.ButtonClickedEvent();
            later.onClick.AddListener(merchant.Cancel);
            var buttons = new List<Button>(); Button focus = null;
            // The same guard as Page's Do: no pick on the opening frame or while the opening press
            // is held.
            int opened = Time.frameCount;
            waitForRelease = SubmitHeld();
            int column = 0;
            foreach (var id in origin.rewards) {
                var target = Kingdom.ClaimTarget(id);
                // A non-null ClaimTarget means claimable. Otherwise the relic is loaded by id for
                // display only. Null or empty results are skipped and take no column.
                var relic = target ?? (string.IsNullOrEmpty(id) ? null : AddressablesManager.Instance.GetRelic(id));
                if (relic == null) continue;
                var card = merchant.AddRelic(relic, null, -1, false, false).GetComponent<UICardRelic>();
                // Each shown card's children shift left 12 px per column, so the third card
                // (column 2) moves 24 px.
                foreach (RectTransform part in card.transform)
                    part.anchoredPosition += Vector2.left * (12 * column);
                column++;
                var button = card.GetCardButton();
                button.onClick = new Button.ButtonClickedEvent();
                button.enabled = true;
                // Unclaimable relics stay visible but dimmed and are left out of the navigation
                // chain.
                button.interactable = target != null;
                if (!button.interactable) {
                    card.GetCanvasGroup().alpha = 0.55f;
                    continue;
                }
                buttons.Add(button);
                ContractCards.MarkFocusedRelic(card, button);
                // preferred is the id passed back by ConfirmReward's Back, so focus returns to the
                // relic just viewed.
                if (id == preferred) focus = button;
                var title = relic.GetTitle();
                var detail = relic.GetDescription();
                button.onClick.AddListener(() => {
                    if (!button.isActiveAndEnabled || !button.interactable || Current != origin || Current.stage != Stage.Earned ||
                    Time.frameCount == opened || waitForRelease || GameManager.Instance.IsUnloading()) return;
                    Close();
                    // The claim target is re-read at click time. If it changed, the picker is
                    // rebuilt instead of confirming.
                    if (Kingdom.ClaimTarget(id) == target) ConfirmReward(id, target, title, detail); else Reward();
                });
            }
            // Claimable cards form a left/right chain with open ends, and down from any card goes
            // to Later.
            for (int i = 0; i < buttons.Count; i++)
                buttons[i].navigation = new Navigation {
                    mode = Navigation.Mode.Explicit,
                    selectOnLeft = i > 0 ? buttons[i - 1] : null,
                    selectOnRight = i + 1 < buttons.Count ? buttons[i + 1] : null,
                    selectOnDown = later
                };
            // Focus falls back from the preferred relic, to the first claimable one, to Later.
            var initialFocus = focus ?? buttons.FirstOrDefault() ?? later;
            Navigate(later, initialFocus, null, null);
            merchant.Display();
            GamepadManager.Instance.SetGameObjectToSelect(initialFocus.gameObject, true);
            EventSystem.current?.SetSelectedGameObject(initialFocus.gameObject);
        }
        /// <summary>
        /// Before collecting, it checks that the relic is still the same claim target with the same
        /// title and description; otherwise the picker is rebuilt. Back reopens the picker focused
        /// on this id.
        /// </summary>
        void ConfirmReward(string id, Relic target, string title, string description) {
            Page($"Collect {title} as your contract reward?", "Collect", () => {
                if (target != null && Kingdom.ClaimTarget(id) == target && target.GetTitle() == title &&
                target.GetDescription() == description) {
                    if (Kingdom.CollectRelic(Current, id, target, WarnReward)) Close(); else RetryReward();
                } else Reward();
            }, "Back", () => Reward(id), null, "Collect Relic", art: target.GetIcon(), nested: true);
        }
        void WarnReward(System.Exception error) => Logger.LogWarning("Contract reward provider: " + error.GetBaseException().Message);
        void RetryReward() =>
            Page("Your reward was not received. You can collect it again.", "Back", Show, "Later", Close);
        /// <summary>
        /// False unless the current input module is the Input System UI module with a bound submit
        /// action that is pressed.
        /// </summary>
        static bool SubmitHeld() => EventSystem.current?.currentInputModule is InputSystemUIInputModule input &&
            input.submit != null && input.submit.action.IsPressed();
        /// <summary>
        /// Only on an active nested card, and only with neither the relic details nor the rename
        /// panel open, does Cancel press the card's Back button and skip closing the overlay.
        /// </summary>
        [HarmonyPatch(typeof(OverlayManager), nameof(OverlayManager.Cancel))]
        static class ContractBack {
            static bool Prefix(
                UIRelicDetails ___relicDetails,
                UIRename ___rename) {
                var plugin = Instance;
                if (plugin == null || !plugin.backToParent || plugin.card == null ||
                    !plugin.card.gameObject.activeInHierarchy ||
                    ___relicDetails.IsActive() || ___rename.IsActive()) return true;
                plugin.card.TriggerCancel();
                return false;
            }
        }
        [HarmonyPatch(typeof(GameInputManager), nameof(GameInputManager.CloseOverlay))]
        static class PointerBack {
            // SFK closes an overlay on the same Cancel action that clicking
            // behind a card's modal window triggers, even though the click
            // doesn't land on the card's buttons.
            static bool Prefix(InputAction.CallbackContext context) {
                // Applies only while this plugin's modal reports open; keyboard and gamepad
                // cancels still pass through.
                var modal = Instance?.modal;
                if (modal == null || !modal.IsOpen) return true;
                return !(context.control?.device is UnityEngine.InputSystem.Pointer);
            }
        }
        /// <summary>
        /// Builds one card: it hides the previous card, opens a fresh overlay message with its own
        /// modal, and resets chooser and the nested flag. Every button action is routed through Do.
        /// </summary>
        void Page(string message, string primary, Action accept, string secondary, Action other, OrderKind[] offers = null, string heading = null, OrderKind? summary = null, Sprite art = null, OrderKind? preferredOffer = null, bool nested = false) {
            if (card != null && card.gameObject.activeInHierarchy) card.gameObject.SetActive(false);
            var next = OverlayManager.Instance.OverlayMessage(true);
            // Fresh component each time: one shared ContractModal kept its
            // unmanaged background between a parent and a nested card.
            modal = next.gameObject.AddComponent<ContractModal>();
            modal.Bind(next.transform.parent);
            card = next;
            chooser = null; backToParent = nested;
            int opened = Time.frameCount;
            var origin = Current;
            waitForRelease = SubmitHeld();
            next.SetMessage(message);
            if (heading != null) ContractCards.Heading(next, heading);
            if (art != null) ContractCards.RelicArt(next, art);
            // onClick is reset on both prefab buttons before SetAccept and SetCancel, so listeners
            // from earlier cards do not fire.
            var acceptButton = next.transform.Find("Buttons/BuyButton").GetComponent<Button>();
            var cancelButton = next.transform.Find("Buttons/Cancel").GetComponent<Button>();
            acceptButton.onClick = new Button.ButtonClickedEvent(); cancelButton.onClick = new Button.ButtonClickedEvent();
            if (primary != null) next.SetAccept(primary, () => Do(accept)); else next.RemoveAccept();
            next.SetCancel(secondary, () => Do(other));
            // Each flag tells Footer whether that button's label is Back or Later.
            ContractCards.Footer(acceptButton, cancelButton, primary == "Back" || primary == "Later", secondary == "Back" || secondary == "Later");
            // Ignores the press if this card was replaced or hidden, the contract changed, it is
            // still the opening frame, the opening press is held, or the game is unloading.
            // Otherwise it refreshes the stage first.
            void Do(Action action) {
                if (card != next || !next.gameObject.activeInHierarchy || Current != origin || Time.frameCount == opened ||
                    waitForRelease || GameManager.Instance.IsUnloading()) return;
                Refresh();
                action();
            }
            var initialFocus = primary != null ? acceptButton : cancelButton;
            if (summary.HasValue) ContractCards.Summary(next, acceptButton, summary.Value, Current.deadline);
            // With offers, the chooser decides the first focus and sends a picked offer through Do
            // to ReviewOffer.
            if (offers != null && offers.Length > 0) {
                chooser = new OfferChooser(next, acceptButton, cancelButton, offers, Current.deadline, preferredOffer,
                    kind => Do(() => ReviewOffer(kind)));
                initialFocus = chooser.InitialFocus;
            }
            GamepadManager.Instance.SetGameObjectToSelect(initialFocus.gameObject, true);
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(initialFocus.gameObject);
        }
        /// <summary>
        /// side is used for both left and right.
        /// </summary>
        static void Navigate(Button button, Button up, Button down, Button side) => button.navigation =
            new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = up, selectOnDown = down, selectOnLeft = side, selectOnRight = side };

        /// <summary>
        /// Runs on each calendar enable. When no contract is accessible, any row and button made
        /// earlier are hidden.
        /// </summary>
        [HarmonyPatch(typeof(UICalendar), "OnEnable")]
        static class CalendarLink {
            static void Postfix(UICalendar __instance, TextMeshProUGUI ___textCycle, GameObject ___firstDay) {
                var row = __instance.transform.Find("Contract row") as RectTransform;
                var button = __instance.transform.Find("Weekly contract")?.GetComponent<Button>();
                if (!Accessible) {
                    if (row != null) row.gameObject.SetActive(false);
                    if (button != null) button.gameObject.SetActive(false);
                    return;
                }
                // Built once per calendar by cloning the overlay buy button. The row's
                // LayoutElement reserves the height, while the button ignores layout and sits
                // bottom-center, 8 px up. A 40 px button gives a 56 px row.
                if (row == null) {
                    row = new GameObject("Contract row", typeof(RectTransform), typeof(LayoutElement)).transform as RectTransform;
                    row.SetParent(__instance.transform, false);
                    var template = Resources.Load<GameObject>("UI/OverlayMessage").transform.Find("Buttons/BuyButton");
                    var placed = (RectTransform)Instantiate(template, __instance.transform, false);
                    placed.name = "Weekly contract";
                    placed.GetComponent<LayoutElement>().ignoreLayout = true;
                    placed.anchorMin = placed.anchorMax = placed.pivot = new Vector2(.5f, 0);
                    placed.anchoredPosition = new Vector2(0, 8);
                    // Only the child named Text stays active on the clone.
                    foreach (Transform child in placed) child.gameObject.SetActive(child.name == "Text");
                    button = placed.GetComponent<Button>();
                    NativeButtonEdge.Add(button);
                    var height = placed.rect.height + 16;
                    row.sizeDelta = new Vector2(1, height);
                    row.GetComponent<LayoutElement>().preferredHeight = height;
                }
                row.gameObject.SetActive(true);
                button.gameObject.SetActive(true);
                var label = button.transform.Find("Text").GetComponent<TextMeshProUGUI>();
                // Localization is turned off so it does not overwrite the custom label.
                label.GetComponent<LocalizeStringEvent>().enabled = false;
                label.text = ___textCycle.text + " - Contract";
                button.interactable = true;
                // Listeners are reset on every enable so they don't stack. The click rechecks
                // access and that the calendar is still open.
                button.onClick = new Button.ButtonClickedEvent();
                button.onClick.AddListener(() => {
                    if (!Accessible || !OverlayManager.Instance.IsCalendarOpen()) return;
                    OverlayManager.Instance.CloseOverlay(false);
                    Instance.Show();
                });
                // New cells are defined at construction; a contract already on
                // the board would otherwise remain unreachable above it.
                var firstDay = ___firstDay.GetComponent<Selectable>();
                if (firstDay != null) {
                    var buttonNavigation = button.navigation;
                    buttonNavigation.mode = Navigation.Mode.Explicit;
                    buttonNavigation.selectOnDown = firstDay;
                    var days = ___firstDay.transform.parent;
                    // Checks day cells at child indices 21 through 27, capped at the child count.
                    // Automatic navigation is first copied into explicit fields so the other
                    // directions keep working. Cells whose down already points elsewhere are left
                    // alone.
                    for (int i = 21; i < Math.Min(28, days.childCount); i++) {
                        var day = days.GetChild(i).GetComponent<Selectable>();
                        if (day == null) continue;
                        var dayNavigation = day.navigation;
                        if (dayNavigation.mode != Navigation.Mode.Explicit) {
                            dayNavigation.selectOnLeft = day.FindSelectableOnLeft();
                            dayNavigation.selectOnRight = day.FindSelectableOnRight();
                            dayNavigation.selectOnUp = day.FindSelectableOnUp();
                            dayNavigation.selectOnDown = day.FindSelectableOnDown();
                        }
                        if (dayNavigation.selectOnDown != null && dayNavigation.selectOnDown != button) continue;
                        dayNavigation.mode = Navigation.Mode.Explicit;
                        dayNavigation.selectOnDown = button;
                        day.navigation = dayNavigation;
                        // The button's up target is the first cell wired, replaced by index 24
                        // when that cell qualifies.
                        if (buttonNavigation.selectOnUp == null || i == 24) buttonNavigation.selectOnUp = day;
                    }
                    button.navigation = buttonNavigation;
                    // The first day's up goes to the button, and its other directions keep their
                    // automatic targets.
                    var firstDayNavigation = firstDay.navigation;
                    if (firstDayNavigation.mode != Navigation.Mode.Explicit) {
                        firstDayNavigation.selectOnRight = firstDay.FindSelectableOnRight();
                        firstDayNavigation.selectOnDown = firstDay.FindSelectableOnDown();
                        firstDayNavigation.selectOnLeft = firstDay.FindSelectableOnLeft();
                    }
                    firstDayNavigation.mode = Navigation.Mode.Explicit;
                    firstDayNavigation.selectOnUp = button;
                    firstDay.navigation = firstDayNavigation;
                }
                // Selects the contract button in both the game's gamepad manager and the
                // EventSystem when the calendar opens.
                GamepadManager.Instance.SetGameObjectToSelect(button.gameObject, true);
                EventSystem.current?.SetSelectedGameObject(button.gameObject);
            }
        }
    }
}
