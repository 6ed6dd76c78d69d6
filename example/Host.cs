// The host's part, and no more: what BepInEx, Jotunn and the game do around the mod. It loads the
// plug-in, serves the game's prefabs, items and status effects, raises the host's events, starts a
// world (as server, or as a client of a server on this machine) and ticks the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

public static class Host
{
    // Items by prefab name, with their shown names: materials and small props, long weapons and
    // tools, and shields (each blocking 4 more than the one before).
    private static readonly string[] Items = { "Stone", "Wood", "Flint", "DeerHide", "Copper", "TrollHide", "Iron", "Guck", "Silver", "WolfPelt", "BlackMetal", "LoxPelt", "Eitr", "BlackCore", "FlametalNew", "FrostCore", "Frostwood", "SerpentScale",
        "Tankard", "TrophyDeer", "TrophyDraugr", "TrophyWolf", "TrophyFenring", "TrophySerpent", "Fish1", "Feathers", "AmberPearl", "CapeFeather" };
    private static readonly string[] Weapons = { "SwordBronze", "SwordSilver", "AxeBronze", "AxeJotunBane", "AxeBerzerkr", "SpearFlint", "SpearWolfFang", "Bow", "ArrowWood", "PickaxeAntler", "FishingRod", "SledgeIron", "StaffFireball", "StaffGreenRoots", "KnifeSkollAndHati", "KnifeBlackMetal" };
    private static readonly string[] Shields = { "ShieldWood", "ShieldSilver", "ShieldBlackmetal", "ShieldFlametal" };
    // Pieces and pickables that stones stand with, by size.
    private static readonly Dictionary<string, Vector3> Props = new Dictionary<string, Vector3>
    {
        ["fire_pit"] = new Vector3(1.5f, 0.5f, 1.5f), ["piece_spinningwheel"] = new Vector3(1f, 1.5f, 0.8f), ["piece_groundtorch_wood"] = new Vector3(0.3f, 1.6f, 0.3f),
        ["StatueThor"] = new Vector3(1f, 2.5f, 1f), ["crypt_skeleton_laying"] = new Vector3(0.6f, 0.3f, 1.8f), ["bone_stack"] = new Vector3(0.8f, 0.5f, 0.8f),
        ["Pickable_Flax_Wild"] = new Vector3(0.4f, 1f, 0.4f), ["Pickable_Barley_Wild"] = new Vector3(0.4f, 1f, 0.4f), ["Pickable_Thistle"] = new Vector3(0.4f, 0.7f, 0.4f), ["Pickable_Dandelion"] = new Vector3(0.3f, 0.4f, 0.3f)
    };

    /// <summary>
    /// Settings for one run, filled by Parse. Listen stays -1 when no port is given, and Start then
    /// opens none. Connect stays null unless --connect is passed, which makes Start join a server
    /// instead of running the world.
    /// </summary>
    public class Options
    {
        public string Data = "playdata", World = "World", Player = "Player", Connect, Admin;
        public int Seed = 12345, Listen = -1, Port;
        public bool Vanilla;
    }

    public static GameObject Root;

    public static Options Parse(string[] args)
    {
        var o = new Options();
        for (int i = 0; i < args.Length; i++)
            switch (args[i])
            {
                case "--data": o.Data = args[++i]; break;
                case "--world": o.World = args[++i]; break;
                case "--player": o.Player = args[++i]; break;
                case "--seed": o.Seed = int.Parse(args[++i]); break;
                case "--vanilla": o.Vanilla = true; break;
                case "--listen": o.Listen = int.Parse(args[++i]); break;
                case "--admin": o.Admin = args[++i]; break;
                case "--connect": string[] at = args[++i].Split(':'); o.Connect = at[0]; o.Port = int.Parse(at[1]); break;
            }
        return o;
    }

