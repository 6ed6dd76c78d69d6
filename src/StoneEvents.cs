/*
 * Handles what happens around finding and choosing a stone: a choose effect spawned at the
 * player's position, and, on a first find, a top-left message and a refresh of the player's known
 * recipes through a private game method looked up once by reflection.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace StandingStonesOfValheim
{
    static class StoneEvents
    {
        // Tried in order; the first one that exists is played
        private static readonly string[] ChooseEffects = new[]
        {
            "fx_GP_Activation",
            "sfx_runestone_activate",
        };

        // Private in the game: reflection, once.
        private static readonly MethodInfo updateKnown =
            AccessTools.Method(typeof(Player), "UpdateKnownRecipesList");

        internal static void PlayChooseEffect(Player player)
        {
            // Only the first name that resolves to a prefab is spawned; if none does, or ZNetScene
            // is not there yet, nothing plays.
            foreach (string name in ChooseEffects)
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                if (prefab == null) continue;
                UnityEngine.Object.Instantiate(prefab, player.transform.position, Quaternion.identity);
                break;
            }
        }

        internal static void FoundFirstTime(Player player, Stone stone, Vector3 at)
        {
            player.Message(MessageHud.MessageType.TopLeft,
                Texts.Get("ssov_found", stone.NameToken), 0, Runes.Icon(stone));
            // The lookup gives null if the game has no such method, and the refresh is then
            // skipped.
            if (updateKnown != null)
            {
                updateKnown.Invoke(player, null);
            }
            Plugin.Debug(player.GetPlayerName() + " found " + stone.Id + " at " + at.ToString("F0"));
        }

    }
}
