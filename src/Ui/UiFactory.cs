using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace LootVote.Ui;

/// <summary>Small helpers for building the vote UI by hand.</summary>
internal static class UiFactory
{
    /// <summary>
    /// At 64 px, Circle and Ring get a radius of 31 px (see MakeCircleSprite).
    /// </summary>
    private const int _spriteSize      = 64; // We never draw these up close, so a small sprite is plenty
    private const float _ringThickness = 5f;

    // Button tints for the hover, press and disabled states.
    private static readonly Color _highlightedTint = new Color(1.25f, 1.25f, 1.25f);
    private static readonly Color _pressedTint     = new Color(0.8f, 0.8f, 0.8f);
    private static readonly Color _disabledTint    = new Color(0.6f, 0.6f, 0.6f, 0.7f);

    /// <summary>
    /// Built lazily and shared by every caller. The Unity null check also rebuilds a sprite that
    /// has been destroyed.
    /// </summary>
    private static Sprite _circle;
    private static Sprite _ring;

    /// <summary>Smooth, anti-aliased filled circle sprite.</summary>
    public static Sprite Circle
    {
        get
        {
            if (!_circle)
            {
                _circle = MakeCircleSprite(_spriteSize, 0f);
            }

            return _circle;
        }
    }

    /// <summary>A thin circle outline.</summary>
    public static Sprite Ring
    {
        get
        {
            if (!_ring)
            {
                _ring = MakeCircleSprite(_spriteSize, _ringThickness);
            }

            return _ring;
        }
    }

