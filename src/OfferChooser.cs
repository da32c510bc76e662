/*
 * Builds the weekly contract picker on top of an existing overlay message page. The constructor
 * restyles the page, adds a title, a dimmed backdrop and a row of card buttons (one per offered
 * order), and wires explicit controller navigation between the cards and the two existing buttons.
 * Each card combines the catalog entry from OrderTerms with kingdom stock and readiness, and its
 * art is decoded once from embedded PNGs. OfferCardButton reports selection back so the chooser
 * can track the focused order and point the lower buttons' up-navigation at it. Fit can be called
 * repeatedly and only rescales when the scaled screen size changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace WeeklyContracts
{
    internal sealed class OfferChooser
    {
        /// <summary>
        /// Card size in UI units. Gap separates cards and also counts toward the row width: three
        /// cards give 3*280 + 2*16 = 872.
        /// </summary>
        private const float CardWidth = 280f, CardHeight = 420f, Gap = 16f;
        /// <summary>
        /// Frame and rim art load on first use and are then shared by every card of every chooser.
        /// </summary>
        private static readonly Lazy<Sprite> Frame = new Lazy<Sprite>(() => LoadArt("ContractFrame"));
        private static readonly Lazy<Sprite> FocusRim = new Lazy<Sprite>(() => LoadArt("ContractFocus"));
        /// <summary>
        /// Per-kind backdrop cache, filled lazily in Card so each kind's PNG is decoded at most
        /// once.
        /// </summary>
        private static readonly Dictionary<OrderKind, Sprite> Backdrops = new Dictionary<OrderKind, Sprite>();
        private static readonly Color Parchment = new Color32(255, 245, 220, 255);
        private readonly RectTransform panel;
        /// <summary>
        /// Page position before any rescaling; Fit offsets from it each time, so the downward shift
        /// never accumulates.
        /// </summary>
        private readonly Vector2 center;
        private readonly float width;
        /// <summary>
        /// Scaled screen size from the last Fit that resized; it starts at zero, so the first call
        /// with a real screen size applies a scale.
        /// </summary>
        private Vector2 viewport;

        /// <summary>
        /// The card for the preferred order, or the first card; the constructor only records it as
        /// focused and leaves selecting it to the caller.
        /// </summary>
        internal Button InitialFocus { get; }
        internal OrderKind FocusedOrder { get; private set; }

        /// <summary>
        /// orders must be non-empty, since the first card is read unconditionally. The parent of
        /// later marks where the card row goes, and review receives a card's kind when that card is
        /// clicked.
        /// </summary>
        internal OfferChooser(UIOverlayMessage page, Button later, Button decline,
            OrderKind[] orders, int deadline, OrderKind? preferred, Action<OrderKind> review)
        {
            panel = (RectTransform)page.transform;
            center = panel.anchoredPosition;
            // Row width is computed before layout so the message, heading and Fit can all share
            // it.
            width = CardWidth * orders.Length + Gap * (orders.Length - 1);

            // The backdrop is added first so it takes the page's sibling slot and draws behind the
            // page.
            AddBackdrop();
            Fit();
            var message = panel.Find("Message").GetComponent<TextMeshProUGUI>();
            message.GetComponent<LayoutElement>().preferredWidth = width;
            message.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            message.enableWordWrapping = true;
            message.color = Parchment;
            var content = panel.GetComponent<VerticalLayoutGroup>();
            content.childAlignment = TextAnchor.UpperCenter;
            content.padding = new RectOffset(0, 0, 8, 8);
            content.spacing = 14f;

            // The heading moves to the top of the page's vertical layout, above the message.
            var heading = ContractCards.Block("Contract heading", panel, width, 52f);
            heading.SetAsFirstSibling();
            Caption(heading, message, "Title", "Weekly Contracts", 0f, 0f, width, 52f, 42f).fontStyle = FontStyles.Bold;
            var parent = later.transform.parent;
            var row = ContractCards.Block("Contract choices", panel, width, CardHeight);
            // Taking the button container's index pushes that container down one, so the card row
            // sits directly above the later and decline buttons.
            row.SetSiblingIndex(parent.GetSiblingIndex());
            var rowLayout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
            rowLayout.childAlignment = TextAnchor.MiddleCenter;
            rowLayout.childForceExpandWidth = rowLayout.childForceExpandHeight = false;
            rowLayout.spacing = Gap;
            var cards = new Button[orders.Length];
            // kind and button are declared inside the loop so each lambda captures its own card
            // rather than the last one.
            for (int i = 0; i < orders.Length; i++)
            {
                var kind = orders[i];
                var button = Card(row, message, kind, deadline);
                cards[i] = button;
                button.Selected = () => Focus(button, kind);
                button.onClick.AddListener(() => review(kind));
            }
            // Down leads to later from the left half and to decline from the rest: with three
            // cards, 0 < 3 and 2 < 3 send cards 0 and 1 to later, while 4 < 3 fails and sends card
            // 2 to decline.
            for (int i = 0; i < cards.Length; i++)
            {
                Navigate(cards[i], i > 0 ? cards[i - 1] : null,
                    i + 1 < cards.Length ? cards[i + 1] : null, null,
                    i * 2 < cards.Length ? later : decline);
            }
            // A null or unlisted preferred order yields -1, which Max turns into the first card.
            var first = preferred is OrderKind selected ? Array.IndexOf(orders, selected) : -1;
            first = Math.Max(0, first);
            InitialFocus = cards[first];
            // Calling Focus directly sets FocusedOrder and the lower buttons' navigation before
            // any card is selected through the event system.
            Focus(InitialFocus, orders[first]);

            // Runs on every card selection, so up from either lower button returns to the card
            // last focused; later and decline stay linked left to right.
            void Focus(Button card, OrderKind order)
            {
                FocusedOrder = order;
                Navigate(later, null, decline, card, null);
                Navigate(decline, later, null, card, null);
            }
        }

        internal void Fit()
        {
            // Skipped while the page is inactive; viewport is left unchanged so the next active
            // call still rescales.
            if (panel == null || !panel.gameObject.activeInHierarchy) return;
            var screen = new Vector2(Screen.width, Screen.height) /
                SettingsManager.Instance.GetUIScaling();
            if (screen == viewport) return;
            viewport = screen;
            // Shrinks to fit with 80 units of margin and a 756-unit height but never enlarges:
            // width 872 on 1280x720 at scaling 1 gives min(1, 1.34, 0.95) = 0.95.
            var scale = Mathf.Min(1f, screen.x / (width + 80f), screen.y / 756f);
            panel.localScale = Vector3.one * scale;
            panel.anchoredPosition = center + Vector2.down * (32f * scale);
        }

        private void AddBackdrop()
        {
            // A full-screen dark layer over the page's parent. It ignores raycasts, so it dims
            // without catching clicks, and the page's own image is hidden so the cards sit on this
            // layer.
            var backdrop = new GameObject("Contract backdrop",
                typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            var rect = backdrop.rectTransform;
            rect.SetParent(panel.parent, false);
            rect.SetSiblingIndex(panel.GetSiblingIndex());
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            backdrop.color = new Color32(9, 12, 19, 190);
            backdrop.raycastTarget = false;
            panel.GetComponent<Image>().enabled = false;
        }

        private static OfferCardButton Card(RectTransform row, TextMeshProUGUI font,
            OrderKind kind, int deadline)
        {
            var terms = OrderTerms.Get(kind);
            var resource = Kingdom.Material(kind);
            var supported = Kingdom.Supported(resource);
            var amount = Kingdom.Stock(resource);
            var card = ContractCards.Block(terms.Title, row, CardWidth, CardHeight);
            var button = card.gameObject.AddComponent<OfferCardButton>();
            // The rim box extends 2 units past the card on each side and is created before the
            // frame, so only a 2-unit border of it shows around the frame.
            var focus = ContractCards.Box("Focus rim", card, -2f, -2f, 284f, 424f)
                .gameObject.AddComponent<Image>();
            focus.sprite = FocusRim.Value;
            focus.raycastTarget = false;
            var face = ContractCards.Box("Card frame", card, 0f, 0f, CardWidth, CardHeight)
                .gameObject.AddComponent<Image>();
            face.sprite = Frame.Value;
            button.Bind(face, focus);
            var backdrop = ContractCards.Box("Resource backdrop", card, 8f, 8f, 264f, 212f)
                .gameObject.AddComponent<Image>();
            if (!Backdrops.TryGetValue(kind, out var art)) Backdrops.Add(kind, art = LoadArt("Backdrop" + kind));
            backdrop.sprite = art;
            backdrop.raycastTarget = false;
            if (RaceManager.Instance.GetRace() == Races.Undead)
                backdrop.color = new Color32(178, 165, 218, 255);

            // When the kingdom does not support the resource, the slot's enum name is used instead
            // of the resource's name.
            var name = supported ? resource.GetName() : terms.Slot.ToString();
            // The resource icon is preferred; without a resource or icon, the name is drawn as
            // large text in roughly the same area.
            if (resource != null && resource.icon != null) ContractCards.Icon(
                ContractCards.Box("Delivery icon", card, 62f, 35f, 156f, 150f), resource.icon);
            else Caption(card, font, "Resource name", name, 24f, 55f, 232f, 108f, 35f);
            var job = Caption(card, font, "Job", terms.Title, 34f, 222f, 212f, 42f, 30f);
            job.fontStyle = FontStyles.Bold;
            job.enableWordWrapping = false;
            Caption(card, font, "Delivery", string.Format("Deliver {0} {1}", terms.Quantity, name),
                14f, 271f, 252f, 30f, 27f);
            Caption(card, font, "Deadline", string.Format("{0}  ·  Before Night {1}",
                terms.Difficulty, deadline), 14f, 301f, 252f, 26f, 23f);
            // With zero or negative coins, the card shows the relic icon and its own relic line
            // instead of terms.Reward.
            var reward = terms.Coins > 0 ? ResourceType.Gold : ResourceType.Evolution;
            ContractCards.Icon(ContractCards.Box("Reward icon", card, 23f, 329f, 25f, 25f),
                RaceManager.Instance.GetResourceIcon(reward));
            Caption(card, font, "Reward", terms.Coins > 0 ? terms.Reward : "Choose 1 of 3 relics",
                55f, 327f, 204f, 29f, 24f).alignment = TextAlignmentOptions.MidlineLeft;
            // Readiness returns the status text and sets ready, which picks green for deliverable
            // and orange otherwise.
            var readiness = Kingdom.Readiness(terms, resource, amount, out var ready, false);
            if (supported) Caption(card, font, "Stock", string.Format("{0} available", amount),
                14f, 357f, 252f, 22f, 21f);
            // Without a stock line, the status moves up to the stock line's y of 357.
            Caption(card, font, "Delivery status", readiness, 14f, supported ? 379 : 357,
                252f, 25f, 22f).color = ready ? new Color32(204, 238, 161, 255)
                : new Color32(255, 205, 139, 255);
            return button;
        }

        private static TextMeshProUGUI Caption(RectTransform card, TextMeshProUGUI font,
            string name, string text, float x, float y, float width, float height, float size)
        {
            // Every caption starts centered and parchment-colored; callers change alignment or
            // style on the returned text.
            var caption = ContractCards.Label(ContractCards.Box(name, card, x, y, width, height),
                font, text, size, false);
            caption.alignment = TextAlignmentOptions.Center;
            caption.color = Parchment;
            return caption;
        }

        /// <summary>
        /// Explicit mode makes only the given targets reachable; a null direction goes nowhere.
        /// </summary>
        private static void Navigate(Button button, Button left, Button right, Button up, Button down)
        {
            button.navigation = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnLeft = left,
                selectOnRight = right,
                selectOnUp = up,
                selectOnDown = down
            };
        }

        /// <summary>
        /// Reads WeeklyContracts.Art.&lt;name&gt;.png from this assembly; a missing resource gives
        /// a null stream, and CopyTo then throws.
        /// </summary>
        private static Sprite LoadArt(string name)
        {
            using (var stream = typeof(OfferChooser).Assembly.GetManifestResourceStream(
                "WeeklyContracts.Art." + name + ".png"))
            using (var bytes = new MemoryStream())
            {
                stream.CopyTo(bytes);
                // The 2x2 texture is a placeholder that LoadImage resizes to the PNG; passing true
                // makes the texture non-readable after upload.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                ImageConversion.LoadImage(texture, bytes.ToArray(), true);
                texture.filterMode = FilterMode.Point;
                texture.wrapMode = TextureWrapMode.Clamp;
                // HideAndDontSave keeps texture and sprite out of the hierarchy and out of
                // unused-asset unloading, so the static caches keep valid sprites.
                texture.hideFlags = HideFlags.HideAndDontSave;
                var sprite = Sprite.Create(texture,
                    new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f));
                sprite.hideFlags = HideFlags.HideAndDontSave;
                return sprite;
            }
        }
    }

    // Keeps the visible rim on exactly the focused, hovered or pressed card.
    internal sealed class OfferCardButton : Button
    {
        private Image rim;
        internal Action Selected;

        /// <summary>
        /// Turning transitions off stops Button from tinting the frame; the immediate
        /// DoStateTransition call sets the rim for the current state, since the rim image starts
        /// enabled.
        /// </summary>
        internal void Bind(Image face, Image focusRim)
        {
            rim = focusRim;
            targetGraphic = face;
            transition = Transition.None;
            DoStateTransition(currentSelectionState, true);
        }

        /// <summary>
        /// Selected fires after the base call, so the button is already selected; OfferChooser uses
        /// it to track the focused card.
        /// </summary>
        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            Selected?.Invoke();
        }

        /// <summary>
        /// Replaces the base transition entirely. rim can still be null here because the Button may
        /// run this on enable, before Bind. Normal and Disabled hide the rim.
        /// </summary>
        protected override void DoStateTransition(SelectionState state, bool instant)
        {
            if (rim != null) rim.enabled = state == SelectionState.Highlighted
                || state == SelectionState.Selected
                || state == SelectionState.Pressed;
        }
    }
}
