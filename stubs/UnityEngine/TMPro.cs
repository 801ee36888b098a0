// Stand-in for the TextMeshPro package (TMPro): a text component that holds its data.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object { }

    public enum TextAlignmentOptions { TopLeft = 257, Center = 514 }

    public enum TextOverflowModes { Overflow = 0 }

    public class TextMeshProUGUI : Graphic
    {
        [SerializeField] string m_text = "";

        public string text { get { return m_text; } set { m_text = value ?? ""; } }
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping = true;
        public TextOverflowModes overflowMode;
    }
}
