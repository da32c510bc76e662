/*
 * Builds the contract dialog's visuals on the game's overlay pages, reusing native sprites, fonts
 * and button looks. Block makes fixed-size children that layout groups stack. Box places
 * absolutely positioned children inside those blocks from the top-left corner, and Label and Icon
 * fill the boxes. Heading, Footer, Summary and RelicArt assemble a page from these pieces, sized
 * by Width. MarkFocusedRelic adds a highlight strip that ContractFocus shows only while its button
 * is selected.
 */
using System;
using System.Reflection;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

namespace WeeklyContracts
{
  internal static class ContractCards
  {
    private static readonly Color Ink = new Color32(39, 26, 30, 255);
    /// <summary>
    /// These are private sprite fields of the relic card, read by reflection. If a field is absent,
    /// the lookup gives null and MarkFocusedRelic skips the sprite swap.
    /// </summary>
    private static readonly FieldInfo RelicHover =
        AccessTools.Field(typeof(UICardRelic), "spriteCardHighlight");
    private static readonly FieldInfo RelicSelected =
        AccessTools.Field(typeof(UICardRelic), "spriteCardSelected");
    private const float RowHeight = 82f;
    /// <summary>
    /// Screen width in UI units less an 80 margin, clamped to 340..510. A 1920-wide screen at
    /// scaling 2 gives 880, capped at 510; 800 at scaling 2 gives 320, raised to 340.
    /// </summary>
    private static float Width => Mathf.Clamp(Screen.width / SettingsManager.Instance.GetUIScaling() - 80f, 340f, 510f);

    internal static void Heading(UIOverlayMessage page, string title)
    {
      var message = page.transform.Find("Message").GetComponent<TextMeshProUGUI>();
      float width = Width;
      message.GetComponent<LayoutElement>().preferredWidth = width;
      message.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
      message.enableWordWrapping = true;
      var layout = page.GetComponent<VerticalLayoutGroup>();
      layout.childAlignment = TextAnchor.UpperCenter;
      layout.spacing = 6f;
      var native = OverlayManager.Instance.transform
          .Find("Overlay/SizeSelection/HeaderContainer/Header");
      // Without the native header template, the title is prepended to the message text as its own
      // line.
      if (native == null) { message.text = title + "\n" + message.text; return; }

      var frame = Block("Contract heading", page.transform, width, 46f);
      frame.SetAsFirstSibling();
      // The cloned header is stretched to fill the 46-unit frame, which is made the page's first
      // child so it sits above everything else.
      var window = (RectTransform)UnityEngine.Object.Instantiate(native, frame, false);
      window.gameObject.SetActive(true);
      window.anchorMin = Vector2.zero;
      window.anchorMax = Vector2.one;
      window.offsetMin = window.offsetMax = Vector2.zero;
      var label = window.Find("Text").GetComponent<TextMeshProUGUI>();
      var localized = label.GetComponent<LocalizeStringEvent>();
      // Disabling the localizer keeps it from replacing the assigned title with its own string.
      if (localized != null) localized.enabled = false;
      label.text = title;
      // Cleared raycast targets keep the decorative header from catching clicks.
      foreach (var graphic in window.GetComponentsInChildren<Graphic>())
        graphic.raycastTarget = false;
    }

    internal static void Footer(Button primary, Button secondary,
        bool dismissPrimary, bool dismissSecondary)
    {
      var footer = primary.transform.parent;
      var layout = footer.GetComponent<HorizontalLayoutGroup>() ?? footer.gameObject.AddComponent<HorizontalLayoutGroup>();
      layout.childAlignment = TextAnchor.MiddleCenter;
      // The layout only positions the buttons; it controls and expands neither width nor height,
      // so each button keeps its own size.
      layout.childControlWidth = layout.childControlHeight = false;
      layout.childForceExpandWidth = layout.childForceExpandHeight = false;
      layout.spacing = 16f;
      primary.transform.SetAsFirstSibling();
      secondary.transform.SetSiblingIndex(1);
      if (dismissPrimary) DismissFooter(primary);
      if (dismissSecondary) DismissFooter(secondary);
      NativeButtonEdge.Add(primary);
      NativeButtonEdge.Add(secondary);
    }

