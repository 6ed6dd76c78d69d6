/*
 * Registers five console commands when the game's terminal is set up: ssov_info and ssov_goto
 * report on or teleport to standing stone locations, ssov_placestones adds missing stones through
 * ExistingWorlds, and ssov_reset and ssov_findall change the local character's stone data.
 * Commands that need the world's location list first pass through OnServer, because that list is
 * only read on the server or host. Instances filters ZoneSystem's location list down to standing
 * stones, optionally of one god, and Distance measures how far one lies on the ground plane. The
 * per-character parts work through StoneData and need only a local player.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace StandingStonesOfValheim
{
    // Dev/admin commands:
    //   ssov_info               - which stone the character has, which they found,
    //                             how many of each stone the world has; on the
    //                             server also how far the closest one is
    //   ssov_goto [stone]       - teleport to the closest one of that god, or to
    //                             the closest one the character hasn't found
    //   ssov_placestones        - add the stones this world is missing now
    //   ssov_reset / ssov_findall - per-character testing helpers
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class Commands
    {
        /// <summary>
        /// Runs after Terminal.InitTerminal; each ConsoleCommand built here is registered with the
        /// terminal, so none of them is kept in a variable.
        /// </summary>
        private static void Postfix()
        {
            new Terminal.ConsoleCommand("ssov_info", "- StandingStonesOfValheim: how many of each standing stone this world has, and which ones you have found",
                delegate (Terminal.ConsoleEventArgs args)
                {
                    Player player = Player.m_localPlayer;
                    if (player != null)
                    {
                        // Active returns null while no stone is chosen, which is printed as
                        // "none".
                        Stone active = StoneData.Active(player);
                        args.Context.AddString("Chosen: " + (active != null ? active.Id : "none") +
                            ". Found: " + Join(StoneData.Found(player)) +
                            ". Bound to the altar: " + Join(StoneData.Bound(player)) + ".");
                    }

                    // The character part above prints on any client, but the counts and distances
                    // below need the world's location list, so a client stops here after OnServer
                    // explains why.
                    if (!OnServer(args.Context))
                    {
                        return;
                    }

                    // With no local player, such as at a server console, distances are measured
                    // from the world origin.
                    Vector3 from = player != null ? player.transform.position : Vector3.zero;
                    List<ZoneSystem.LocationInstance> all = Instances(null);
                    // An empty list from Instances(null) means the world has no stone of any god,
                    // which gets its own hint instead of printing nothing.
                    if (all.Count == 0)
                    {
                        args.Context.AddString("This world has no standing stones yet. With PlaceInExistingWorlds on they are added a little after the world loads; ssov_placestones (devcommands) adds them now.");
                        return;
                    }

                    foreach (Stone stone in Stone.All)
                    {
                        List<ZoneSystem.LocationInstance> ofThis = Instances(stone);
                        if (ofThis.Count == 0)
                        {
                            continue;
                        }

                        // Sorting by ground distance leaves the closest at index 0; stones 120 m
                        // and 40 m away sort to 40 first, and "40 m away" is printed.
                        ofThis.Sort((a, b) => Distance(a, from).CompareTo(Distance(b, from)));
                        args.Context.AddString(stone.Id + ": " + ofThis.Count + " in the world, closest " +
                            Distance(ofThis[0], from).ToString("0", CultureInfo.InvariantCulture) + " m away");
                    }

                    args.Context.AddString("Teleport to one: ssov_goto [stone] (needs devcommands)");
                });

            new Terminal.ConsoleCommand("ssov_goto", "[stone] - StandingStonesOfValheim: teleport to the closest standing stone of that god, or without a name to the closest one you haven't found",
                delegate (Terminal.ConsoleEventArgs args)
                {
                    Player player = Player.m_localPlayer;
                    if (!OnServer(args.Context) || player == null)
                    {
                        return;
                    }

                    // Stays null when no name is given, which means any stone the character has
                    // not yet found.
                    Stone only = null;
                    if (args.Length > 1)
                    {
                        foreach (Stone stone in Stone.All)
                        {
                            // Names match case-insensitively, so "ODIN" and "odin" both find a
                            // stone whose id is "Odin".
                            if (string.Equals(stone.Id, args[1], StringComparison.OrdinalIgnoreCase))
                            {
                                only = stone;
                            }
                        }

                        if (only == null)
                        {
                            args.Context.AddString("Unknown stone " + args[1] + ".");
                            return;
                        }
                    }

                    Vector3 from = player.transform.position;
                    List<string> found = StoneData.Found(player);
                    bool any = false;
                    // A default struct has no real position, so the any flag keeps it from being
                    // compared before the first candidate is stored.
                    ZoneSystem.LocationInstance closest = default(ZoneSystem.LocationInstance);
                    foreach (ZoneSystem.LocationInstance instance in Instances(only))
                    {
                        // Instances only keeps locations whose prefab maps to a stone, so
                        // ByLocation gives a non-null stone here.
                        Stone stone = Stone.ByLocation(instance.m_location.m_prefabName);
                        // Found stones are skipped only when no god was named; a named god is
                        // reached whether found or not.
                        if (only == null && found.Contains(stone.Id))
                        {
                            continue;
                        }

                        // Keeps the nearer instance; with candidates at 300 m and then 90 m,
                        // closest ends as the 90 m one.
                        if (!any || Distance(instance, from) < Distance(closest, from))
                        {
                            closest = instance;
                        }

                        any = true;
                    }

                    if (!any)
                    {
                        args.Context.AddString(only == null ? "You have found every stone this world has." : "This world has no " + only.Id + " stone.");
                        return;
                    }

                    Vector3 target = closest.m_position;
                    // The target is 6 m off the stone on both the x and z axes, about 8.5 m
                    // diagonally, and 1 m above the stone's recorded position.
                    player.TeleportTo(new Vector3(target.x + 6f, target.y + 1f, target.z + 6f), player.transform.rotation, true);
                    // The printed distance is from where the player stood before teleporting.
                    args.Context.AddString("Teleporting " + Distance(closest, from).ToString("0", CultureInfo.InvariantCulture) + " m to " + closest.m_location.m_prefabName + ".");
                }, isCheat: true,
                optionsFetcher: delegate ()
                {
                    // Tab completion for ssov_goto offers the ids of Stone.Placed.
                    List<string> options = new List<string>();
                    foreach (Stone stone in Stone.Placed())
                    {
                        options.Add(stone.Id);
                    }

                    return options;
                });

            new Terminal.ConsoleCommand("ssov_placestones", "- StandingStonesOfValheim: add the stones this world is missing now (as on a world's first start with the mod, also in explored land); host or single player",
                delegate (Terminal.ConsoleEventArgs args)
                {
                    if (!OnServer(args.Context))
                    {
                        return;
                    }

                    args.Context.AddString("Looking for missing stones; the result follows here and in the log.");
                    // The terminal is passed on so RunNow can print its result there.
                    ExistingWorlds.RunNow(args.Context);
                }, isCheat: true);

            new Terminal.ConsoleCommand("ssov_reset", "- StandingStonesOfValheim: this character forgets every standing stone (for testing)",
                delegate (Terminal.ConsoleEventArgs args)
                {
                    if (Player.m_localPlayer == null)
                    {
                        return;
                    }

                    StoneData.Reset(Player.m_localPlayer);
                    // Effects are applied again after the reset so the character's current effects
                    // follow the now empty stone data.
                    StoneEffects.Apply(Player.m_localPlayer);
                    args.Context.AddString("Forgot every standing stone.");
                }, isCheat: true);

            new Terminal.ConsoleCommand("ssov_findall", "- StandingStonesOfValheim: this character has found every standing stone (for testing)",
                delegate (Terminal.ConsoleEventArgs args)
                {
                    if (Player.m_localPlayer == null)
                    {
                        return;
                    }

                    foreach (Stone stone in Stone.All)
                    {
                        StoneData.AddFound(Player.m_localPlayer, stone.Id);
                    }

                    args.Context.AddString("Found every standing stone.");
                }, isCheat: true);
        }

        private static string Join(List<string> ids)
        {
            // An empty list prints as "none" instead of an empty string.
            return ids.Count > 0 ? string.Join(", ", ids.ToArray()) : "none";
        }

        // The world and its standing stone locations are only authoritative on
        // the server.
        private static bool OnServer(Terminal context)
        {
            // ZoneSystem.instance is checked as well because Instances reads its location list
            // directly.
            if (ZoneSystem.instance != null && ZNet.instance != null && ZNet.instance.IsServer())
            {
                return true;
            }

            context.AddString("Where the stones are is only known on the server (single player or the host).");
            return false;
        }

        /// <summary>
        /// Returns every standing stone location when only is null, otherwise just those whose
        /// prefab maps to that same Stone object; locations with no m_location are skipped.
        /// </summary>
        internal static List<ZoneSystem.LocationInstance> Instances(Stone only)
        {
            List<ZoneSystem.LocationInstance> result = new List<ZoneSystem.LocationInstance>();
            foreach (ZoneSystem.LocationInstance instance in ZoneSystem.instance.GetLocationList())
            {
                if (instance.m_location == null)
                {
                    continue;
                }

                Stone stone = Stone.ByLocation(instance.m_location.m_prefabName);
                if (stone != null && (only == null || only == stone))
                {
                    result.Add(instance);
                }
            }

            return result;
        }

        internal static float Distance(ZoneSystem.LocationInstance instance, Vector3 from)
        {
            Vector3 position = instance.m_position;
            // Height is ignored: a stone 3 m east, 4 m north and 50 m up the hill counts as 5 m
            // away.
            return new Vector2(position.x - from.x, position.z - from.z).magnitude;
        }
    }
}
