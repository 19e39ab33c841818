// Stand-in for the engine's UI pieces the callers touch: canvases and text widgets (no layout or drawing).
namespace UnityEngine
{
    public class Canvas : Behaviour { }
}

namespace UnityEngine.UI
{
    public class Graphic : UnityEngine.MonoBehaviour { public UnityEngine.Color color { get; set; } = UnityEngine.Color.white; }
    public class Text : Graphic { public string text { get; set; } = ""; }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic { public string text { get; set; } = ""; }
}
