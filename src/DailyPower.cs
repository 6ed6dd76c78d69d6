/*
 * Reads the daily-power hotkey every frame and calls Powers.CallDaily when the shortcut goes down.
 * The press is ignored if an Alt key is held that the shortcut does not include, if the altar
 * panel is open, if the player is dead, or if the player is not taking input.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace StandingStonesOfValheim
{
    /// <summary>
    /// The key of the daily power, taken only while the player takes input and the altar panel is closed.
    /// </summary>
    internal static class DailyPower
    {
        /// <summary>
        /// Found by reflection; if it is null, the input check is skipped.
        /// </summary>
        static readonly System.Reflection.MethodInfo takeInput = AccessTools.Method(typeof(Player), nameof(Player.TakeInput));

        internal static string KeyText() { return Plugin.DailyKey.Value.ToString(); }

        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null || !Pressed(Plugin.DailyKey.Value)) return;
            // An Alt or AltGr held down that is not part of the shortcut means the press was meant for something else.
            bool usesAlt = false;
            // Notes whether the configured shortcut itself includes an Alt key, in which case a
            // held Alt is expected.
            foreach (KeyCode modifier in Plugin.DailyKey.Value.Modifiers) if (modifier == KeyCode.LeftAlt || modifier == KeyCode.RightAlt || modifier == KeyCode.AltGr) usesAlt = true;
            if (!usesAlt && (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) || Input.GetKey(KeyCode.AltGr))) return;
            if (AltarPanel.IsOpen || player.IsDead() || takeInput != null && !(bool)takeInput.Invoke(player, null)) return;
            Powers.CallDaily(player);
        }

        /// <summary>
        /// True on the frame the main key goes down while every configured modifier is held; a
        /// shortcut with no main key never fires.
        /// </summary>
        static bool Pressed(KeyboardShortcut shortcut) { return shortcut.MainKey != KeyCode.None && Input.GetKeyDown(shortcut.MainKey) && Array.TrueForAll(shortcut.Modifiers.ToArray(), delegate (KeyCode key) { return Input.GetKey(key); }); }
    }
}
