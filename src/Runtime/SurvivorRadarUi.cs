/*
 * Draws up to eight markers for the survivors passed in, on its own overlay canvas that survives
 * scene loads. Update builds the canvas and marker pool once and then picks a camera. It projects
 * each survivor's Center to the screen and fills the markers in order with the name and the
 * distance from the hunter, then hides the unused markers. Targets that are behind the camera or
 * near an edge are pinned to an inset rectangle 80 px inside the screen edge and drawn smaller and
 * in orange.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PeakMode.Runtime
{
    /// <summary>
    /// 屠夫的游侠标记：用游戏镜头把游侠的世界坐标投影到屏幕上，
    /// 屏幕外的游侠钉在屏幕边缘显示。
    /// UI 用 Canvas 自己画，不依赖游戏 prefab 结构。
    /// </summary>
    internal sealed class SurvivorRadarUi
    {
        /// <summary>
        /// One pooled marker: the rotated icon and the label parented under it.
        /// </summary>
        private sealed class Marker
        {
            public RectTransform Root;
            public Image Icon;
            public Text Label;
        }
        private readonly List<Marker> _markers = new List<Marker>();
        /// <summary>
        /// Survivors beyond this count get no marker in that frame.
        /// </summary>
        private const int MaxMarkers = 8;

        private Canvas _canvas;
        private bool _ready;

        private void Ensure()
        {
            if (_ready) return;
            // The flag is set before building, so the pool is created at most once, even if a
            // later step throws.
            _ready = true;

            GameObject root = new GameObject("PeakModeRadarOverlay");
            Object.DontDestroyOnLoad(root);
            _canvas = root.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay above any overlay canvas with a lower order.
            _canvas.sortingOrder = 30001;

            for (int i = 0; i < MaxMarkers; i++)
            {
                GameObject go = new GameObject("RadarMarker",
                    typeof(RectTransform), typeof(Image));
                RectTransform rt = (RectTransform)go.transform;
                rt.SetParent(root.transform, false);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(18f, 18f);

                Image img = go.GetComponent<Image>();
                img.raycastTarget = false;
                img.color = new Color(1f, 0.25f, 0.2f, 0.95f);
                // 朝上的菱形
                rt.localRotation = Quaternion.Euler(0f, 0f, 45f);

                GameObject lbl = new GameObject("Label",
                    typeof(RectTransform), typeof(Text));
                RectTransform lrt = (RectTransform)lbl.transform;
                lrt.SetParent(go.transform, false);
                lrt.pivot = new Vector2(0.5f, 1f);
                // The label turns back against the icon's 45 degrees, and its offset is given in the
                // icon's turned frame, so the text stands upright 16 px below the icon.
                lrt.localRotation = Quaternion.Euler(0f, 0f, -45f);
                lrt.anchoredPosition = lrt.localRotation * new Vector2(0f, -16f);
                lrt.sizeDelta = new Vector2(240f, 20f);

                Text text = lbl.GetComponent<Text>();
                text.raycastTarget = false;
                text.alignment = TextAnchor.UpperCenter;
                text.fontSize = 15;
                text.color = new Color(0.45f, 0.04f, 0.04f, 1f);
                text.font = UiFont.Get(16);
                text.fontStyle = FontStyle.Bold;
                text.horizontalOverflow = HorizontalWrapMode.Overflow;
                text.verticalOverflow = VerticalWrapMode.Overflow;

                Outline outline = lbl.AddComponent<Outline>();
                outline.effectColor = new Color(1f, 1f, 1f, 0.92f);
                outline.effectDistance = new Vector2(1.6f, -1.6f);
                // Markers start hidden; Update activates only as many as it needs.
                go.SetActive(false);
                _markers.Add(new Marker { Root = rt, Icon = img, Label = text });
            }
        }

        /// <summary>
        /// Prefers a Camera on the MainCamera object or its children, inactive ones included, and
        /// falls back to Camera.main, which may be null.
        /// </summary>
        private static Camera ResolveCamera()
        {
            MainCamera mc = MainCamera.instance;
            if (mc != null)
            {
                Camera cam = mc.GetComponent<Camera>();
                if (cam == null) cam = mc.GetComponentInChildren<Camera>(true);
                if (cam != null) return cam;
            }
            return Camera.main;
        }

        // 背后/屏幕边缘的目标：钉在屏幕边缘上。
        private static Vector2 ProjectToScreen(Camera cam, Vector3 world,
            out bool offscreen)
        {
            Vector3 p = cam.WorldToScreenPoint(world);
            // A point behind the camera (z <= 0) or within 80 px of any edge counts as off screen
            // and takes the edge-pinning path.
            bool visible = p.z > 0f && p.x >= 80f && p.x <= Screen.width - 80f
                && p.y >= 80f && p.y <= Screen.height - 80f;
            if (visible)
            {
                offscreen = false;
                return new Vector2(p.x, p.y);
            }

            // 在摄像机空间里的方向 -> 从屏幕中心往外投
            Vector3 local = cam.transform.InverseTransformPoint(world);
            float ox = local.x;
            float oy = local.y;
            // A target with no horizontal or vertical offset in camera space goes to the bottom
            // edge when behind the camera, otherwise to the top.
            if (Mathf.Abs(ox) < 0.0001f && Mathf.Abs(oy) < 0.0001f)
                oy = local.z < 0f ? -1f : 1f;   // 正后方

            float cx = Screen.width * 0.5f;
            float cy = Screen.height * 0.5f;
            float margin = 80f;
            // 钉到边缘
            float scaleX = (cx - margin) / Mathf.Max(Mathf.Abs(ox), 0.0001f);
            float scaleY = (cy - margin) / Mathf.Max(Mathf.Abs(oy), 0.0001f);
            // The smaller scale reaches the nearer edge first. On a 1920x1080 screen, cx is 960
            // and cy is 540. An offset of (2, 1) gives scaleX 880/2 = 440 and scaleY 460/1 = 460.
            // The scale is 440, and the point lands at (1840, 980), 80 px inside the right edge.
            float scale = Mathf.Min(scaleX, scaleY);

            offscreen = true;
            return new Vector2(cx + ox * scale, cy + oy * scale);
        }

        internal void Update(Character hunter, List<Character> survivors)
        {
            Ensure();
            Camera cam = ResolveCamera();
            // With no camera or no hunter, every marker is hidden, so markers from the last frame
            // do not linger.
            if (cam == null || hunter == null) { HideAll(); return; }

            int used = 0;
            // Null entries are skipped without using a slot, so the filled markers stay packed
            // from index 0.
            for (int i = 0; i < survivors.Count && used < MaxMarkers; i++)
            {
                Character s = survivors[i];
                if (s == null) continue;

                bool offscreen;
                Vector2 pos = ProjectToScreen(cam, s.Center, out offscreen);

                Marker mk = _markers[used++];
                mk.Root.gameObject.SetActive(true);
                // On a Screen Space Overlay canvas, world position is in screen pixels, so the
                // projected point is assigned directly.
                mk.Root.position = new Vector3(pos.x, pos.y, 0f);
                mk.Root.localScale = offscreen
                    ? new Vector3(0.85f, 0.85f, 1f)
                    : Vector3.one;
                // 屏幕外用橙色，屏幕内用红色；标签显示名字和距离。
                float dist = Vector3.Distance(hunter.Center, s.Center);
                mk.Icon.color = offscreen
                    ? new Color(1f, 0.55f, 0.10f, 0.95f)
                    : new Color(1f, 0.25f, 0.20f, 0.95f);
                mk.Label.text = string.Format("{0}  {1:0}m",
                    s.characterName, dist);
            }

            // Slots past those filled this frame are hidden.
            for (int i = used; i < _markers.Count; i++)
                _markers[i].Root.gameObject.SetActive(false);
        }

        internal void HideAll()
        {
            // There is nothing to hide before the pool exists, and this check keeps HideAll from
            // building the canvas itself.
            if (!_ready) return;
            for (int i = 0; i < _markers.Count; i++)
                _markers[i].Root.gameObject.SetActive(false);
        }
    }
}
