/*
 * Gives every stone the same status-effect class, a subclass of SE_Stats. Each override first
 * calls the base method and then adds the bonus of the stone named by StoneId. The stone is looked
 * up again on each access, and its numbers are read by index through P and V. Which bonus applies
 * is decided by comparing StoneId with a stone's name, except for skill raising, which goes by the
 * stone's kind and skill list. The tooltip is built from translated texts instead of m_tooltip.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace StandingStonesOfValheim
{
    /// <summary>
    /// The stones' effects; only the bearer's client has them applied on himself.
    /// </summary>
    internal class SE_Stone : SE_Stats
    {
        /// <summary>
        /// Set when the effect is registered; every override uses it to choose its bonus.
        /// </summary>
        internal string StoneId;

        /// <summary>
        /// One shared modifier list that makes frost damage resistant; it is applied to the
        /// modifiers, not kept on them.
        /// </summary>
        static readonly List<HitData.DamageModPair> frostResistant = new List<HitData.DamageModPair> { new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant } };

        internal Stone Stone { get { return StandingStonesOfValheim.Stone.Find(StoneId); } }

        /// <summary>
        /// The tooltip: the stone's name and kind, its effect and the daily power if it has one.
        /// </summary>
        public override string GetTooltipString()
        {
            Stone stone = Stone;
            if (stone == null) return base.GetTooltipString();
            // The kind's enum name is lowercased into the key, so StoneKind.Daily becomes
            // "$ssov_kind_daily".
            string text = Texts.Get("ssov_tooltip_head", stone.NameToken, "$ssov_kind_" + stone.Kind.ToString().ToLowerInvariant());
            string daily = stone.DailyText(m_character as Player);
            // The daily line is included only if DailyText returned text; the result always ends
            // with a newline.
            return text + "\n" + stone.EffectText() + (daily.Length > 0 ? "\n" + daily : "") + "\n";
        }

        /// <summary>
        /// The bonus levels.
        /// </summary>
        public override void ModifyRaiseSkill(Skills.SkillType skill, ref float value)
        {
            base.ModifyRaiseSkill(skill, ref value);
            Stone stone = Stone;
            // Only Path stones that list this skill add P(0) to the raise amount.
            if (stone != null && stone.Kind == StoneKind.Path && Array.IndexOf(stone.Skills, skill) >= 0) value += stone.P(0);
        }

        /// <summary>
        /// Eir: the health regeneration.
        /// </summary>
        public override void ModifyHealthRegen(ref float regenMultiplier)
        {
            base.ModifyHealthRegen(ref regenMultiplier);
            // With P(0) = 0.5, the regeneration multiplier becomes 1.5 times its value.
            if (StoneId == "Eir") regenMultiplier *= 1f + Stone.P(0);
        }

        /// <summary>
        /// Thor: the carrying limit.
        /// </summary>
        public override void ModifyMaxCarryWeight(float baseLimit, ref float limit)
        {
            base.ModifyMaxCarryWeight(baseLimit, ref limit);
            // V(0) is a flat amount added to the limit, not a fraction of it.
            if (StoneId == "Thor") limit += Stone.V(0);
        }

        /// <summary>
        /// Frigg: a slower running speed.
        /// </summary>
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            base.ModifySpeed(baseSpeed, ref speed, character, dir);
            // Only while running; with a base speed of 7 and P(1) = 0.1, the speed drops by 0.7.
            if (StoneId == "Frigg" && character != null && character.IsRunning()) speed -= baseSpeed * Stone.P(1);
        }

        /// <summary>
        /// Hel: her mark; Vidarr: the melee blows; Loki: the backstabs.
        /// </summary>
        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            base.ModifyAttack(skill, ref hitData);
            Stone stone = Stone;
            if (stone == null || hitData == null) return;
            switch (StoneId)
            {
                // Hel boosts all damage by 1 + P(0) while the bearer's health percentage is below
                // P(1); Vidarr does the same only for skills that Powers.IsMelee accepts.
                case "Hel": if (m_character != null && m_character.GetHealthPercentage() < stone.P(1)) hitData.m_damage.Modify(1f + stone.P(0)); break;
                case "Vidarr": if (Powers.IsMelee(skill)) hitData.m_damage.Modify(1f + stone.P(0)); break;
                case "Loki": if (hitData.m_backstabBonus > 1f) hitData.m_backstabBonus *= 1f + stone.P(0); break; // Only when an actual backstab is on the cards.
            }
        }

        /// <summary>
        /// Loki: quieter sneaking.
        /// </summary>
        public override void ModifyNoise(float baseNoise, ref float noise)
        {
            base.ModifyNoise(baseNoise, ref noise);
            // Only while crouching; the noise drops by the fraction P(1) of the base noise.
            if (StoneId == "Loki" && m_character != null && m_character.IsCrouching()) noise -= baseNoise * Stone.P(1);
        }

        /// <summary>
        /// Njord: the tireless swimmer.
        /// </summary>
        public override void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse)
        {
            base.ModifySwimStaminaUsage(baseStaminaUse, ref staminaUse);
            // Swim stamina use drops by the fraction P(1) of the base use.
            if (StoneId == "Njord") staminaUse -= baseStaminaUse * Stone.P(1);
        }

        /// <summary>
        /// Skadi: resistance to frost.
        /// </summary>
        public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
        {
            base.ModifyDamageMods(ref modifiers);
            // V(1) of 0.5 or more turns the frost resistance on; lower values leave the modifiers
            // as they are.
            if (StoneId == "Skadi" && Stone.V(1) >= 0.5f) modifiers.Apply(frostResistant);
        }
    }
}
