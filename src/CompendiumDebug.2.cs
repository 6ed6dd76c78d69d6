using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace StandingStonesOfValheim
{
    // When the compendium shows a page while the character has a stone, log
    // details about the text: how long it is, whether the UI font has all the
    // characters, and where the laid out text ends. With DebugLog off only the
    // workaround below runs.
    //
    // It also turns overflow ellipsis off on the body and lays the text out
    // again, so that no ellipsis cuts the visible text short.
    [HarmonyPatch(typeof(TextsDialog), "ShowText", new[] { typeof(TextsDialog.TextInfo) })]
    internal static class CompendiumDebug
    {
        // Runs after every compendium page is shown, whatever the page holds.
        private static void Postfix(TextsDialog __instance)
        {
            TMP_Text body = __instance.m_textArea;
            if (body == null)
            {
                return;
            }

            // Ellipsis is turned off on every page, whether or not DebugLog is on or a stone is
            // chosen.
            body.overflowMode = TextOverflowModes.Overflow;
            // Lay the text out again with the new overflow mode.
            body.ForceMeshUpdate();

            // Logging runs only with DebugLog on and a character who has a chosen stone.
            if (!Plugin.DebugLog.Value || Player.m_localPlayer == null || StoneData.Active(Player.m_localPlayer) == null)
            {
                return;
            }

            string text = body.text ?? "";
            // -1 marks that no layout information was available.
            int laidOut = body.textInfo != null ? body.textInfo.characterCount : -1;
            string missing = "";
            TMP_FontAsset font = body.font;
            List<char> unsupported;
            // Each character the font lacks is logged as a four-digit hex code. For example, 233
            // is logged as "00E9".
            if (font != null && !font.HasCharacters(text, out unsupported) && unsupported != null)
            {
                foreach (char character in unsupported)
                {
                    missing += ((int)character).ToString("X4") + " ";
                }
            }

            string tail = "";
            if (body.textInfo != null && laidOut > 0)
            {
                // Takes up to the last 12 laid-out characters. With only 5 laid out, indices 0 to
                // 4 are used.
                for (int i = Math.Max(0, laidOut - 12); i < laidOut; i++)
                {
                    tail += body.textInfo.characterInfo[i].character;
                }
            }

            Plugin.Log.LogInfo("Compendium text: length " + text.Length +
                ", laid out " + laidOut +
                ", font " + (font != null ? font.name : "?") +
                ", overflow " + body.overflowMode +
                ", max chars " + body.maxVisibleCharacters +
                ", max lines " + body.maxVisibleLines +
                ", wrapping " + body.textWrappingMode +
                ", rect " + body.rectTransform.rect.size +
                ", missing glyphs: " + (missing.Length > 0 ? missing : "none") +
                ", ends with \"" + tail.Replace("\n", "\\n") + "\"");
            // Newlines are escaped so the whole text stays on one log line.
            Plugin.Log.LogInfo("Compendium text is: " + text.Replace("\n", "\\n"));
        }
    }
}
