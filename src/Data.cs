/*
 * Keeps each character's stone state as strings in the player's m_customData and puts the stones'
 * status effects on and off the player. StoneData stores id lists as comma-separated text and ties
 * world-bound values (Hel mark, daily use days) to the world by adding an "@" and the world UID to
 * the key; older keys without that suffix are still read. StoneEffects registers one SE_Stone per
 * stone, remembers each one's stable name hash and syncs the player's effects to the active stone.
 * The effect checks used by the patches go through Has and LocalHas, which are true only for the
 * local player whose saved active stone matches and whose SEMan holds the effect. The nested
 * patches reapply effects on spawn, lengthen rested time for Bragi and slow food use for Frigg.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace StandingStonesOfValheim
{
    /// <summary>
    /// The player's active, found and bound stones, the Hel mark and the days the daily powers were last used on. The values live in the character's custom data so they travel with the character and survive relogs.
    /// </summary>
    internal static class StoneData
    {
        /// <summary>
        /// Every key starts with "SSoV_", which Reset relies on to wipe them all.
        /// </summary>
        const string ActiveKey = "SSoV_Active", FoundKey = "SSoV_Found", BoundKey = "SSoV_Bound", MarkKey = "SSoV_HelMarkUntil", DailyPrefix = "SSoV_Daily_";
        /// <summary>
        /// A missing key or a null player both give "", so callers always parse a string and never
        /// null.
        /// </summary>
        static string Get(Player player, string key)
        {
            string value;
            return player != null && player.m_customData.TryGetValue(key, out value) ? value : "";
        }
        static void Set(Player player, string key, string value)
        {
            if (player == null) return;
            // An empty value removes the key instead of storing "", so Get's "" covers both cases.
            if (string.IsNullOrEmpty(value)) player.m_customData.Remove(key);
            else player.m_customData[key] = value;
        }

        internal static Stone Active(Player player) { return Stone.Find(Get(player, ActiveKey)); }
        internal static bool IsActive(Player player, string id) { return Get(player, ActiveKey) == id; }
        internal static void SetActive(Player player, Stone stone) { Set(player, ActiveKey, stone != null ? stone.Id : ""); }

        static List<string> List(Player player, string key)
        {
            var result = new List<string>();
            // Entries that Stone.Find does not know are dropped, and duplicates keep only their
            // first position; "Thor,Eir,Thor" with both stones known gives [Thor, Eir].
            foreach (string id in Get(player, key).Split(','))
                if (Stone.Find(id) != null && !result.Contains(id)) result.Add(id);
            return result;
        }
        internal static List<string> Found(Player player) { return List(player, FoundKey); }
        internal static List<string> Bound(Player player) { return List(player, BoundKey); }
        internal static bool HasFound(Player player, string id) { return Found(player).Contains(id); }
        internal static bool HasBound(Player player, string id) { return Bound(player).Contains(id); }
        /// <summary>
        /// Returns true only on the first discovery, so callers can react once.
        /// </summary>
        internal static bool AddFound(Player player, string id)
        {
            var list = Found(player);
            if (list.Contains(id)) return false;
            list.Add(id);
            Set(player, FoundKey, string.Join(",", list.ToArray()));
            return true;
        }
        internal static void AddBound(Player player, string id)
        {
            // Adding an id that is already bound changes nothing.
            var list = Bound(player);
            if (list.Contains(id)) return;
            list.Add(id);
            Set(player, BoundKey, string.Join(",", list.ToArray()));
        }

        // World-based values: each is remembered with the id of the world it was written in, so leftovers from another world can do neither good nor harm.
        static string World()
        {
            long uid = 0;
            // If the world UID cannot be read, it stays 0 and the suffix is "@0".
            try { uid = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0; } catch (NullReferenceException) { }
            return "@" + uid.ToString(CultureInfo.InvariantCulture);
        }
        static string ThisWorld(Player player, string key, out bool legacy)
        {
            // A value counts as legacy when the world-suffixed key is empty but the bare key still
            // holds something; the bare value is then returned.
            string value = Get(player, key + World());
            legacy = value.Length == 0 && Get(player, key).Length > 0;
            return legacy ? Get(player, key) : value;
        }
        /// <summary>
        /// Clears the bare key first, so a legacy value is moved to the world-suffixed key the
        /// first time it is written.
        /// </summary>
        static void SetThisWorld(Player player, string key, string value) { Set(player, key, ""); Set(player, key + World(), value); }

        /// <summary>
        /// The Hel mark with its deadline (a <see cref="ZNet.GetTimeSeconds"/> value), or 0.
        /// </summary>
        internal static double MarkUntil(Player player)
        {
            double until;
            // A value that does not parse as a number, including a missing one, means no mark.
            if (!double.TryParse(ThisWorld(player, MarkKey, out bool legacy), NumberStyles.Float, CultureInfo.InvariantCulture, out until)) return 0;
            // A mark without a world may come from another world; it only counts if its deadline fits the time here.
            if (legacy && ZNet.instance != null && EnvMan.instance != null && until - ZNet.instance.GetTimeSeconds() > EnvMan.instance.m_dayLengthSec * 1.1) return 0;
            return until;
        }
        /// <summary>
        /// Formats with "R" (round-trip), so parsing gives back the same double; zero or a negative
        /// value clears the mark.
        /// </summary>
        internal static void SetMarkUntil(Player player, double until) { SetThisWorld(player, MarkKey, until > 0 ? until.ToString("R", CultureInfo.InvariantCulture) : ""); }

        /// <summary>
        /// The game day this daily power was last used on, or -1.
        /// </summary>
        internal static int LastDaily(Player player, string id) { return int.TryParse(ThisWorld(player, DailyPrefix + id, out _), NumberStyles.Integer, CultureInfo.InvariantCulture, out int day) ? day : -1; }
        /// <summary>
        /// Stored with the invariant culture, to match the invariant parse in LastDaily.
        /// </summary>
        internal static void SetLastDaily(Player player, string id, int day) { SetThisWorld(player, DailyPrefix + id, day.ToString(CultureInfo.InvariantCulture)); }

        internal static void Reset(Player player)
        {
            if (player == null) return;
            var keys = new List<string>();
            // Keys are collected first, because removing from the dictionary while enumerating its
            // Keys would break the enumeration.
            foreach (string key in player.m_customData.Keys) if (key.StartsWith("SSoV_", StringComparison.Ordinal)) keys.Add(key);
            foreach (string key in keys) player.m_customData.Remove(key);
        }
    }

    /// <summary>
    /// Registers the stones' status effects and puts them on and off the player.
    /// </summary>
    internal static class StoneEffects
    {
        /// <summary>
        /// Stone id mapped to the stable hash of its effect name, which is how SEMan looks the
        /// effects up; it is empty until Register runs.
        /// </summary>
        static readonly Dictionary<string, int> hashes = new Dictionary<string, int>();
        /// <summary>
        /// The private elapsed-time field of StatusEffect; RestedPatch resets it to zero.
        /// </summary>
        internal static readonly System.Reflection.FieldInfo effectTime = AccessTools.Field(typeof(StatusEffect), "m_time");

        internal static bool Ready { get { return hashes.Count > 0; } }

        internal static void Register()
        {
            foreach (Stone stone in Stone.All)
            {
                SE_Stone effect = ScriptableObject.CreateInstance<SE_Stone>();
                // The effect's object name is what gets hashed at the end of this loop, so the
                // hash and the registered effect match.
                effect.name = stone.EffectName;
                effect.StoneId = stone.Id;
                effect.m_name = "$" + stone.Key + "_god";
                effect.m_tooltip = ""; // We will build our own text.
                effect.m_icon = Runes.Icon(stone);
                effect.m_ttl = 0f;
                ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(effect, false));
                hashes[stone.Id] = StringExtensionMethods.GetStableHashCode(stone.EffectName);
            }
            Powers.RegisterEffects();
            Plugin.Debug("Registered " + hashes.Count + " stone effects");
        }

        /// <summary>
        /// Puts the effect of the given player's active stone on and every other one off.
        /// </summary>
        internal static void Apply(Player player)
        {
            if (player == null) return;
            SEMan seMan = player.GetSEMan();
            Stone active = StoneData.Active(player);
            foreach (Stone stone in Stone.All)
            {
                int hash;
                if (!hashes.TryGetValue(stone.Id, out hash)) continue;
                // A reference comparison: only the exact Stone object returned for the saved
                // active id counts.
                bool shouldHave = stone == active;
                bool have = seMan.HaveStatusEffect(hash);
                // Effects are added or removed only on a mismatch, so repeated calls leave correct
                // effects untouched; with no active stone, every stone effect is removed.
                if (have && !shouldHave) seMan.RemoveStatusEffect(hash, true);
                else if (!have && shouldHave) seMan.AddStatusEffect(hash);
            }
            Powers.OnStoneChanged(player);
        }

        /// <summary>
        /// Puts back the effect of the given stone if it is unexpectedly gone.
        /// </summary>
        internal static bool PutBack(Player player, Stone stone)
        {
            int hash;
            // True only if the stone's hash is known and AddStatusEffect returns an effect.
            return hashes.TryGetValue(stone.Id, out hash) && player.GetSEMan().AddStatusEffect(hash) != null;
        }

        /// <summary>
        /// Whether the given stone's effect is on for us, as the player wants it to be.
        /// </summary>
        internal static bool LocalHas(string id)
        {
            Player player = Player.m_localPlayer;
            int hash;
            // All three must hold: the saved data names this stone, its effect is registered, and
            // SEMan holds it. An effect left on without the stone being active does not count.
            return player != null && StoneData.IsActive(player, id) && hashes.TryGetValue(id, out hash) && player.GetSEMan().HaveStatusEffect(hash);
        }

        internal static bool Has(Character character, string id)
        {
            Player player = character as Player;
            // Any character other than the local player gives false, so the patches below never
            // act for remote players.
            return player != null && player == Player.m_localPlayer && LocalHas(id);
        }

        /// <summary>
        /// When the local player spawns, his stone's effect is brought as it should be.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        static class SpawnPatch
        {
            static void Postfix(Player __instance)
            {
                // Other players' spawns are ignored, because the effects are only kept on the
                // local client.
                if (__instance != Player.m_localPlayer) return;
                StoneEffects.Apply(__instance);
                HelMark.Refresh(__instance, true);
            }
        }

        /// <summary>
        /// Bragi: a longer rested time.
        /// </summary>
        [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.UpdateTTL))]
        static class RestedPatch
        {
            static void Postfix(SE_Rested __instance)
            {
                Player player = __instance.m_character as Player;
                if (player == null || !StoneEffects.Has(player, "Bragi")) return;
                // Example: with a base of 480, comfort level 5, 60 per level and P(0) = 0.5, the
                // result is (480 + 4 × 60) × 1.5 = 1080 seconds.
                float ttl = (__instance.m_baseTTL + (player.GetComfortLevel() - 1) * __instance.m_TTLPerComfortLevel) * (1f + Stone.Find("Bragi").P(0));
                // Only lengthens the effect; setting the TTL and zeroing the elapsed time makes
                // the remaining time equal the new TTL.
                if (ttl > __instance.GetRemaningTime()) { __instance.m_ttl = ttl; StoneEffects.effectTime.SetValue(__instance, 0f); }
            }
        }

        /// <summary>
        /// Frigg: food lasts longer. Game.m_foodRate is static, so it is restored right after the update.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.UpdateFood))]
        static class FoodPatch
        {
            static void Prefix(Player __instance, out float __state)
            {
                // The original rate is saved in __state before any change, because the field is
                // shared game-wide.
                __state = Game.m_foodRate;
                // Dividing the rate stretches food time; with P(0) = 0.25 food drains at 1/1.25 =
                // 0.8 of the normal rate.
                if (StoneEffects.Has(__instance, "Frigg")) Game.m_foodRate /= 1f + Stone.Find("Frigg").P(0);
            }
            /// <summary>
            /// Restores the rate after every call, whether or not Frigg changed it.
            /// </summary>
            static void Postfix(float __state) { Game.m_foodRate = __state; }
        }
    }
}
