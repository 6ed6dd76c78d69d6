using System.Collections.Generic;
using System.Globalization;

namespace StandingStonesOfValheim;

// The player's standing with the stones, kept in the character's custom data so it is saved with the
// character. The keys start with the mod's prefix so they do not collide with other save data.
internal static class StoneData
{
  private const string ActiveKey = "SSoV_Active";
  private const string FoundKey = "SSoV_Found";
  private const string BoundKey = "SSoV_Bound";
  private const string MarkKey = "SSoV_HelMarkUntil";
  private const string DailyPrefix = "SSoV_Daily_";

  private static string Get(Player player, string key)
  {
    // A missing key and a missing player both read as "", so callers treat "" as nothing stored.
    return player != null && player.m_customData.TryGetValue(key, out string value) ? value : "";
  }

  private static void Set(Player player, string key, string value)
  {
    if (player == null) return;
    // An empty value deletes the key rather than saving an empty entry. A null player is ignored.
    if (string.IsNullOrEmpty(value)) player.m_customData.Remove(key);
    else player.m_customData[key] = value;
  }

  internal static Stone Active(Player player)
  {
    return Stone.Find(Get(player, ActiveKey));
  }

  internal static bool IsActive(Player player, string id)
  {
    return Get(player, ActiveKey) == id;
  }

  internal static void SetActive(Player player, Stone stone)
  {
    Set(player, ActiveKey, stone != null ? stone.Id : "");
  }

  private static List<string> List(Player player, string key)
  {
    var result = new List<string>();
    // Ids that no longer exist (a rebalanced build) are dropped so the choice never shows a missing stone.
    foreach (string id in Get(player, key).Split(','))
      if (Stone.Find(id) != null && !result.Contains(id)) result.Add(id);
    // Stored order is kept, and only the first copy of a repeated id stays.
    return result;
  }

  internal static List<string> Found(Player player)
  {
    return List(player, FoundKey);
  }

  internal static List<string> Bound(Player player)
  {
    return List(player, BoundKey);
  }

  internal static bool HasFound(Player player, string id)
  {
    return Found(player).Contains(id);
  }

  internal static bool HasBound(Player player, string id)
  {
    return Bound(player).Contains(id);
  }

  internal static bool AddFound(Player player, string id)
  {
    List<string> found = Found(player);
    // Returns false for a stone already found, so the caller can tell a new discovery from a
    // repeat.
    if (found.Contains(id)) return false;
    found.Add(id);
    // Writes back the filtered list, so ids that no longer match a stone also leave the saved data
    // here.
    Set(player, FoundKey, string.Join(",", found.ToArray()));
    return true;
  }

  internal static void AddBound(Player player, string id)
  {
    List<string> bound = Bound(player);
    if (bound.Contains(id)) return;
    bound.Add(id);
    Set(player, BoundKey, string.Join(",", bound.ToArray()));
  }

  // Hel's mark runs out at a stored time, so it survives logging out.
  internal static double MarkUntil(Player player)
  {
    // Invariant culture lets a value saved under a comma-decimal locale still parse. Absent or
    // unreadable reads as 0.
    return double.TryParse(Get(player, MarkKey), NumberStyles.Float, CultureInfo.InvariantCulture, out var until) ? until : 0;
  }

  internal static void SetMarkUntil(Player player, double until)
  {
    // "R" round-trips the exact double. Zero or less deletes the key.
    Set(player, MarkKey, until > 0 ? until.ToString("R", CultureInfo.InvariantCulture) : "");
  }

  // The world day on which the daily call was last spent on a stone, -1 when never.
  internal static int LastDaily(Player player, string id)
  {
    return int.TryParse(Get(player, DailyPrefix + id), out int day) ? day : -1;
  }

  internal static void SetLastDaily(Player player, string id, int day)
  {
    Set(player, DailyPrefix + id, day.ToString());
  }

  internal static void Reset(Player player)
  {
    // Only the daily keys of stones that still exist are cleared.
    foreach (string key in new[] { ActiveKey, FoundKey, BoundKey, MarkKey }) Set(player, key, "");
    foreach (Stone stone in Stone.All) Set(player, DailyPrefix + stone.Id, "");
  }
}
