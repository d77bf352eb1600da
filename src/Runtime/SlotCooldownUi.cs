/*
 * Draws a cooldown indicator over one inventory slot on its own overlay canvas: a translucent
 * rounded panel that hangs from the slot's top edge and shrinks as time runs out, plus a seconds
 * label just above it. The UI objects are built lazily on the first Show or Hide and survive scene
 * loads, and one generated sprite is shared by all instances. Callers pass the slot's
 * RectTransform with the remaining and total times to Show, and call Hide to clear it.
 */
using Photon.Pun;
using PeakMode.Core;
using System;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;

namespace PeakMode.Runtime
{
    /// <summary>
    /// 物品栏冷却遮罩：遮罩高度随剩余时间减少，并在槽位上方显示剩余秒数。
    /// </summary>
    internal sealed class SlotCooldownUi
    {
        // 程序绘制的圆角 alpha 精灵，带九宫格边框。
        static Sprite _roundedSprite;
        /// <summary>
        /// Builds a 48 by 48 white texture whose alpha forms a rounded square: each pixel is
        /// clamped into the inner square 14 pixels from every edge and stays opaque only within 14
        /// pixels of that point. Corner pixel (0,0) is about 19.8 away and transparent, while
        /// (24,24) is its own clamped point and opaque. The 14-pixel nine-slice border keeps
        /// corners from stretching.
        /// </summary>
        static Sprite GetRoundedSprite()
        {
            if (_roundedSprite != null) return _roundedSprite;
            const int N = 48, Rad = 14;
            var tex = new Texture2D(N, N, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            var px = new Color32[N * N];
            for (int y = 0; y < N; y++)
            {
                for (int x = 0; x < N; x++)
                {
                    float cx = Mathf.Clamp(x, Rad, N - 1 - Rad);
                    float cy = Mathf.Clamp(y, Rad, N - 1 - Rad);
                    float dx = x - cx, dy = y - cy;
                    bool inside = dx * dx + dy * dy <= Rad * Rad;
                    var b = inside ? (byte)255 : (byte)0;
                    px[y * N + x] = new Color32(255, 255, 255, b);
                }
            }
            tex.SetPixels32(px);
            // The CPU copy of the pixels is released after upload, so the texture cannot be read
            // back later.
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            _roundedSprite = Sprite.Create(tex, new Rect(0, 0, N, N),
                new Vector2(0.5f, 0.5f), 100, 0, SpriteMeshType.FullRect,
                new Vector4(Rad, Rad, Rad, Rad));
            _roundedSprite.hideFlags = HideFlags.HideAndDontSave;
            return _roundedSprite;
        }

        private Canvas _canvas;
        private RectTransform _mask;
        private Image _maskImage;
        private Text _text;
        private bool _ready;

        private void Ensure()
        {
            // The flag is set before building so the Hide call at the end re-enters Ensure and
            // returns at once instead of recursing.
            if (_ready) return;
            _ready = true;

            var canvasGo = new GameObject("PeakModeSlotOverlay");
            UnityEngine.Object.DontDestroyOnLoad(canvasGo);
            _canvas = canvasGo.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order puts this overlay above canvases with lower orders.
            _canvas.sortingOrder = 30000;

            // 遮罩：覆盖物品格的圆角半透明面。
            var maskGo = new GameObject("CooldownMask", typeof(RectTransform), typeof(Image));
            _mask = (RectTransform)maskGo.transform;
            _mask.SetParent(canvasGo.transform, false);
            // With a top-left pivot, changing only the height keeps the top edge fixed and moves
            // the bottom edge up.
            _mask.pivot = new Vector2(0f, 1f);
            _maskImage = maskGo.GetComponent<Image>();
            _maskImage.raycastTarget = false;
            _maskImage.sprite = GetRoundedSprite();
            _maskImage.type = Image.Type.Sliced;
            _maskImage.color = new Color(1f, 1f, 1f, 0.55f);

            // 秒数文本。
            var textGo = new GameObject("CooldownText", typeof(RectTransform), typeof(Text));
            var textRt = (RectTransform)textGo.transform;
            textRt.SetParent(canvasGo.transform, false);
            textRt.pivot = new Vector2(0f, 1f);
            _text = textGo.GetComponent<Text>();
            _text.raycastTarget = false;
            _text.alignment = TextAnchor.MiddleCenter;
            _text.fontSize = 26;
            // 深色文本 + 白色描边。
            _text.color = new Color(0.12f, 0.11f, 0.10f, 1f);
            _text.font = UiFont.Get(16);
            _text.fontStyle = FontStyle.Bold;
            _text.horizontalOverflow = HorizontalWrapMode.Overflow;
            _text.verticalOverflow = VerticalWrapMode.Overflow;
            var outline = textGo.AddComponent<Outline>();
            outline.effectColor = new Color(1f, 1f, 1f, 0.92f);
            outline.effectDistance = new UnityEngine.Vector2(1.6f, -1.6f);

            Hide();
        }

        internal void Show(RectTransform slot, float remaining, float total)
        {
            Ensure();
            if (slot == null) { Hide(); return; }

            // 槽角 bottom-left(0) top-right(2)。
            Vector3[] corners = new Vector3[4];
            // The slot's world corners are used directly as positions on this overlay canvas.
            slot.GetWorldCorners(corners);
            Vector3 bl = corners[0], tr = corners[2];
            // Total is floored at 0.01 so a zero total cannot divide by zero. With 3 s left of 6
            // and an 80-unit slot, frac is 0.5, the mask is 40 high and its alpha is 0.36 + 0.24 ×
            // 0.5 = 0.48.
            float frac = Mathf.Clamp01(remaining / Mathf.Max(0.01f, total));
            float slotW = Mathf.Max(1f, tr.x - bl.x);
            float slotH = Mathf.Max(1f, tr.y - bl.y);

            // 遮罩贴槽顶，高度按剩余比例缩短。
            _mask.gameObject.SetActive(true);
            _mask.position = new Vector3(bl.x, tr.y, 0f);
            _mask.sizeDelta = new Vector2(slotW, Mathf.Max(1f, slotH * frac));
            var maskColor = _maskImage.color;
            maskColor.a = 0.36f + 0.24f * frac;
            _maskImage.color = maskColor;

            _text.gameObject.SetActive(true);
            _text.text = remaining.ToString("0.0") + "s";
            var tRt = (RectTransform)_text.transform;
            tRt.pivot = new Vector2(0f, 0f);
            // A bottom-left pivot with a 6-unit offset puts the label just above the slot, at
            // least 40 wide so narrow slots still fit the text.
            tRt.position = new Vector3(bl.x, tr.y + 6f, 0f);
            tRt.sizeDelta = new Vector2(Mathf.Max(40f, slotW), 32f);
        }

        internal void Hide()
        {
            // Builds the objects if needed, so Hide works before any Show.
            Ensure();
            _mask.gameObject.SetActive(false);
            _text.gameObject.SetActive(false);
        }
    }
}