    /// <summary>
    /// Makes a button look like the Cancel button of the game's OverlayMessage prefab: its sprite,
    /// colour, sprite-swap states and white centred text. It changes nothing if either button lacks
    /// an Image target graphic.
    /// </summary>
    internal static void DismissFooter(Button button)
    {
      var native = Resources.Load<GameObject>("UI/OverlayMessage")
          ?.transform.Find("Buttons/Cancel")?.GetComponent<Button>();
      var frame = button.targetGraphic as Image;
      var template = native?.targetGraphic as Image;
      if (frame == null || template == null) return;
      frame.sprite = template.sprite;
      frame.overrideSprite = null;
      frame.type = template.type;
      frame.pixelsPerUnitMultiplier = template.pixelsPerUnitMultiplier;
      frame.color = template.color;
      var rect = (RectTransform)button.transform;
      var size = button.GetComponent<ContentSizeFitter>();
      // The size fitter is switched off so it cannot undo the fixed 230 by 36 size set next.
      if (size != null) size.enabled = false;
      rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 230f);
      rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 36f);
      var text = button.transform.Find("Text").GetComponent<TextMeshProUGUI>();
      var localized = text.GetComponent<LocalizeStringEvent>();
      if (localized != null) localized.enabled = false;
      text.color = Color.white;
      text.alignment = TextAlignmentOptions.Center;
      text.enableAutoSizing = true;
      text.fontSizeMin = 14f;
      text.fontSizeMax = 20f;
      button.spriteState = native.spriteState;
      button.transition = Selectable.Transition.SpriteSwap;
    }

    /// <summary>
    /// Equal minimum and preferred sizes make layout groups give the block exactly width by height.
    /// </summary>
    internal static RectTransform Block(string name, Transform parent,
        float width, float height)
    {
      var rect = new GameObject(name, typeof(RectTransform), typeof(LayoutElement))
          .transform as RectTransform;
      rect.SetParent(parent, false);
      rect.sizeDelta = new Vector2(width, height);
      var layout = rect.GetComponent<LayoutElement>();
      layout.minWidth = layout.preferredWidth = width;
      layout.minHeight = layout.preferredHeight = height;
      return rect;
    }

    /// <summary>
    /// Anchors and pivot sit at the parent's top-left, and y grows downward: x 14, y 4 puts the box
    /// 14 right of and 4 below that corner.
    /// </summary>
    internal static RectTransform Box(string name, Transform parent,
        float x, float y, float width, float height)
    {
      var rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
      rect.SetParent(parent, false);
      rect.pivot = rect.anchorMax = rect.anchorMin = new Vector2(0f, 1f);
      rect.anchoredPosition = new Vector2(x, -y);
      rect.sizeDelta = new Vector2(width, height);
      return rect;
    }

    internal static TextMeshProUGUI Label(RectTransform rect, TextMeshProUGUI native,
        string value, float size, bool right = false)
    {
      const float ShrinkFloor = 14f;
      var text = rect.gameObject.AddComponent<TextMeshProUGUI>();
      text.font = native.font;
      text.fontSharedMaterial = native.fontSharedMaterial;
      text.color = Ink;
      text.fontSize = text.fontSizeMax = size;
      // Shrink-to-fit keeps an over-long value inside its box.
      text.fontSizeMin = ShrinkFloor;
      text.enableAutoSizing = true;
      text.enableWordWrapping = true;
      text.alignment = right ? TextAlignmentOptions.MidlineRight : TextAlignmentOptions.MidlineLeft;
      text.raycastTarget = false;
      text.text = value;
      return text;
    }

    internal static void Icon(RectTransform rect, Sprite sprite)
    {
      // A null sprite adds no Image, leaving the box empty.
      if (sprite == null) return;
      var image = rect.gameObject.AddComponent<Image>();
      image.sprite = sprite;
      image.preserveAspect = true;
      image.raycastTarget = false;
    }

    internal static void Summary(UIOverlayMessage page, Button native,
        OrderKind kind, int deadline)
    {
      var order = OrderTerms.Get(kind);
      var resource = Kingdom.Material(kind);
      string resourceName = Kingdom.Supported(resource) ? resource.GetName() : order.Slot.ToString();
      float width = Width;
      var row = Block(order.Title, page.transform, width, RowHeight);
      // Taking the sibling index of the native button's parent slots the card just before that
      // footer row.
      row.SetSiblingIndex(native.transform.parent.GetSiblingIndex());
      var card = row.gameObject.AddComponent<Image>();
      var source = (Image)native.targetGraphic;
      card.sprite = source.sprite;
      card.type = source.type;
      card.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
      card.raycastTarget = false;
      card.color = new Color32(255, 243, 213, 255);
      var template = native.transform.Find("Text").GetComponent<TextMeshProUGUI>();
      // The card is split into two columns of half the width. At width 510, half is 255, so the
      // job title starts at x 14 and the deadline at x 277.
      float half = width * 0.5f;

      Label(Box("Job", row, 14f, 4f, half + 5f, 32f), template, order.Title, 29f);
      Label(Box("Deadline", row, half + 22f, 4f, half - 36f, 32f),
          template, string.Format("{0} / Night {1}",
          order.Difficulty, deadline), 24f, true);
      Icon(Box("Delivery icon", row, 14f, 39f, 32f, 32f), resource != null ? resource.icon : null);
      Label(Box("Delivery", row, 54f, 36f, half - 62f, 38f), template,
          string.Format("{0} {1}", order.Quantity, resourceName), 29f);

      // The reward icon is gold for coin orders and the evolution resource for relic orders.
      var reward = order.Coins > 0 ? ResourceType.Gold : ResourceType.Evolution;
      Icon(Box("Reward icon", row, half + 6f, 39f, 32f, 32f),
          RaceManager.Instance.GetResourceIcon(reward));
      Label(Box("Reward", row, half + 46f, 36f, half - 58f, 38f), template,
          order.Coins > 0 ? order.Reward : "Pick 1 of 3 relics", 27f);
    }

    internal static void MarkFocusedRelic(UICardRelic card, Button button)
    {
      var old = RelicHover?.GetValue(card) as Sprite;
      var selected = RelicSelected?.GetValue(card) as Sprite;
      // The hover sprite is replaced by the selected sprite only when both carry the expected
      // names, so other card art is left as it is.
      if (old != null && old.name == "card3highlight" &&
          selected != null && selected.name == "card3selected")
        RelicHover.SetValue(card, selected);
      var rect = (RectTransform)button.transform;
      var strip = Box("Contract focus", rect, 0f, 0f, 0f, 5f);
      strip.anchorMin = new Vector2(0f, 0f);
      strip.anchorMax = new Vector2(1f, 0f);
      // Anchored to the bottom edge, the strip runs 7 in from each side and from 7 to 3 below the
      // button, so it is 4 tall; the 5 height given to Box is overridden.
      strip.offsetMin = new Vector2(7f, -7f);
      strip.offsetMax = new Vector2(-7f, -3f);
      var bar = strip.gameObject.AddComponent<Image>();
      bar.color = new Color32(255, 209, 87, 255);
      bar.raycastTarget = false;
      button.gameObject.AddComponent<ContractFocus>().Bind(bar.gameObject);
    }

    internal static void RelicArt(UIOverlayMessage page, Sprite sprite)
    {
      if (sprite == null) return;
      var parent = page.transform;
      var art = Block("Relic artwork", parent, 48f, 48f);
      // Taking the Message's index puts the artwork directly above the message text.
      art.SetSiblingIndex(parent.Find("Message").GetSiblingIndex());
      Icon(art, sprite);
    }
  }

  /// <summary>
  /// Toggles the bound marker with the button's selection. Bind sets the starting state, because a
  /// button that is already selected when bound gets no OnSelect.
  /// </summary>
  internal sealed class ContractFocus : MonoBehaviour, UnityEngine.EventSystems.ISelectHandler,
      UnityEngine.EventSystems.IDeselectHandler
  {
    private GameObject marker;
    internal void Bind(GameObject value)
    {
      marker = value;
      marker.SetActive(UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject ==
          gameObject);
    }
    public void OnSelect(UnityEngine.EventSystems.BaseEventData _) { marker?.SetActive(true); }
    public void OnDeselect(UnityEngine.EventSystems.BaseEventData _) { marker?.SetActive(false); }
  }
}
