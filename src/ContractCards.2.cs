/*
 * Builds the contract's interface inside the game's overlay message page, creating GameObjects at
 * run time and borrowing fonts, sprites and colour blocks from native widgets. Heading widens the
 * message and clones a native header above it; Order inserts one card per order at the native
 * button's row, turning it into a Button when it can be selected. MarkFocusedRelic and RelicArt
 * decorate relic choices. Card contents are placed at fixed offsets from a top-left pivot, and
 * ContractFocus shows a marker only while its object is selected.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization.Components;
using UnityEngine.UI;
using TMPro;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;

namespace WeeklyContracts;

internal static class ContractCards
{
    // Dark ink for the parchment palette.
    private static readonly Color Ink = new Color32(39, 26, 30, 255);
    /// <summary>
    /// Height of display-only cards; selectable cards use 106 to fit the extra stock line.
    /// </summary>
    private const float RowHeight = 82f;

    /// <summary>
    /// Screen width in UI units less an 80-unit margin, kept between 340 and 510; 1920 pixels at
    /// scaling 2 gives 960 - 80 = 880, clamped to 510.
    /// </summary>
    private static float Width => Mathf.Clamp(Screen.width /
        SettingsManager.Instance.GetUIScaling() - 80f, 340f, 510f);

    // Widens the overlay message and puts a copy of the game's header above it.
    internal static void Heading(UIOverlayMessage page, string title)
    {
        var body = page.transform.Find("Message").GetComponent<TextMeshProUGUI>();
        float width = Width;
        // Sets both the preference read by the layout group and the rect's own width.
        body.GetComponent<LayoutElement>().preferredWidth = width;
        body.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);

        var layout = page.GetComponent<VerticalLayoutGroup>();
        layout.childAlignment = TextAnchor.UpperCenter;
        layout.spacing = 6f;

        // The header template is taken from another overlay in the same manager's hierarchy.
        var original = OverlayManager.Instance.transform
            .Find("Overlay/SizeSelection/HeaderContainer/Header");
        if (original == null)
        {
            // Header template missing; put the title in front of the message instead.
            body.text = title + "\n" + body.text;
            return;
        }

        var heading = Block("Contract heading", page.transform, width, 46f);
        // First sibling puts the heading above the message in the vertical layout.
        heading.SetAsFirstSibling();

        // Reuse the game's own header, stretched over the heading block.
        var plate = (RectTransform)Object.Instantiate(original, heading, false);
        plate.gameObject.SetActive(true);
        plate.anchorMin = Vector2.zero;
        plate.anchorMax = Vector2.one;
        // Zero offsets with full anchors make the cloned plate fill the heading block.
        plate.offsetMin = plate.offsetMax = Vector2.zero;
        var titleText = plate.Find("Text").GetComponent<TextMeshProUGUI>();
        var localised = titleText.GetComponent<LocalizeStringEvent>();
        // Disabled first, otherwise the cloned localizer could replace the custom title with the
        // header's localized text.
        if (localised != null) localised.enabled = false;
        titleText.text = title;
        // Clicks pass through the decorative header.
        foreach (var graphic in plate.GetComponentsInChildren<Graphic>())
            graphic.raycastTarget = false;
    }

    /// <summary>
    /// Equal min and preferred sizes make the layout group give the block exactly width by height.
    /// </summary>
    private static RectTransform Block(string name, Transform parent, float width, float height)
    {
        var rect = (RectTransform)new GameObject(name,
            typeof(RectTransform), typeof(LayoutElement)).transform;
        rect.SetParent(parent, false);
        rect.sizeDelta = new Vector2(width, height);

        var sizing = rect.GetComponent<LayoutElement>();
        sizing.minWidth = sizing.preferredWidth = width;
        sizing.minHeight = sizing.preferredHeight = height;
        return rect;
    }

    /// <summary>
    /// Places a child by its top-left corner, with y measured downward; y 39 sits 39 units below
    /// the parent's top edge.
    /// </summary>
    private static RectTransform Box(string name, Transform parent,
        float x, float y, float width, float height)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(width, height);
        return rect;
    }

    /// <summary>
    /// Uses the native text's font and material; auto-sizing shrinks the text from size down to 14
    /// to fit the box.
    /// </summary>
    private static void Label(RectTransform rect, TextMeshProUGUI native,
        string value, float size, bool right = false)
    {
        var label = rect.gameObject.AddComponent<TextMeshProUGUI>();
        label.font = native.font;
        label.fontSharedMaterial = native.fontSharedMaterial;
        label.color = Ink;
        label.fontSize = label.fontSizeMax = size;
        label.fontSizeMin = 14f;
        label.enableAutoSizing = true;
        label.enableWordWrapping = true;
        label.alignment = right ? TextAlignmentOptions.MidlineRight : TextAlignmentOptions.MidlineLeft;
        label.raycastTarget = false;
        label.text = value;
    }

    /// <summary>
    /// A null sprite leaves the box empty, with no Image added.
    /// </summary>
    private static void Icon(RectTransform rect, Sprite sprite)
    {
        if (sprite == null) return;
        var image = rect.gameObject.AddComponent<Image>();
        image.sprite = sprite;
        image.preserveAspect = true;
        image.raycastTarget = false;
    }

    // Builds one order card; a selectable card becomes a button and shows the stock status.
    internal static Button Order(UIOverlayMessage page, Button native,
        OrderKind kind, int deadline, bool selectable)
    {
        var order = OrderTerms.Get(kind);
        ResourceData material = Kingdom.Material(kind);
        // Falls back to the slot's enum name when Kingdom does not support the material.
        string name = Kingdom.Supported(material) ? material.GetName() : order.Slot.ToString();
        float width = Width;

        RectTransform block = Block(order.Title, page.transform, width,
            selectable ? 106f : RowHeight);
        // Takes the sibling index of the native button's row, so the card appears in its place and
        // pushes that row down.
        block.SetSiblingIndex(native.transform.parent.GetSiblingIndex());
        // Borrow the native button's background.
        var body = block.gameObject.AddComponent<Image>();
        var plate = (Image)native.targetGraphic;
        body.sprite = plate.sprite;
        body.type = plate.type;
        body.pixelsPerUnitMultiplier = plate.pixelsPerUnitMultiplier;
        // Display-only cards do not catch clicks.
        body.raycastTarget = selectable;
        Button button = selectable ? block.gameObject.AddComponent<Button>() : null;
        if (button != null)
        {
            // Native colour block with parchment tints.
            button.targetGraphic = body;
            // Starts from the native colour block so its remaining settings carry over, then
            // overrides four tints.
            var colors = native.colors;
            colors.normalColor = new Color32(255, 243, 213, 255);
            colors.selectedColor = colors.highlightedColor = new Color32(255, 196, 80, 255);
            colors.pressedColor = new Color32(235, 157, 65, 255);
            button.colors = colors;
        }
        else body.color = new Color32(255, 243, 213, 255);

        var style = native.transform.Find("Text").GetComponent<TextMeshProUGUI>();
        // With width 510, the column is 255, so the deadline box starts at x 277 and is 219 wide.
        float column = width * 0.5f;
        // Selectable cards shift the title to x 35 and narrow it by 16, leaving room for the focus
        // arrow at x 10; display cards start at x 14 and widen by 5.
        Label(Box("Job", block, selectable ? 35 : 14, 4f, column + (selectable ? -16 : 5), 32f),
            style, order.Title, 29f);
        Label(Box("Deadline", block, column + 22f, 4f, column - 36f, 32f), style,
            $"{order.Difficulty} / Night {deadline}", 24f, right: true);
        Icon(Box("Delivery icon", block, 14f, 39f, 32f, 32f), material != null ? material.icon : null);
        Label(Box("Delivery", block, 54f, 36f, column - 62f, 38f), style,
            $"{order.Quantity} {name}", 29f);
        // Coin orders show the coin icon, relic orders the relic icon.
        var rewardIcon = order.Coins > 0 ? ResourceType.Coins : ResourceType.Relic;
        Icon(Box("Reward icon", block, column + 6f, 39f, 32f, 32f),
            RaceManager.Instance.GetResourceIcon(rewardIcon));
        Label(Box("Reward", block, column + 46f, 36f, column - 58f, 38f), style,
            order.Coins > 0 ? order.Reward : "Pick 1 of 3 relics", 27f);
        if (selectable)
        {
            // Status text comes from the material's current stock; the extra out value is
            // discarded.
            string status = Kingdom.Readiness(order, material, Kingdom.Stock(material), out _);
            Label(Box("Stock", block, 16f, 72f, width - 32f, 28f), style, status, 24f);

            // The arrow is shown only while the card has focus.
            var marker = Box("Focus arrow", block, 10f, 4f, 23f, 32f);
            Label(marker, style, ">", 29f);
            // Bind runs after the arrow exists, so its first visibility matches the current
            // selection.
            block.gameObject.AddComponent<ContractFocus>().Bind(marker.gameObject);
        }
        return button;
    }

    // Gold underline shown only while the relic button has focus.
    internal static void MarkFocusedRelic(Button button)
    {
        var body = (RectTransform)button.transform;
        var margin = 7f;
        // The box's own anchors are replaced below: anchors on the bottom edge with offsets -7 and
        // -3 give a 4-unit bar just below the button, inset 7 units on each side.
        var marker = Box("Contract focus", body, 0f, 0f, 0f, 5f);
        marker.anchorMin = new Vector2(0f, 0f);
        marker.anchorMax = new Vector2(1f, 0f);
        marker.offsetMin = new Vector2(margin, -margin);
        marker.offsetMax = new Vector2(-margin, -3f);
        var image = marker.gameObject.AddComponent<Image>();
        image.color = new Color32(255, 209, 87, 255);
        image.raycastTarget = false;

        button.gameObject.AddComponent<ContractFocus>().Bind(marker.gameObject);
    }

    internal static void RelicArt(UIOverlayMessage page, Sprite sprite)
    {
        if (sprite == null) return;
        // Inserted at the message's index, so the art sits directly above the message text.
        var art = Block("Relic artwork", page.transform, 48f, 48f);
        art.SetSiblingIndex(page.transform.Find("Message").GetSiblingIndex());
        Icon(art, sprite);
    }
}

/// <summary>
/// Toggles a bound marker with selection events of its own GameObject.
/// </summary>
internal sealed class ContractFocus : MonoBehaviour, ISelectHandler, IDeselectHandler
{
    private GameObject marker;

    internal void Bind(GameObject value)
    {
        marker = value;
        // Sets the initial state from the current selection, since the handlers react only to
        // later changes; with no event system the marker starts hidden.
        marker.SetActive(EventSystem.current?.currentSelectedGameObject == gameObject);
    }

    /// <summary>
    /// Before Bind the marker is null and both events do nothing.
    /// </summary>
    public void OnSelect(BaseEventData _) => marker?.SetActive(true);
    public void OnDeselect(BaseEventData _) => marker?.SetActive(false);
}
