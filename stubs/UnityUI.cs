// Stand-in for Unity's UI, its event system and TextMesh Pro, written from what the add-on calls:
// the style members it copies, text with a simple width, and images. Nothing is drawn.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public Material material;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public sealed class Image : Graphic
    {
        public enum Type { Simple, Sliced }

        public Sprite sprite;
        public Type type;
        public float pixelsPerUnitMultiplier = 1;
    }
}

namespace UnityEngine.EventSystems
{
    public sealed class EventSystem : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
        }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { MidlineLeft, Midline, Center }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum FontStyles { Normal, Bold }

    public sealed class TMP_FontAsset : Object;

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset;
    }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public FontStyles fontStyle;
        public float fontSize = 36;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public bool richText = true;
        public TextAlignmentOptions alignment;
        public string text;

        // Half the font size a character, on one line.
        public Vector2 GetPreferredValues(string text) => new(text.Length * fontSize * 0.5f, fontSize);
    }

    public sealed class TextMeshProUGUI : TMP_Text;
}
