// Stand-in for Jotunn, the modding library (not served by any registry): the managers, entities and
// configs the mod calls. Each manager does the plain work its callers need: prefabs by name, custom
// locations handed to the world's ZoneSystem, pieces for the Hammer, status effects for ObjectDB,
// translations by language and a plain GUI made of GameObjects.
using System;
using System.Collections.Generic;
using System.Text.Json;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    public static class Main { public const string ModGuid = "com.jotunn.jotunn"; }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        // The real library refuses peers without the mod; here every peer runs it.
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }
}

namespace Jotunn.Extensions
{
    // The mod imports this namespace; it calls none of its helpers.
    public static class ExtensionsNamespace { }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item; public int Amount;
        /// <summary>
        /// amountPerLevel and recover are dropped in this stub. Jotunn's RequirementConfig keeps
        /// both and carries them into the piece's requirements.
        /// </summary>
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false) { Item = item; Amount = amount; }
    }

    public class PieceConfig
    {
        public string Name, Description, PieceTable, Category;
        public Sprite Icon;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }

    public class LocationConfig
    {
        public Heightmap.Biome Biome;
        public Heightmap.BiomeArea BiomeArea = Heightmap.BiomeArea.Everything;
        public int Quantity = 100;
        public bool Priotized, ClearArea, RandomRotation = true;
        public float ExteriorRadius = 10f, MinTerrainDelta, MaxTerrainDelta = 2f, MinAltitude = -1000f, MaxAltitude = 1000f, MinDistanceFromSimilar;
        public string Group = "";
    }
}

namespace Jotunn.Entities
{
    using Jotunn.Configs;

    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }
        /// <summary>
        /// fixReference is ignored in this stub. In Jotunn, true makes the entity resolve mock
        /// references in the status effect to the game's real assets.
        /// </summary>
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) { StatusEffect = statusEffect; }
    }

    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
        internal readonly PieceConfig Config;

        /// <summary>
        /// fixReference is ignored here. In Jotunn, true resolves mock references in the piece
        /// prefab to the game's real assets.
        /// </summary>
        public CustomPiece(GameObject prefab, bool fixReference, PieceConfig config)
        {
            PiecePrefab = prefab;
            Config = config;
            PieceTable = config.PieceTable;
            Piece = prefab.GetComponent<Piece>() ?? prefab.AddComponent<Piece>();
            if (config.Name != null) Piece.m_name = config.Name;
            if (config.Description != null) Piece.m_description = config.Description;
            if (config.Icon != null) Piece.m_icon = config.Icon;
        }
    }

    public class CustomLocation
    {
        public GameObject Prefab { get; }
        public ZoneSystem.ZoneLocation ZoneLocation { get; }

        /// <summary>
        /// fixReference is ignored here as well. Jotunn uses it to resolve mock references in the
        /// location prefab.
        /// </summary>
        public CustomLocation(GameObject prefab, bool fixReference, LocationConfig config)
        {
            Prefab = prefab;
            ZoneLocation = new ZoneSystem.ZoneLocation
            {
                m_prefabName = prefab.name, m_prefab = prefab, m_biome = config.Biome, m_biomeArea = config.BiomeArea,
                m_quantity = config.Quantity, m_prioritized = config.Priotized, m_exteriorRadius = config.ExteriorRadius,
                m_clearArea = config.ClearArea, m_randomRotation = config.RandomRotation, m_minTerrainDelta = config.MinTerrainDelta,
                m_maxTerrainDelta = config.MaxTerrainDelta, m_minAltitude = config.MinAltitude, m_maxAltitude = config.MaxAltitude,
                m_group = config.Group ?? "", m_minDistanceFromSimilar = config.MinDistanceFromSimilar
            };
        }
    }

    // Words by language; the game's Localization takes those of its language when it sets it up.
    public class CustomLocalization
    {
        private static readonly Dictionary<string, Dictionary<string, string>> words = new Dictionary<string, Dictionary<string, string>>();

        public void AddJsonFile(string language, string content)
        {
            Dictionary<string, string> parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(content);
            Dictionary<string, string> table;
            if (!words.TryGetValue(language, out table)) words[language] = table = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> word in parsed) table[word.Key] = word.Value;
            if (Localization.instance.GetSelectedLanguage() == language)
                foreach (KeyValuePair<string, string> word in parsed) Localization.instance.AddWord(word.Key, word.Value);
        }

        internal static IEnumerable<KeyValuePair<string, string>> WordsFor(string language)
        {
            Dictionary<string, string> table;
            return words.TryGetValue(language, out table) ? new Dictionary<string, string>(table) : new Dictionary<string, string>();
        }
    }
}

namespace Jotunn.Managers
{
    using Jotunn.Entities;

