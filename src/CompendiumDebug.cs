/*
 * Runs after the compendium shows a page. It sets the text area to overflow, so a long page can be
 * scrolled instead of cut off, and lays the text out again at once. Only when DebugLog is on and
 * the local player has a chosen stone does it log the layout facts: sent and laid-out lengths,
 * font, limits, wrapping, size, glyphs the font lacks, and the last characters laid out, followed
 * by the full text.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace StandingStonesOfValheim
{
  // A diagnosis of truncated compendium pages: the text as laid out is logged next to what was
  // sent, so whether the client got it all or not is clear from the log. Logs only when
  // DebugLog is on.
  [HarmonyPatch(typeof(TextsDialog), nameof(TextsDialog.ShowText), new System.Type[] { typeof(TextsDialog.TextInfo) })]
  static class CompendiumDebug
  {
    static void Postfix(TextsDialog __instance)
    {
      TMP_Text text = __instance.m_textArea;
      if (text == null)
      {
        return;
      }

      // If the text does not fit, the page's scrollbar must be able to move it.
      text.overflowMode = TextOverflowModes.Overflow;
      // The layout is redone now, so textInfo reflects the new overflow mode before it is read.
      text.ForceMeshUpdate();
      if (!Plugin.DebugLog.Value || Player.m_localPlayer == null || StoneData.Active(Player.m_localPlayer) == null)
      {
        return;
      }

      string sent = text.text ?? "";
      // -1 in the log means no layout information was available.
      int laidOut = text.textInfo != null ? text.textInfo.characterCount : -1;

      string missing = "";
      TMP_FontAsset font = text.font;
      if (font != null && !font.HasCharacters(sent, out List<char> absent) && absent != null)
      {
        foreach (char c in absent)
        {
          // Each character the font lacks is logged as a four-digit hex code, for example "0041"
          // for 'A'.
          missing += ((int)c).ToString("X4") + " ";
        }
      }

      string tail = "";
      if (text.textInfo != null && laidOut > 0)
      {
        // Collects up to the last 12 laid-out characters, or fewer when fewer were laid out.
        for (int i = Mathf.Max(0, laidOut - 12); i < laidOut; i++)
        {
          tail += text.textInfo.characterInfo[i].character;
        }
      }

      Plugin.Log.LogInfo("Compendium text: length " + sent.Length + ", laid out " + laidOut
        + ", font " + (font != null ? font.name : "?") + ", overflow " + text.overflowMode
        + ", max chars " + text.maxVisibleCharacters + ", max lines " + text.maxVisibleLines
        + ", wrapping " + text.textWrappingMode + ", rect " + text.rectTransform.rect.size
        + ", missing glyphs: " + (missing.Length > 0 ? missing : "none")
        + ", ends with \"" + tail.Replace("\n", "\\n") + "\"");
      Plugin.Log.LogInfo("Compendium text is: " + sent.Replace("\n", "\\n"));
    }
  }
}
