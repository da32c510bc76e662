/*
 * Stand-in for the game's overlay UI (SuperFantasyKingdom, .UI): the overlay manager with its
 * message page prefab ("UI/OverlayMessage" in Resources), the merchant screen with relic cards and
 * the calendar with 28 day cells, built from the child names the plug-in finds. Cancel closes a
 * detail panel first, else the overlay when it may close.
 */
using System;
using System.Runtime.CompilerServices;
using SuperFantasyKingdom.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

namespace SuperFantasyKingdom
{
    public class OverlayManager : MonoBehaviour
    {
        public static OverlayManager Instance { get; private set; }
        UIRelicDetails relicDetails;
        UIRename rename;
        internal GameObject overlay;
        internal Transform messages;
        internal UIMerchant merchant;
        internal UICalendar calendar;
        bool canCloseOverlay;
        void Awake() => Instance = this;

        void Open(GameObject screen)
        {
            foreach (Transform page in messages) { page.gameObject.SetActive(false); Destroy(page.gameObject); }
            merchant.gameObject.SetActive(false);
            calendar.gameObject.SetActive(false);
            if (screen == null) return;
            overlay.SetActive(true);
            screen.SetActive(true);
        }

        /// <summary>Opens a fresh message page from the prefab in place of whatever showed.</summary>
        public UIOverlayMessage OverlayMessage(bool canClose)
        {
            Open(null);
            overlay.SetActive(true);
            canCloseOverlay = canClose;
            return Instantiate(Resources.Load<GameObject>("UI/OverlayMessage"), messages, false).GetComponent<UIOverlayMessage>();
        }

        public void CloseOverlay(bool instant) { Open(null); overlay.SetActive(false); }
        public bool IsOverlayOpen() => overlay.activeSelf;
        public UIMerchant GetMerchantScreen() => merchant;
        public void SetCanCloseOverlay(bool value) => canCloseOverlay = value;
        public bool IsCalendarOpen() => calendar.gameObject.activeInHierarchy;
        public void OpenCalendar() { Open(calendar.gameObject); canCloseOverlay = true; }
        internal void Display(GameObject screen) => Open(screen);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Cancel()
        {
            if (relicDetails.IsActive()) relicDetails.gameObject.SetActive(false);
            else if (rename.IsActive()) rename.gameObject.SetActive(false);
            else if (canCloseOverlay) CloseOverlay(false);
        }

        internal void Bind(UIRelicDetails details, UIRename renamer) { relicDetails = details; rename = renamer; }
    }

    /// <summary>Builds the overlay hierarchy and its prefab from plain parts.</summary>
    internal static class OverlayBuilder
    {
        internal static Sprite Art(string name)
        {
            var sprite = Sprite.Create(new Texture2D(8, 8, TextureFormat.RGBA32, false), new Rect(0, 0, 8, 8), new Vector2(.5f, .5f));
            sprite.name = name;
            return sprite;
        }

        static readonly Sprite Plate = Art("UI_21"), Dismiss = Art("UI_23"), Lit = Art("UI_21_selected");

        /// <summary>Parents before adding components, so nothing under an inactive root wakes.</summary>
        internal static GameObject Node(string name, Transform parent, params Type[] types)
        {
            var node = new GameObject(name, typeof(RectTransform));
            node.transform.SetParent(parent, false);
            foreach (var type in types) node.AddComponent(type);
            return node;
        }

        internal static TextMeshProUGUI Text(string name, Transform parent, string value, bool localized = false)
        {
            var node = Node(name, parent, typeof(TextMeshProUGUI), typeof(LayoutElement));
            var text = node.GetComponent<TextMeshProUGUI>();
            text.text = value;
            if (localized) node.AddComponent<LocalizeStringEvent>().localized = value;
            return text;
        }

        internal static Button MakeButton(string name, Transform parent, string label, Sprite plate)
        {
            var node = Node(name, parent, typeof(Image), typeof(Button), typeof(LayoutElement), typeof(ContentSizeFitter));
            ((RectTransform)node.transform).sizeDelta = new Vector2(230f, 40f);
            var image = node.GetComponent<Image>();
            image.sprite = plate;
            image.type = Image.Type.Sliced;
            var button = node.GetComponent<Button>();
            button.targetGraphic = image;
            button.transition = Selectable.Transition.SpriteSwap;
            button.spriteState = new SpriteState { highlightedSprite = Lit, pressedSprite = Lit, selectedSprite = Lit };
            Text("Text", node.transform, label, true);
            Node("Prompt", node.transform, typeof(UIButtonPrompt));
            return button;
        }