    public class PrefabManager
    {
        public static event Action OnVanillaPrefabsAvailable;
        public static PrefabManager Instance { get; } = new PrefabManager();
        private readonly Dictionary<string, GameObject> clones = new Dictionary<string, GameObject>();
        private static GameObject container;

        // The host's part: raised once the game's prefabs exist.
        public static void RaiseVanillaPrefabsAvailable() { OnVanillaPrefabsAvailable?.Invoke(); }

        public GameObject GetPrefab(string name)
        {
            GameObject prefab;
            if (clones.TryGetValue(name, out prefab)) return prefab;
            return ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        }

        // A copy of a prefab kept out of the world, under a new name.
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject original = GetPrefab(baseName);
            if (original == null) return null;
            GameObject copy = UnityEngine.Object.Instantiate(original, Container(), false);
            copy.name = name;
            clones[name] = copy;
            return copy;
        }

        // Prefabs stay here, out of the world.
        public static Transform Container()
        {
            if (container == null) { container = new GameObject("Prefabs"); container.SetActive(false); }
            return container.transform;
        }
    }

    public class ZoneManager
    {
        public static event Action OnVanillaLocationsAvailable;
        public static ZoneManager Instance { get; } = new ZoneManager();
        private readonly List<CustomLocation> locations = new List<CustomLocation>();

        // The host's part: raised once the world's ZoneSystem has its own locations; the custom
        // locations added then join them.
        public static void RaiseVanillaLocationsAvailable()
        {
            OnVanillaLocationsAvailable?.Invoke();
            foreach (CustomLocation location in Instance.locations)
                if (!ZoneSystem.instance.m_locations.Contains(location.ZoneLocation)) ZoneSystem.instance.m_locations.Add(location.ZoneLocation);
        }

        public GameObject CreateLocationContainer(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(PrefabManager.Container(), false);
            return go;
        }

        public bool AddCustomLocation(CustomLocation location) { locations.Add(location); return true; }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        public bool AddStatusEffect(CustomStatusEffect effect)
        {
            ObjectDB.instance.m_StatusEffects.Add(effect.StatusEffect);
            return true;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        private readonly List<CustomPiece> pieces = new List<CustomPiece>();

        // A piece joins its table; its requirements become the items they name.
        public bool AddPiece(CustomPiece piece)
        {
            var resources = new List<Piece.Requirement>();
            foreach (Jotunn.Configs.RequirementConfig req in piece.Config.Requirements)
            {
                GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(req.Item) : null;
                if (item != null) resources.Add(new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = req.Amount });
            }
            piece.Piece.m_resources = resources.ToArray();
            pieces.Add(piece);
            if (ZNetScene.instance != null) ZNetScene.instance.AddPrefab(piece.PiecePrefab);
            return true;
        }

        public List<Piece> GetPieces(string table)
        {
            return pieces.FindAll(p => p.PieceTable == table).ConvertAll(p => p.Piece);
        }
    }

    // A plain GUI: panels, texts and buttons are GameObjects under CustomGUIFront.
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        public static GameObject CustomGUIFront;
        public static bool IsInputBlocked { get; private set; }
        /// <summary>
        /// Both fonts are empty new Font objects in this stub. Jotunn's GUIManager provides the
        /// game's own Averia Serif fonts.
        /// </summary>
        public Font AveriaSerifBold = new Font(), AveriaSerif = new Font();

        /// <summary>
        /// This stub only records the flag. Jotunn's BlockInput also stops the player's and the
        /// camera's input while it is set.
        /// </summary>
        public static void BlockInput(bool block) { IsInputBlocked = block; }

        private static GameObject Element(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return go;
        }

        /// <summary>
        /// draggable is ignored and the Image gets no sprite in this stub. Jotunn's wood panel uses
        /// the game's wood sprite and adds a drag handler when draggable is true.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable)
        {
            GameObject go = Element("WoodPanel", parent, anchorMin, anchorMax, position, width, height);
            go.AddComponent<Image>();
            return go;
        }

        /// <summary>
        /// outline, outlineColor and addContentSizeFitter are ignored here. Jotunn adds an Outline
        /// in outlineColor and a ContentSizeFitter when they are asked for.
        /// </summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject go = Element("Text", parent, anchorMin, anchorMax, position, width, height);
            Text t = go.AddComponent<Text>();
            t.text = text; t.font = font; t.fontSize = fontSize; t.color = color;
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            GameObject go = Element("Button", parent, anchorMin, anchorMax, position, width, height);
            go.AddComponent<Button>();
            CreateText(text, go.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, AveriaSerifBold, 16, Color.white, false, Color.black, width, height, false);
            return go;
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization own = new CustomLocalization();
        public CustomLocalization GetLocalization() { return own; }
    }
}
