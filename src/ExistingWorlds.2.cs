/*
 * Adds the mod's stone locations to a world that was made before the mod, using private game
 * members reached through reflection. Tick is polled and, once the server's zone system has stayed
 * ready for ten seconds, starts the Run coroutine a single time per loaded world unless the
 * world's global key says the pass is done. RunNow starts Run directly and echoes the result to a
 * Terminal. Run indexes objects by zone, counts the stones already present, lists ungenerated
 * zones by biome, then in two rounds finds spots with FindExplored or FindUnexplored, both
 * filtered through Suits. The kinds cache, the why counters and Tick's two flags are static state
 * shared across calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace StandingStonesOfValheim
{
    // Puts the mod's stones into a world that existed before the mod was
    // installed. This makes one pass per world, on the server. A stone in
    // explored land is built right away, after the trees and rocks under it are
    // cleared. A stone in land nobody has reached is only registered, and the
    // game builds it when that zone is generated.
    internal static class ExistingWorlds
    {
        // One pass per world, whenever the mod runs there.
        internal const string DoneKey = "standingstones_existing_v1";

        // How close a stone in explored land may come to anything a player built.
        private const float BuildingDistance = 50f;
        /// <summary>
        /// Radius around a chosen spot in explored land inside which Natural and BigRock objects
        /// are destroyed by Build.
        /// </summary>
        private const float RingClear = 5f;
        /// <summary>
        /// Radius inside which trees and rocks count against a spot in FindExplored; it is smaller
        /// than either BigRockRadius value (14 or 26), so the Near search there covers it.
        /// </summary>
        private const float NaturalScoreRadius = 12f;
        /// <summary>
        /// Largest spread between the lowest and highest of the 17 terrain heights Suits samples
        /// before it rejects the spot as Slope.
        /// </summary>
        private const float MaxSlope = 2.5f;

        /// <summary>
        /// Private game members looked up by name; Run stops with a warning when registerLocation,
        /// spawnLocation or generatedZones is null, and BuildIndex returns an empty index when
        /// objectsByID cannot be read.
        /// </summary>
        private static readonly MethodInfo registerLocation = AccessTools.Method(typeof(ZoneSystem), "RegisterLocation");
        private static readonly MethodInfo spawnLocation = AccessTools.Method(typeof(ZoneSystem), "SpawnLocation");
        private static readonly FieldInfo generatedZones = AccessTools.Field(typeof(ZoneSystem), "m_generatedZones");
        private static readonly FieldInfo objectsByID = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");

        /// <summary>
        /// readySince is the Time.time when every readiness check first passed, or -1 while not
        /// counting; started stays true once the wait is over, so Tick does nothing more until
        /// ZNet.instance is gone.
        /// </summary>
        private static float readySince = -1f;
        private static bool started;

        internal static void Tick()
        {
            // Leaving the world resets both flags, so the next world loaded in the same game
            // session gets its own wait and key check.
            if (ZNet.instance == null)
            {
                started = false;
                readySince = -1f;
                return;
            }
            if (started) return;
            // started is not yet set here, so turning the setting on later while the same world is
            // loaded still lets the pass run.
            if (!Plugin.PlaceInExistingWorlds.Value) return;

            ZoneSystem zones = ZoneSystem.instance;
            if (ZNet.instance == null || !ZNet.instance.IsServer()
                || zones == null || ZNetScene.instance == null || ZDOMan.instance == null
                || WorldGenerator.instance == null || !zones.LocationsGenerated)
            {
                readySince = -1f;
                return;
            }
            // Ten seconds of uninterrupted readiness are needed; a single tick that fails any
            // check above sets readySince back to -1 and the wait starts over.
            if (readySince < 0f) readySince = Time.time;
            if (Time.time - readySince < 10f) return;
            started = true;

            // The key is set at the end of Run, so a world that finished a pass before only logs
            // this line.
            if (zones.GetGlobalKey(DoneKey))
            {
                Plugin.Debug("Stones in existing worlds: this world already had its pass.");
                return;
            }
            // A null context means the result goes to the log only.
            Plugin.Instance.StartCoroutine(Run(null));
        }

        internal static void RunNow(Terminal context)
        {
            // Skips the readiness wait, the config setting and the global key, so it runs even on
            // a world that already had its pass.
            Plugin.Instance.StartCoroutine(Run(context));
        }

        private enum Thing { Other, Building, Natural, BigRock }

        private enum Why { Building, Height, Land, NearStone, NearPlace, LandEdge, Slope, Lava, BigRock, Count }

        private static readonly Dictionary<int, Thing> kinds = new Dictionary<int, Thing>();

        /// <summary>
        /// Classifies a prefab by its components and caches the answer per hash, including unknown
        /// prefabs as Other. Order decides: anything with a Piece is a Building even if it also has
        /// a Container; characters, items, containers, tombstones, ships, rune stones, vegvisirs
        /// and location proxies are Other and ignored; MineRock or MineRock5 make a BigRock; trees,
        /// logs, destructibles and pickables are Natural.
        /// </summary>
        private static Thing KindOf(int prefabHash)
        {
            if (kinds.TryGetValue(prefabHash, out Thing cached)) return cached;
            Thing thing = Thing.Other;
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabHash);
            if (prefab != null)
            {
                if (prefab.GetComponent<Piece>() != null) thing = Thing.Building;
                else if (prefab.GetComponent<Character>() != null || prefab.GetComponent<ItemDrop>() != null
                    || prefab.GetComponent<Container>() != null || prefab.GetComponent<TombStone>() != null
                    || prefab.GetComponent<Ship>() != null || prefab.GetComponent<RuneStone>() != null
                    || prefab.GetComponent<Vegvisir>() != null || prefab.GetComponent<LocationProxy>() != null)
                    thing = Thing.Other;
                else if (prefab.GetComponent<MineRock5>() != null || prefab.GetComponent<MineRock>() != null) thing = Thing.BigRock;
                else if (prefab.GetComponent<TreeBase>() != null || prefab.GetComponent<TreeLog>() != null
                    || prefab.GetComponent<Destructible>() != null || prefab.GetComponent<Pickable>() != null) thing = Thing.Natural;
            }
            kinds[prefabHash] = thing;
            return thing;
        }

        // One read of what is there, by zone, so a look at one place checks
        // only the zones around it.
        private class Index
        {
            /// <summary>
            /// Buildings holds Building objects; Nature holds both Natural and BigRock objects,
            /// each list keyed by the zone of the object's position. The index is read once per
            /// Run.
            /// </summary>
            internal readonly Dictionary<Vector2i, List<ZDO>> Buildings = new Dictionary<Vector2i, List<ZDO>>();
            internal readonly Dictionary<Vector2i, List<ZDO>> Nature = new Dictionary<Vector2i, List<ZDO>>();
        }

        private static Index BuildIndex()
        {
            Index index = new Index();
            // When the object table cannot be read as a dictionary, the index stays empty: no spot
            // is blocked by buildings or big rocks and Build clears nothing.
            if (!(objectsByID?.GetValue(ZDOMan.instance) is System.Collections.IDictionary all)) return index;
            foreach (object value in all.Values)
            {
                if (!(value is ZDO zdo)) continue;
                Thing kind = KindOf(zdo.GetPrefab());
                if (kind == Thing.Other) continue;
                Dictionary<Vector2i, List<ZDO>> map = kind == Thing.Building ? index.Buildings : index.Nature;
                Vector2i zone = ZoneSystem.GetZone(zdo.GetPosition());
                if (!map.TryGetValue(zone, out List<ZDO> list)) map[zone] = list = new List<ZDO>();
                list.Add(zdo);
            }
            return index;
        }

        /// <summary>
        /// Walks a square of zones around p's zone whose half-width is radius/64 rounded up, so a
        /// radius of 5 or 50 gives 1 and a 3 by 3 block, then keeps entries whose horizontal
        /// distance is within radius; height is ignored. The result is lazy, yielded as the caller
        /// iterates.
        /// </summary>
        private static IEnumerable<ZDO> Near(Dictionary<Vector2i, List<ZDO>> map, Vector3 p, float radius)
        {
            Vector2i zone = ZoneSystem.GetZone(p);
            int neighbours = Mathf.CeilToInt(radius / 64f);
            for (int x = -neighbours; x <= neighbours; x++)
                for (int z = -neighbours; z <= neighbours; z++)
                    if (map.TryGetValue(new Vector2i(zone.x + x, zone.y + z), out List<ZDO> list))
                        foreach (ZDO entry in list)
                        {
                            Vector3 epos = entry.GetPosition();
                            if (new Vector2(epos.x - p.x, epos.z - p.z).sqrMagnitude <= radius * radius)
                                yield return entry;
                        }
        }

        /// <summary>
        /// Carries FindUnexplored's result back to Run, since an iterator method cannot have out
        /// parameters.
        /// </summary>
        private class Found
        {
            internal bool Ok;
            internal Vector3 Spot;
        }

        /// <summary>
        /// A missing id reads as 0, so the first call stores 1.
        /// </summary>
        private static void Add(Dictionary<string, int> map, string id)
        {
            map.TryGetValue(id, out int n);
            map[id] = n + 1;
        }

        // Trees and rocks around the spot have to be gone before the stone stands.
        private static void Build(ZoneSystem.ZoneLocation location, Stone stone, Vector3 spot, Index index, System.Random random)
        {
            int cleared = 0;
            // Every Natural or BigRock object within RingClear of the spot is claimed for this
            // session when another peer owns it, then destroyed.
            foreach (ZDO entry in new List<ZDO>(Near(index.Nature, spot, RingClear)))
            {
                if (!entry.IsOwner()) entry.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(entry);
                cleared++;
            }

            ZoneSystem zones = ZoneSystem.instance;
            // The location is registered, here with a final argument of true and with false for
            // unexplored spots, and then spawned at once in Full mode with its own random seed and
            // an empty object list.
            registerLocation.Invoke(zones, new object[] { location, spot, true });
            // random.Next(16) picks one of 16 headings, 0 to 337.5 degrees in steps of 22.5.
            Quaternion rotation = Quaternion.Euler(0f, random.Next(16) * 22.5f, 0f);
            spawnLocation.Invoke(zones, new object[] { location, random.Next(), spot, rotation, ZoneSystem.SpawnMode.Full, new List<GameObject>(), false });
            Plugin.Debug("Stones in existing worlds: built " + stone.Id + " at " + spot.ToString("F0")
                + " in explored land (" + cleared + " trees/rocks cleared)");
        }

        /// <summary>
        /// Rejection counts indexed by Why; Why.Count only sizes the array. Run clears them before
        /// each copy's search, so WhyText covers that search alone, including both finders in the
        /// second round.
        /// </summary>
        private static readonly int[] why = new int[(int)Why.Count];

        private static void ResetWhy()
        {
            Array.Clear(why, 0, why.Length);
        }

        private static string WhyText()
        {
            List<string> parts = new List<string>();
            for (int i = 0; i < why.Length; i++)
                if (why[i] > 0) parts.Add(((Why)i) + " " + why[i]);
            // For example a search that hit Height 12 times and Slope 3 times reads "Height 12,
            // Slope 3".
            return parts.Count == 0 ? "no spots looked at" : string.Join(", ", parts.ToArray());
        }

        /// <summary>
        /// Counts the reason and returns false, so a check can reject and record in one statement.
        /// </summary>
        private static bool No(Why reason)
        {
            why[(int)reason]++;
            return false;
        }

        /// <summary>
        /// Checks run in a fixed order and a spot is counted under the first check it fails only.
        /// height is the terrain height at p and is set even when the spot fails.
        /// </summary>
        private static bool Suits(Stone stone, Vector3 p, List<Vector3> stones, out float height)
        {
            WorldGenerator world = WorldGenerator.instance;
            height = world.GetHeight(p.x, p.z);
            // depth is height above 30. Coast stones need 0.6 to 4, swamp stones at least 0.1 and
            // all others at least 1, up to 1000; at height 30.5 only a swamp stone passes, and at
            // 31.5 both a coast and an inland stone pass.
            float depth = height - 30f;
            float minDepth = stone.Coast ? 0.6f : stone.Biome == Heightmap.Biome.Swamp ? 0.1f : 1f;
            float maxDepth = stone.Coast ? 4f : 1000f;
            if (depth < minDepth || depth > maxDepth) return No(Why.Height);

            // Passes when the biome at p shares any flag with the stone's biome mask.
            if ((world.GetBiome(p) & stone.Biome) == Heightmap.Biome.None) return No(Why.Land);
            // Horizontal distance is checked against every stone in the list, which includes those
            // added earlier in the same Run.
            float spacing = Plugin.StoneSpacing.Value;
            foreach (Vector3 s in stones)
                if (new Vector2(s.x - p.x, s.z - p.z).sqrMagnitude < spacing * spacing) return No(Why.NearStone);

            // Another location in the nine zones around it.
            Vector2i zone = ZoneSystem.GetZone(p);
            // A location in p's own zone rejects outright; one in a neighbouring zone rejects only
            // when p is within the larger of its exterior and interior radius plus 20, so 32 for a
            // radius of 12.
            for (int x = -1; x <= 1; x++)
                for (int z = -1; z <= 1; z++)
                    if (ZoneSystem.instance.m_locationInstances.TryGetValue(new Vector2i(zone.x + x, zone.y + z), out ZoneSystem.LocationInstance instance)
                        && instance.m_location != null)
                    {
                        if (x == 0 && z == 0) return No(Why.NearPlace);
                        float radius = Mathf.Max(instance.m_location.m_exteriorRadius, instance.m_location.m_interiorRadius) + 20f;
                        if (new Vector2(instance.m_position.x - p.x, instance.m_position.z - p.z).sqrMagnitude < radius * radius) return No(Why.NearPlace);
                    }

            // A stone away from the coast needs its biome on every side.
            if (!stone.Coast)
                for (int i = 0; i < 4; i++)
                {
                    // Four points 24 away from p, at 0, 90, 180 and 270 degrees.
                    float angle = i * Mathf.PI / 2f;
                    if ((world.GetBiome(p + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * 24f) & stone.Biome) == Heightmap.Biome.None)
                        return No(Why.LandEdge);
                }

            // Sixteen samples, eight at 6 and eight at 12 from p, with the rings turned 22.5
            // degrees against each other; the spread including p's own height is checked after
            // each sample, so a steep spot is rejected early.
            float lowest = height;
            float highest = height;
            for (int ring = 1; ring <= 2; ring++)
                for (int point = 0; point < 8; point++)
                {
                    float angle = (point * 45f + ring * 22.5f) * Mathf.Deg2Rad;
                    float h = world.GetHeight(p.x + Mathf.Sin(angle) * ring * 6f, p.z + Mathf.Cos(angle) * ring * 6f);
                    lowest = Mathf.Min(lowest, h);
                    highest = Mathf.Max(highest, h);
                    if (highest - lowest > MaxSlope) return No(Why.Slope);
                }

            if (LavaCheck.NearLava(p)) return No(Why.Lava);

            return true;
        }

        /// <summary>
        /// 26 when the stone's biome includes Mountain, AshLands or DeepNorth, otherwise 14.
        /// </summary>
        private static float BigRockRadius(Stone stone)
        {
            if ((stone.Biome & (Heightmap.Biome.Mountain | Heightmap.Biome.AshLands | Heightmap.Biome.DeepNorth)) == Heightmap.Biome.None)
                return 14f;
            return 26f;
        }

        // Random spots in zones the world has already generated, away from
        // anything built and from big rocks; of those that suit, the one with
        // the fewest trees and rocks near it wins.
        private static bool FindExplored(Stone stone, HashSet<Vector2i> generated, Index index, List<Vector3> stones, System.Random random, out Vector3 spot)
        {
            // Candidates are every generated zone for a coast stone, or those whose centre biome
            // matches for the others. Up to 600 shuffled zones are tried, three random points each
            // within 24 of the zone centre, stopping after 30 points pass. A passing point scores
            // the trees and rocks within NaturalScoreRadius and the lowest score wins, an earlier
            // point keeping a tie. Returns false when no point passed, leaving best at MaxValue.
            spot = Vector3.zero;
            float best = float.MaxValue;
            float rockRadius = BigRockRadius(stone);
            List<Vector2i> candidates = new List<Vector2i>();
            foreach (Vector2i zone in generated)
                if (stone.Coast || (WorldGenerator.instance.GetBiome(ZoneSystem.GetZonePos(zone)) & stone.Biome) != Heightmap.Biome.None)
                    candidates.Add(zone);

            // Fisher-Yates shuffle driven by the shared random.
            for (int i = candidates.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                Vector2i swap = candidates[i];
                candidates[i] = candidates[j];
                candidates[j] = swap;
            }

            int good = 0;
            for (int i = 0; i < candidates.Count && i < 600 && good < 30; i++)
            {
                Vector3 center = ZoneSystem.GetZonePos(candidates[i]);
                for (int tries = 0; tries < 3; tries++)
                {
                    Vector3 p = center + new Vector3((float)random.NextDouble() * 48f - 24f, 0f, (float)random.NextDouble() * 48f - 24f);
                    bool blocked = false;
                    // Any Building within BuildingDistance blocks the point; the loop stops at the
                    // first one.
                    foreach (ZDO building in Near(index.Buildings, p, BuildingDistance))
                    {
                        blocked = true;
                        break;
                    }
                    if (blocked)
                    {
                        No(Why.Building);
                        continue;
                    }
                    if (!Suits(stone, p, stones, out float height)) continue;
                    p.y = height;

                    float natural = 0f;
                    // Any big rock within rockRadius rejects the point; other entries add to the
                    // score only inside NaturalScoreRadius.
                    foreach (ZDO entry in Near(index.Nature, p, rockRadius))
                    {
                        if (KindOf(entry.GetPrefab()) == Thing.BigRock)
                        {
                            blocked = true;
                            No(Why.BigRock);
                            break;
                        }
                        Vector3 epos = entry.GetPosition();
                        if (new Vector2(epos.x - p.x, epos.z - p.z).sqrMagnitude <= NaturalScoreRadius * NaturalScoreRadius)
                            natural++;
                    }
                    if (blocked) continue;
                    // good counts every passing point, not only those that beat the best score.
                    good++;
                    if (natural < best)
                    {
                        best = natural;
                        spot = p;
                    }
                }
            }
            return best < float.MaxValue;
        }

        private static IEnumerator Run(Terminal context)
        {
            ZoneSystem zones = ZoneSystem.instance;
            // If the generated-zone set or either method cannot be found, Run returns without
            // setting the key; started keeps Tick from retrying in this session, but a later load
            // tries again.
            object generatedObject = generatedZones != null ? generatedZones.GetValue(zones) : null;
            if (!(generatedObject is HashSet<Vector2i> generated) || registerLocation == null || spawnLocation == null)
            {
                Plugin.Log.LogWarning("Stones in existing worlds: this version of the game isn't the one the mod knows; nothing placed.");
                yield break;
            }
            Plugin.Log.LogInfo("Stones in existing worlds: looking for missing stones...");

            Index index = BuildIndex();
            // Hands control back for a frame after the full index read.
            yield return null;

            List<Vector3> stones = new List<Vector3>();
            Dictionary<string, int> existing = new Dictionary<string, int>();
            // Stones already placed are found through their location prefab names; their positions
            // feed the spacing check and their count per id lowers how many more are wanted.
            foreach (ZoneSystem.LocationInstance instance in zones.GetLocationList())
            {
                if (instance.m_location == null) continue;
                Stone stone = Stone.ByLocation(instance.m_location.m_prefabName);
                if (stone == null) continue;
                stones.Add(instance.m_position);
                existing.TryGetValue(stone.Id, out int n);
                existing[stone.Id] = n + 1;
            }

            Dictionary<Vector2i, Heightmap.Biome> unexplored = new Dictionary<Vector2i, Heightmap.Biome>();
            int countedUnexplored = 0;
            // Scans a square grid of zones, skipping those whose centre is farther than 9800 from
            // the origin, that are generated, or that hold a location instance, and stores the
            // biome at each remaining centre. Yields once every 16 columns.
            for (int x = -158; x <= 158; x++)
            {
                for (int z = -158; z <= 158; z++)
                {
                    Vector2i zone = new Vector2i(x, z);
                    Vector3 zonePos = ZoneSystem.GetZonePos(zone);
                    if (zonePos.magnitude > 9800f) continue;
                    if (generated.Contains(zone) || zones.m_locationInstances.ContainsKey(zone)) continue;
                    unexplored[zone] = WorldGenerator.instance.GetBiome(zonePos);
                    countedUnexplored++;
                }
                if (x % 16 == 0) yield return null;
            }
            Plugin.Debug("Stones in existing worlds: " + countedUnexplored + " unexplored zones, " + generated.Count + " explored");

            // Seeded from the world seed, so runs on the same world start from the same sequence
            // of numbers.
            System.Random random = new System.Random(WorldGenerator.instance.GetSeed() ^ 0x55A1);
            Dictionary<string, int> placed = new Dictionary<string, int>();
            Dictionary<string, int> fresh = new Dictionary<string, int>();

            // The first pass takes one per stone where a spot is in land the
            // world has revealed.
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                // The second round places the rest up to CopiesPerStone, trying unexplored land
                // first and explored land after. A stone whose location definition is not in the
                // zone system's list is skipped in both rounds.
                foreach (Stone stone in Stone.All)
                {
                    ZoneSystem.ZoneLocation definition = null;
                    foreach (ZoneSystem.ZoneLocation location in zones.m_locations)
                        if (location != null && location.m_prefabName == stone.LocationName)
                        {
                            definition = location;
                            break;
                        }
                    if (definition == null) continue;
                    existing.TryGetValue(stone.Id, out int have);
                    placed.TryGetValue(stone.Id, out int gap);
                    // Wanted copies minus those found at the start and those placed so far; with
                    // CopiesPerStone 3 and one already present, the first round places one and the
                    // second round asks for 3 - 1 - 1 = 1.
                    int copies = Plugin.CopiesPerStone.Value - have - gap;
                    if (copies <= 0) continue;
                    // The first round takes at most one copy even when more are missing.
                    if (attempt == 1) copies = 1;
                    for (int copy = 0; copy < copies; copy++)
                    {
                        ResetWhy();
                        Vector3 spot;
                        bool revealed;
                        if (attempt == 1)
                        {
                            if (!FindExplored(stone, generated, index, stones, random, out spot))
                            {
                                Plugin.Debug("Stones in existing worlds: no spot in explored land for " + stone.Id + " (turned down: " + WhyText() + ")");
                                // Ends this stone's copies for the current round; the rest are
                                // left for the other round or stay missing.
                                break;
                            }
                            revealed = true;
                        }
                        else
                        {
                            Found found = new Found();
                            // Waits for the nested coroutine to finish before reading found.
                            yield return Plugin.Instance.StartCoroutine(FindUnexplored(stone, unexplored, stones, random, found));
                            // When found.Ok is false, spot is overwritten by FindExplored's out
                            // value.
                            spot = found.Spot;
                            if (found.Ok)
                            {
                                revealed = false;
                            }
                            else if (FindExplored(stone, generated, index, stones, random, out spot))
                            {
                                revealed = true;
                            }
                            else
                            {
                                Plugin.Debug("Stones in existing worlds: no spot anywhere for another " + stone.Id + " (turned down: " + WhyText() + ")");
                                break;
                            }
                        }

                        if (revealed)
                        {
                            Build(definition, stone, spot, index, random);
                        }
                        else
                        {
                            // Still unexplored: only registered, and the game
                            // builds it when the zone is first generated.
                            registerLocation.Invoke(zones, new object[] { definition, spot, false });
                            // Removing the zone keeps later stones in this Run from picking the
                            // same unexplored zone.
                            unexplored.Remove(ZoneSystem.GetZone(spot));
                        }
                        // Later Suits calls keep StoneSpacing from this spot too.
                        stones.Add(spot);
                        Add(placed, stone.Id);
                        if (revealed) Add(fresh, stone.Id);
                        yield return null;
                    }
                    yield return null;
                }
            }

            int inExplored = 0, elsewhere = 0;
            List<string> summary = new List<string>();
            List<string> stillShort = new List<string>();
            foreach (Stone stone in Stone.All)
            {
                // Stones with nothing placed in this Run are left out of the summary; elsewhere
                // counts the copies that were only registered.
                if (!placed.TryGetValue(stone.Id, out int n)) continue;
                fresh.TryGetValue(stone.Id, out int inLand);
                inExplored += inLand;
                elsewhere += n - inLand;
                summary.Add(stone.Id + " " + n + (inLand > 0 ? " (" + inLand + " in explored land)" : ""));
            }
            // Only copies that could not be placed are reported.
            foreach (Stone stone in Stone.All)
            {
                existing.TryGetValue(stone.Id, out int have);
                placed.TryGetValue(stone.Id, out int gap);
                // Counts stones present after the pass, so a stone skipped for lack of a
                // definition is also reported when short.
                if (have + gap < Plugin.CopiesPerStone.Value) stillShort.Add(stone.Id + " " + (have + gap));
            }
            if (stillShort.Count > 0)
                Plugin.Log.LogInfo("Stones in existing worlds: no good spot left for every copy of: " + string.Join(", ", stillShort.ToArray()) + " (stones now in the world)");
            // Set even when nothing was placed, so Tick does not start another pass on this world.
            zones.SetGlobalKey(DoneKey);
            // Three messages: nothing was needed, nothing could be placed, or a count split by
            // explored and unexplored land.
            string line = summary.Count == 0 ? (stillShort.Count == 0 ? "every god already had its stones; nothing added." : "nothing added.")
                : "added " + (inExplored + elsewhere) + " stones, " + inExplored + " in explored land and " + elsewhere + " where nobody has been yet: " + string.Join(", ", summary.ToArray()) + ".";
            Plugin.Log.LogInfo("Stones in existing worlds: " + line);
            // Only RunNow passes a Terminal, which gets the same line as the log.
            if (context != null) context.AddString("Stones in existing worlds: " + line);
        }

        // Random spots in the part of the world nobody has reached yet, in
        // zones of the stone's biome taken in random order.
        private static IEnumerator FindUnexplored(Stone stone, Dictionary<Vector2i, Heightmap.Biome> unexplored, List<Vector3> stones, System.Random random, Found result)
        {
            // Cleared first so the caller sees a failure unless a spot is found. The first point
            // that passes Suits is taken, with no scoring.
            result.Ok = false;
            // A coast stone may also start from a zone the game counts as ocean.
            Heightmap.Biome mine = stone.Coast ? stone.Biome | Heightmap.Biome.Ocean : stone.Biome;
            // A zone is left out when a location instance now stands in it.
            List<Vector2i> mineZones = new List<Vector2i>();
            foreach (KeyValuePair<Vector2i, Heightmap.Biome> entry in unexplored)
                if ((entry.Value & mine) != Heightmap.Biome.None && !ZoneSystem.instance.m_locationInstances.ContainsKey(entry.Key))
                    mineZones.Add(entry.Key);

            // Fisher-Yates shuffle driven by the shared random.
            for (int i = mineZones.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                Vector2i swap = mineZones[i];
                mineZones[i] = mineZones[j];
                mineZones[j] = swap;
            }

            for (int i = 0; i < mineZones.Count; i++)
            {
                Vector3 center = ZoneSystem.GetZonePos(mineZones[i]);
                // Five random points within 24 of the zone centre before moving to the next zone.
                for (int tries = 0; tries < 5; tries++)
                {
                    Vector3 p = center + new Vector3((float)random.NextDouble() * 48f - 24f, 0f, (float)random.NextDouble() * 48f - 24f);
                    if (!Suits(stone, p, stones, out float height)) continue;
                    p.y = height;
                    result.Spot = p;
                    result.Ok = true;
                    yield break;
                }
                // Yields once every 150 zones so a long search is spread over frames.
                if (i % 150 == 149) yield return null;
            }
        }
    }
}
