// Stand-in for TextMeshPro (TMPro): only the font asset the plug-in scans for. Not the package.
using UnityEngine;

namespace TMPro
{
    public class TMP_Asset : ScriptableObject
    {
    }

    public class TMP_FontAsset : TMP_Asset
    {
        public Font sourceFontFile { get; set; }
    }
}