    /// <summary>
    /// Builds a named object under Jotunn's prefab container. Its mesh has bounds but no vertices,
    /// and a box collider matches them; both are centred at half the height, so the object's base
    /// sits on its origin. Extra component types are added, and the object is registered with
    /// ZNetScene.instance, so the scene must exist before the first call.
    /// </summary>
    private static GameObject Prefab(string name, Vector3 size, params Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(PrefabManager.Container(), false);
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(new Vector3(0f, size.y / 2f, 0f), size) };
        go.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(new Shader("Custom/Piece")) };
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, size.y / 2f, 0f);
        box.size = size;
        foreach (Type type in components) go.AddComponent(type);
        ZNetScene.instance.AddPrefab(go);
        return go;
    }

    public static void Start(Options o)
    {
        // Set before anything else, because the BaseUnityPlugin constructor reads Paths.ConfigPath
        // to place the plug-in's .cfg file. With the default data folder, that file lands in
        // playdata/config.
        Paths.ConfigPath = Path.Combine(o.Data, "config");
        Root = new GameObject("_GameMain");
        new ZNetScene();
        Prefab("Vegvisir_Eikthyr", new Vector3(1.2f, 3.8f, 0.6f), typeof(Vegvisir));
        Prefab("RuneStone_Meadows", new Vector3(1f, 2.5f, 0.5f), typeof(RuneStone));
        Prefab("Rock_3", new Vector3(1.5f, 1f, 1.5f), typeof(MineRock5));
        Prefab("Beech1", new Vector3(1f, 8f, 1f), typeof(TreeBase));
        foreach (KeyValuePair<string, Vector3> prop in Props) Prefab(prop.Key, prop.Value);
        GameObject wall = Prefab("stone_wall_1x1", new Vector3(1f, 1f, 0.3f), typeof(Piece), typeof(WearNTear));
        wall.GetComponent<Piece>().m_name = "$piece_stonewall1x1";
        Prefab("fx_GP_Activation", Vector3.zero);
        ObjectDB db = Root.AddComponent<ObjectDB>();
        foreach (string item in Items.Concat(Weapons).Concat(Shields))
        {
            GameObject go = Prefab(item, Weapons.Contains(item) ? new Vector3(0.2f, 1.2f, 0.1f) : Shields.Contains(item) ? new Vector3(0.8f, 0.8f, 0.1f) : new Vector3(0.3f, 0.3f, 0.3f), typeof(ItemDrop));
            go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_" + item.ToLowerInvariant();
            // IndexOf gives -1 for anything that is not a shield, so its block power is 0.
            // ShieldWood gets 4, ShieldSilver 8, ShieldBlackmetal 12 and ShieldFlametal 16, so
            // reordering Shields changes these values.
            go.GetComponent<ItemDrop>().m_itemData.m_shared.m_blockPower = 4f * (Array.IndexOf(Shields, item) + 1);
            // The key has no dollar sign because Localize drops the $ before it looks a token up,
            // so $item_bow shows as Bow.
            Localization.instance.AddWord("item_" + item.ToLowerInvariant(), item);
            db.m_items.Add(go);
        }
        // SEMan and ObjectDB match an effect by the stable hash of its name, so the first argument
        // must equal the name callers hash, as TombStone does with CorpseRun. The second argument
        // is only the shown name.
        db.m_StatusEffects.Add(Effect<SE_Stats>("Cold", "Cold", s => { s.m_healthRegenMultiplier = 0.5f; s.m_staminaRegenMultiplier = 0.75f; }));
        db.m_StatusEffects.Add(Effect<SE_Stats>("Freezing", "Freezing", s => { s.m_healthRegenMultiplier = 0f; s.m_healthPerTick = -1f; s.m_speedModifier = -0.1f; }));
        db.m_StatusEffects.Add(Effect<SE_Stats>("CorpseRun", "Corpse run", s => s.m_speedModifier = 0.2f));
        db.m_StatusEffects.Add(Effect<SE_Rested>("Rested", "Rested", s => s.m_healthRegenMultiplier = 1.5f));
        // PrivateArea.CheckAccess sends $msg_privatezone, which resolves through this word.
        Localization.instance.AddWord("msg_privatezone", "This area is protected.");
        GUIManager.CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform));

        // BepInEx loads the plug-in; Jotunn tells it when the game's prefabs are there.
        if (!o.Vanilla) new GameObject("BepInEx_Manager").AddComponent<StandingStonesOfValheim.Plugin>();
        // Raised only after the plug-in component has been added and every prefab above is
        // registered.
        PrefabManager.RaiseVanillaPrefabsAvailable();

        // Builds the session ID from the player name, world name and listen port joined as text;
        // for example, Player, World and -1 give PlayerWorld-1. The mask keeps the ID between 0
        // and 2147483647, and two runs with the same three values get the same ID.
        long session = (o.Player + o.World + o.Listen).GetStableHashCode() & 0x7fffffffL;
        ZNet net = Root.AddComponent<ZNet>();
        new ZDOMan(session);
        ZoneSystem zones = Root.AddComponent<ZoneSystem>();
        zones.m_vegetation = new[] { "Beech1", "Rock_3" };
        // The biome flags are OR-ed, so the circle may be placed in Meadows or Black Forest. Its
        // prefab is built here as a 1 by 1 by 1 box carrying the Location marker.
        zones.m_locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = "StoneCircle", m_prefab = Prefab("StoneCircle", Vector3.one, typeof(Location)), m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest, m_quantity = 40, m_exteriorRadius = 12f, m_maxTerrainDelta = 4f, m_minAltitude = 1f });
        Game game = Root.AddComponent<Game>();
        game.m_saveFolder = o.Data;
        game.m_worldName = o.World;
        game.m_playerName = o.Player;
        Root.AddComponent<EnvMan>();
        Root.AddComponent<Minimap>();
        Root.AddComponent<TextViewer>();
        Root.AddComponent<UnityEngine.EventSystems.EventSystem>();
        Root.AddComponent<Console>();

        // In a client run, the world's seed comes from the server through the Connected callback.
        // None of the server steps below run on this side: the admin list, the save, the locations
        // and the spawn point.
        if (o.Connect != null)
        {
            new ZRoutedRpc(false, session);
            net.Connected += seed => { new WorldGenerator(seed); Debug.Log("Connected to the server"); };
            net.Connect(o.Connect, o.Port, o.Player, o.Player);
            // Each step ticks 0.05 s of game time and sleeps 20 ms, at most 100 times. So it gives
            // up after 5 s of game time and returns even if WorldGenerator.instance is still null.
            for (int i = 0; i < 100 && WorldGenerator.instance == null; i++) { Engine.Tick(0.05f); System.Threading.Thread.Sleep(20); }
            return;
        }
        new ZRoutedRpc(true, session);
        if (o.Admin != null) net.m_adminList.Add(o.Admin);
        if (o.Listen >= 0) Debug.Log("Listening on port " + net.Listen(o.Listen));
        int worldSeed = o.Seed;
        long uid;
        bool saved = game.LoadWorld(out int savedSeed, out uid);
        // A saved world keeps its own seed and UID, and --seed is ignored. A new world derives the
        // UID from the seed, for example 12345 * 7919 + 1 = 97760056. The product is computed in
        // long, so a large seed cannot overflow int.
        if (saved) worldSeed = savedSeed; else uid = worldSeed * 7919L + 1;
        new WorldGenerator(worldSeed);
        net.m_worldUID = uid;
        // Raised once the WorldGenerator exists, and before the saved world is restored and
        // GenerateLocationsIfNeeded runs.
        ZoneManager.RaiseVanillaLocationsAvailable();
        if (saved) game.RestoreWorld();
        zones.GenerateLocationsIfNeeded();
        game.m_spawnPoint = new Vector3(0f, WorldGenerator.instance.GetHeight(0f, 0f), 0f);
        Debug.Log((saved ? "Loaded" : "Generated") + " world " + o.World + " (seed " + worldSeed + ")");
    }

    /// <summary>
    /// Creates the effect as a ScriptableObject and sets name, the key SEMan looks it up by, and
    /// m_name, the shown name. It then lets set fill the fields of the concrete type.
    /// </summary>
    private static T Effect<T>(string name, string shown, Action<T> set) where T : StatusEffect
    {
        T effect = ScriptableObject.CreateInstance<T>();
        effect.name = name;
        effect.m_name = shown;
        set(effect);
        return effect;
    }

    /// <summary>
    /// Only a server saves the world; every run saves its player profile. The network shuts down
    /// after both saves.
    /// </summary>
    public static void Quit()
    {
        if (ZNet.instance.IsServer()) Game.instance.SaveWorld();
        Game.instance.SavePlayerProfile();
        ZNet.instance.Shutdown();
    }
}
