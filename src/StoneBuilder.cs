/*
 * Builds one world location per placed stone and registers it with Jotunn's zone manager: a
 * scaled, sunk and tinted pillar, rune sprites on both faces, a night lamp, a ring of rocks,
 * god-specific props and a terrain leveller. Register sets the shared static state first, root and
 * the seeded random, and later faceDepth and pillarTransform. Every helper reads that state, so
 * stones are built one at a time and the steps run in the order shown. Prefabs come through Copy,
 * which strips their scripts and rigidbodies, and all placement is worked out in root space from
 * mesh bounds.
 */
using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace StandingStonesOfValheim
{
    internal static class StoneBuilder
    {
        /// <summary>
        /// Passed as the location group of every location this class registers.
        /// </summary>
        internal const string Group = "SSoV_Stones";

        /// <summary>
        /// Tried in this order by Copy; the first one the prefab manager knows becomes the pillar.
        /// </summary>
        private static readonly string[] Pillars = { "Vegvisir_Eikthyr", "Vegvisir_GDKing", "RuneStone_Meadows" };

        /// <summary>
        /// Target height of the pillar in root units; a mesh measuring 7.6 tall gets a uniform
        /// scale of 0.5.
        /// </summary>
        private const float PillarHeight = 3.8f;

        /// <summary>
        /// Ring stones sit about this far from the centre; with 9 of them there is one every 40
        /// degrees before jitter.
        /// </summary>
        private const float RingRadius = 3.4f;
        private const int RingStones = 9;

        /// <summary>
        /// Container of the location being built; Copy parents to it and LocalBounds measures in
        /// its space, so it must be set before any helper runs.
        /// </summary>
        private static GameObject root;
        /// <summary>
        /// Distance from the root's centre to the farther pillar face along z; props are placed at
        /// faceDepth plus an offset out from it.
        /// </summary>
        private static float faceDepth;
        /// <summary>
        /// Given to each LeanOnStone so it can cast rays at the pillar's colliders at start.
        /// </summary>
        private static Transform pillarTransform;
        /// <summary>
        /// Seeded per stone in Register; Range draws all the ring's jitter from it.
        /// </summary>
        private static System.Random random;

        internal static void RegisterLocations()
        {
            // Each stone is built inside its own try, so an exception in one is logged and the
            // remaining stones still register.
            foreach (Stone stone in Stone.Placed())
            {
                try
                {
                    Register(stone);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Could not build " + stone.LocationName + ": " + e);
                }
            }
        }

        private static void Register(Stone stone)
        {
            // Must come first: the pillar, the props and every bounds measurement below depend on
            // root.
            root = ZoneManager.Instance.CreateLocationContainer(stone.LocationName);
            random = new System.Random(stone.Id.GetHashCode());

            // The pillar.
            GameObject pillar = Copy(Pillars);
            if (pillar == null)
            {
                Plugin.Log.LogWarning("No pillar prefab found; " + stone.LocationName + " left out.");
                return;
            }

            // Uniform scale that makes the measured height PillarHeight; a mesh 1.9 high gets
            // scale 2. Heights of 0.01 or less are left unscaled, which avoids dividing by almost
            // nothing.
            Bounds raw = LocalBounds(pillar);
            if (raw.size.y > 0.01f)
            {
                pillar.transform.localScale = Vector3.one * (PillarHeight / raw.size.y);
            }

            // Turned so its broad side runs along x and its faces look along z.
            raw = LocalBounds(pillar);
            // Bounds are measured again after each transform change, as LocalBounds reads the
            // current transforms. The quarter turn swaps the x and z extents, so 0.6 by 1.4
            // becomes 1.4 by 0.6.
            if (raw.size.x < raw.size.z)
            {
                pillar.transform.localRotation = Quaternion.Euler(0, 90, 0);
                raw = LocalBounds(pillar);
            }

            Plugin.Debug(stone.LocationName + " pillar size " + raw.size.ToString("F2"));

            // Sunk a little, as the real ones are.
            Move(pillar, raw, new Vector3(0, -0.35f, 0));
            // Measured again so the carvings, the lamp and faceDepth all use the sunk position.
            raw = LocalBounds(pillar);

            Tint(pillar, stone.Glow);
            // The stone's id travels with the pillar on a StandingStone component.
            pillar.AddComponent<StandingStone>().m_stoneId = stone.Id;

            Carvings(stone, raw, pillar.transform);
            Light(stone, raw);
            Ring();

            // With pillar bounds running from z -0.5 to 0.6, faceDepth is 0.6, so props on both
            // sides clear the deeper face.
            faceDepth = Mathf.Max(raw.max.z, -raw.min.z);
            pillarTransform = pillar.transform;
            // Props needs faceDepth and pillarTransform, so both are set just before it.
            Props(stone);
            Level();

            LocationConfig config = new LocationConfig();
            config.Biome = stone.Biome;
            // Coast stones may appear anywhere in the biome; the others only in its median area.
            config.BiomeArea = stone.Coast ? Heightmap.BiomeArea.Everything : Heightmap.BiomeArea.Median;
            config.Quantity = Plugin.CopiesPerStone.Value;
            config.Priotized = true;
            config.ExteriorRadius = 12f;
            config.ClearArea = true;
            config.RandomRotation = true;
            config.MinTerrainDelta = 0f;
            config.MaxTerrainDelta = 2.5f;
            // Coast stones are kept between altitudes 0.6 and 4; inland stones start at 1, or at
            // 0.1 in the swamp, with no practical upper limit.
            config.MinAltitude = stone.Coast ? 0.6f : (stone.Biome == Heightmap.Biome.Swamp ? 0.1f : 1f);
            config.MaxAltitude = stone.Coast ? 4f : 1000f;
            config.Group = Group;
            config.MinDistanceFromSimilar = Plugin.StoneSpacing.Value;

            Location location = root.AddComponent<Location>();
            location.m_applyRandomDamage = false;

            // Registered only after every child is built, so the container holds the finished
            // layout.
            ZoneManager.Instance.AddCustomLocation(new CustomLocation(root, false, config));
            Plugin.Log.LogInfo("Registered location " + stone.LocationName + " (" + config.Quantity + " copies in " + stone.Biome + ")");
        }

        // Recolours whatever already glows on the object: emissive materials, lights and particles.
        internal static void Tint(GameObject go, Color glow)
        {
            // Inactive children are included. Particle renderers are skipped here because particle
            // colour is set on the systems' start colour further down.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer)
                {
                    continue;
                }

                // Replaced materials go into this array, and it is written back to the renderer
                // only if at least one slot changed.
                Material[] mats = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null)
                    {
                        continue;
                    }

                    LogMaterial(r.name, m);

                    if (!m.HasProperty("_EmissionColor"))
                    {
                        continue;
                    }

                    Color e = m.GetColor("_EmissionColor");
                    // The strongest channel gives the strength of the old glow. For example an
                    // emission of (0.8, 0.4, 0.2) becomes glow times 0.8, the new hue at the old
                    // strength. Anything under 0.01 counts as not glowing and is left alone.
                    float brightness = Mathf.Max(e.r, Mathf.Max(e.g, e.b));
                    if (brightness < 0.01f)
                    {
                        continue;
                    }

                    // Each changed slot gets its own new material, so the prefab's shared material
                    // is not edited.
                    Material copy = new Material(m);
                    copy.name = m.name + "_SSoV";
                    copy.SetColor("_EmissionColor", glow * brightness);
                    mats[i] = copy;
                    changed = true;
                }
                if (changed)
                {
                    r.sharedMaterials = mats;
                }
            }

            foreach (Light l in go.GetComponentsInChildren<Light>(true))
            {
                // Lights take the glow colour at full strength, with no brightness scaling.
                l.color = glow;
            }

            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                // The main module is a handle, and assigning through it changes the system; the
                // old start alpha is kept.
                ParticleSystem.MainModule main = ps.main;
                Color c = main.startColor.color;
                main.startColor = new Color(glow.r, glow.g, glow.b, c.a);
            }
        }

        private static void LogMaterial(string renderer, Material m)
        {
            // Material logging runs only when the debug setting is on.
            if (!Plugin.DebugLog.Value)
            {
                return;
            }

            string line = "  material " + m.name + " on " + renderer
                + " shader " + (m.shader != null ? m.shader.name : "?");
            if (m.HasProperty("_EmissionColor"))
            {
                line += " emission " + m.GetColor("_EmissionColor");
            }
            if (m.HasProperty("_Color"))
            {
                line += " color " + m.GetColor("_Color");
            }
            Plugin.Debug(line);
        }

        // The rune on both faces of the stone; RuneCarving then sets it onto the surface itself.
        private static void Carvings(Stone stone, Bounds b, Transform pillar)
        {
            Sprite rune = Runes.Carving(stone);
            // The sprite scale is 40% of the pillar's width, capped at 1.1: a width of 2 gives
            // 0.8, and a width of 3 gives 1.1 rather than 1.2.
            float size = Mathf.Min(1.1f, b.size.x * 0.4f);

            for (int side = 0; side < 2; side++)
            {
                GameObject go = new GameObject("SSoV_Rune");
                go.transform.SetParent(root.transform, false);

                // 0.04 outside each face. The far copy is turned 180 degrees so both face outward.
                float z = side == 0 ? b.min.z - 0.04f : b.max.z + 0.04f;
                // The rune is centred across the width and placed 62% of the way up. With the base
                // at -0.35 and a height of 3.8, that puts it at y 2.006.
                go.transform.localPosition = new Vector3(b.center.x, b.min.y + b.size.y * 0.62f, z);
                go.transform.localRotation = Quaternion.Euler(0, side == 0 ? 0 : 180, 0);
                go.transform.localScale = Vector3.one * size;

                SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
                sr.sprite = rune;
                sr.color = Color.white;

                // This is only a starting pose; at start RuneCarving moves the sprite onto the
                // real surface.
                go.AddComponent<RuneCarving>().m_pillar = pillar;
            }
        }

        // A lamp in the stone's colour, which StoneGlow brings up at night.
        private static void Light(Stone stone, Bounds b)
        {
            GameObject go = new GameObject("SSoV_NightLight");
            go.transform.SetParent(root.transform, false);
            // The lamp sits on the axis, 55% of the way up; with the pillar above that is y 1.74.
            go.transform.localPosition = new Vector3(0, b.min.y + b.size.y * 0.55f, 0);

            Light l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = stone.Glow;
            l.range = 9f;
            // The lamp starts dark; StoneGlow raises its intensity only at night.
            l.intensity = 0f;
            l.shadows = LightShadows.None;

            // StoneGlow looks up the Light on this object in Awake, so the Light has to be added
            // first, as it is here.
            go.AddComponent<StoneGlow>();
        }

        // Small stones in a ring around the pillar, buried a little so their bases sit into the
        // ground rather than float.
        private static void Ring()
        {
            for (int i = 0; i < RingStones; i++)
            {
                // Even spacing plus up to 8 degrees of jitter either way; stone 3 lands between
                // 112 and 128 degrees.
                float angle = i * 360f / RingStones + Range(-8f, 8f);
                float rad = angle * Mathf.Deg2Rad;
                // Sine on x and cosine on z put angle 0 on +z. The radius varies from 3.2 to 3.65.
                Vector3 pos = new Vector3(Mathf.Sin(rad), 0, Mathf.Cos(rad)) * (RingRadius + Range(-0.2f, 0.25f));

                GameObject stone = Copy(new[] { "Rock_3", "rock4_coast" });
                if (stone == null)
                {
                    // If neither rock prefab exists, the whole ring stops, because every later
                    // stone would fail the same way.
                    return;
                }

                stone.transform.localRotation = Quaternion.Euler(0, Range(0, 360), 0);

                // Scaled to a chosen height and width, whatever the rock's own size. Measured in
                // its own space, as the scale runs along its own axes and not the turned ones.
                Bounds raw = OwnBounds(stone);
                float height = Range(0.55f, 0.9f);
                float width = Range(0.6f, 0.9f);
                // For example, raw size (2, 1, 1.6) with width 0.8 and height 0.7 gives a scale of
                // (0.4, 0.7, 0.5). Each axis is floored at 0.01 so an empty or flat mesh does not
                // divide by zero.
                stone.transform.localScale = new Vector3(
                    width / Mathf.Max(raw.size.x, 0.01f),
                    height / Mathf.Max(raw.size.y, 0.01f),
                    width / Mathf.Max(raw.size.z, 0.01f));

                // Measured again in root space after the turn and scale; the base then sinks 30%
                // of its height, so a 0.7 tall rock drops 0.21.
                raw = LocalBounds(stone);
                Move(stone, raw, pos + Vector3.down * (0.3f * raw.size.y));
            }
        }

        // Each stone has its own offerings, suited to its god, leaning against it, lying or
        // standing before it.
        private static void Props(Stone stone)
        {
            // Ids not listed get no props. Side -1 is the -z face and 1 the +z face, and d is the
            // distance out from faceDepth. For example, the flint spear lies at x 0.2, faceDepth
            // plus 1.1 out on +z, turned 100 degrees, with its longest side capped at 1.8.
            switch (stone.Id)
            {
                case "Tyr":
                    Leaning("ShieldWood", -0.45f, -1, 1.1f);
                    Leaning("SwordBronze", 0.35f, -1, 1.2f);
                    Lying("SpearFlint", 0.2f, 1.1f, 1, 100, 1.8f);
                    break;
                case "Bragi":
                    Standing("fire_pit", 0, 1.5f, -1, 0, 1.3f);
                    Standing("Tankard", 1.2f, 1.2f, -1, 40, 0.3f);
                    Standing("Tankard", -1.2f, 1.3f, -1, 160, 0.3f);
                    break;
                case "Frigg":
                    Standing("piece_spinningwheel", -1f, 1.3f, -1, 20, 1.5f);
                    Standing("Pickable_Flax_Wild", 1f, 0.9f, -1, 0, 1f);
                    Standing("Pickable_Flax_Wild", 1.4f, 1.5f, -1, 80, 1f);
                    break;
                case "Freyr":
                    Leaning("AxeBronze", 0.4f, -1, 1f);
                    Leaning("PickaxeAntler", -0.4f, -1, 1.1f);
                    Lying("FishingRod", 0.2f, 1.1f, 1, 80, 1.8f);
                    Standing("Pickable_Barley_Wild", -1.2f, 1.3f, 1, 0, 1f);
                    break;
                case "Ullr":
                    Leaning("Bow", 0.3f, -1, 1.4f);
                    Lying("ArrowWood", -0.9f, 1f, -1, 140, 0.8f);
                    Lying("ArrowWood", -1.2f, 1.3f, -1, 120, 0.8f);
                    Lying("TrophyDeer", 0.3f, 1.1f, 1, 200, 0.8f);
                    break;
                case "Hel":
                    Standing("crypt_skeleton_laying", 0, 1.3f, -1, 90, 1.7f);
                    Standing("bone_stack", -1.2f, 1f, -1, 0, 0.9f);
                    Lying("TrophyDraugr", 0.8f, 1f, 1, 160, 0.7f);
                    break;
                case "Eir":
                    Standing("Pickable_Thistle", 1f, 0.9f, -1, 0, 0.8f);
                    Standing("Pickable_Thistle", -1.1f, 1.1f, -1, 90, 0.8f);
                    Standing("Pickable_Dandelion", 0.9f, 1f, 1, 0, 0.6f);
                    Standing("Pickable_Dandelion", -0.8f, 1.2f, 1, 45, 0.6f);
                    break;
                case "Skadi":
                    Leaning("SpearWolfFang", 0.4f, -1, 1.8f);
                    Lying("WolfPelt", -0.8f, 1f, -1, 120, 0.9f);
                    Lying("TrophyWolf", 0.2f, 1.1f, 1, 200, 0.7f);
                    break;
                case "Heimdall":
                    Leaning("ShieldSilver", -0.45f, -1, 1.1f);
                    Leaning("SwordSilver", 0.35f, -1, 1.3f);
                    Standing("piece_groundtorch_wood", -1.4f, 1f, -1, 0, 1.4f);
                    break;
                case "Thor":
                    Standing("StatueThor", -1.1f, 1.4f, -1, 180, 1.4f);
                    Leaning("SledgeIron", 0.5f, -1, 1.5f);
                    break;
                case "Baldr":
                    Leaning("ShieldBlackmetal", 0, -1, 1.1f);
                    Standing("Pickable_Dandelion", 1.1f, 1f, -1, 0, 0.6f);
                    Standing("Pickable_Dandelion", -1.1f, 1.1f, -1, 60, 0.6f);
                    break;
                case "Odin":
                    Leaning("StaffFireball", 0.4f, -1, 1.8f);
                    Leaning("StaffGreenRoots", -0.4f, -1, 1.8f);
                    Standing("Eitr", 0.2f, 1f, 1, 0, 0.4f);
                    break;
                case "Freyja":
                    Lying("CapeFeather", 0, 1.1f, -1, 20, 1.4f);
                    Standing("Feathers", -1.1f, 1f, -1, 0, 0.4f);
                    Standing("AmberPearl", 0.9f, 1f, 1, 0, 0.3f);
                    break;
                case "Loki":
                    Leaning("ShieldFlametal", -0.45f, -1, 1.1f);
                    Leaning("KnifeSkollAndHati", 0.35f, -1, 1f);
                    Lying("KnifeBlackMetal", 0.3f, 1.1f, 1, 130, 1.1f);
                    break;
                case "Vidarr":
                    Leaning("AxeJotunBane", 0.4f, -1, 1.4f);
                    Leaning("AxeBerzerkr", -0.4f, -1, 1.4f);
                    Lying("TrophyFenring", 0.2f, 1.1f, 1, 200, 0.8f);
                    break;
                case "Njord":
                    Lying("FishingRod", 0.9f, 1f, -1, 30, 1.8f);
                    Lying("Fish1", -1f, 1f, -1, 120, 0.6f);
                    Lying("TrophySerpent", 0.2f, 1.2f, 1, 200, 1.2f);
                    break;
            }
        }

        // An invisible area that clears vegetation and flattens and smooths the ground under the
        // stone.
        private static void Level()
        {
            GameObject go = new GameObject("SSoV_Level");
            go.transform.SetParent(root.transform, false);

            // The ground is levelled within 4.4 of the root with no height offset, smoothed out to
            // 7.4, and a 4-radius patch is painted as cleared dirt.
            TerrainModifier modifier = go.AddComponent<TerrainModifier>();
            modifier.m_level = true;
            modifier.m_levelRadius = 4.4f;
            modifier.m_levelOffset = 0f;
            modifier.m_smooth = true;
            modifier.m_smoothRadius = 7.4f;
            modifier.m_smoothPower = 3f;
            modifier.m_paintCleared = true;
            modifier.m_paintRadius = 4f;
            modifier.m_paintType = TerrainModifier.PaintType.Dirt;
        }

        // Flat on the ground, off to one side.
        private static void Lying(string name, float x, float d, int side, float rotY, float maxSize)
        {
            GameObject go = Copy(new[] { name });
            if (go == null) return;

            Bounds own = OwnBounds(go);
            // The mesh's thinnest axis is turned to point up, so the object lies on its broadest
            // side, and the yaw is applied after that. A spear measuring (0.1, 2, 0.15) has its x
            // axis turned up and its long y axis lying flat.
            go.transform.localRotation = Quaternion.Euler(0, rotY, 0) * Quaternion.FromToRotation(Axis(Smallest(own.size)), Vector3.up);
            // Shrinking comes after the turn because it measures bounds in root space, and those
            // depend on the current rotation.
            Shrink(go, maxSize);

            Bounds raw = LocalBounds(go);
            // The base rests 0.02 above the ground, centred at x, out along z on the chosen side.
            Move(go, raw, new Vector3(x, 0.02f, side * (faceDepth + d)));
            Plugin.Debug("  " + name + " lying, size " + raw.size.ToString("F2"));
        }

        // Upright, side by side with the pillar facing it.
        private static void Standing(string name, float x, float d, int side, float rotY, float maxSize)
        {
            GameObject go = Copy(new[] { name });
            if (go == null) return;

            go.transform.localRotation = Quaternion.Euler(0, rotY, 0);
            Shrink(go, maxSize);

            Bounds raw = LocalBounds(go);
            // The base sinks by 2% of the object's height; an object 1.5 tall drops 0.03.
            Move(go, raw, new Vector3(x, -0.02f * raw.size.y, side * (faceDepth + d)));
        }

        // Tipped so the long way runs up the pillar, with the grip, where the prefab marks one,
        // near the base. A shield is told apart from a weapon by its proportions and is turned so
        // its flat side lies against the pillar.
        private static void Leaning(string name, float x, int side, float maxSize)
        {
            GameObject go = Copy(new[] { name });
            if (go == null) return;

            Bounds own = OwnBounds(go);

            // The grip is the first child named attach, if any. Its position is taken in the
            // prop's own space relative to the mesh centre, so its sign on an axis tells which end
            // or side holds it.
            Transform grip = FindChild(go.transform, "attach");
            Vector3 grasp = grip != null
                ? go.transform.InverseTransformPoint(grip.position) - own.center
                : Vector3.zero;

            Vector3 size = own.size;
            int shortest = Smallest(size);
            int longest = Largest(size);
            // All three alike, as with no mesh at all: y is taken as the long way, so the third
            // axis below stays an axis.
            if (longest == shortest) longest = 1;

            // Thin next to the middle axis and not much longer than it is wide.
            bool shield = size[shortest] < 0.35f * size[3 - shortest - longest]
                && size[longest] < 2f * size[3 - shortest - longest];

            Vector3 up = Axis(longest);
            Vector3 away = Axis(shortest);

            if (shield)
            {
                // For a shield, away is set to point away from the grip's side of the thin axis,
                // then reversed for side -1.
                if (grasp[shortest] > 0)
                {
                    away = -away;
                }

                away = side < 0 ? -away : away;
            }
            else if (grasp[longest] > 0)
            {
                // For a weapon, up is set to point away from the grip, so after matching, the grip
                // ends at the lower end.
                up = -up;
            }

            // The inverse of the look rotation turns the prop so its away axis lies along +z and
            // its up axis along +y.
            Quaternion match = Quaternion.Inverse(Quaternion.LookRotation(away, up));

            // Tilted back towards the pillar.
            float lean = shield ? 12f : 9f;
            // For side -1 the tilt is +12 degrees about x for a shield, which tips the top towards
            // +z, where the pillar is.
            go.transform.localRotation = Quaternion.Euler(-side * lean, 0, 0) * match;

            Shrink(go, maxSize);
            Bounds raw = LocalBounds(go);

            // It leans on the pillar rather than rising from the middle of it, so the foot of it
            // lies against the surface on the side it comes out from.
            Move(go, raw, new Vector3(x, -0.02f, side * (faceDepth + raw.size.z * 0.5f)));

            LeanOnStone leanOnStone = go.AddComponent<LeanOnStone>();
            leanOnStone.m_pillar = pillarTransform;
            leanOnStone.m_side = side;

            Plugin.Debug("  " + name + " leaning ("
                + (shield ? "shield" : "weapon") + ", grip "
                + (grip != null ? grasp.ToString("F2") : "none") + "), size " + raw.size.ToString("F2"));
        }

        // The prop's own meshes only, in its own space. This is the shape the tilt is worked
        // out from.
        private static Bounds OwnBounds(GameObject go)
        {
            // With no usable mesh the result stays a zero-size box at the origin.
            bool first = false;
            Bounds b = new Bounds();
            foreach (MeshFilter f in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.sharedMesh == null || !ActiveBelow(f.transform, go.transform)) continue;

                Bounds m = f.sharedMesh.bounds;
                for (int c = 0; c < 8; c++)
                {
                    Vector3 corner = m.center + Vector3.Scale(m.extents, new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1f : 1f));
                    // Corners are carried through the child transforms back into the prop's own
                    // space, so the prop's own rotation and scale do not count, but its children's
                    // do.
                    Vector3 p = go.transform.InverseTransformPoint(f.transform.TransformPoint(corner));
                    if (!first) { b = new Bounds(p, Vector3.zero); first = true; } else b.Encapsulate(p);
                }
            }

            return b;
        }

        /// <summary>
        /// Ties go to the lower index, so (1, 1, 2) gives 0.
        /// </summary>
        private static int Smallest(Vector3 v)
        {
            return v.x <= v.y && v.x <= v.z ? 0 : (v.y <= v.z ? 1 : 2);
        }

        /// <summary>
        /// Ties go to the lower index, so (1, 2, 2) gives 1.
        /// </summary>
        private static int Largest(Vector3 v)
        {
            return v.x >= v.y && v.x >= v.z ? 0 : (v.y >= v.z ? 1 : 2);
        }

        /// <summary>
        /// 0 maps to x and 1 to y; any other index maps to z.
        /// </summary>
        private static Vector3 Axis(int i)
        {
            return i == 0 ? Vector3.right : (i == 1 ? Vector3.up : Vector3.forward);
        }

        /// <summary>
        /// The search includes t itself and inactive children, and it returns the first match in
        /// hierarchy order.
        /// </summary>
        private static Transform FindChild(Transform t, string name)
        {
            foreach (Transform tr in t.GetComponentsInChildren<Transform>(true))
            {
                if (tr.name == name) return tr;
            }

            return null;
        }

        // Capped on its largest side.
        private static void Shrink(GameObject go, float maxSize)
        {
            Bounds b = LocalBounds(go);
            float span = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
            // Objects are only ever made smaller, never larger: a span of 2.4 with a cap of 1.2
            // halves the scale.
            if (span > maxSize && span > 0.01f)
            {
                go.transform.localScale = go.transform.localScale * (maxSize / span);
            }
        }

        // The first of these prefabs that exists in this build, in order, so a rename between
        // versions does not break the build.
        private static GameObject Copy(string[] candidates)
        {
            foreach (string name in candidates)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(name);
                if (prefab == null)
                {
                    continue;
                }

                // The copy is created under root and then reset to the root's origin with no
                // rotation. Its name is set back to the prefab's name.
                GameObject go = UnityEngine.Object.Instantiate(prefab, root.transform, false);
                go.name = prefab.name;
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.identity;

                Strip(go);

                return go;
            }

            Plugin.Debug("None of " + string.Join(", ", candidates) + " found");
            return null;
        }

        private static void Strip(GameObject go)
        {
            // Read before the passes below destroy components.
            bool hasItem = go.GetComponent<ItemDrop>() != null;

            // Several passes, as a script another one depends on cannot go before it.
            for (int pass = 0; pass < 4; pass++)
            {
                // Up to four passes, stopping early once none are left. Components are removed at
                // once, in reverse order, so the next lookup sees only the ones that are still
                // there.
                MonoBehaviour[] scripts = go.GetComponentsInChildren<MonoBehaviour>(true);
                if (scripts.Length == 0)
                {
                    break;
                }
                for (int i = scripts.Length - 1; i >= 0; i--)
                {
                    UnityEngine.Object.DestroyImmediate(scripts[i]);
                }
            }

            // Rigidbodies are removed after the scripts.
            foreach (Rigidbody rb in go.GetComponentsInChildren<Rigidbody>(true))
            {
                UnityEngine.Object.DestroyImmediate(rb);
            }

            if (!hasItem)
            {
                return;
            }

            // On item prefabs, particle systems on children are switched off, and the object's own
            // system is kept but stops emitting and drawing.
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps.gameObject != go)
                {
                    ps.gameObject.SetActive(false);
                    continue;
                }

                ParticleSystem.MainModule main = ps.main;
                main.playOnAwake = false;
                ParticleSystem.EmissionModule em = ps.emission;
                em.enabled = false;

                ParticleSystemRenderer psr = ps.GetComponent<ParticleSystemRenderer>();
                if (psr != null)
                {
                    psr.enabled = false;
                }
            }
        }

        // Sits the object's base on the given point, centred on it horizontally.
        private static void Move(GameObject go, Bounds bounds, Vector3 pos)
        {
            Vector3 lp = go.transform.localPosition;
            // The object is shifted so the centre of its bounds in x and z and the bottom of its
            // bounds land on pos. Bounds centred at (0.3, _, -0.1) with min y 0.2, moved to (0,
            // -0.35, 0), shift by (-0.3, -0.55, 0.1). This works because the object's parent is
            // root, and the bounds are in root space.
            go.transform.localPosition = new Vector3(lp.x + pos.x - bounds.center.x, lp.y + pos.y - bounds.min.y, lp.z + pos.z - bounds.center.z);
        }

        // Bounds in the root's own space. MeshFilter vertices are in the object's space and the
        // object sits on top of the root, so they have to be carried all the way there.
        private static Bounds LocalBounds(GameObject go)
        {
            bool first = false;
            Bounds bounds = new Bounds();

            foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null || !ActiveBelow(mf.transform, go.transform))
                {
                    continue;
                }

                Bounds m = mf.sharedMesh.bounds;
                for (int c = 0; c < 8; c++)
                {
                    Vector3 corner = m.center + Vector3.Scale(m.extents, new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1f : 1f));
                    // All eight corners of each mesh box are carried into root space, so a rotated
                    // box is fully enclosed. With no usable mesh, the result is a zero-size box at
                    // the root's origin.
                    Vector3 p = root.transform.InverseTransformPoint(mf.transform.TransformPoint(corner));

                    if (!first)
                    {
                        bounds = new Bounds(p, Vector3.zero);
                        first = true;
                    }
                    else
                    {
                        bounds.Encapsulate(p);
                    }
                }
            }

            return bounds;
        }

        // Whether every object from this one up to the top has its own active flag set. Inactive
        // children are variants that are not shown, and counting them would distort the size.
        private static bool ActiveBelow(Transform t, Transform top)
        {
            // Walks up from t, stopping at top, and then checks top's own flag. It reads
            // activeSelf, so the state of root and anything above top does not matter.
            while (t != null && t != top)
            {
                if (!t.gameObject.activeSelf)
                {
                    return false;
                }

                t = t.parent;
            }

            return top.gameObject.activeSelf;
        }

        private static float Range(float min, float max)
        {
            // Uniform in the range from min up to max; Range(-8, 8) with a draw of 0.75 returns 4.
            return min + (float)random.NextDouble() * (max - min);
        }
    }
}
