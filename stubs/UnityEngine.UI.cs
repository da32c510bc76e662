/*
 * Stand-in for Unity's UI packages: UnityEngine.Events, UnityEngine.EventSystems, UnityEngine.UI,
 * TextMeshPro (TMPro), UnityEngine.Localization.Components and the Input System with its UI module
 * (UnityEngine.InputSystem, .InputSystem.UI). Selection, buttons, navigation and sprite swaps work;
 * layout components only keep their fields, and nothing is drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (var call in listeners.ToArray()) call(); }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }

    public class BaseEventData { }
    public class PointerEventData : BaseEventData { }

    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class EventTrigger : MonoBehaviour { }
    public abstract class BaseInputModule : UIBehaviour { }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public BaseInputModule currentInputModule => GetComponent<BaseInputModule>();

        /// <summary>
        /// current is set on enable and never cleared here; Unity drops a disabled EventSystem and
        /// hands current to another enabled one.
        /// </summary>
        void OnEnable() => current = this;

        /// <summary>Sends OnDeselect to the old selection's handlers and OnSelect to the new
        /// one's, as Unity's ExecuteEvents does (active and enabled components only).</summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            if (selected == currentSelectedGameObject) return;
            var data = new BaseEventData();
            foreach (var handler in Handlers<IDeselectHandler>(currentSelectedGameObject)) handler.OnDeselect(data);
            currentSelectedGameObject = selected;
            foreach (var handler in Handlers<ISelectHandler>(selected)) handler.OnSelect(data);
        }

        static IEnumerable<T> Handlers<T>(GameObject target) =>
            target == null ? Enumerable.Empty<T>() : target.components.OfType<T>()
                .Where(h => !(h is Behaviour b) || b.isActiveAndEnabled).ToArray();
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class MaskableGraphic : Graphic { public bool maskable = true; }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite, overrideSprite;
        public Type type;
        public float pixelsPerUnitMultiplier = 1f;
        public bool preserveAspect, fillCenter = true;
        /// <summary>Sprite pixels per UI unit, against a canvas reference of 100.</summary>
        public float pixelsPerUnit => ((overrideSprite ?? sprite)?.pixelsPerUnit ?? 100f) / 100f;
    }

    public struct SpriteState { public Sprite highlightedSprite, pressedSprite, selectedSprite, disabledSprite; }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
        public Selectable selectOnUp, selectOnDown, selectOnLeft, selectOnRight;
    }

    public class Selectable : UIBehaviour, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        protected enum SelectionState { Normal, Highlighted, Pressed, Selected, Disabled }

        bool isInteractable = true, hasSelection;
        public Navigation navigation = new Navigation { mode = Navigation.Mode.Automatic };
        public SpriteState spriteState;
        public Transition transition = Transition.ColorTint;
        public Graphic targetGraphic;

        public bool interactable
        {
            get => isInteractable;
            // Turning interactable off leaves this object selected here, unlike Unity, whose
            // setter also clears the EventSystem selection when this object holds it.
            set { isInteractable = value; DoStateTransition(currentSelectionState, true); }
        }

        /// <summary>
        /// Parent CanvasGroups are not consulted here, unlike Unity, where a non-interactable group
        /// above makes this false.
        /// </summary>
        public virtual bool IsInteractable() => isInteractable;

        protected SelectionState currentSelectionState =>
            !IsInteractable() ? SelectionState.Disabled : hasSelection ? SelectionState.Selected : SelectionState.Normal;

        /// <summary>
        /// With no OnDisable, hasSelection outlives disabling here; Unity clears the selection
        /// state when a Selectable is disabled.
        /// </summary>
        protected virtual void OnEnable() => DoStateTransition(currentSelectionState, true);

        public virtual void OnSelect(BaseEventData eventData) { hasSelection = true; DoStateTransition(currentSelectionState, false); }
        public virtual void OnDeselect(BaseEventData eventData) { hasSelection = false; DoStateTransition(currentSelectionState, false); }

        /// <summary>Sprite swap shows the state's sprite through the target image's
        /// overrideSprite; the normal state clears it.</summary>
        protected virtual void DoStateTransition(SelectionState state, bool instant)
        {
            // ColorTint and Animation do nothing here; Unity tints the target graphic or sets
            // animator triggers for them.
            if (transition != Transition.SpriteSwap || !(targetGraphic is Image image)) return;
            image.overrideSprite = state == SelectionState.Highlighted ? spriteState.highlightedSprite
                : state == SelectionState.Pressed ? spriteState.pressedSprite
                : state == SelectionState.Selected ? spriteState.selectedSprite
                : state == SelectionState.Disabled ? spriteState.disabledSprite : null;
        }

        /// <summary>Explicit navigation gives its own target; automatic navigation steps through
        /// the sibling order to the nearest active, interactable selectable.</summary>
        public Selectable FindSelectableOnLeft() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnLeft : Sibling(-1);
        /// <summary>
        /// None, Horizontal and Vertical modes also take the sibling walk here; Unity gives null
        /// for None or an excluded axis and picks automatic targets by on-screen position.
        /// </summary>
        public Selectable FindSelectableOnRight() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnRight : Sibling(1);
        public Selectable FindSelectableOnUp() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnUp : Sibling(-1);
        public Selectable FindSelectableOnDown() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnDown : Sibling(1);

        Selectable Sibling(int step)
        {
            var parent = transform.parent;
            if (parent == null) return null;
            for (int i = transform.GetSiblingIndex() + step; i >= 0 && i < parent.childCount; i += step)
            {
                var other = parent.GetChild(i).GetComponent<Selectable>();
                if (other != null && other.IsActive() && other.IsInteractable()) return other;
            }
            return null;
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        /// <summary>
        /// No click or submit handling: onClick runs only when invoked directly, even when not
        /// interactable, while Unity's Button fires it on click or submit only when active and
        /// interactable.
        /// </summary>
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class LayoutElement : UIBehaviour
    {
        public float minWidth = -1f, minHeight = -1f, preferredWidth = -1f, preferredHeight = -1f;
        public bool ignoreLayout;
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding;
        public TextAnchor childAlignment;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childControlWidth, childControlHeight, childForceExpandWidth = true, childForceExpandHeight = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class ContentSizeFitter : UIBehaviour { }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, Right, MidlineLeft, Midline, MidlineRight }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1 }
    public class TMP_FontAsset : UnityEngine.Object { }

    public class TextMeshProUGUI : UnityEngine.UI.MaskableGraphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public UnityEngine.Material fontSharedMaterial;
        public float fontSize = 36f, fontSizeMin = 18f, fontSizeMax = 72f;
        public bool enableAutoSizing, enableWordWrapping = true;
        public TextAlignmentOptions alignment;
        public FontStyles fontStyle;
    }
}

namespace UnityEngine.Localization.Components
{
    /// <summary>Writes its localized string into the text beside it whenever it is enabled.</summary>
    public class LocalizeStringEvent : MonoBehaviour
    {
        public string localized = "";
        /// <summary>
        /// The string is copied as is, with no table lookup, unlike the Localization package, which
        /// resolves a string reference and raises an update event.
        /// </summary>
        void OnEnable() { var text = GetComponent<TMPro.TextMeshProUGUI>(); if (text != null) text.text = localized; }
    }
}

namespace UnityEngine.InputSystem
{
    public class InputDevice { }
    public class Pointer : InputDevice { }
    public class Mouse : Pointer { }
    public class Keyboard : InputDevice { }

    public class InputControl
    {
        public InputDevice device { get; }
        public InputControl(InputDevice device) { this.device = device; }
    }

    public class InputAction
    {
        /// <summary>Whether the bound control is held; the host's input sets it.</summary>
        public bool held;
        public bool IsPressed() => held;

        public struct CallbackContext
        {
            public InputControl control { get; }
            public CallbackContext(InputControl control) { this.control = control; }
        }
    }

    public class InputActionReference { public InputAction action = new InputAction(); }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : BaseInputModule
    {
        public bool deselectOnBackgroundClick = true;
        public InputActionReference submit = new InputActionReference();
    }
}
