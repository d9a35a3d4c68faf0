/*
 * Builds and lays out a bar of control hints, each an action label followed by key faces. Its
 * styling is copied from existing TextMeshPro texts and a key image. Each frame a caller runs
 * Begin, then Add for every hint, then Finish with a status message. Hint objects are pooled and
 * reused by position, so hint order decides which object is reused. Finish hides unused hints,
 * wraps the rest into centred rows from the bottom up, and puts the status line above the top row.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimPhotoMode;

internal sealed class NativePhotoHints
{
    /// <summary>
    /// One pooled hint, holding the binding its key tokens were built from and its total laid-out
    /// width.
    /// </summary>
    private sealed class Hint
    {
        internal RectTransform root;
        internal TMP_Text label;
        internal readonly System.Collections.Generic.List<RectTransform> tokens = [];
        internal string binding;
        internal float width;
    }

    private readonly Transform parent;
    private readonly TMP_Text keyStyle;
    private readonly TMP_Text labelStyle;
    private readonly Image keyBackground;
    private readonly TMP_Text status;
    private readonly System.Collections.Generic.List<Hint> hints = [];
    /// <summary>
    /// Hints used since the last Begin, which is also the index of the next pooled hint Add reuses.
    /// </summary>
    private int count;

    internal NativePhotoHints(Transform parent, TMP_Text nativeKey, TMP_Text nativeLabel, Image background)
    {
        this.parent = parent;
        keyStyle = nativeKey;
        labelStyle = nativeLabel;
        keyBackground = background;
        status = Text(parent, "Status", labelStyle);
        status.alignment = TextAlignmentOptions.Center;
    }

    internal static Image FindKeyBackground(TMP_Text key)
    {
        if (!key)
            return null;

        // Search the key label, its first ancestors and their children for an image with a sprite to use as the key face.
        var ancestor = key.transform;
        // Levels 0 to 2 cover the label, its parent and its grandparent, stopping early at the
        // root. An image on an ancestor wins over images on its children.
        for (var level = 0; ancestor && level < 3; level++, ancestor = ancestor.parent)
        {
            var image = ancestor.GetComponent<Image>();
            if (image && image.sprite) return image;
            foreach (Transform child in ancestor)
            {
                image = child.GetComponent<Image>();
                if (image && image.sprite) return image;
            }
        }

        return null;
    }

    private static RectTransform Rect(Transform parent, string name)
    {
        var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        // Zero anchors and pivot make anchoredPosition place the bottom-left corner relative to
        // the parent's bottom-left. All layout in Add and Finish relies on this.
        rect.anchorMin = rect.anchorMax = Vector2.zero;
        rect.pivot = Vector2.zero;
        return rect;
    }

    private TMP_Text Text(Transform parent, string value, TMP_Text style)
    {
        var rect = Rect(parent, value);
        var tmp = rect.gameObject.AddComponent<TextMeshProUGUI>();
        if (style)
        {
            tmp.font = style.font;
            tmp.fontSharedMaterial = style.fontSharedMaterial;
            tmp.fontStyle = style.fontStyle;
            tmp.color = style.color;
        }
        else
        {
            tmp.font = TMP_Settings.defaultFontAsset;
            tmp.color = Color.white;
        }
        tmp.fontSize = 24;
        tmp.textWrappingMode = TextWrappingModes.NoWrap;
        tmp.richText = false;
        tmp.alignment = TextAlignmentOptions.MidlineLeft;
        tmp.raycastTarget = false;
        tmp.text = value;
        return tmp;
    }

    internal void Begin()
    {
        count = 0;
    }

    internal void Add(string action, string binding)
    {
        Hint hint;
        // A new hint is created only when every pooled one is in use.
        if (count == hints.Count)
        {
            hint = new();
            hint.root = Rect(parent, "Photo hint");
            hint.label = Text(hint.root, action, labelStyle);
            hints.Add(hint);
        }
        else
            hint = hints[count];
        count++;
        hint.root.gameObject.SetActive(true);
        hint.label.text = action;

        // Rebuild token geometry when the player changes bindings. Each key of a composite binding gets its own native key face; "+" and "/" remain separators.
        if (hint.binding != binding)
        {
            foreach (var token in hint.tokens)
                Object.Destroy(token.gameObject);
            hint.tokens.Clear();
            hint.binding = binding;
            // "Ctrl + Q" becomes "Ctrl |+| Q", which splits and trims to Ctrl, + and Q: two key
            // faces around a plus separator. Empty pieces left by adjacent separators are dropped.
            foreach (var glyph in binding.Replace("+", "|+|").Replace("/", "|/|").Split('|'))
            {
                var token = glyph.Trim();
                if (token.Length == 0)
                    continue;
                var separator = token == "+" || token == "/";
                var item = Rect(hint.root, "Key " + token);
                if (!separator && keyBackground)
                {
                    var image = item.gameObject.AddComponent<Image>();
                    image.sprite = keyBackground.sprite;
                    image.type = keyBackground.type;
                    image.color = keyBackground.color;
                    image.material = keyBackground.material;
                    image.pixelsPerUnitMultiplier = keyBackground.pixelsPerUnitMultiplier;

                    image.raycastTarget = false;
                }
                var text = Text(item, token, separator ? labelStyle : keyStyle);
                text.alignment = TextAlignmentOptions.Midline;
                // Key faces get 18 units beyond the text's preferred width and separators get 4.
                // Every token is 34 high.
                var width = text.GetPreferredValues(token).x + (separator ? 4 : 18);
                item.sizeDelta = new Vector2(width, 34);
                var textRect = text.rectTransform;
                // The key text fills its token so it sits centred on the key face.
                textRect.anchorMin = Vector2.zero;
                textRect.anchorMax = Vector2.one;
                textRect.offsetMin = textRect.offsetMax = Vector2.zero;
                hint.tokens.Add(item);
            }
        }

        var labelWidth = hint.label.GetPreferredValues(action).x;
        hint.label.rectTransform.sizeDelta = new Vector2(labelWidth, 34);
        // Tokens start 9 right of the label and are spaced 4 apart, and the trailing gap is
        // removed. A 100-wide label with tokens 40 and 10 wide places them at 109 and 153 and
        // makes the hint 163 wide.
        var x = labelWidth + 9;
        foreach (var token in hint.tokens)
        {
            token.anchoredPosition = new Vector2(x, 0);
            x += token.sizeDelta.x + 4;
        }
        hint.width = x - 4;
        hint.root.sizeDelta = new Vector2(hint.width, 34);
    }

    internal void Finish(string message)
    {
        for (var i = count; i < hints.Count; i++)
            hints[i].root.gameObject.SetActive(false);

        var window = (RectTransform)parent;
        // The row limit is the window width less 48, but never below 300.
        var limit = Mathf.Max(300, window.rect.width - 48);
        var rows = new System.Collections.Generic.List<System.Collections.Generic.List<Hint>>();
        var widths = new System.Collections.Generic.List<float>();
        for (var i = 0; i < count; i++)
        {
            var hint = hints[i];
            // A hint starts a new row when adding it after a 24-unit gap would pass the limit.
            // With a limit of 500 and hints 200, 200 and 150 wide, the first two make a 424-wide
            // row and the third starts a new row.
            if (rows.Count == 0 || widths[^1] + 24 + hint.width > limit)
            {
                rows.Add([]);
                widths.Add(0);
            }
            var row = rows.Count - 1;
            if (rows[row].Count > 0) widths[row] += 24;
            rows[row].Add(hint);
            widths[row] += hint.width;
        }

        for (var row = 0; row < rows.Count; row++)
        {
            var x = (window.rect.width - widths[row]) * 0.5f;
            foreach (var hint in rows[row])
            {
                // Rows are listed top-down but placed bottom-up: the last row sits 18 above the
                // bottom edge and each earlier row sits 44 higher.
                hint.root.anchoredPosition = new Vector2(x, 18 + ((rows.Count - 1 - row) * 44));
                x += hint.width + 24;
            }
        }
        status.text = message;
        // The status line sits one 44-unit step above the top row and spans the row limit starting
        // 24 from the left.
        status.rectTransform.anchoredPosition = new Vector2(24, 22 + (rows.Count * 44));
        status.rectTransform.sizeDelta = new Vector2(limit, 32);
    }
}