        internal static void Build(Transform game)
        {
            var assets = new GameObject("Resources", typeof(RectTransform));
            assets.SetActive(false);
            var page = Node("OverlayMessage", assets.transform, typeof(Image), typeof(VerticalLayoutGroup), typeof(UIOverlayMessage));
            Text("Message", page.transform, "");
            var buttons = Node("Buttons", page.transform, typeof(HorizontalLayoutGroup)).transform;
            MakeButton("BuyButton", buttons, "Buy", Plate);
            MakeButton("Cancel", buttons, "Cancel", Dismiss);
            Resources.Assets["UI/OverlayMessage"] = page;

            var root = Node("OverlayManager", game, typeof(OverlayManager));
            ((RectTransform)root.transform).sizeDelta = new Vector2(Screen.width, Screen.height);
            var manager = root.GetComponent<OverlayManager>();
            var overlay = manager.overlay = Node("Overlay", root.transform, typeof(Image), typeof(EventTrigger));
            overlay.SetActive(false);
            var header = Node("SizeSelection", overlay.transform);
            var headerNode = Node("Header", Node("HeaderContainer", header.transform).transform, typeof(Image));
            Text("Text", headerNode.transform, "Header", true);
            headerNode.SetActive(false);
            manager.messages = Node("Messages", overlay.transform).transform;

            var merchant = Node("Merchant", overlay.transform, typeof(VerticalLayoutGroup));
            merchant.SetActive(false);
            Text("Title", merchant.transform, "");
            Text("Text", merchant.transform, "");
            Node("Cards", merchant.transform, typeof(HorizontalLayoutGroup));
            MakeButton("Later", Node("Buttons", merchant.transform).transform, "Later", Dismiss);
            manager.merchant = merchant.AddComponent<UIMerchant>();

            var calendar = Node("Calendar", overlay.transform, typeof(VerticalLayoutGroup));
            calendar.SetActive(false);
            var cycle = Text("Cycle", calendar.transform, "");
            var days = Node("Days", calendar.transform).transform;
            for (int day = 1; day <= 28; day++) MakeButton("Day " + day, days, day.ToString(), Plate);
            manager.calendar = calendar.AddComponent<UICalendar>();
            manager.calendar.Bind(cycle, days.GetChild(0).gameObject);

            var details = Node("RelicDetails", overlay.transform, typeof(UIRelicDetails));
            var rename = Node("Rename", overlay.transform, typeof(UIRename));
            details.SetActive(false);
            rename.SetActive(false);
            manager.Bind(details.GetComponent<UIRelicDetails>(), rename.GetComponent<UIRename>());
        }
    }
}

namespace SuperFantasyKingdom.UI
{
    public class UIButtonPrompt : MonoBehaviour { }
    public class UIRelicDetails : UIBehaviour { }
    public class UIRename : UIBehaviour { }

    public class UIOverlayMessage : MonoBehaviour
    {
        public void SetMessage(string message) => transform.Find("Message").GetComponent<TextMeshProUGUI>().text = message;
        public void SetAccept(string label, Action onAccept) => Set("Buttons/BuyButton", label, onAccept);
        public void RemoveAccept() => transform.Find("Buttons/BuyButton").gameObject.SetActive(false);
        public void SetCancel(string label, Action onCancel) => Set("Buttons/Cancel", label, onCancel);
        public void TriggerCancel() => transform.Find("Buttons/Cancel").GetComponent<Button>().onClick.Invoke();

        void Set(string path, string label, Action action)
        {
            var button = transform.Find(path);
            button.gameObject.SetActive(true);
            var text = button.Find("Text");
            text.GetComponent<LocalizeStringEvent>().localized = label;
            text.GetComponent<TextMeshProUGUI>().text = label;
            button.GetComponent<Button>().onClick.AddListener(() => action());
        }
    }

    public class UIMerchant : MonoBehaviour
    {
        public void Init(string title)
        {
            transform.Find("Title").GetComponent<TextMeshProUGUI>().text = title;
            foreach (Transform card in transform.Find("Cards")) { card.gameObject.SetActive(false); Destroy(card.gameObject); }
        }

        public void SetText(string text) => transform.Find("Text").GetComponent<TextMeshProUGUI>().text = text;

        public GameObject SetCancel(string label)
        {
            var later = transform.Find("Buttons/Later");
            later.Find("Text").GetComponent<TextMeshProUGUI>().text = label;
            var button = later.GetComponent<Button>();
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(Cancel);
            return later.gameObject;
        }

        /// <summary>Adds a relic card; its button buys the relic through onBuy.</summary>
        public GameObject AddRelic(Relic relic, Action<Relic> onBuy, int price, bool showPrice, bool locked)
        {
            var card = OverlayBuilder.Node("Relic " + relic.identifier, transform.Find("Cards"), typeof(CanvasGroup), typeof(UICardRelic));
            var button = OverlayBuilder.MakeButton("Button", card.transform, relic.title, OverlayBuilder.Art("card3"));
            button.interactable = !locked;
            button.onClick.AddListener(() => onBuy?.Invoke(relic));
            var icon = OverlayBuilder.Node("Icon", card.transform, typeof(Image)).GetComponent<Image>();
            icon.sprite = relic.icon;
            OverlayBuilder.Text("Description", card.transform, relic.description);
            return card;
        }

        public void Display() => OverlayManager.Instance.Display(gameObject);
        public void Cancel() => OverlayManager.Instance.CloseOverlay(false);
    }

    public class UICardRelic : MonoBehaviour
    {
        Sprite spriteCardHighlight = OverlayBuilder.Art("card3highlight");
        Sprite spriteCardSelected = OverlayBuilder.Art("card3selected");
        public Button GetCardButton() => transform.Find("Button").GetComponent<Button>();
        public CanvasGroup GetCanvasGroup() => GetComponent<CanvasGroup>();
    }

    public class UICalendar : MonoBehaviour
    {
        TextMeshProUGUI textCycle;
        GameObject firstDay;
        internal void Bind(TextMeshProUGUI cycle, GameObject first) { textCycle = cycle; firstDay = first; }

        /// <summary>Shows the current week of the 28-day cycle.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnEnable() => textCycle.text = "Week " + Math.Max(1, (DaytimeManager.Instance.CurrentDay() + 6) / 7);
    }
}
