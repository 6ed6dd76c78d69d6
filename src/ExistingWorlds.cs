/*
 * Adds missing stone monuments to an already generated world, once per world, as a server-side
 * coroutine. Tick waits until the world's locations have been ready for ten seconds, while RunNow
 * starts at once; both go through Run, which steps Pass and catches its errors so a failure leaves
 * the world unmarked. Pass indexes every ZDO by zone and kind, counts the stones the world already
 * has and lists unexplored zones. It then places copies in two rows: one per stone in explored
 * land through FindExplored and Build, and the rest registered in unexplored zones through
 * FindUnexplored. Suits holds the checks both searches share, and the static why counters record
 * why spots were turned down; at the end the world gets its global key and a summary is logged and
 * told.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace StandingStonesOfValheim
{
    // Adds the stones to worlds whose locations were generated before the mod. The result is a world marker: the pass runs once.
    internal static class ExistingWorlds
    {
        /// <summary>
        /// Global key set on the world once a pass finishes without the world being left; Tick
        /// skips worlds that have it, and RunNow ignores it.
        /// </summary>
        internal const string DoneKey = "standingstones_existing_v1";

        /// <summary>
        /// Spots with any building ZDO within this many units, measured flat on x and z, are turned
        /// down in explored land.
        /// </summary>
        private const float BuildingDistance = 50f;
        /// <summary>
        /// Radius around a newly built stone in which trees and rocks are destroyed.
        /// </summary>
        private const float RingClear = 5f;
        /// <summary>
        /// Radius in which nature ZDOs are counted to score an explored spot; fewer is better.
        /// </summary>
        private const float NaturalScoreRadius = 12f;
        /// <summary>
        /// Largest height difference allowed among the centre and the 16 slope samples around a
        /// spot.
        /// </summary>
        private const float MaxSlope = 2.5f;

        /// <summary>
        /// True once this session has decided about the automatic pass; it is reset only when
        /// ZNet.instance is gone, so Tick doesn't retry a failed pass until the world is left and
        /// loaded again.
        /// </summary>
        private static bool started;
        /// <summary>
        /// True while a Run coroutine is active; keeps Tick and RunNow from starting a second pass.
        /// </summary>
        private static bool running;
        /// <summary>
        /// Time at which all ready conditions were first seen holding together, or -1 while they
        /// don't hold.
        /// </summary>
        private static float readySince = -1f;

        /// <summary>
        /// Private game members reached by reflection; each is null when the game has no member of
        /// that name, which GameMatches checks before any use.
        /// </summary>
        private static readonly MethodInfo registerLocation = AccessTools.Method(typeof(ZoneSystem), "RegisterLocation");
        private static readonly MethodInfo spawnLocation = AccessTools.Method(typeof(ZoneSystem), "SpawnLocation");
        private static readonly FieldInfo generatedZones = AccessTools.Field(typeof(ZoneSystem), "m_generatedZones");
        private static readonly FieldInfo objectsByID = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");

        /// <summary>
        /// True only if all four members were found and both methods take exactly the parameter
        /// types this class passes to Invoke, in that order.
        /// </summary>
        private static bool GameMatches()
        {
            if (generatedZones == null || objectsByID == null || registerLocation == null || spawnLocation == null) { return false; }
            return Matches(registerLocation, typeof(ZoneSystem.ZoneLocation), typeof(Vector3), typeof(bool))
                && Matches(spawnLocation, typeof(ZoneSystem.ZoneLocation), typeof(int), typeof(Vector3), typeof(Quaternion), typeof(ZoneSystem.SpawnMode), typeof(List<GameObject>), typeof(bool));
        }

        /// <summary>
        /// Compares the parameter count first, then each declared parameter type by exact equality,
        /// so a derived or otherwise different type fails.
        /// </summary>
        private static bool Matches(MethodInfo method, params Type[] types)
        {
            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length != types.Length) { return false; }
            for (int i = 0; i < types.Length; i++)
            {
                if (parameters[i].ParameterType != types[i]) { return false; }
            }
            return true;
        }

        // Waits until this world's own locations are there and have been for ten seconds, then runs the pass once.
        internal static void Tick()
        {
            // Leaving the world clears both flags, so the next world loaded gets its own check.
            if (ZNet.instance == null) { started = false; readySince = -1f; return; }
            if (started || !Plugin.PlaceInExistingWorlds.Value) { return; }
            ZoneSystem zones = ZoneSystem.instance;
            // Any missing piece resets the ten-second wait, so it only counts time during which
            // everything stayed ready.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || zones == null || ZNetScene.instance == null || ZDOMan.instance == null || WorldGenerator.instance == null || !zones.LocationsGenerated)
            {
                readySince = -1f;
                return;
            }
            if (readySince < 0f) { readySince = Time.time; }
            // A pass started by RunNow holds this off; started stays false, so Tick tries again
            // after that pass ends.
            if (Time.time - readySince < 10f || running) { return; }
            // Set before the key check, so the key is read once per session and the pass can't be
            // queued twice.
            started = true;
            if (zones.GetGlobalKey(DoneKey))
            {
                Plugin.Debug("Stones in existing worlds: this world already had its pass.");
                return;
            }
            Plugin.Instance.StartCoroutine(Run(null));
        }

        /// <summary>
        /// Starts a pass on request without the ready wait, the setting, the server check or the
        /// world's key; only an active pass stops it. Messages go to tell.
        /// </summary>
        internal static void RunNow(Action<string> tell)
        {
            if (running) { tell("Stones in existing worlds: already looking; the result follows when it's done."); return; }
            Plugin.Instance.StartCoroutine(Run(tell));
        }

        /// <summary>
        /// Categories a prefab can fall in for this pass; only Building, Natural, BigRock and
        /// Terrain are indexed.
        /// </summary>
        private enum Thing { Other, Building, Natural, BigRock, Terrain }

        /// <summary>
        /// Cache from prefab hash to category, kept for the life of the process and shared across
        /// worlds.
        /// </summary>
        private static readonly Dictionary<int, Thing> kinds = new Dictionary<int, Thing>();

        // What the prefab is, looked up once. "Other" (creatures, items, ships, containers) stays free.
        private static Thing KindOf(int prefabHash)
        {
            Thing kind;
            if (kinds.TryGetValue(prefabHash, out kind)) { return kind; }
            kind = Thing.Other;
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabHash);
            if (prefab != null)
            {
                // The branch order decides mixed prefabs: a piece counts as a building whatever
                // else it carries, and a prefab with both Character and Destructible stays Other
                // because that test comes before the rock and nature tests.
                if (prefab.GetComponent<Piece>() != null || prefab.GetComponent<TombStone>() != null) { kind = Thing.Building; }
                else if (prefab.GetComponent<TerrainComp>() != null) { kind = Thing.Terrain; }
                else if (prefab.GetComponent<Character>() != null || prefab.GetComponent<ItemDrop>() != null || prefab.GetComponent<Container>() != null || prefab.GetComponent<TombStone>() != null || prefab.GetComponent<Ship>() != null || prefab.GetComponent<RuneStone>() != null || prefab.GetComponent<Vegvisir>() != null || prefab.GetComponent<LocationProxy>() != null) { kind = Thing.Other; }
                else if (prefab.GetComponent<MineRock5>() != null || prefab.GetComponent<MineRock>() != null) { kind = Thing.BigRock; }
                else if (prefab.GetComponent<TreeBase>() != null || prefab.GetComponent<TreeLog>() != null || prefab.GetComponent<Destructible>() != null || prefab.GetComponent<Pickable>() != null) { kind = Thing.Natural; }
            }
            // Unknown hashes are cached as Other too, so a missing prefab is looked up only once.
            kinds[prefabHash] = kind;
            return kind;
        }

        // Every ZDO of the world sorted by zone and by what it is: buildings, nature, and terraformed ground.
        private class Index
        {
            /// <summary>
            /// Keyed by the zone of each ZDO's position; Nature holds both Natural and BigRock
            /// ZDOs.
            /// </summary>
            internal readonly Dictionary<Vector2i, List<ZDO>> Buildings = new Dictionary<Vector2i, List<ZDO>>();
            internal readonly Dictionary<Vector2i, List<ZDO>> Nature = new Dictionary<Vector2i, List<ZDO>>();
            /// <summary>
            /// Only whether a zone holds terrain edits is kept, not the edits themselves.
            /// </summary>
            internal readonly HashSet<Vector2i> Terraformed = new HashSet<Vector2i>();
        }

        /// <summary>
        /// Reads ZDOMan's object table by reflection and sorts each ZDO once, leaving out Other
        /// ZDOs. If the field can't be read, the index is empty and no spot is turned down for
        /// buildings, nature or terraforming.
        /// </summary>
        private static Index BuildIndex()
        {
            Index index = new Index();
            IDictionary objects = objectsByID != null ? objectsByID.GetValue(ZDOMan.instance) as IDictionary : null;
            if (objects == null) { return index; }
            foreach (object value in objects.Values)
            {
                ZDO zdo = value as ZDO;
                if (zdo == null) { continue; }
                Thing kind = KindOf(zdo.GetPrefab());
                if (kind == Thing.Other) { continue; }
                Vector2i zone = ZoneSystem.GetZone(zdo.GetPosition());
                if (kind == Thing.Terrain) { index.Terraformed.Add(zone); continue; }
                Dictionary<Vector2i, List<ZDO>> map = kind == Thing.Building ? index.Buildings : index.Nature;
                List<ZDO> list;
                if (!map.TryGetValue(zone, out list)) { map[zone] = list = new List<ZDO>(); }
                list.Add(zdo);
            }
            return index;
        }

        /// <summary>
        /// Steps Pass by hand because C# doesn't allow yield return inside a try block that has a
        /// catch clause; each MoveNext is caught and the error logged and told, and the world stays
        /// unmarked since SetGlobalKey comes last in Pass.
        /// </summary>
        private static IEnumerator Run(Action<string> tell)
        {
            running = true;
            try
            {
                IEnumerator pass = Pass(tell);
                while (true)
                {
                    object step = null;
                    bool more = false;
                    try { more = pass.MoveNext(); if (more) { step = pass.Current; } }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogError("Stones in existing worlds: stopped by an error; the world isn't marked, so it's tried again next time. " + ex);
                        if (tell != null) { tell("Stones in existing worlds: stopped by an error (see the log)."); }
                    }
                    // An error leaves more false, so it ends the loop the same way a finished pass
                    // does.
                    if (!more) { break; }
                    yield return step;
                }
            }
            finally { running = false; }
        }

        /// <summary>
        /// True when the world this pass started in is gone or replaced; Pass checks it after
        /// yields and then stops without setting the key.
        /// </summary>
        private static bool Left(ZoneSystem zones)
        {
            return ZoneSystem.instance != zones || ZNet.instance == null || ZDOMan.instance == null;
        }

        /// <summary>
        /// Increments a per-stone tally; an absent id reads as 0, so its first call stores 1.
        /// </summary>
        private static void Add(Dictionary<string, int> map, string id)
        {
            int value;
            map.TryGetValue(id, out value);
            map[id] = value + 1;
        }

        /// <summary>
        /// Carries FindUnexplored's result out, since an iterator method can't have out parameters.
        /// </summary>
        private class Found { internal bool Ok; internal Vector3 Spot; }

        // Every ZDO of the map within the radius of a point, looking only in the zones the radius reaches.
        private static IEnumerable<ZDO> Near(Dictionary<Vector2i, List<ZDO>> map, Vector3 p, float radius)
        {
            // Searches a square of zones around p's zone, neighbours zones out each way, with 64
            // units per zone as the divisor assumes; radius 50 gives neighbours = 1, a 3 by 3
            // block, and radius 5 or 26 also gives 1.
            Vector2i zone = ZoneSystem.GetZone(p);
            int neighbours = Mathf.CeilToInt(radius / 64f);
            for (int x = -neighbours; x <= neighbours; x++)
            {
                for (int z = -neighbours; z <= neighbours; z++)
                {
                    List<ZDO> list;
                    if (!map.TryGetValue(new Vector2i(zone.x + x, zone.y + z), out list)) { continue; }
                    foreach (ZDO zdo in list)
                    {
                        Vector3 at = zdo.GetPosition();
                        // Distance is measured on x and z only and compared squared, so no root is
                        // taken.
                        if (new Vector2(at.x - p.x, at.z - p.z).sqrMagnitude <= radius * radius) { yield return zdo; }
                    }
                }
            }
        }

        // Builds the stone there: registered and spawned like the game's own locations, then the trees and rocks in its ring are cleared.
        private static bool Build(ZoneSystem.ZoneLocation location, Stone stone, Vector3 spot, Index index, System.Random random)
        {
            ZoneSystem zones = ZoneSystem.instance;
            Vector2i key = ZoneSystem.GetZone(spot);
            try
            {
                // Registers first so the zone has an instance for this location, then spawns it
                // fully at once. The heading is one of 16 steps of 22.5 degrees, e.g. Next(16) = 3
                // gives 67.5, and the spawn takes its own seed from the shared random.
                registerLocation.Invoke(zones, new object[] { location, spot, true });
                Quaternion rotation = Quaternion.Euler(0f, random.Next(16) * 22.5f, 0f);
                spawnLocation.Invoke(zones, new object[] { location, random.Next(), spot, rotation, ZoneSystem.SpawnMode.Full, new List<GameObject>(), false });
            }
            catch (Exception ex)
            {
                ZoneSystem.LocationInstance mine;
                // Rolls back the registration only when the zone's instance is this location, so a
                // different instance already in that zone stays.
                if (zones.m_locationInstances.TryGetValue(key, out mine) && mine.m_location == location)
                {
                    zones.m_locationInstances.Remove(key);
                }
                Plugin.Log.LogError("Stones in existing worlds: the game refused to build " + stone.Id + "; stopping. " + ex);
                // False makes Pass stop the whole pass without marking the world.
                return false;
            }
            int cleared = 0;
            // The candidates come from the index built at the start of the pass, so ZDOs destroyed
            // since then are passed over by the IsValid check.
            foreach (ZDO zdo in new List<ZDO>(Near(index.Nature, spot, RingClear)))
            {
                if (!zdo.IsValid()) { continue; }
                Thing kind = KindOf(zdo.GetPrefab());
                if (kind != Thing.Natural && kind != Thing.BigRock) { continue; }
                Vector3 at = zdo.GetPosition();
                if (new Vector2(at.x - spot.x, at.z - spot.z).sqrMagnitude > RingClear * RingClear) { continue; }
                // Takes ownership for this session before destroying a ZDO that another peer owns.
                if (!zdo.IsOwner()) { zdo.SetOwner(ZDOMan.GetSessionID()); }
                ZDOMan.instance.DestroyZDO(zdo);
                cleared++;
            }
            Plugin.Debug("Stones in existing worlds: built " + stone.Id + " at " + spot.ToString("F0") + " in explored land (" + cleared + " trees/rocks cleared)");
            return true;
        }

        /// <summary>
        /// Reasons a spot can be turned down; Count only sizes the counter array.
        /// </summary>
        private enum Why { Building, Height, Land, NearStone, NearPlace, LandEdge, Slope, Lava, BigRock, Terraformed, Count }
        /// <summary>
        /// Counters shared by every search and reset before each copy, so WhyText describes only
        /// the latest searches.
        /// </summary>
        private static readonly int[] why = new int[(int)Why.Count];

        private static void ResetWhy() { Array.Clear(why, 0, why.Length); }

        /// <summary>
        /// Lists reasons in enum order and leaves out zeros; e.g. 2 land and 4 slope rejections
        /// give "Land 2, Slope 4".
        /// </summary>
        private static string WhyText()
        {
            List<string> parts = new List<string>();
            for (int i = 0; i < why.Length; i++) { if (why[i] > 0) { parts.Add(((Why)i).ToString() + " " + why[i]); } }
            return parts.Count > 0 ? string.Join(", ", parts.ToArray()) : "no spots looked at";
        }

        // Turns the spot down and counts why.
        private static bool No(Why reason) { why[(int)reason]++; return false; }

        /// <summary>
        /// Holds the checks shared by both searches, roughly cheapest first, returning at the first
        /// failure with its reason counted; height is the generator's ground height at p, handed
        /// back for the spot's y.
        /// </summary>
        private static bool Suits(Stone stone, Vector3 p, List<Vector3> stones, out float height)
        {
            WorldGenerator generator = WorldGenerator.instance;
            height = generator.GetHeight(p.x, p.z);
            // Height is measured above 30 units: coast stones need 0.6 to 4 above it, swamp stones
            // at least 0.1, others at least 1; e.g. ground at 35 is 5 above, which fails a coast
            // stone and passes the others.
            float above = height - 30f;
            float needAbove = stone.Coast ? 0.6f : stone.Biome == Heightmap.Biome.Swamp ? 0.1f : 1f;
            float needBelow = stone.Coast ? 4f : 1000f;
            if (above < needAbove || above > needBelow) { return No(Why.Height); }
            // The biome test is a bit mask, so a stone whose Biome holds several flags accepts any
            // of them.
            if ((generator.GetBiome(p) & stone.Biome) == Heightmap.Biome.None) { return No(Why.Land); }

            float spacing = Plugin.StoneSpacing.Value;
            foreach (Vector3 q in stones)
            {
                // Every stone already in the world or placed earlier in this pass must be at least
                // StoneSpacing away on x and z.
                if (new Vector2(q.x - p.x, q.z - p.z).sqrMagnitude < spacing * spacing) { return No(Why.NearStone); }
            }
            Vector2i zone = ZoneSystem.GetZone(p);
            for (int x = -1; x <= 1; x++)
            {
                for (int z = -1; z <= 1; z++)
                {
                    ZoneSystem.LocationInstance there;
                    if (!ZoneSystem.instance.m_locationInstances.TryGetValue(new Vector2i(zone.x + x, zone.y + z), out there) || there.m_location == null) { continue; }
                    // Any location in the spot's own zone rules it out; a neighbour zone's
                    // location does so only within its larger radius plus 20, e.g. exterior 12 and
                    // interior 0 give 32 units.
                    if (x == 0 && z == 0) { return No(Why.NearPlace); }
                    float radius = Mathf.Max(there.m_location.m_exteriorRadius, there.m_location.m_interiorRadius) + 20f;
                    if (new Vector2(there.m_position.x - p.x, there.m_position.z - p.z).sqrMagnitude < radius * radius) { return No(Why.NearPlace); }
                }
            }
            // Inland stones need their biome also 24 units away in all four axis directions, which
            // keeps them off biome borders; coast stones skip this.
            if (!stone.Coast)
            {
                for (int i = 0; i < 4; i++)
                {
                    float angle = i * Mathf.PI / 2f;
                    if ((generator.GetBiome(p + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * 24f) & stone.Biome) == Heightmap.Biome.None) { return No(Why.LandEdge); }
                }
            }
            float low = height;
            float high = height;
            // Eight samples 6 units out, then eight 12 units out turned a further 22.5 degrees;
            // the spread of all heights so far, centre included, is checked after each sample, so
            // a steep spot fails early.
            for (int ring = 1; ring <= 2; ring++)
            {
                for (int a = 0; a < 8; a++)
                {
                    float angle = (a * 45f + ring * 22.5f) * Mathf.Deg2Rad;
                    float step = generator.GetHeight(p.x + Mathf.Sin(angle) * ring * 6f, p.z + Mathf.Cos(angle) * ring * 6f);
                    low = Mathf.Min(low, step);
                    high = Mathf.Max(high, step);
                    if (high - low > MaxSlope) { return No(Why.Slope); }
                }
            }
            // Lava is checked last, after the cheaper generator samples.
            if (LavaCheck.NearLava(p)) { return No(Why.Lava); }
            return true;
        }

        // Terraformed ground in the zones around the spot.
        private static bool NearTerraformed(Index index, Vector3 p)
        {
            // Probes p's zone and eight points 16 units away along the axes and diagonals; a probe
            // lands in a neighbour zone only when p lies within 16 units of that edge.
            if (index.Terraformed.Count == 0) { return false; }
            const float offset = 16f;
            for (int x = -1; x <= 1; x++)
            {
                for (int z = -1; z <= 1; z++)
                {
                    if (index.Terraformed.Contains(ZoneSystem.GetZone(p + new Vector3(x * offset, 0f, z * offset)))) { return true; }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns 26 when the stone's biomes include any of those three and 14 otherwise;
        /// FindExplored uses it both to turn down big rocks and as the range of its nature scan.
        /// </summary>
        private static float BigRockRadius(Stone stone) { return (stone.Biome & (Heightmap.Biome.Mountain | Heightmap.Biome.AshLands | Heightmap.Biome.DeepNorth)) == Heightmap.Biome.None ? 14f : 26f; }

        // A spot for the stone in explored land: the explored zones of its land in a shuffled order, three random spots in each,
        // and of the spots that pass, the one with the fewest trees and rocks around it.
        private static bool FindExplored(Stone stone, HashSet<Vector2i> generated, Index index, List<Vector3> stones, System.Random random, out Vector3 spot)
        {
            // Spot stays zero when nothing passes; callers go by the return value, not the spot.
            spot = Vector3.zero;
            float best = float.MaxValue;
            // Mountains, ash lands and the deep north keep further from big rocks.
            float bigRockRadius = BigRockRadius(stone);
            // Coast stones take every explored zone; the others take only zones whose centre biome
            // matches.
            List<Vector2i> zones = new List<Vector2i>();
            foreach (Vector2i zone in generated)
            {
                if (stone.Coast || (WorldGenerator.instance.GetBiome(ZoneSystem.GetZonePos(zone)) & stone.Biome) != Heightmap.Biome.None) { zones.Add(zone); }
            }
            // Fisher-Yates shuffle with the pass's seeded random, so the order follows the world
            // seed and the draws made before.
            for (int i = zones.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                Vector2i tmp = zones[i]; zones[i] = zones[j]; zones[j] = tmp;
            }
            int spotsTried = 0;
            // Stops after 600 zones, or before starting a zone once 30 spots have passed every
            // check; the last zone can push the count to at most 32.
            for (int i = 0; i < zones.Count && i < 600 && spotsTried < 30; i++)
            {
                Vector3 zonePos = ZoneSystem.GetZonePos(zones[i]);
                for (int n = 0; n < 3; n++)
                {
                    // Random point within 24 units of the zone centre on each axis.
                    Vector3 p = zonePos + new Vector3((float)random.NextDouble() * 48f - 24f, 0f, (float)random.NextDouble() * 48f - 24f);
                    bool building = false;
                    // Any building within 50 units rules the spot out; the loop only asks whether
                    // one exists.
                    foreach (ZDO _ in Near(index.Buildings, p, BuildingDistance)) { building = true; break; }
                    if (building) { No(Why.Building); continue; }
                    if (NearTerraformed(index, p)) { No(Why.Terraformed); continue; }
                    float height;
                    if (!Suits(stone, p, stones, out height)) { continue; }
                    p.y = height;
                    float natural = 0f;
                    // One walk over nature within the big-rock radius: a big rock turns the spot
                    // down, reusing the building flag, and any other nature within 12 units adds
                    // one to the score.
                    foreach (ZDO zdo in Near(index.Nature, p, bigRockRadius))
                    {
                        if (KindOf(zdo.GetPrefab()) == Thing.BigRock) { building = true; No(Why.BigRock); break; }
                        Vector3 at = zdo.GetPosition();
                        if (new Vector2(at.x - p.x, at.z - p.z).sqrMagnitude <= NaturalScoreRadius * NaturalScoreRadius) { natural += 1f; }
                    }
                    if (building) { continue; }
                    spotsTried++;
                    // Only strictly lower scores win, so on a tie the earlier spot stays; e.g.
                    // scores 3, 0, 0 keep the first 0.
                    if (natural >= best) { continue; }
                    best = natural;
                    spot = p;
                }
            }
            // Scores are finite counts, so best stays at MaxValue only when no spot passed.
            return best < float.MaxValue;
        }

        // The pass itself: one world, then a report of the stones added and of those that still lack copies.
        private static IEnumerator Pass(Action<string> tell)
        {
            // Kept so Left can tell whether the world changed during a yield.
            ZoneSystem zones = ZoneSystem.instance;
            HashSet<Vector2i> generated = generatedZones != null && zones != null ? generatedZones.GetValue(zones) as HashSet<Vector2i> : null;
            // Both the reflected zone set and the method signatures must match before anything is
            // placed.
            if (generated == null || !GameMatches())
            {
                Plugin.Log.LogWarning("Stones in existing worlds: this version of the game isn't the one the mod knows; nothing placed.");
                if (tell != null) { tell("Stones in existing worlds: this version of the game isn't the one the mod knows; nothing placed."); }
                yield break;
            }
            Plugin.Log.LogInfo("Stones in existing worlds: looking for missing stones...");
            Index index = BuildIndex();
            // The index is built within a single frame; this yield comes after it.
            yield return null;
            if (Left(zones)) { yield break; }
            List<Vector3> stones = new List<Vector3>();
            Dictionary<string, int> count = new Dictionary<string, int>();
            // Counts copies per stone among the world's location instances and records their
            // positions for the spacing check.
            foreach (ZoneSystem.LocationInstance instance in zones.GetLocationList())
            {
                if (instance.m_location == null) { continue; }
                Stone stone = Stone.ByLocation(instance.m_location.m_prefabName);
                if (stone == null) { continue; }
                stones.Add(instance.m_position);
                int seen;
                count.TryGetValue(stone.Id, out seen);
                count[stone.Id] = seen + 1;
            }
            // Every zone nobody has been to yet, with its biome written down once.
            Dictionary<Vector2i, Heightmap.Biome> unexplored = new Dictionary<Vector2i, Heightmap.Biome>();
            int zonesLeft = 0;
            // Zones from -158 to 158 on each axis whose centre lies within 9800 units of the
            // origin, minus explored zones and zones that already hold a location.
            for (int x = -158; x <= 158; x++)
            {
                for (int z = -158; z <= 158; z++)
                {
                    Vector2i zone = new Vector2i(x, z);
                    Vector3 zonePos = ZoneSystem.GetZonePos(zone);
                    if (zonePos.magnitude > 9800f) { continue; }
                    if (generated.Contains(zone) || zones.m_locationInstances.ContainsKey(zone)) { continue; }
                    unexplored[zone] = WorldGenerator.instance.GetBiome(zonePos);
                    zonesLeft++;
                }
                // Yields every 16 columns, at x = -144, -128 and so on up to 144, 19 times in all.
                if (x % 16 == 0) { yield return null; if (Left(zones)) { yield break; } }
            }
            Plugin.Debug("Stones in existing worlds: " + zonesLeft + " unexplored zones, " + generated.Count + " explored");
            // Seeded from the world seed, so repeating the pass on the same world starts the same
            // sequence.
            System.Random random = new System.Random(WorldGenerator.instance.GetSeed() ^ 0x55A1);
            Dictionary<string, int> added = new Dictionary<string, int>();
            Dictionary<string, int> addedInExplored = new Dictionary<string, int>();
            // Two rows: first one copy of every stone in explored land, then the remaining copies, in new ground where there's room.
            for (int row = 1; row <= 2; row++)
            {
                foreach (Stone stone in Stone.All)
                {
                    ZoneSystem.ZoneLocation location = null;
                    // A stone whose prefab name has no location in the world is skipped and later
                    // shows up in the shortfall.
                    foreach (ZoneSystem.ZoneLocation item in zones.m_locations)
                    {
                        if (item != null && item.m_prefabName == stone.LocationName) { location = item; break; }
                    }
                    if (location == null) { continue; }
                    int already; count.TryGetValue(stone.Id, out already);
                    int earlier; added.TryGetValue(stone.Id, out earlier);
                    // Remaining copies: e.g. CopiesPerStone 3 with one stone already in the world
                    // and one added in row 1 leaves 1 for row 2.
                    int need = Plugin.CopiesPerStone.Value - already - earlier;
                    if (need <= 0) { continue; }
                    // Row 1 places at most one copy, even when more are needed.
                    if (row == 1) { need = 1; }
                    for (int i = 0; i < need; i++)
                    {
                        if (Left(zones)) { yield break; }
                        ResetWhy();
                        Vector3 spot = Vector3.zero;
                        bool explored = false;
                        if (row == 1)
                        {
                            // First row: explored land only.
                            if (!FindExplored(stone, generated, index, stones, random, out spot)) { Plugin.Debug("Stones in existing worlds: no spot in explored land for " + stone.Id + " (turned down: " + WhyText() + ")"); break; }
                            explored = true;
                        }
                        else
                        {
                            // Second row: new ground first, explored land when there's none.
                            Found found = new Found();
                            // FindUnexplored's yields are passed through, with the world checked
                            // after each.
                            IEnumerator place = FindUnexplored(stone, unexplored, stones, random, found);
                            while (place.MoveNext()) { yield return place.Current; if (Left(zones)) { yield break; } }
                            if (Left(zones)) { yield break; }
                            spot = found.Spot;
                            // When no unexplored zone fits, explored land is searched instead, and
                            // the why counters keep adding up across both searches.
                            if (found.Ok) { explored = false; }
                            else if (FindExplored(stone, generated, index, stones, random, out spot)) { explored = true; }
                            else { Plugin.Debug("Stones in existing worlds: no spot anywhere for another " + stone.Id + " (turned down: " + WhyText() + ")"); break; }
                        }
                        if (explored)
                        {
                            // A refused build ends the pass and leaves the world unmarked.
                            if (!Build(location, stone, spot, index, random))
                            {
                                if (tell != null) { tell("Stones in existing worlds: the game refused to build a stone; stopped (see the log)."); }
                                yield break;
                            }
                        }
                        else
                        {
                            // New ground: only registered; the game builds it when the zone is first visited.
                            registerLocation.Invoke(zones, new object[] { location, spot, false });
                            // The zone drops out of later candidate lists.
                            unexplored.Remove(ZoneSystem.GetZone(spot));
                        }
                        // The new spot counts for spacing in every later search.
                        stones.Add(spot);
                        Add(added, stone.Id);
                        if (explored) { Add(addedInExplored, stone.Id); }
                        // One frame per copy placed.
                        yield return null;
                    }
                    yield return null;
                }
            }
            // A stone's unexplored count is its added total minus the copies placed in explored
            // land.
            int totalInExplored = 0, totalUnexplored = 0;
            List<string> addedPerStone = new List<string>();
            foreach (Stone stone in Stone.All)
            {
                int many; if (!added.TryGetValue(stone.Id, out many)) { continue; }
                int inLand; addedInExplored.TryGetValue(stone.Id, out inLand);
                totalInExplored += inLand; totalUnexplored += many - inLand;
                // E.g. 3 added with 1 in explored land gives "id 3 (1 in explored land)".
                addedPerStone.Add(stone.Id + " " + many + (inLand > 0 ? " (" + inLand + " in explored land)" : ""));
            }
            // The copies the rows couldn't place, with how many of each stone the world has now.
            List<string> shortfall = new List<string>();
            foreach (Stone stone in Stone.All)
            {
                int already; count.TryGetValue(stone.Id, out already);
                int earlier; added.TryGetValue(stone.Id, out earlier);
                // A stone is short when existing plus added copies stay under CopiesPerStone; the
                // world is marked done all the same.
                if (already + earlier < Plugin.CopiesPerStone.Value) { shortfall.Add(stone.Id + " " + (already + earlier)); }
            }
            if (shortfall.Count > 0) { Plugin.Log.LogInfo("Stones in existing worlds: no good spot left for every copy of: " + string.Join(", ", shortfall.ToArray()) + " (stones now in the world)"); }
            // The key is set only while the world is still the one the pass began in.
            if (!Left(zones))
            {
                zones.SetGlobalKey(DoneKey);
                string summary = addedPerStone.Count == 0 ? (shortfall.Count == 0 ? "every god already had its stones; nothing added." : "nothing added.") : "added " + (totalInExplored + totalUnexplored) + " stones, " + totalInExplored + " in explored land and " + totalUnexplored + " where nobody has been yet: " + string.Join(", ", addedPerStone.ToArray()) + ".";
                Plugin.Log.LogInfo("Stones in existing worlds: " + summary);
                if (tell != null) { tell("Stones in existing worlds: " + summary); }
            }
        }

        // Walks the zones nobody has been to, in a shuffled order, and takes the first spot that suits the stone.
        private static IEnumerator FindUnexplored(Stone stone, Dictionary<Vector2i, Heightmap.Biome> unexplored, List<Vector3> stones, System.Random random, Found result)
        {
            // Cleared first, so a search that runs out of zones reports failure.
            result.Ok = false;
            // Coast stones also accept zones whose centre biome is ocean.
            Heightmap.Biome biome = stone.Coast ? stone.Biome | Heightmap.Biome.Ocean : stone.Biome;
            List<Vector2i> left = new List<Vector2i>();
            foreach (KeyValuePair<Vector2i, Heightmap.Biome> one in unexplored)
            {
                // Zones that gained a location since the list was made are skipped.
                if ((one.Value & biome) == Heightmap.Biome.None || ZoneSystem.instance.m_locationInstances.ContainsKey(one.Key)) { continue; }
                left.Add(one.Key);
            }
            for (int i = left.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                Vector2i tmp = left[i]; left[i] = left[j]; left[j] = tmp;
            }
            for (int i = 0; i < left.Count; i++)
            {
                Vector3 zonePos = ZoneSystem.GetZonePos(left[i]);
                // Five random tries per zone; the first spot passing Suits is taken, with no
                // scoring.
                for (int n = 0; n < 5; n++)
                {
                    Vector3 p = zonePos + new Vector3((float)random.NextDouble() * 48f - 24f, 0f, (float)random.NextDouble() * 48f - 24f);
                    float height;
                    if (!Suits(stone, p, stones, out height)) { continue; }
                    p.y = height;
                    result.Spot = p;
                    result.Ok = true;
                    yield break;
                }
                // Yields after every 150 zones walked.
                if (i % 150 == 149) { yield return null; }
            }
        }
    }
}
