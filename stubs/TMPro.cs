// Stand-in for TextMeshPro (not served by any registry): a text box that lays its text out into
// a fixed number of characters; with Ellipsis or Truncate what does not fit is cut off.
using System.Collections.Generic;
using UnityEngine;

namespace TMPro
{
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public struct TMP_CharacterInfo
    {
        public char character;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
    }

    public class TMP_FontAsset : Object
    {
        // The characters this font can draw; null draws every character.
        public HashSet<char> characters;

        public bool HasCharacters(string text, out List<char> missingCharacters)
        {
            missingCharacters = new List<char>();
            if (characters == null) return true;
            foreach (char c in text)
                if (!char.IsWhiteSpace(c) && !characters.Contains(c) && !missingCharacters.Contains(c)) missingCharacters.Add(c);
            return missingCharacters.Count == 0;
        }
    }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public TextOverflowModes overflowMode = TextOverflowModes.Ellipsis;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public int maxVisibleCharacters = 99999;
        public int maxVisibleLines = 99999;
        // How many characters the box holds.
        public int capacity = 1000;
        public TMP_TextInfo textInfo = new TMP_TextInfo();

        public RectTransform rectTransform { get { return transform as RectTransform; } }

        /// <summary>
        /// Unlike TextMeshPro, which fits text to the rect's size and font, this stub cuts at the
        /// fixed capacity and ignores textWrappingMode and maxVisibleLines; with capacity 1000 and
        /// Ellipsis, a 1001-character text becomes its first 999 characters plus one ellipsis.
        /// </summary>
        public void ForceMeshUpdate()
        {
            string shown = text ?? "";
            if (overflowMode != TextOverflowModes.Overflow && shown.Length > capacity)
                shown = shown.Substring(0, capacity - 1) + (overflowMode == TextOverflowModes.Ellipsis ? "…" : "");
            if (shown.Length > maxVisibleCharacters) shown = shown.Substring(0, maxVisibleCharacters);
            textInfo.characterCount = shown.Length;
            textInfo.characterInfo = new TMP_CharacterInfo[shown.Length];
            for (int i = 0; i < shown.Length; i++) textInfo.characterInfo[i].character = shown[i];
        }

        public string LaidOutText()
        {
            var chars = new char[textInfo.characterCount];
            for (int i = 0; i < chars.Length; i++) chars[i] = textInfo.characterInfo[i].character;
            return new string(chars);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
