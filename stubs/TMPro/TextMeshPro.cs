// Stand-in for TextMesh Pro (TMPro): a UI text component kept as data (text, font, layout and colour settings), its font asset and enums.
using UnityEngine;

namespace TMPro
{
    public enum TextOverflowModes { Overflow = 0 }

    /// <summary>TMP's flag values (horizontal | vertical).</summary>
    public enum TextAlignmentOptions { TopLeft = 257, BottomLeft = 1025 }

    public class TMP_FontAsset : ScriptableObject { }

    /// <summary>No text is laid out or drawn; the values are kept for whoever reads them.</summary>
    public class TextMeshProUGUI : MonoBehaviour
    {
        [SerializeField] string m_text = "";
        [SerializeField] TMP_FontAsset m_fontAsset;
        [SerializeField] Material m_sharedMaterial;
        [SerializeField] float m_fontSize = 36f, m_outlineWidth;
        [SerializeField] bool m_enableAutoSizing, m_enableWordWrapping = true, m_RaycastTarget = true;
        [SerializeField] TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        [SerializeField] TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] Color m_fontColor = new Color(1f, 1f, 1f, 1f), m_outlineColor = new Color(0f, 0f, 0f, 1f);

        public string text { get => m_text; set => m_text = value ?? ""; }
        public void SetText(string sourceText) => text = sourceText;
        public TMP_FontAsset font { get => m_fontAsset; set => m_fontAsset = value; }
        public Material fontSharedMaterial { get => m_sharedMaterial; set => m_sharedMaterial = value; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public bool enableAutoSizing { get => m_enableAutoSizing; set => m_enableAutoSizing = value; }
        public bool enableWordWrapping { get => m_enableWordWrapping; set => m_enableWordWrapping = value; }
        public TextOverflowModes overflowMode { get => m_overflowMode; set => m_overflowMode = value; }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => m_textAlignment = value; }
        public Color color { get => m_fontColor; set => m_fontColor = value; }
        /// <summary>Color32 in TMP; Color here.</summary>
        public Color outlineColor { get => m_outlineColor; set => m_outlineColor = value; }
        public float outlineWidth { get => m_outlineWidth; set => m_outlineWidth = value; }
        public bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
    }
}
