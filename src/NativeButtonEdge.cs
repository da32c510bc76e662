/*
 * Draws a thin stepped outline around specific game buttons while they show their highlighted or
 * pressed sprite. Add attaches the component and a hidden child Image, and LateUpdate toggles and
 * sizes that child each frame. All instances share one procedurally built 7×7 sprite, created on
 * first use.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace WeeklyContracts
{
    internal sealed class NativeButtonEdge : MonoBehaviour
    {
        const int Border = 3;
        const int SpriteSize = 7;
        static readonly Lazy<Sprite> Step = new Lazy<Sprite>(CreateStep);
        Button button;
        Image plate, edge;

        /// <summary>
        /// Only sprite-swap buttons whose target is a sliced Image using the sprites named UI_21 or
        /// UI_23 get an edge. All other buttons are left untouched.
        /// </summary>
        internal static void Add(Button button)
        {
            var plate = button.transition == Selectable.Transition.SpriteSwap
                ? button.targetGraphic as Image : null;
            if (plate == null || plate.type != Image.Type.Sliced || plate.sprite == null
                || plate.sprite.name != "UI_21" && plate.sprite.name != "UI_23") return;
            var owner = button.gameObject.AddComponent<NativeButtonEdge>();
            owner.button = button;
            owner.plate = plate;
            var gameObject = new GameObject("Contract interaction edge",
                typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            // Ignoring layout keeps parent layout groups from moving or resizing the edge.
            gameObject.GetComponent<LayoutElement>().ignoreLayout = true;
            owner.edge = gameObject.GetComponent<Image>();
            var rectangle = owner.edge.rectTransform;
            rectangle.SetParent(plate.transform, false);
            // As the plate's first child, the edge draws over the plate but under the plate's
            // other children.
            rectangle.SetAsFirstSibling();
            rectangle.anchorMin = Vector2.zero;
            rectangle.anchorMax = Vector2.one;
            owner.edge.sprite = Step.Value;
            owner.edge.type = Image.Type.Sliced;
            owner.edge.fillCenter = false;
            // It does not block raycasts, so clicks still reach the button.
            owner.edge.raycastTarget = false;
            owner.edge.maskable = plate.maskable;
            owner.edge.enabled = false;
        }

        void LateUpdate()
        {
            // Sprite swap shows its state through overrideSprite, so comparing that to the
            // highlighted and pressed sprites detects hover or press.
            var current = plate.overrideSprite;
            var sprites = button.spriteState;
            bool visible = button.isActiveAndEnabled && button.IsInteractable() && plate.isActiveAndEnabled
                && current != null && (current == sprites.highlightedSprite
                    || current == sprites.pressedSprite);
            edge.enabled = visible;
            if (!visible) return;
            var rectangle = edge.rectTransform;
            // One plate-sprite pixel in rect units. Example: pixelsPerUnit 1 with multiplier 1
            // pushes the edge one unit past each side.
            var inset = Vector2.one / (plate.pixelsPerUnit * plate.pixelsPerUnitMultiplier);
            if (rectangle.offsetMax != inset)
            {
                rectangle.offsetMin = -inset;
                rectangle.offsetMax = inset;
            }
            // Scales the edge's slicing so its 3-pixel border matches the plate's pixel size.
            // Example: plate sprite at 100 ppu with multiplier 2, over the edge's 100 ppu, gives
            // 2. It is written only when it changes.
            float multiplier = plate.pixelsPerUnitMultiplier * plate.sprite.pixelsPerUnit / edge.sprite.pixelsPerUnit;
            if (!Mathf.Approximately(edge.pixelsPerUnitMultiplier, multiplier))
                edge.pixelsPerUnitMultiplier = multiplier;
        }

        static Sprite CreateStep()
        {
            var pixels = new Color32[SpriteSize * SpriteSize];
            for (int y = 0; y < SpriteSize; y++)
                for (int x = 0; x < SpriteSize; x++)
                {
                    // A pixel is painted white only if it lies outside the interior but touches an
                    // interior pixel orthogonally. This makes a one-pixel outline, and every other
                    // pixel stays transparent.
                    if (Inside(x, y) || !Inside(x - 1, y) && !Inside(x + 1, y)
                        && !Inside(x, y - 1) && !Inside(x, y + 1)) continue;
                    pixels[y * SpriteSize + x] = Color.white;
                }
            var texture = new Texture2D(SpriteSize, SpriteSize, TextureFormat.RGBA32, false)
            { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            texture.SetPixels32(pixels);
            // Marking the texture non-readable frees its CPU copy after upload.
            texture.Apply(false, true);
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, SpriteSize, SpriteSize),
                new Vector2(.5f, .5f), 100f, 0, SpriteMeshType.FullRect, Vector4.one * Border);
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        /// <summary>
        /// The interior is the 5×5 block from 1 to 5 with each corner cut: cells whose distances
        /// from the two nearest sides sum below 2 are excluded. Example: (1,1) and (1,2) are
        /// outside, while (1,3) is inside.
        /// </summary>
        static bool Inside(int x, int y)
        {
            int horizontal = Math.Min(x - 1, SpriteSize - 2 - x);
            int vertical = Math.Min(y - 1, SpriteSize - 2 - y);
            return horizontal >= 0 && vertical >= 0 && horizontal + vertical >= 2;
        }
    }
}
