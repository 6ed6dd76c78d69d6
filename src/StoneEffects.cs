using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace StandingStonesOfValheim;

// One blessing per stone. The chosen stone's effect is the only one active; the rest are removed when the
// chosen stone changes.
// The tooltip of a blessing: its heading, its effect and, where it has one, the state of its daily call.
internal class SE_Stone: SE_Stats
{
  internal string StoneId;

  internal Stone Stone => Stone.Find(StoneId);

  public override string GetTooltipString()
  {
    Stone stone = Stone;
    // An id that matches no stone falls back to the plain tooltip.
    if (stone == null) return base.GetTooltipString();
    // The kind token is the lowercased enum name, so StoneKind.Daily gives "$ssov_kind_daily".
    string head = Texts.Get("ssov_tooltip_head", stone.NameToken, "$ssov_kind_" + stone.Kind.ToString().ToLowerInvariant());
    string daily = stone.DailyText(m_character as Player);
    // The daily line is left out when the stone returns no text.
    return head + "\n" + stone.EffectText() + (daily.Length > 0 ? "\n" + daily : "") + "\n";
  }

  /// <summary>
  /// Built once and shared by every instance. Only Skadi applies it.
  /// </summary>
  private static readonly List<HitData.DamageModPair> frostResistant = new List<HitData.DamageModPair>
  {
    new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant }
  };

  public override void ModifyRaiseSkill(Skills.SkillType skill, ref float value)
  {
    base.ModifyRaiseSkill(skill, ref value);
    Stone stone = Stone;
    if (stone == null || stone.Kind != StoneKind.Path) return;
    // Added to the skill gain, and only for the skills this Path stone lists.
    if (System.Array.IndexOf(stone.Skills, skill) >= 0) value += stone.P();
  }

  public override void ModifyHealthRegen(ref float regenMultiplier)
  {
    base.ModifyHealthRegen(ref regenMultiplier);
    // Multiplies regeneration. A P() of 0.25 gives 1.25 times the healing.
    if (StoneId == "Eir") regenMultiplier *= 1f + Stone.P();
  }

  public override void ModifyMaxCarryWeight(float baseLimit, ref float limit)
  {
    base.ModifyMaxCarryWeight(baseLimit, ref limit);
    // A flat amount added to the carry limit.
    if (StoneId == "Thor") limit += Stone.V();
  }

  public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
  {
    base.ModifySpeed(baseSpeed, ref speed, character, dir);
    // A running penalty taken from the base speed. With a base of 7 and a P(1) of 0.1, speed drops
    // by 0.7.
    if (StoneId == "Frigg" && character != null && character.IsRunning()) speed -= baseSpeed * Stone.P(1);
  }

  // Damage blessings: Hel strikes harder while badly wounded, Vidarr in melee, Loki on backstabs.
  public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
  {
    base.ModifyAttack(skill, ref hitData);
    Stone stone = Stone;
    if (stone == null || hitData == null) return;
    switch (StoneId)
    {
      // Her stroke is stronger while the wielder's health is below the threshold.
      case "Hel":
        // Health percentage is compared directly against P(1), so P(1) must use the same scale.
        if (m_character != null && m_character.GetHealthPercentage() < stone.P(1))
          hitData.m_damage.Modify(1f + stone.P());
        break;
      case "Vidarr":
        if (Powers.IsMelee(skill)) hitData.m_damage.Modify(1f + stone.P());
        break;
      case "Loki":
        // Only real backstabs, where the bonus is above 1, are scaled. A bonus of 3 with a P() of
        // 0.2 becomes 3.6.
        if (hitData.m_backstabBonus > 1f) hitData.m_backstabBonus *= 1f + stone.P();
        break;
    }
  }

  public override void ModifyNoise(float baseNoise, ref float noise)
  {
    base.ModifyNoise(baseNoise, ref noise);
    // Quieter only while crouching, by the fraction P(1) of the base noise.
    if (StoneId == "Loki" && m_character != null && m_character.IsCrouching()) noise -= baseNoise * Stone.P(1);
  }

  public override void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse)
  {
    base.ModifySwimStaminaUsage(baseStaminaUse, ref staminaUse);
    // Reduces swim stamina use by the fraction P(1) of the base cost.
    if (StoneId == "Njord") staminaUse -= baseStaminaUse * Stone.P(1);
  }

  public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
  {
    base.ModifyDamageMods(ref modifiers);
    // V(1) works as a switch here. At 0.5 or more, frost resistance applies.
    if (StoneId == "Skadi" && Stone.V(1) >= 0.5f) modifiers.Apply(frostResistant);
  }
}

