// Stand-in for Unity UI: canvases and graphics as plain property holders.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5 }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public int targetDisplay { get; set; }
        public int sortingOrder { get; set; }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : Behaviour
    {
        private static Material s_default;
        public static Material defaultGraphicMaterial =>
            s_default == null ? s_default = new Material(Shader.Find("UI/Default")) : s_default;
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public Material material { get; set; }
    }

    public sealed class Image : Graphic { }

    public sealed class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public sealed class Text : Graphic
    {
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public string text { get; set; } = "";
    }
}
