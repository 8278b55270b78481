// Stand-in for Unity's UI package (UnityEngine.UI): the text, image and button components of a panel.
using UnityEngine.Events;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum HorizontalWrapMode { Wrap, Overflow }

    public enum VerticalWrapMode { Truncate, Overflow }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// Only stores these values; nothing is drawn or laid out, unlike Unity's Text.
    /// </summary>
    public class Text : MonoBehaviour
    {
        public string text { get; set; } = string.Empty;
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public Color color { get; set; } = Color.black;
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public class Image : MonoBehaviour
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public Sprite sprite { get; set; }
        public Material material { get; set; }
        public Type type { get; set; }
        public Color color { get; set; } = Color.white;
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public bool preserveAspect { get; set; }
    }

    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : UnityEvent { }

        public bool interactable { get; set; } = true;
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }
}