internal static class StoneEffects
{
  // The hashed name of every registered blessing, kept so the chosen one can be swapped without asking the
  // prefab catalogue again.
  private static readonly Dictionary<string, int> hashes = new Dictionary<string, int>();
  /// <summary>
  /// The elapsed time of a status effect. Resetting it restarts the effect's countdown.
  /// </summary>
  internal static readonly FieldInfo effectTime = AccessTools.Field(typeof(StatusEffect), "m_time");

  internal static void Register()
  {
    foreach (Stone stone in Stone.All)
    {
      var effect = ScriptableObject.CreateInstance<SE_Stone>();
      effect.name = stone.EffectName;
      effect.StoneId = stone.Id;
      effect.m_name = "$" + stone.Key + "_god";
      effect.m_tooltip = "";
      effect.m_icon = Runes.Icon(stone);
      effect.m_ttl = 0;
      ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));
      // The stable hash of the effect name is the key the status manager is asked with.
      hashes[stone.Id] = effect.name.GetStableHashCode();
    }
    // The powers register their own effects.
    Powers.RegisterEffects();
    Plugin.Debug("Registered " + hashes.Count + " stone effects");
  }

  internal static void Apply(Player player)
  {
    if (player == null) return;
    SEMan seman = player.GetSEMan();
    Stone active = StoneData.Active(player);
    foreach (Stone stone in Stone.All)
    {
      // Stones that were never registered are skipped.
      if (!hashes.TryGetValue(stone.Id, out int hash)) continue;
      bool wanted = stone == active;
      bool has = seman.HaveStatusEffect(hash);
      // Only differences are applied, so a blessing already held is not added again. With no
      // active stone, every blessing is removed.
      if (has && !wanted) seman.RemoveStatusEffect(hash, true);
      else if (!has && wanted) seman.AddStatusEffect(hash);
    }
    // Runs after the blessings are swapped, so the powers see the new choice.
    Powers.OnStoneChanged(player);
  }

  internal static bool LocalHas(string id)
  {
    Player player = Player.m_localPlayer;
    // Needs both the saved choice and the live effect. Either one alone gives false.
    return player != null && StoneData.IsActive(player, id) && hashes.TryGetValue(id, out int hash) && player.GetSEMan().HaveStatusEffect(hash);
  }

  internal static bool Has(Character character, string id)
  {
    // Only the local player counts. Other characters never get the blessing.
    return character is Player player && player == Player.m_localPlayer && LocalHas(id);
  }

  // Reapplying at spawn covers loading an existing character and moving between worlds; Hel's mark is
  // refreshed afterwards.
  [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
  private static class SpawnPatch
  {
    private static void Postfix(Player __instance)
    {
      // Spawns of other players are ignored.
      if (__instance != Player.m_localPlayer) return;
      StoneEffects.Apply(__instance);
      HelMark.Refresh(__instance, true);
    }
  }

  // Bragi's gift: rest lasts longer. Rested is the status effect behind both campfire shelter and a bed;
  // lengthening its remaining time each update keeps the buff going.
  [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.UpdateTTL))]
  private static class RestedPatch
  {
    private static void Postfix(SE_Rested __instance)
    {
      if (!(__instance.m_character is Player player) || !StoneEffects.Has(player, "Bragi")) return;
      // Computed from the base values rather than from the current time.
      float ttl = (__instance.m_baseTTL + (player.GetComfortLevel() - 1) * __instance.m_TTLPerComfortLevel) * (1f + Stone.Find("Bragi").P());
      // Only ever lengthens. A longer remaining time is left alone.
      if (ttl <= __instance.GetRemaningTime()) return;
      __instance.m_ttl = ttl;
      // Zeroing the elapsed time makes the whole new ttl remain. Without it, the time already
      // spent would still be subtracted.
      StoneEffects.effectTime.SetValue(__instance, 0f);
    }
  }

  // Frigg's gift: food lasts longer. Player.UpdateFood decays each food by dt times Game.m_foodRate,
  // so lowering that rate shrinks every decay by the same fraction - no matter which food it is.
  [HarmonyPatch(typeof(Player), nameof(Player.UpdateFood))]
  private static class FoodPatch
  {
    private static void Prefix(Player __instance, out float __state)
    {
      // The rate is a static shared by all players, so the original is kept for the postfix to
      // restore.
      __state = Game.m_foodRate;
      // With a P() of 0.5 the rate becomes two thirds as large, and so does decay.
      if (StoneEffects.Has(__instance, "Frigg")) Game.m_foodRate = __state / (1f + Stone.Find("Frigg").P());
    }

    private static void Postfix(float __state)
    {
      // Restored after every update, so later food updates use the normal rate.
      Game.m_foodRate = __state;
    }
  }
}
