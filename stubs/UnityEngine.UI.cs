// Stand-in for Unity's UnityEngine.SceneManagement, UnityEngine.EventSystems and UnityEngine.UI (uGUI):
// plain components that hold their values; nothing is laid out or drawn. Not the engine.
using UnityEngine.EventSystems;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly string _name;
        private readonly bool _loaded;

        internal Scene(string name, bool loaded)
        {
            _name = name;
            _loaded = loaded;
        }

        public string name { get { return _name ?? ""; } }
        public bool isLoaded { get { return _loaded; } }
        public bool IsValid() { return _name != null; }
    }

    // The active scene is whatever the host (or the game) last loaded; loading destroys nothing.
    public static class SceneManager
    {
        private static Scene _active;

        public static Scene GetActiveScene()
        {
            return _active;
        }

        public static void LoadScene(string sceneName)
        {
            // The new scene is active as soon as this returns. In Unity, LoadScene finishes in the
            // next frame, so GetActiveScene still gives the old scene right after the call.
            _active = new Scene(sceneName, true);
        }

        internal static void ResetStandIn()
        {
            _active = default(Scene);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform { get { return transform as RectTransform; } }
    }

    public class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public class Shadow : UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class Outline : Shadow
    {
    }
}
