/*
 * While the local player carries Heimdall's effect, nearby creature AIs are scanned four times a
 * second, and the ones judged to be coming for the player get a session-only minimap pin. Pins are
 * kept in a dictionary keyed by AI. Each scan removes pins whose AI is gone or no longer marked
 * and adds pins for newly marked ones. Between scans, the pins are moved every frame. Losing the
 * effect, the player or the minimap clears all pins.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace StandingStonesOfValheim
{
    /// <summary>
    /// Heimdall: the enemies coming at the player are shown on the map.
    /// These are client-side map pins only – no map data is changed and nobody elsewhere is affected.
    /// A remote enemy's target is not known here, so for those the closest player is checked instead; a false alarm disappears with the next scan.
    /// </summary>
    internal static class Heimdall
    {
        /// <summary>
        /// A destroyed AI compares equal to null under Unity's overloaded equality, so the next
        /// scan drops its pin.
        /// </summary>
        static readonly Dictionary<BaseAI, Minimap.PinData> pins = new Dictionary<BaseAI, Minimap.PinData>();
        static float nextScan;

        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null || Minimap.instance == null || !StoneEffects.LocalHas("Heimdall")) { Clear(); return; }
            // Scans at most every 0.25 seconds; the position update below still runs every frame.
            if (Time.time >= nextScan) { nextScan = Time.time + 0.25f; Scan(player); }
            // The pins would chase their enemies visibly from one scan to the next, so they are moved every frame.
            foreach (KeyValuePair<BaseAI, Minimap.PinData> pin in pins) if (pin.Key != null) pin.Value.m_pos = pin.Key.transform.position;
        }

        static void Scan(Player player)
        {
            // V(0) is the scan radius, measured in full 3D distance from the player.
            float range = Stone.Find("Heimdall").V(0);
            var marked = new HashSet<BaseAI>();
            foreach (BaseAI ai in BaseAI.BaseAIInstances)
            {
                if (ai == null || Vector3.Distance(ai.transform.position, player.transform.position) > range) continue;
                Character character = ai.GetComponent<Character>();
                // Dead and tamed creatures are never marked.
                if (character == null || character.IsDead() || character.IsTamed()) continue;
                if (ComingFor(ai, character, player)) marked.Add(ai);
            }
            var dead = new List<BaseAI>();
            // Stale entries are collected first, because removing while iterating the keys would
            // break the enumeration.
            foreach (BaseAI ai in pins.Keys) if (ai == null || !marked.Contains(ai)) dead.Add(ai);
            foreach (BaseAI ai in dead) { Minimap.instance.RemovePin(pins[ai]); pins.Remove(ai); }
            foreach (BaseAI ai in marked) if (!pins.ContainsKey(ai))
                {
                    // The pins are not saved, they only live during the session.
                    Minimap.PinData pin = Minimap.instance.AddPin(ai.transform.position, Minimap.PinType.Icon3, "", false, false, 0L, new Splatform.PlatformUserID());
                    // The pin's icon is replaced by the mod's dot sprite.
                    pin.m_icon = Runes.Dot();
                    pins[ai] = pin;
                }
        }

        /// <summary>
        /// Whether the creature is out after the player. Only its owner knows its target;
        /// for the others the client decides from what it can see.
        /// </summary>
        static bool ComingFor(BaseAI ai, Character character, Player player)
        {
            ZNetView nview = ai.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return false;
            // The owning client knows the real target, so the check is exact.
            if (nview.IsOwner()) return ai.GetTargetCreature() == player;
            // Elsewhere a creature counts if it has some target, is hostile to the player, and the
            // player is the closest one within 200 units.
            return ai.HaveTarget() && BaseAI.IsEnemy(character, player) && Player.GetClosestPlayer(ai.transform.position, 200f) == player;
        }

        static void Clear()
        {
            // Nothing to do when no pins exist; the pins are still forgotten even if the minimap
            // is gone.
            if (pins.Count == 0) return;
            if (Minimap.instance != null) foreach (Minimap.PinData pin in pins.Values) Minimap.instance.RemovePin(pin);
            pins.Clear();
        }
    }
}