    /// <summary>Creates a bare rect child of <paramref name="parent" /> ready to be filled with layout and graphics.</summary>
    /// <remarks>The new object takes the parent's layer.</remarks>
    public static RectTransform Create(string name, Transform parent)
    {
        // Taking the parent's layer keeps the object in any layer-based culling the parent is
        // under.
        RectTransform rect = (RectTransform)new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer }.transform;
        // False keeps the local position, size and scale as created instead of preserving world
        // placement under a scaled canvas.
        rect.SetParent(parent, false);
        return rect;
    }

    /// <summary>Pins a rect transform to fill its parent, with a uniform inset.</summary>
    public static void Stretch(RectTransform rectTransform, float inset = 0f)
    {
        rectTransform.anchorMin = Vector2.zero;
        rectTransform.anchorMax = Vector2.one;
        // A positive inset moves both corners inward. For example, 4 leaves a 4-px gap on every
        // side.
        rectTransform.offsetMin = new Vector2(inset,  inset);
        rectTransform.offsetMax = new Vector2(-inset, -inset);
    }

    /// <summary>Adds a UI image, optionally with a sprite.</summary>
    public static Image Image(Transform parent, string name, Color color, Sprite sprite = null)
    {
        Image image = Create(name, parent).gameObject.AddComponent<Image>();
        image.color  = color;
        image.sprite = sprite;
        return image;
    }

    /// <summary>Adds a rich-text TextMeshPro label under <paramref name="parent" />.</summary>
    public static HGTextMeshProUGUI Text(Transform parent, string name, float fontSize, Color color,
        TextAlignmentOptions alignment = TextAlignmentOptions.MidlineLeft)
    {
        HGTextMeshProUGUI text = Create(name, parent).gameObject.AddComponent<HGTextMeshProUGUI>();
        text.fontSize          = fontSize;
        text.color             = color;
        text.alignment         = alignment;
        text.enableWordWrapping = true;
        text.richText          = true;
        text.raycastTarget     = false; // Labels don't block clicks
        return text;
    }

    /// <summary>Adds a layout element with the given preferred sizes (-1 leaves that axis to the parent layout).</summary>
    public static LayoutElement Layout(Component component, float preferredWidth = -1f,
        float preferredHeight = -1f, float flexibleWidth = -1f)
    {
        LayoutElement layoutElement = component.gameObject.AddComponent<LayoutElement>();
        layoutElement.preferredWidth  = preferredWidth;
        layoutElement.preferredHeight = preferredHeight;
        layoutElement.flexibleWidth   = flexibleWidth;
        // Min is tied to preferred so the layout cannot squeeze the element below it; -1 leaves
        // both unset.
        if (preferredWidth >= 0f)
        {
            layoutElement.minWidth = preferredWidth;
        }

        if (preferredHeight >= 0f)
        {
            layoutElement.minHeight = preferredHeight;
        }

        return layoutElement;
    }

    /// <summary>Adds a vertical stack layout: children share the width, size to their own preferred height.</summary>
    public static VerticalLayoutGroup Vertical(Component component, float spacing,
        RectOffset padding = null)
    {
        VerticalLayoutGroup layout = component.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing              = spacing;
        layout.padding              = padding ?? new RectOffset();
        layout.childControlWidth    = true;
        layout.childControlHeight   = true;
        layout.childForceExpandWidth  = true;
        layout.childForceExpandHeight = false;
        return layout;
    }

    /// <summary>Adds a horizontal row layout: children keep their own widths, centred vertically.</summary>
    public static HorizontalLayoutGroup Horizontal(Component component, float spacing,
        RectOffset padding = null)
    {
        HorizontalLayoutGroup layout = component.gameObject.AddComponent<HorizontalLayoutGroup>();
        layout.spacing              = spacing;
        layout.padding              = padding ?? new RectOffset();
        layout.childControlWidth    = true;
        layout.childControlHeight   = true;
        layout.childForceExpandWidth  = false;
        layout.childForceExpandHeight = false;
        layout.childAlignment       = TextAnchor.MiddleLeft;
        return layout;
    }

    /// <summary>
    /// Makes <paramref name="gameObject" /> a tinting button on <paramref name="targetGraphic" /> that invokes
    /// <paramref name="onClick" /> when clicked.
    /// </summary>
    public static MPButton Button(GameObject gameObject, Graphic targetGraphic, UnityAction onClick)
    {
        gameObject.AddComponent<UIInputPassthrough>().OnlyAllowMovement = true;
        var button = gameObject.AddComponent<MPButton>();
        button.allowAllEventSystems = true;
        button.targetGraphic        = targetGraphic;
        ColorBlock colors  = button.colors;
        colors.normalColor      = Color.white;
        colors.highlightedColor = _highlightedTint;
        colors.pressedColor     = _pressedTint;
        colors.disabledColor    = _disabledTint;
        // A multiplier of 1 applies the tints exactly as given.
        colors.colorMultiplier  = 1f;
        button.colors           = colors;
        button.onClick.AddListener(onClick);
        return button;
    }

    /// <summary>Makes a soft-edged anti-aliased circle (optionally hollow).</summary>
    private static Sprite MakeCircleSprite(int size, float thickness)
    {
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode   = TextureWrapMode.Clamp
        };
        // For 64 px: radius 31, centre 31.5. Pixel coordinates run 0..63, so 31.5 is the middle,
        // and the one-pixel margin keeps the soft edge inside the texture.
        float         radius = size / 2f - 1f;
        var           center = new Vector2(size / 2f - 0.5f, size / 2f - 0.5f);
        var           pixels = new Color32[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float distance = Vector2.Distance(new Vector2(x, y), center);
                // Alpha is 1 up to radius - 0.5 and 0 from radius + 0.5. At distance 31 it is 0.5.
                float alpha    = Mathf.Clamp01(radius - distance + 0.5f); // 1 pixel anti-aliased edge
                if (thickness > 0f)
                {
                    // For a ring, the inner edge fades in the same way at radius - thickness. With
                    // 31 and 5, visible pixels lie between about 26 and 31.
                    alpha = Mathf.Min(alpha, Mathf.Clamp01(distance - (radius - thickness) + 0.5f));
                }

                // The cast truncates, so alpha 0.5 becomes 127.
                pixels[y * size + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
            }
        }

        texture.SetPixels32(pixels);
        // Pixels set on the texture reach the GPU only after Apply.
        texture.Apply();
        var rect = new Rect(0f, 0f, size, size);
        // Pivot at the centre, 100 pixels per unit.
        return Sprite.Create(texture, rect, new Vector2(0.5f, 0.5f), 100f);
    }
}
