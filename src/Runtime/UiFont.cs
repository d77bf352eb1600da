/*
 * Returns one shared legacy Font for Text drawn by the mode, cached in static fields. The first
 * call searches the loaded TMP font assets for a source font. If none is found, that call and any
 * later call with a different size try to create a dynamic OS font from a list of CJK family names
 * that ends with Arial. Once a font is held, later calls return it unchanged, whatever size is
 * asked for.
 */
using TMPro;
using UnityEngine;

namespace PeakMode.Runtime
{
    /// <summary>
    /// 模式自己画的 UI 文字需要能显示中文的字体。
    ///
    /// 优先用游戏已加载的 TMP 字体资产的源字体，
    /// 取不到时用系统 CJK 字体，仍取不到才用默认字体。
    /// </summary>
    internal static class UiFont
    {
        private static Font _font;
        private static bool _resolved;
        private static int _size;

        internal static Font Get(int size = 16)
        {
            // Work is done only on the first call or when the requested size differs from the last
            // one.
            if (!_resolved || size != _size)
            {
                _size = size;
                if (!_resolved)
                {
                    // The flag is set before the search, so the game-font scan and its log line
                    // run only once.
                    _resolved = true;
                    _font = TryGameFont();
                    if (_font != null)
                        PeakModePlugin.Log?.LogInfo("[ui] 使用游戏字体：" + _font.name);
                    else
                        PeakModePlugin.Log?.LogInfo("[ui] 未取到游戏字体，使用系统字体");
                }
                if (_font == null)
                {
                    try
                    {
                        _font = Font.CreateDynamicFontFromOSFont(
                            new string[] { "Microsoft YaHei UI", "Microsoft YaHei",
                                "SimHei", "SimSun", "Arial" }, size);
                    }
                    catch { _font = null; }
                }
            }
            return _font;
        }

        /// <summary>扫已加载的字体资产，优先挑名字像 CJK 字体的，否则取第一个有源字体的。</summary>
        private static Font TryGameFont()
        {
            // FindObjectsOfTypeAll also returns loaded assets that are not part of any scene.
            TMP_FontAsset[] all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            if (all == null) return null;
            // 第一遍：优先名字像 CJK 的
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < all.Length; i++)
                {
                    TMP_FontAsset f = all[i];
                    if (f == null || f.sourceFontFile == null) continue;
                    // Pass 0 accepts only names that contain one of the fragments; "sc" and "sans"
                    // are plain substrings, so they match many names.
                    if (pass == 0)
                    {
                        string n = f.name != null ? f.name.ToLowerInvariant() : "";
                        if (!(n.Contains("noto") || n.Contains("sans")
                            || n.Contains("sc") || n.Contains("peak")))
                            continue;
                    }
                    // pass==1 随意挑有 sourceFontFile 的
                    return f.sourceFontFile;
                }
            }
            // Reached when no asset has a source font file.
            return null;
        }
    }
}
