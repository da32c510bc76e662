/*
 * Drives one weekly contract per run by reacting to the game's day events and showing overlay
 * cards for it. At dawn the run's contract is chosen, taken from Restored when the run id matches
 * or created fresh, and its offers are filled in; Update then waits until the world has been
 * usable for half a second each morning before showing the offer. Every card is built by Page,
 * which keeps one card open at a time and wraps each button action so that stale or accidental
 * presses are ignored. A patch on the calendar adds a button that reopens the current card while
 * the contract is still open. Static Current and Restored are shared with the save hooks and the
 * other contract helpers.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace WeeklyContracts
{
    [BepInPlugin("sfk.weeklycontracts", "Weekly Contracts", "0.1.0")]
    [BepInDependency("ownly.morerelics", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Current is the contract for the running run; Restored is adopted by Dawn only when its
        /// run id matches the current run, and is cleared once a run id is known.
        /// </summary>
        internal static Contract Current, Restored;
        /// <summary>
        /// Lets the calendar button's click handler, which runs from a static patch, reach Show on
        /// this instance.
        /// </summary>
        internal static Plugin Instance;
        Harmony harmony;
        /// <summary>
        /// The overlay most recently opened by Page; Run compares against it so buttons on a
        /// replaced or closed card do nothing.
        /// </summary>
        SuperFantasyKingdom.UI.UIOverlayMessage card;
        /// <summary>
        /// announce asks Update to show the card once the world is ready; waitForRelease blocks
        /// card actions while submit is still held from before the card opened.
        /// </summary>
        bool announce, waitForRelease;
        /// <summary>
        /// Position in the reward relic list shown by Reward; Next Relic wraps it modulo the list
        /// length.
        /// </summary>
        int index;

        void Awake()
        {
            Instance = this;
            // Passes the optional rewards plugin's assembly when it is loaded, or null, along with
            // a callback that logs warnings through this plugin's logger.
            RewardPolicy.Bind(Chainloader.PluginInfos.TryGetValue("ownly.morerelics", out var rewards) ? rewards.Instance?.GetType().Assembly : null, message => Logger.LogWarning(message));
            harmony = new Harmony("sfk.weeklycontracts");
            harmony.PatchAll(typeof(SaveHooks.Read));
            harmony.PatchAll(typeof(SaveHooks.Raw));
            harmony.PatchAll(typeof(SaveHooks.Tavern));
            harmony.PatchAll(typeof(SaveHooks.TavernData));
            harmony.PatchAll(typeof(SaveHooks.Save));
            harmony.PatchAll(typeof(CalendarLink));
            // Resetting on game init keeps a new game from reusing the previous run's contract or
            // a pending announcement.
            SuperFantasyKingdom.GameManager.OnGameInit += ResetRun;
            SuperFantasyKingdom.DaytimeManager.OnMorningStart += Dawn;
            SuperFantasyKingdom.DaytimeManager.OnDayStart += Day;
            SuperFantasyKingdom.DaytimeManager.OnNightStart += Night;
            Logger.LogInfo("Weekly Contracts ready.");
        }

        void OnDestroy()
        {
            SuperFantasyKingdom.GameManager.OnGameInit -= ResetRun;
            SuperFantasyKingdom.DaytimeManager.OnMorningStart -= Dawn;
            SuperFantasyKingdom.DaytimeManager.OnDayStart -= Day;
            SuperFantasyKingdom.DaytimeManager.OnNightStart -= Night;
            harmony?.UnpatchSelf();
            // Clears the shared statics so no contract stays visible after the plugin is
            // destroyed.
            ResetRun();
            Instance = null;
        }

        void ResetRun()
        {
            Current = Restored = null;
            card = null;
            announce = false;
            // Restarts the readiness timer so the next announcement waits its full half second
            // again.
            worldReadySince = -1;
        }

        void Dawn(int day)
        {
            string run = SuperFantasyKingdom.GameDataManager.Instance.GetRunID();
            // Without a run id nothing is tracked, and Restored is kept for a later dawn.
            if (string.IsNullOrEmpty(run)) return;
            if (Current == null || Current.run != run)
                Current = Restored != null && Restored.run == run ? Restored : new Contract { run = run };
            // Cleared after the check, so a saved contract for another run cannot be adopted by a
            // later dawn.
            Restored = null;
            // When AtDawn reports true the card is queued and the readiness timer restarts.
            if (Current.AtDawn(day)) { announce = true; worldReadySince = -1; }
            // Offers are generated only once per offered contract; when none are available the
            // contract expires immediately and the announcement is dropped.
            if (Current.stage == Stage.Offered && (Current.offers == null || Current.offers.Length == 0))
            {
                Current.offers = Kingdom.Offers(day);
                if (Current.offers.Length == 0) { Current.stage = Stage.Expired; announce = false; }
            }
        }

        /// <summary>
        /// Day and Night advance with the morning flag false, and only Night sets the night flag;
        /// Refresh passes the live flags instead.
        /// </summary>
        static void Day(int day)
        { Current?.Advance(day, false, false); }

        static void Night(int day) { Current?.Advance(day, false, true); }

        /// <summary>
        /// Clears waitForRelease on any frame once submit is released, even with nothing to
        /// announce. The card appears only after the game is running, the world is interactable, it
        /// is morning and no dialogue is open for 0.5 seconds in a row; any failed check restarts
        /// the timer. Unscaled time keeps a paused or slowed time scale from stretching the delay.
        /// </summary>
        void Update()
        {
            if (waitForRelease && !SubmitHeld()) waitForRelease = false;
            if (!announce || Current == null) return;
            // A contract that left the offered stage before its card appeared drops the
            // announcement.
            if (Current.stage != Stage.Offered) { announce = false; return; }
            if (SuperFantasyKingdom.GameManager.Instance == null || !SuperFantasyKingdom.GameManager.Instance.IsGameRunning()
                || SuperFantasyKingdom.UIManager.Instance == null || !SuperFantasyKingdom.UIManager.Instance.IsWorldInteractable()
                || SuperFantasyKingdom.DaytimeManager.Instance == null || !SuperFantasyKingdom.DaytimeManager.Instance.IsMorning()
                || (SuperFantasyKingdom.DialogueManager.Instance != null && SuperFantasyKingdom.DialogueManager.Instance.IsInDialogue()))
            { worldReadySince = -1; return; }
            if (worldReadySince < 0) worldReadySince = Time.unscaledTime;
            if (Time.unscaledTime - worldReadySince < .5f) return;
            announce = false;
            Show();
        }

        /// <summary>
        /// Brings the contract up to the live day and phase before a card is built or a button
        /// action runs, so a deadline that passed while a card was open applies first.
        /// </summary>
        void Refresh()
        {
            var daytime = SuperFantasyKingdom.DaytimeManager.Instance;
            if (Current != null && daytime != null) Current.Advance(daytime.CurrentDay(), daytime.IsMorning(), daytime.IsNight());
        }

        /// <summary>
        /// Gates both the calendar button and its click: only offered, active or earned contracts
        /// can be opened.
        /// </summary>
        internal static bool Accessible
        { get { return Current != null && (Current.stage == Stage.Offered || Current.stage == Stage.Active || Current.stage == Stage.Earned); } }

        [HarmonyPatch(typeof(SuperFantasyKingdom.UI.UICalendar), "OnEnable")]
        static class CalendarLink
        {
            /// <summary>
            /// The triple-underscore parameters receive UICalendar's private fields through
            /// Harmony. The row and button are created on the first opening and found again by name
            /// afterwards, so they persist as children of the calendar.
            /// </summary>
            static void Postfix(SuperFantasyKingdom.UI.UICalendar __instance, TextMeshProUGUI ___textCycle, GameObject ___firstDay)
            {
                RectTransform row = __instance.transform.Find("Contract row") as RectTransform;
                Button button = __instance.transform.Find("Weekly contract")?.GetComponent<Button>();
                // Hides any existing row and button when the contract cannot be opened.
                if (!Accessible)
                {
                    if (row != null) row.gameObject.SetActive(false);
                    if (button != null) button.gameObject.SetActive(false);
                    return;
                }
                if (row == null)
                {
                    // The row only reserves vertical space in the calendar's layout; the button
                    // ignores layout and is anchored bottom-center 8 units up.
                    row = new GameObject("Contract row", typeof(RectTransform), typeof(LayoutElement)).transform as RectTransform;
                    row.SetParent(__instance.transform, false);
                    // Clones the accept button from the overlay message prefab so it matches the
                    // game's button style.
                    RectTransform contract = UnityEngine.Object.Instantiate( 
                        Resources.Load<GameObject>("UI/OverlayMessage").transform.Find("Buttons/BuyButton"), __instance.transform, false) as RectTransform;
                    contract.name = "Weekly contract";
                    contract.GetComponent<LayoutElement>().ignoreLayout = true;
                    contract.anchorMin = contract.anchorMax = contract.pivot = new Vector2(.5f, 0); contract.anchoredPosition = new Vector2(0, 8);
                    // Keeps only the child named Text visible on the cloned button.
                    foreach (Transform child in contract) child.gameObject.SetActive(child.name == "Text");
                    button = contract.GetComponent<Button>();
                    // Adds 8 units above and below the button, so a 40-unit button gives a 56-unit
                    // row.
                    float height = contract.rect.height + 16;
                    row.sizeDelta = new Vector2(1, height);
                    row.GetComponent<LayoutElement>().preferredHeight = height;
                }
                row.gameObject.SetActive(true);
                button.gameObject.SetActive(true);
                TextMeshProUGUI label = button.transform.Find("Text").GetComponent<TextMeshProUGUI>();
                // Disables the localization component so it does not overwrite the custom label.
                label.GetComponent<UnityEngine.Localization.Components.LocalizeStringEvent>().enabled = false;
                label.text = ___textCycle.text + " - Contract";
                button.interactable = true;
                // A new event each opening keeps listeners from piling up on the reused button.
                button.onClick = new Button.ButtonClickedEvent();
                button.onClick.AddListener(() =>
                {
                    // Rechecked at click time because the stage can change while the calendar
                    // stays open.
                    if (!Accessible || !SuperFantasyKingdom.OverlayManager.Instance.IsCalendarOpen()) return;
                    SuperFantasyKingdom.OverlayManager.Instance.CloseOverlay(false);
                    Instance.Show();
                });
                // Places the button above the first day: down from the button goes to the first
                // day, and up from the first day comes back.
                Selectable first = ___firstDay.GetComponent<Selectable>();
                if (first != null)
                {
                    Navigation entry = button.navigation;
                    entry.mode = Navigation.Mode.Explicit;
                    entry.selectOnDown = first;
                    Transform grid = ___firstDay.transform.parent;
                    // Visits grid children 21 through 27, stopping early when the grid has fewer
                    // children.
                    for (int index = 21; index < Math.Min(28, grid.childCount); index++)
                    {
                        Selectable day = grid.GetChild(index).GetComponent<Selectable>();
                        if (day == null) continue;
                        Navigation current = day.navigation;
                        // Automatic navigation is first resolved into explicit targets so that
                        // switching to Explicit keeps the existing directions.
                        if (current.mode != Navigation.Mode.Explicit)
                        {
                            current.selectOnLeft = day.FindSelectableOnLeft();
                            current.selectOnRight = day.FindSelectableOnRight();
                            current.selectOnUp = day.FindSelectableOnUp();
                            current.selectOnDown = day.FindSelectableOnDown();
                        }
                        // Only days with nothing below them, or already pointing at the button,
                        // get down set to the button; the button's up goes to the first such day,
                        // replaced by index 24 when that day qualifies.
                        if (current.selectOnDown == null || current.selectOnDown == button)
                        {
                            current.mode = Navigation.Mode.Explicit;
                            current.selectOnDown = button;
                            day.navigation = current;
                            if (entry.selectOnUp == null || index == 24) entry.selectOnUp = day;
                        }
                    }
                    button.navigation = entry;
                    Navigation calendar = first.navigation;
                    // Keeps the first day's other directions when it was automatic before up is
                    // pointed at the button.
                    if (calendar.mode != Navigation.Mode.Explicit)
                    {
                        calendar.selectOnRight = first.FindSelectableOnRight();
                        calendar.selectOnDown = first.FindSelectableOnDown();
                        calendar.selectOnLeft = first.FindSelectableOnLeft();
                    }
                    calendar.mode = Navigation.Mode.Explicit;
                    calendar.selectOnUp = button;
                    first.navigation = calendar;
                }
                // Focuses the button for both gamepad and event-system navigation.
                SuperFantasyKingdom.GamepadManager.Instance.SetGameObjectToSelect(button.gameObject, true);
                if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(button.gameObject);
            }
        }

        /// <summary>
        /// Clearing card makes every wrapped handler of the closed card inert.
        /// </summary>
        void Close()
        { card = null; SuperFantasyKingdom.OverlayManager.Instance.CloseOverlay(false); }

        /// <summary>
        /// Refreshes first so the page matches the contract's current stage. Unsupported materials
        /// fall back to the slot's enum name.
        /// </summary>
        void Show()
        {
            announce = false;
            Refresh();
            var order = Current.Terms;
            var resource = Kingdom.Material(Current.selected);
            string name = Kingdom.Supported(resource) ? resource.GetName() : order.Slot.ToString();
            switch (Current.stage)
            {
                case Stage.Offered:
                    Page(Current.OfferMessage, "Later", Close, "Decline…", Decline, false, Current.offers, "Weekly Contracts");
                    break;
                case Stage.Active:
                    int stock = Kingdom.Stock(resource);
                    // The deliver button appears only when stock covers the quantity; with 4 in
                    // stock and 5 required only Back is shown.
                    Page(stock + " unreserved " + name + " available.", stock >= order.Quantity ? "Deliver " + order.Quantity + "…" : null, ReviewDelivery, "Back", Close, false, null, "Accepted Contract", Current.selected);
                    break;
                case Stage.Earned:
                    Page("Delivery complete. Your reward is ready.", "Collect Reward", () =>
                    { if (order.Coins > 0) { if (Kingdom.CollectCoins(Current, WarnReward)) Close(); else RetryReward(); return; } index = 0; Reward(); }, "Later", Close, false, null, "Contract Reward", Current.selected);
                    break;
                default:
                    Page(Current.stage == Stage.Claimed ? "Relic already collected." : "This contract is closed.", null, null, "Back", Close);
                    break;
            }
        }

        void ReviewOffer(OrderKind kind)
        {
            // An offer that is no longer open falls back to the stage's own page.
            if (Current.stage != Stage.Offered) { Show(); return; }
            var order = OrderTerms.Get(kind);
            var resource = Kingdom.Material(kind);
            string name = Kingdom.Supported(resource) ? resource.GetName() : order.Slot.ToString();
            Page(Kingdom.Stock(resource) + " " + name + " available. Accepting costs nothing.",
                "Accept", () => { if (Current.Accept(kind)) Close(); else Show(); }, "Back", Show, false, null, "Contract Terms", kind);
        }

        void Decline()
        { Page("Decline all contracts for this week? Your stock stays the same.", "Decline", () => { Current.Decide(false); Close(); }, "Keep Offer", Show); }

        /// <summary>
        /// Stock and slot are captured when the review opens. On Confirm the stage, support, slot
        /// and exact stock are checked again, and any change returns to Show rather than delivering
        /// against different numbers. With 7 in stock and 5 required the text reads "from 7 to 2".
        /// </summary>
        void ReviewDelivery()
        {
            var expected = Kingdom.Material(Current.selected);
            var order = Current.Terms;
            int cost = order.Quantity;
            int stock = Kingdom.Stock(expected);
            if (Current.stage != Stage.Active || stock < cost) { Show(); return; }
            var slot = expected.type;
            Page("Commit " + cost + " " + expected.GetName() + "? Your available stock will go from " + stock + " to " + (stock - cost) + ".", "Confirm", () =>
            {
                var resource = Kingdom.Material(Current.selected);
                if (Current.stage != Stage.Active || !Kingdom.Supported(resource) || resource.type != slot || Kingdom.Stock(resource) != stock) { Show(); return; }
                if (Kingdom.Deliver(Current, resource)) Show();
                else Page("Delivery unavailable. You need " + cost + " spendable " + resource.GetName() + (order.Coins == 0 ? " and three eligible relics." : "."), null, null, "Back", Show);
            }, "Back", Show, false, null, "Confirm Delivery", Current.selected);
        }

        void Reward()
        {
            if (Current.stage != Stage.Earned) { Show(); return; }
            // When no listed relic can be claimed, a refund of the paid food is offered instead.
            // The text says six, which matches Bread, the only zero-coin catalog entry, with
            // quantity 6.
            if (Current.rewards == null || !Current.rewards.Any(Kingdom.CanClaim))
            {
                var food = Kingdom.PaidFood(Current);
                string reason = food != null ? "Take your six " + food.GetName() + " back or keep the reward for later." : "Restore the paid resource definition to collect a refund, or keep the reward for later.";
                Page("Your relics are currently unavailable. " + reason, food != null ? "Refund" : null, () =>
                { if (Kingdom.ReturnPayment(Current)) Close(); else Show(); }, "Later", Close);
                return;
            }
            string id = Current.rewards[index];
            var target = Kingdom.ClaimTarget(id);
            bool claimable = target != null;
            // Relics that cannot be claimed are still looked up by id for their title and icon; an
            // empty id leaves relic null and the id itself is shown as the title.
            var relic = claimable || string.IsNullOrEmpty(id) ? target : SuperFantasyKingdom.AddressablesManager.Instance.GetRelic(id);
            string title = relic != null ? relic.GetTitle() : id;
            string detail = claimable ? relic.GetDescription() : "Currently unavailable.";
            string message = "Relic " + (index + 1) + " of 3  •  " + title + "\n" + detail;
            Page(message, claimable ? "Choose…" : null, () => ConfirmReward(id, target, title, detail), "Next Relic", () =>
            { index = (index + 1) % Current.rewards.Length; Reward(); }, true, null, "Choose Your Relic", null, relic != null ? relic.GetIcon() : null);
        }

        /// <summary>
        /// Confirm collects only if the id still resolves to the same relic with the title and
        /// description the player saw; otherwise it returns to the chooser.
        /// </summary>
        void ConfirmReward(string id, SuperFantasyKingdom.Relic target, string title, string description)
        {
            Page("Collect " + title + " as your contract reward?", "Collect", () =>
            {
                if (target != null && Kingdom.ClaimTarget(id) == target && target.GetTitle() == title && target.GetDescription() == description)
                { if (Kingdom.CollectRelic(Current, id, target, WarnReward)) Close(); else RetryReward(); }
                else Reward();
            }, "Back", Reward, false, null, "Collect Relic", null, target.GetIcon());
        }

        /// <summary>
        /// Logs the innermost exception's message.
        /// </summary>
        void WarnReward(Exception error)
        { Logger.LogWarning("Contract reward provider: " + error.GetBaseException().Message); }

        /// <summary>
        /// Back returns to Show, which for an earned contract offers collection again.
        /// </summary>
        void RetryReward()
        { Page("Your reward was not received. You can collect it again.", "Back", Show, "Later", Close); }

        static bool SubmitHeld()
        {
            var input = EventSystem.current?.currentInputModule as InputSystemUIInputModule;
            // Only an Input System UI module is checked; any other module counts as not held.
            return input != null && input.submit != null && input.submit.action.IsPressed();
        }

        /// <summary>
        /// Builds every card. The previous card is hidden and a fresh overlay opened. Run wraps
        /// each action so it does nothing when this card was replaced or hidden, the contract
        /// changed, the press lands on the frame the card opened, submit is still held from before,
        /// or the game is unloading. Otherwise it refreshes the contract first, then runs the
        /// action.
        /// </summary>
        void Page(string message, string primary, Action accept, string secondary, Action other, bool allowLater = false,
            OrderKind[] rows = null, string heading = null, OrderKind? summary = null, Sprite art = null)
        {
            if (card != null && card.gameObject.activeInHierarchy) card.gameObject.SetActive(false);
            var next = SuperFantasyKingdom.OverlayManager.Instance.OverlayMessage(true);
            card = next;
            int opened = Time.frameCount;
            var origin = Current;
            // When submit is held as the card opens, its actions stay blocked until Update sees
            // the release.
            waitForRelease = SubmitHeld();
            Action Run(Action action) => () =>
            {
                if (card != next || !next.gameObject.activeInHierarchy || Current != origin || Time.frameCount == opened || waitForRelease || SuperFantasyKingdom.GameManager.Instance.IsUnloading()) return;
                Refresh();
                action();
            };
            next.SetMessage(message);
            if (heading != null) ContractCards.Heading(next, heading);
            if (art != null) ContractCards.RelicArt(next, art);
            var accepted = next.transform.Find("Buttons/BuyButton").GetComponent<Button>();
            var otherButton = next.transform.Find("Buttons/Cancel").GetComponent<Button>();
            // New events drop listeners left from the previous use of the overlay's buttons.
            accepted.onClick = new Button.ButtonClickedEvent();
            otherButton.onClick = new Button.ButtonClickedEvent();
            if (primary != null) next.SetAccept(primary, new UnityEngine.Events.UnityAction(Run(accept)));
            else next.RemoveAccept();
            next.SetCancel(secondary, new UnityEngine.Events.UnityAction(Run(other)));
            Button later = null;
            if (allowLater)
            {
                var layout = next.GetComponent<VerticalLayoutGroup>();
                // Matches bottom padding to top padding to make room for the added Later button.
                layout.padding.bottom = layout.padding.top;
                // The Later button is cloned from the cancel button and closes the card.
                later = UnityEngine.Object.Instantiate(otherButton, next.transform);
                later.GetComponentInChildren<TextMeshProUGUI>().text = "Later";
                later.onClick = new Button.ButtonClickedEvent();
                later.onClick.AddListener(new UnityEngine.Events.UnityAction(Run(Close)));
                LinkButtons(primary != null ? accepted : null, otherButton, later);
            }
            Button selected = primary != null ? accepted : otherButton;
            // The summary card is shown as not clickable, while offer rows are clickable and open
            // ReviewOffer.
            if (summary != null) ContractCards.Order(next, accepted, summary.Value, Current.deadline, false);
            if (rows != null && rows.Length > 0)
            {
                var buttons = new Button[rows.Length];
                for (int index = 0; index < rows.Length; index++)
                {
                    var kind = rows[index];
                    (buttons[index] = ContractCards.Order(next, accepted, kind, Current.deadline, true)).onClick.AddListener(new UnityEngine.Events.UnityAction(Run(() => ReviewOffer(kind))));
                }
                for (int index = 0; index < buttons.Length; index++)
                {
                    // Rows form a vertical loop through the accept button: with three rows, row 0
                    // goes up to accept and row 2 goes down to accept.
                    Navigate(buttons[index], index == 0 ? accepted : buttons[index - 1], index + 1 == buttons.Length ? accepted : buttons[index + 1], null);
                }
                // Accept and cancel go up to the last row, down to the first row, and left or
                // right to each other.
                Navigate(accepted, buttons[buttons.Length - 1], buttons[0], otherButton);
                Navigate(otherButton, buttons[buttons.Length - 1], buttons[0], accepted);
                // The first offer row gets initial focus when rows are present.
                selected = buttons[0];
            }
            SuperFantasyKingdom.GamepadManager.Instance.SetGameObjectToSelect(selected.gameObject, true);
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(selected.gameObject);
        }

        static void Navigate(Button button, Button up, Button down, Button side)
        { button.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = up, selectOnDown = down, selectOnLeft = side, selectOnRight = side }; }

        /// <summary>
        /// Left and right move between primary and secondary, while up and down move between them
        /// and Later. Later's sideways target is primary, and its vertical target is primary, or
        /// secondary when there is no primary. With no primary, secondary has no sideways target.
        /// </summary>
        static void LinkButtons(Button primary, Button secondary, Button later)
        {
            foreach (var button in new[] { primary, secondary, later })
            {
                if (button == null) continue;
                var navigation = button.navigation;
                navigation.mode = Navigation.Mode.Explicit;
                var side = button == primary ? secondary : primary;
                navigation.selectOnRight = side;
                navigation.selectOnLeft = side;
                var vertical = button == later ? (primary ?? secondary) : later;
                navigation.selectOnUp = vertical;
                navigation.selectOnDown = vertical;
                button.navigation = navigation;
            }
        }

        /// <summary>
        /// -1 means the readiness wait is not running; otherwise it holds the unscaled time at
        /// which the world became ready.
        /// </summary>
        float worldReadySince = -1;
    }
}
