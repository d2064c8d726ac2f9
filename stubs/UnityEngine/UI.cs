// Stand-in for the Unity engine's UI parts the plugin uses: UnityEngine.UI's Image, the event
// system's pointer click, and TextMeshPro's text component. Nothing is drawn; each keeps its state.
namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public Sprite sprite { get; set; }
        public Material material { get; set; }
        public Color color { get; set; } = Color.white;
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }
}

namespace UnityEngine.EventSystems
{
    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }

        public InputButton button { get; set; }
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { Left, Center, Right }
    public enum TextWrappingModes { NoWrap, Normal }

    public class TMP_Text : Behaviour
    {
        public string text { get; set; } = "";
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public bool raycastTarget { get; set; } = true;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
