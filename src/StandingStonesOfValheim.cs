/*
 * Changes world generation so that standing-stone locations get their own spacing and stay away
 * from lava, and drives the mod's per-frame upkeep. Three Harmony patches on ZoneSystem work on
 * stone locations: one keeps a cleared radius around each placed stone, one writes the configured
 * copy count and spacing onto stone locations before generation reads them, and one marks spots
 * near lava as taken for the stones' location group. StoneUpdater's Update calls the other
 * classes' Tick methods once per frame in a fixed order. EffectKeeper uses that tick to put back a
 * missing stone effect and to refresh the Hel mark.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace StandingStonesOfValheim
{
    // The area around a stone counts as cleared, so nothing else is placed right next to it.
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.InsideClearArea))]
    static class StoneClearing
    {
        /// <summary>
        /// Horizontal radii in world units; a stone of the mountains, the ash lands or the deep
        /// north gets the larger one.
        /// </summary>
        const float Radius = 14f, BigRockRadius = 26f;
        static void Postfix(ZoneSystem __instance, Vector3 point, ref bool __result)
        {
            // A spot that is already cleared stays cleared, and without location instances there
            // is nothing to check.
            if (__result || __instance.m_locationInstances == null) return;
            Vector2i zone = ZoneSystem.GetZone(point);
            // Checks the point's own zone and its eight neighbours, because a stone near a zone
            // border can reach across it.
            for (int x = -1; x <= 1; x++) for (int z = -1; z <= 1; z++)
                {
                    ZoneSystem.LocationInstance instance;
                    if (!__instance.m_locationInstances.TryGetValue(new Vector2i(zone.x + x, zone.y + z), out instance) || instance.m_location == null) continue;
                    Stone stone = Stone.ByLocation(instance.m_location.m_prefabName);
                    if (stone == null) continue;
                    float radius = (stone.Biome & (Heightmap.Biome.Mountain | Heightmap.Biome.AshLands | Heightmap.Biome.DeepNorth)) != Heightmap.Biome.None ? BigRockRadius : Radius;
                    Vector3 p = instance.m_position;
                    // Compares squared horizontal distances (x and z only, height ignored), so no
                    // square root is needed; an offset of (10, 10) gives 200, which is outside the
                    // 14 radius (196) but inside the 26 radius (676).
                    if (new Vector2(p.x - point.x, p.z - point.z).sqrMagnitude < radius * radius) { __result = true; return; }
                }
        }
    }

    // The stone locations take their number of copies and their spacing from the config.
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.GenerateLocationsIfNeeded))]
    static class LocationSettings
    {
        /// <summary>
        /// Runs as a prefix, so the quantity and spacing are already set when generation reads
        /// them.
        /// </summary>
        static void Prefix(ZoneSystem __instance)
        {
            if (__instance.m_locations == null) return;
            foreach (ZoneSystem.ZoneLocation location in __instance.m_locations) if (location != null && Stone.ByLocation(location.m_prefabName) != null)
                {
                    location.m_quantity = Plugin.CopiesPerStone.Value;
                    location.m_minDistanceFromSimilar = Plugin.StoneSpacing.Value;
                }
        }
    }
    // Spots near lava count as taken for the stones' location group.
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.HaveLocationInRange))]
    static class LavaCheck
    {
        const string Group = "SSoV_Stones";
        static void Postfix(string group, Vector3 p, bool maxGroup, ref bool __result)
        {
            // Only the stones' own group is affected, and only when the spot is not already taken;
            // maxGroup queries pass through unchanged.
            if (__result || maxGroup || group != Group) return;
            if (NearLava(p)) __result = true;
        }
        // Checks the spot itself and two rings of points around it.
        internal static bool NearLava(Vector3 p)
        {
            if (ZoneSystem.IsLavaPreHeightmap(p, 0.05f)) return true;
            for (int ring = 1; ring <= 2; ring++) for (int i = 0; i < 12; i++)
                {
                    // The rings are staggered: ring 1 probes 7 units out at 15, 45, … 345 degrees,
                    // and ring 2 probes 14 units out at 30, 60, … 360 degrees, so 25 points are
                    // tested in all.
                    float angle = (i * 30 + ring * 15) * Mathf.Deg2Rad;
                    if (ZoneSystem.IsLavaPreHeightmap(p + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * (ring * 7f), 0.05f)) return true;
                }
            return false;
        }
    }
    internal class StoneUpdater : MonoBehaviour
    {
        void Update() { Heimdall.Tick(); DailyPower.Tick(); EffectKeeper.Tick(); AltarPanel.Tick(); ExistingWorlds.Tick(); }
    }
    // If the effect is for some reason gone while the player is still on his feet, the right stone is put back.
    internal static class EffectKeeper
    {
        /// <summary>
        /// Time of the next check; the player object last seen, so that a new player object
        /// restarts the 5-second delay.
        /// </summary>
        static float next;
        static Player seen;
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            if (player != seen) { seen = player; next = Time.time + 5f; } // A respawn will put it back the proper way, earlier.
            if (Time.time < next) return;
            // After the first check, the player is checked again every 2 seconds.
            next = Time.time + 2f;
            // Ready only turns true once Register has filled the effect hashes; before that,
            // PutBack could not find any effect.
            if (player.IsDead() || !StoneEffects.Ready) return;
            Stone stone = StoneData.Active(player);
            // Puts the effect back only when a stone is active and its effect is missing; the
            // debug line is written only if the add succeeded.
            if (stone != null && !StoneEffects.LocalHas(stone.Id) && StoneEffects.PutBack(player, stone)) Plugin.Debug("The " + stone.Id + " stone's effect was gone; put back");
            // Runs on every check, whether or not an effect was put back.
            HelMark.Refresh(player, false);
        }
    }
}
