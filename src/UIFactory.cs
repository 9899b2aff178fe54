using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Builds the uGUI pieces of the production screens from code: stretched containers, flat images
/// and panels, texts and buttons. No sprite art ships, so panels are flat colour too.
/// </summary>
public static class UIFactory
{
    public static RectTransform CreateStretchedChild(Transform parent, string name)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        RectTransform rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        Stretch(rect);
        return rect;
    }

    /// <summary>Fills the whole parent: anchors at the corners and no offsets.</summary>
    public static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }

    public static void SetAnchor(RectTransform rect, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 sizeDelta, Vector2 anchoredPosition)
    {
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.pivot = pivot;
        rect.sizeDelta = sizeDelta;
        rect.anchoredPosition = anchoredPosition;
    }

    public static Image CreateFlatImage(Transform parent, string name, Color color, bool raycastTarget)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        Image image = go.AddComponent<Image>();
        image.color = color;
        // A raycast target blocks clicks to whatever lies behind it.
        image.raycastTarget = raycastTarget;
        return image;
    }

    public static Image CreatePanel(Transform parent, string name, Color color, bool raycastTarget)
    {
        return CreateFlatImage(parent, name, color, raycastTarget);
    }

    public static Text CreateText(Transform parent, string name, string content, int fontSize, Color color, TextAnchor alignment, bool bold, bool wrap)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        Text text = go.AddComponent<Text>();
        text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        text.text = content;
        text.fontSize = fontSize;
        text.color = color;
        text.alignment = alignment;
        text.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
        text.horizontalOverflow = wrap ? HorizontalWrapMode.Wrap : HorizontalWrapMode.Overflow;
        // Texts never take clicks, so a label on a button lets the press reach the button.
        text.raycastTarget = false;
        return text;
    }

    public static Button CreateButton(Transform parent, string name, string label, Color color, int fontSize, UnityAction onClick)
    {
        Image image = CreateFlatImage(parent, name, color, true);
        Button button = image.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        button.onClick.AddListener(onClick);

        Text text = CreateText(image.transform, "Label", label, fontSize, UITheme.TextMain, TextAnchor.MiddleCenter, true, true);
        Stretch(text.rectTransform);
        return button;
    }
}
