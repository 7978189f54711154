// Stand-in for Unity's UI package (UnityEngine.UI): plain components with the called members; nothing is drawn.
using System;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public float fillAmount = 1f;

        public void SetNativeSize()
        {
            if (sprite != null && transform is RectTransform rt) rt.sizeDelta = sprite.size;
        }
    }

    public class Slider : MonoBehaviour
    {
        float current;
        public float value { get => current; set => current = Math.Clamp(value, 0f, 1f); }
    }
}
