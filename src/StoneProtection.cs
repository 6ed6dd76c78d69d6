using UnityEngine;

namespace StandingStonesOfValheim;

// A point inside a stone's ring counts as a clear area, so nothing else is placed there. Stones in the
// mountains, the ash lands and the deep north keep a wider ring.
[HarmonyLib.HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.InsideClearArea))]
internal static class StoneClearing
{
  private const float Radius = 14f;
  private const float BigRockRadius = 26f;

  private static void Postfix(ZoneSystem __instance, UnityEngine.Vector3 point, ref bool __result)
  {
    // A point that is already clear, or a world without location instances yet, needs no check.
    if (__result || __instance.m_locationInstances == null) return;
    Vector2i center = ZoneSystem.GetZone(point);
    // The point's zone and its eight neighbours are searched, because a ring can reach across a
    // zone border.
    for (int x = -1; x <= 1; x++)
      for (int z = -1; z <= 1; z++)
      {
        if (!__instance.m_locationInstances.TryGetValue(new Vector2i(center.x + x, center.y + z), out ZoneSystem.LocationInstance location) || location.m_location == null) continue;
        Stone stone = Stone.ByLocation(location.m_location.m_prefabName);
        if (stone == null) continue;
        // Any of the three biome flags on the stone gives the wider ring.
        float radius = (stone.Biome & (Heightmap.Biome.Mountain | Heightmap.Biome.AshLands | Heightmap.Biome.DeepNorth)) != 0 ? BigRockRadius : Radius;
        UnityEngine.Vector3 at = location.m_position;
        // Horizontal distance only, with height ignored. Squared distances are compared, so 26 m
        // becomes 676.
        if (new UnityEngine.Vector2(at.x - point.x, at.z - point.z).sqrMagnitude >= radius * radius) continue;
        __result = true;
        return;
      }
  }
}

// Stones are never placed at or beside lava: such a point counts as already having a stone of the group in
// range.
[HarmonyLib.HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.HaveLocationInRange))]
internal static class LavaCheck
{
  private static void Postfix(string group, UnityEngine.Vector3 p, bool maxGroup, ref bool __result)
  {
    // Only this mod's group is affected. Max-group queries are left unchanged.
    if (__result || maxGroup || group != "SSoV_Stones") return;
    if (NearLava(p)) __result = true;
  }

  internal static bool NearLava(UnityEngine.Vector3 p)
  {
    if (ZoneSystem.IsLavaPreHeightmap(p, 0.05f)) return true;
    for (int ring = 1; ring <= 2; ring++)
      for (int spot = 0; spot < 12; spot++)
      {
        // Two rings of 12 probes, 30° apart, at 7 m and 14 m. The rings are offset 15° and 30°, so
        // their probes do not line up.
        float angle = ((spot * 30f) + ring * 15f) * Mathf.Deg2Rad;
        Vector3 probe = p + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * (ring * 7f);
        if (ZoneSystem.IsLavaPreHeightmap(probe, 0.05f)) return true;
      }
    return false;
  }
}
