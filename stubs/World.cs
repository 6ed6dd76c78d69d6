// Stand-in for the game's world: generation of biomes from a seed, zones and locations.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    // A hash of a string that stays the same between runs (FNV-1a).
    public static int GetStableHashCode(this string text)
    {
        // In this stub the hash is FNV-1a over each char. The game's own GetStableHashCode is a
        // different function: two interleaved shift-add-xor sums, combined at the end. So a hash
        // made here does not in general match the one the real game stores for the same name.
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text) { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i other) { return x == other.x && y == other.y; }
    public override bool Equals(object obj) { return obj is Vector2i other && Equals(other); }
    public override int GetHashCode() { return x * 65536 + y; }
    public override string ToString() { return "(" + x + ", " + y + ")"; }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
    [Flags]
    public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }
}

// The world from its seed: rolling ground around the water line (30), rings of biomes outward from
// the centre (meadows, then forest and swamp, mountain and plains, mistlands, and ash in the south
// and ice in the north), raised mountains, and lava blobs in the ash lands.
public class WorldGenerator
{
    public const float WaterLevel = 30f, WorldRadius = 10000f;
    public static WorldGenerator instance;
    private readonly int seed;
    private readonly float p1, p2, p3, p4;

    public WorldGenerator(int seed)
    {
        this.seed = seed;
        var random = new System.Random(seed);
        p1 = (float)random.NextDouble() * 100f; p2 = (float)random.NextDouble() * 100f;
        p3 = (float)random.NextDouble() * 100f; p4 = (float)random.NextDouble() * 100f;
        instance = this;
    }

    public int GetSeed() { return seed; }

    private Heightmap.Biome LandBiome(float x, float z)
    {
        float d = Mathf.Sqrt(x * x + z * z);
        bool half = Mathf.Sin(Mathf.Atan2(z, x) * 3f + p4) > 0f;
        if (d < 1200f) return Heightmap.Biome.Meadows;
        if (d < 2600f) return half ? Heightmap.Biome.BlackForest : Heightmap.Biome.Swamp;
        if (d < 4200f) return half ? Heightmap.Biome.Mountain : Heightmap.Biome.Plains;
        if (d < 6500f) return Heightmap.Biome.Mistlands;
        return z < 0f ? Heightmap.Biome.AshLands : Heightmap.Biome.DeepNorth;
    }

    public float GetHeight(float x, float z)
    {
        if (Mathf.Sqrt(x * x + z * z) > WorldRadius) return 0f;
        float wave = Mathf.Sin(x / 190f + p1) * Mathf.Cos(z / 230f + p2) + 0.5f * Mathf.Sin((x + z) / 150f + p3);
        float height = WaterLevel + 6f + 14f * wave / 1.5f;
        Heightmap.Biome biome = LandBiome(x, z);
        if (biome == Heightmap.Biome.Swamp) height = WaterLevel + 0.5f + (height - WaterLevel) * 0.15f;
        if (biome == Heightmap.Biome.Mountain && height > WaterLevel) height += 40f;
        return height;
    }

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        return GetHeight(point.x, point.z) < WaterLevel - 1f ? Heightmap.Biome.Ocean : LandBiome(point.x, point.z);
    }

    // How much lava there is at a point, from 0 to 1.
    public float GetLava(Vector3 point)
    {
        if (GetBiome(point) != Heightmap.Biome.AshLands) return 0f;
        return Mathf.Max(0f, Mathf.Sin(point.x / 40f + p1) * Mathf.Sin(point.z / 40f + p2) - 0.5f) * 2f;
    }
}

