/*
 * Awake stores the logger and this instance in statics, binds the config entries, and then
 * subscribes to two Jotunn events that fire later, once the game's prefabs and locations exist.
 * Each handler unsubscribes itself before doing its work, so stone effects, the altar and stone
 * locations are registered only once. Debug writes to the log only while the DebugLog setting is
 * on.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace StandingStonesOfValheim
{
    // Entry point: binds the settings, registers the stones' effects and locations once the
    // game's prefabs and locations are available, and applies the patches.
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The same string serves as the BepInEx plugin id and, below, as the Harmony instance id.
        /// </summary>
        public const string Guid = ModName;
        public const string ModName = "StandingStonesOfValheim";
        public const string Version = "1.1.0";

        internal static ConfigEntry<int> CopiesPerStone;
        internal static ConfigEntry<float> StoneSpacing;
        internal static ConfigEntry<bool> PlaceInExistingWorlds;
        internal static ConfigEntry<KeyboardShortcut> DailyKey;
        internal static ConfigEntry<bool> DebugLog;

        internal static new ManualLogSource Log;
        internal static Plugin Instance;

        private void Awake()
        {
            // Log and Instance are set before anything else, because other static code such as
            // Debug and the hint coroutine reaches the plugin through them.
            Log = Logger;
            Instance = this;

            // All three world generation entries are made admin-only through Admin(); their bounds
            // are enforced by the AcceptableValue ranges.
            CopiesPerStone = Config.Bind("1 - World generation", "CopiesPerStone", 3,
                new ConfigDescription(
                    "How many of each god's stone a world has. The game tries this many when a world " +
                    "is made; in an older world the missing ones are added once (see " +
                    "PlaceInExistingWorlds). A copy that finds no good spot is left out.",
                    new AcceptableValueRange<int>(1, 10), Admin()));
            StoneSpacing = Config.Bind("1 - World generation", "StoneSpacing", 400f,
                new ConfigDescription(
                    "The least distance in metres between any two standing stones.",
                    new AcceptableValueRange<float>(100f, 3000f), Admin()));
            PlaceInExistingWorlds = Config.Bind("1 - World generation", "PlaceInExistingWorlds", true,
                "In a world made before this mod (or missing some stones), the server adds the " +
                "missing stones once, after the world loads: one of each god's in land already " +
                "explored (on open, fairly flat ground away from players' buildings and the " +
                "game's own places), the rest in land nobody has been to yet. Then the world is " +
                "marked, so it doesn't happen again. ssov_placestones (devcommands) runs it " +
                "again by hand.");

            DailyKey = Config.Bind("2 - Keys", "DailyPowerKey", new KeyboardShortcut(KeyCode.H),
                "The key that calls your stone's daily power (Freyja's blessing). " +
                "Ignored while Alt is held, so Alt+H stays free for other mods.");
            DebugLog = Config.Bind("9 - Debug", "DebugLog", false,
                "Writes how the stones were built and where they are to the BepInEx log. Useful " +
                "when reporting a problem.");

            // The stones' own settings are bound on the same config file, after this plugin's
            // entries.
            Stone.BindConfig(Config);
            Texts.LoadOwn();

            gameObject.AddComponent<StoneUpdater>();
            // These handlers only subscribe here; the actual registration waits until the game
            // data they need has loaded.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabs;
            ZoneManager.OnVanillaLocationsAvailable += OnVanillaLocations;
            // PatchAll applies every Harmony patch class in the assembly, including the nested
            // patches in HelMark and Powers.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        }

        /// <summary>
        /// Returns a new attributes object for each entry, marked admin-only for the configuration
        /// manager.
        /// </summary>
        internal static ConfigurationManagerAttributes Admin()
        {
            return new ConfigurationManagerAttributes { IsAdminOnly = true };
        }

        private void OnVanillaPrefabs()
        {
            // Unsubscribing first keeps a repeated event from registering the effects a second
            // time.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabs;
            StoneEffects.Register();
            RuneAltar.Register();
        }

        private void OnVanillaLocations()
        {
            ZoneManager.OnVanillaLocationsAvailable -= OnVanillaLocations;
            StoneBuilder.RegisterLocations();
        }

        internal static void Debug(string message)
        {
            // DebugLog is read on each call, so switching it on takes effect at once; it must not
            // be called before Awake has bound DebugLog.
            if (DebugLog.Value) Log.LogInfo(message);
        }
    }
}
