// Stand-in for TextMeshPro (TMPro): a text component that holds what it would draw.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum FontStyles { Bold = 1 }

    public class TextMeshProUGUI : Graphic
    {
        public string text;
        public FontStyles fontStyle;
        public Material fontSharedMaterial;
        public Material fontMaterial;
    }
}