// Zones of 64 units: the locations of the world are chosen once (GenerateLocationsIfNeeded), and a
// zone near the player is generated when first reached: its location spawns and trees and rocks grow
// outside cleared areas.
public class ZoneSystem : MonoBehaviour
{
    public const float ZoneSize = 64f;
    public enum SpawnMode { Full, Client, Ghost }

    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = "";
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_quantity;
        public bool m_prioritized, m_clearArea, m_randomRotation = true;
        public float m_exteriorRadius = 10f, m_interiorRadius, m_minTerrainDelta, m_maxTerrainDelta = 2f, m_minAltitude = -1000f, m_maxAltitude = 1000f, m_minDistanceFromSimilar;
        public string m_group = "";
    }

    public struct LocationInstance { public ZoneLocation m_location; public Vector3 m_position; public bool m_placed; }

    public static ZoneSystem instance;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
    private HashSet<Vector2i> m_generatedZones = new HashSet<Vector2i>();
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();
    // Nature that grows in each zone: prefab names registered in ZNetScene by the host.
    public string[] m_vegetation = new string[0];
    public int m_activeArea = 1;
    public bool LocationsGenerated { get; set; }

    private void Awake() { instance = this; }

    public static Vector2i GetZone(Vector3 point) { return new Vector2i(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize)); }
    public static Vector3 GetZonePos(Vector2i zone) { return new Vector3(zone.x * ZoneSize, 0f, zone.y * ZoneSize); }
    public static bool IsLavaPreHeightmap(Vector3 point, float lavaValue) { return WorldGenerator.instance != null && WorldGenerator.instance.GetLava(point) > lavaValue; }

    public List<LocationInstance> GetLocationList() { return new List<LocationInstance>(m_locationInstances.Values); }
    public bool GetGlobalKey(string name) { return m_globalKeys.Contains(name); }
    public void SetGlobalKey(string name) { m_globalKeys.Add(name); }
    public IEnumerable<string> GetGlobalKeys() { return m_globalKeys; }
    public HashSet<Vector2i> GetGeneratedZones() { return m_generatedZones; }

    public void GenerateLocationsIfNeeded()
    {
        if (LocationsGenerated) return;
        foreach (ZoneLocation location in m_locations.OrderBy(l => l.m_prioritized ? 0 : 1).ToList()) GenerateLocations(location);
        LocationsGenerated = true;
    }

    // Up to m_quantity spots in zones of the location's biome, each tested as the location asks.
    private void GenerateLocations(ZoneLocation location)
    {
        if (!location.m_enable || location.m_quantity <= 0) return;
        var random = new System.Random(WorldGenerator.instance.GetSeed() ^ location.m_prefabName.GetStableHashCode());
        int placed = 0, zones = (int)(WorldGenerator.WorldRadius / ZoneSize);
        for (int attempt = 0; attempt < 100000 && placed < location.m_quantity; attempt++)
        {
            var zone = new Vector2i(random.Next(-zones, zones + 1), random.Next(-zones, zones + 1));
            if (m_locationInstances.ContainsKey(zone)) continue;
            float range = Mathf.Max(0f, ZoneSize / 2f - location.m_exteriorRadius);
            Vector3 p = GetZonePos(zone) + new Vector3((float)(random.NextDouble() * 2 - 1) * range, 0f, (float)(random.NextDouble() * 2 - 1) * range);
            if (p.magnitude > WorldGenerator.WorldRadius || !Suits(location, p)) continue;
            if (location.m_minDistanceFromSimilar > 0f && HaveLocationInRange(location.m_prefabName, location.m_group, p, location.m_minDistanceFromSimilar, false)) continue;
            p.y = WorldGenerator.instance.GetHeight(p.x, p.z);
            RegisterLocation(location, p, false);
            placed++;
        }
        Debug.Log("Placed " + placed + " of " + location.m_quantity + " " + location.m_prefabName);
    }

    private static bool Suits(ZoneLocation location, Vector3 p)
    {
        WorldGenerator generator = WorldGenerator.instance;
        if ((generator.GetBiome(p) & location.m_biome) == Heightmap.Biome.None) return false;
        if (location.m_biomeArea != Heightmap.BiomeArea.Everything)
        {
            bool median = true;
            for (int i = 0; i < 4; i++)
                median &= (generator.GetBiome(p + Quaternion.Euler(0f, i * 90f, 0f) * Vector3.forward * ZoneSize) & location.m_biome) != Heightmap.Biome.None;
            if (median != (location.m_biomeArea == Heightmap.BiomeArea.Median)) return false;
        }
        float height = generator.GetHeight(p.x, p.z), low = height, high = height;
        if (height - WorldGenerator.WaterLevel < location.m_minAltitude || height - WorldGenerator.WaterLevel > location.m_maxAltitude) return false;
        for (int i = 0; i < 8; i++)
        {
            Vector3 q = p + Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * location.m_exteriorRadius;
            float h = generator.GetHeight(q.x, q.z);
            low = Mathf.Min(low, h);
            high = Mathf.Max(high, h);
        }
        return high - low >= location.m_minTerrainDelta && high - low <= location.m_maxTerrainDelta;
    }

    // A location of that name, or of that group, within the radius.
    public bool HaveLocationInRange(string prefabName, string group, Vector3 p, float radius, bool maxGroup)
    {
        foreach (LocationInstance instance in m_locationInstances.Values)
        {
            bool similar = instance.m_location.m_prefabName == prefabName || (!string.IsNullOrEmpty(group) && instance.m_location.m_group == group);
            if (similar && new Vector2(instance.m_position.x - p.x, instance.m_position.z - p.z).magnitude < radius) return true;
        }
        return false;
    }

    // Inside the exterior radius of a location that clears its area.
    public bool InsideClearArea(Vector3 point)
    {
        foreach (LocationInstance instance in m_locationInstances.Values)
            if (instance.m_location.m_clearArea && new Vector2(instance.m_position.x - point.x, instance.m_position.z - point.z).magnitude < instance.m_location.m_exteriorRadius) return true;
        return false;
    }

    private void RegisterLocation(ZoneLocation location, Vector3 pos, bool generated)
    {
        Vector2i zone = GetZone(pos);
        if (m_locationInstances.ContainsKey(zone)) throw new InvalidOperationException("Zone " + zone + " already has a location");
        m_locationInstances[zone] = new LocationInstance { m_location = location, m_position = pos, m_placed = generated };
    }

    private GameObject SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode, List<GameObject> spawnedGhostObjects, bool ghost)
    {
        GameObject go = UnityEngine.Object.Instantiate(location.m_prefab, pos, rot);
        go.name = location.m_prefabName;
        go.SetActive(true);
        Vector2i zone = GetZone(pos);
        LocationInstance instance;
        if (m_locationInstances.TryGetValue(zone, out instance)) { instance.m_placed = true; m_locationInstances[zone] = instance; }
        if (location.m_clearArea && ZDOMan.instance != null)
            foreach (ZDO zdo in ZDOMan.instance.All())
                if (new Vector2(zdo.GetPosition().x - pos.x, zdo.GetPosition().z - pos.z).magnitude < location.m_exteriorRadius) ZDOMan.instance.DestroyZDO(zdo);
        Debug.Log("Spawned " + location.m_prefabName + " at " + pos.ToString("F0"));
        return go;
    }

    // Brings back the placed locations of a loaded world.
    public void SpawnPlaced()
    {
        foreach (LocationInstance instance in GetLocationList())
            if (instance.m_placed) SpawnLocation(instance.m_location, 0, instance.m_position, Quaternion.identity, SpawnMode.Full, new List<GameObject>(), false);
    }

    private void GenerateZone(Vector2i zone)
    {
        m_generatedZones.Add(zone);
        LocationInstance instance;
        if (m_locationInstances.TryGetValue(zone, out instance) && !instance.m_placed)
        {
            float angle = instance.m_location.m_randomRotation ? new System.Random(zone.GetHashCode()).Next(16) * 22.5f : 0f;
            SpawnLocation(instance.m_location, 0, instance.m_position, Quaternion.Euler(0f, angle, 0f), SpawnMode.Full, new List<GameObject>(), false);
        }
        var random = new System.Random(WorldGenerator.instance.GetSeed() ^ zone.GetHashCode());
        foreach (string vegetation in m_vegetation)
            for (int i = 0; i < 3; i++)
            {
                Vector3 p = GetZonePos(zone) + new Vector3((float)(random.NextDouble() - 0.5) * ZoneSize, 0f, (float)(random.NextDouble() - 0.5) * ZoneSize);
                p.y = WorldGenerator.instance.GetHeight(p.x, p.z);
                if (p.y > WorldGenerator.WaterLevel && !InsideClearArea(p)) ZDOMan.instance.CreateNewZDO(p, vegetation.GetStableHashCode());
            }
    }

    private void Update()
    {
        if (!LocationsGenerated || ZNet.instance == null || !ZNet.instance.IsServer()) return;
        foreach (Player player in Player.s_players)
        {
            Vector2i center = GetZone(player.transform.position);
            for (int x = -m_activeArea; x <= m_activeArea; x++)
                for (int z = -m_activeArea; z <= m_activeArea; z++)
                {
                    var zone = new Vector2i(center.x + x, center.y + z);
                    if (!m_generatedZones.Contains(zone)) GenerateZone(zone);
                }
        }
    }
}
