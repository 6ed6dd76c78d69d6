using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace StandingStonesOfValheim;

// Heimdall marks on the minimap the creatures within range that are hunting the player, for as long as they
// are still after him.
internal static class Heimdall
{
  private static readonly Dictionary<BaseAI, Minimap.PinData> pins = new Dictionary<BaseAI, Minimap.PinData>();
  private static float nextScan;

  internal static void Tick()
  {
    Player player = Player.m_localPlayer;
    if (player == null || Minimap.instance == null || !StoneEffects.LocalHas("Heimdall"))
    {
      // Losing the blessing, the player or the minimap removes every mark at once.
      Clear();
      return;
    }
    if (Time.time >= nextScan)
    {
      // At most four scans a second, but mark positions below still update every frame.
      nextScan = Time.time + 0.25f;
      Scan(player);
    }
    // The marks ride with the creatures rather than standing still where they were seen.
    foreach (KeyValuePair<BaseAI, Minimap.PinData> pin in pins)
      if (pin.Key != null) pin.Value.m_pos = pin.Key.transform.position;
  }

  private static void Scan(Player player)
  {
    float range = Stone.Find("Heimdall").V();
    var wanted = new HashSet<BaseAI>();
    foreach (BaseAI ai in BaseAI.BaseAIInstances)
    {
      if (ai == null || ai.GetTargetCreature() != player) continue;
      Character character = ai.GetComponent<Character>();
      // Dead and tamed creatures are excluded, as are those farther than V() from the player.
      if (character == null || character.IsDead() || character.IsTamed() || Vector3.Distance(ai.transform.position, player.transform.position) > range) continue;
      wanted.Add(ai);
    }
    // Collected first, because the dictionary cannot change while it is enumerated.
    var gone = new List<BaseAI>();
    foreach (BaseAI ai in pins.Keys)
      if (ai == null || !wanted.Contains(ai)) gone.Add(ai);
    foreach (BaseAI ai in gone)
    {
      Minimap.instance.RemovePin(pins[ai]);
      pins.Remove(ai);
    }
    foreach (BaseAI ai in wanted)
    {
      // A creature that already has a pin keeps it, so there is never more than one per creature.
      if (pins.ContainsKey(ai)) continue;
      Minimap.PinData pin = Minimap.instance.AddPin(ai.transform.position, Minimap.PinType.Icon3, "", false, false, 0);
      pin.m_icon = Runes.Dot();
      pins[ai] = pin;
    }
  }

  private static void Clear()
  {
    if (pins.Count == 0) return;
    if (Minimap.instance != null) foreach (Minimap.PinData pin in pins.Values) Minimap.instance.RemovePin(pin);
    pins.Clear();
  }
}

// The daily call: the configured key asks the powers for the day's call. Alt keys held without being part
// of the shortcut keep it from firing.
internal static class DailyPower
{
  private static readonly MethodInfo takeInput = AccessTools.Method(typeof(Player), "TakeInput");

  internal static string KeyText()
  {
    return Plugin.DailyKey.Value.ToString();
  }

  internal static void Tick()
  {
    Player player = Player.m_localPlayer;
    if (player == null || !Plugin.DailyKey.Value.IsDown()) return;
    bool modified = false;
    foreach (KeyCode key in Plugin.DailyKey.Value.Modifiers)
      if (key == KeyCode.LeftAlt || key == KeyCode.RightAlt || key == KeyCode.AltGr) modified = true;
    // A held Alt that the shortcut does not include blocks the call.
    if (!modified && (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) || Input.GetKey(KeyCode.AltGr))) return;
    // The key is ignored while the altar panel is open, while the player is dead or while the game takes no input.
    if (AltarPanel.IsOpen || player.IsDead() || !(bool)takeInput.Invoke(player, null)) return;
    Powers.CallDaily(player);
  }
}
