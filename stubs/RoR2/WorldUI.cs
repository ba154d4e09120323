// Stand-in for the game RoR2's HUD (RoR2.UI): the buff list (BuffDisplay, BuffIcon) and the game's text component.
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

namespace RoR2.UI
{
    /// <summary>The game's text component; defaultLanguageFont is the current language's font (none in the stand-in).</summary>
    public class HGTextMeshProUGUI : TextMeshProUGUI
    {
        public static TMP_FontAsset defaultLanguageFont;
    }

    public class BuffIcon : MonoBehaviour
    {
        public BuffDef buffDef;
        public TextMeshProUGUI stackCount;
        public RectTransform rectTransform;
    }

    /// <summary>Each Update keeps one BuffIcon child per shown buff of the source, in catalog order, counts above one shown.</summary>
    public class BuffDisplay : MonoBehaviour
    {
        public const float iconSize = 24f;
        private CharacterBody source;
        private readonly List<BuffIcon> icons = new List<BuffIcon>();

        public void SetSource(CharacterBody body) { source = body; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            var wanted = new List<BuffDef>();
            var counts = new List<int>();
            if (source)
                foreach (BuffDef def in BuffCatalog.buffDefs)
                {
                    if (!def || def.isHidden) continue;
                    int count = source.GetBuffCount(def);
                    if (count <= 0) continue;
                    wanted.Add(def); counts.Add(count);
                }
            // Icons of buffs that are gone leave the list at once (hidden now, destroyed at the end of the frame).
            for (int i = icons.Count - 1; i >= 0; i--)
            {
                BuffIcon icon = icons[i];
                if (icon && wanted.Contains(icon.buffDef)) continue;
                if (icon) { icon.gameObject.SetActive(false); Destroy(icon.gameObject); }
                icons.RemoveAt(i);
            }
            var ordered = new List<BuffIcon>(wanted.Count);
            for (int i = 0; i < wanted.Count; i++)
            {
                BuffIcon icon = icons.Find(x => x.buffDef == wanted[i]);
                if (!icon) icon = CreateIcon(wanted[i]);
                string text = counts[i] > 1 ? counts[i].ToString(CultureInfo.InvariantCulture) : "";
                if (icon.stackCount.text != text) icon.stackCount.SetText(text);
                icon.rectTransform.anchoredPosition = new Vector2(i * iconSize, 0f);
                ordered.Add(icon);
            }
            icons.Clear();
            icons.AddRange(ordered);
        }

        private BuffIcon CreateIcon(BuffDef def)
        {
            var obj = new GameObject("BuffIcon", typeof(RectTransform));
            var rect = obj.GetComponent<RectTransform>();
            rect.SetParent(transform, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.zero;
            rect.sizeDelta = new Vector2(iconSize, iconSize);
            BuffIcon icon = obj.AddComponent<BuffIcon>();
            icon.buffDef = def;
            icon.rectTransform = rect;
            var countObj = new GameObject("StackCount", typeof(RectTransform));
            var countRect = countObj.GetComponent<RectTransform>();
            countRect.SetParent(rect, false);
            countRect.anchorMin = countRect.anchorMax = countRect.pivot = Vector2.zero;
            countRect.sizeDelta = new Vector2(iconSize, iconSize);
            icon.stackCount = countObj.AddComponent<HGTextMeshProUGUI>();
            return icon;
        }
    }
}
