/*
 * Stand-in for TextMeshPro's UI text, which no registry serves: the text and the style fields that
 * the plug-in sets, with no rendering.
 */
using UnityEngine;

namespace TMPro
{
    public class TMP_SpriteAsset : Object
    {
    }

    public class TextMeshProUGUI : Behaviour
    {
        public string text = "";

        public bool richText;

        public Vector4 margin;

        public float fontSize = 36f;

        public Color color;

        public TMP_SpriteAsset spriteAsset;
    }
}
