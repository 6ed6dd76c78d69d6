using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace StandingStonesOfValheim
{
    // The powers that need more than a number in a status effect: Freyja's daily blessing (call it,
    // and for a while attacks deal more damage and each kill heals), Baldr's ward (once per day,
    // a blow that would kill instead leaves some health and protects you for a while), Vidarr
    // (a weaker block), Njord (more sail and rowing force while steering), Loki (less health
    // from food), Skadi (softens Cold and Freezing), and Hel's mark (less health and stamina
    // from food).
    internal static class Powers
    {
        internal const string Freyja = "Freyja";
        internal const string Baldr = "Baldr";
        internal const string BaldrWardName = "SSoV_SE_BaldrWard";
        internal const string BlessingName = "SSoV_SE_FreyjaBlessing";
        internal const string KillRpc = "SSoV_Kill";

        /// <summary>
        /// The same hash the game derives from the effect name; it must match the registered effect
        /// names.
        /// </summary>
        internal static int BaldrWardHash { get { return BaldrWardName.GetStableHashCode(); } }
        internal static int BlessingHash { get { return BlessingName.GetStableHashCode(); } }

        internal static bool IsMelee(Skills.SkillType skill)
        {
            switch (skill)
            {
                case Skills.SkillType.Swords:
                case Skills.SkillType.Knives:
                case Skills.SkillType.Clubs:
                case Skills.SkillType.Polearms:
                case Skills.SkillType.Spears:
                case Skills.SkillType.Axes:
                case Skills.SkillType.Unarmed:
                    return true;
                default:
                    return false;
            }
        }

        internal static int Today()
        {
            return EnvMan.instance == null ? 0 : EnvMan.instance.GetDay();
        }

        internal static bool UsedToday(Player player, string id)
        {
            // A power counts as used if its stored day is today or later; a new in-game day frees
            // it.
            return StoneData.LastDaily(player, id) >= Today();
        }

        // The status effects of Baldr's ward, Freyja's blessing and Hel's mark.
        internal static void RegisterEffects()
        {
            var baldr = Stone.Find(Baldr);
            var freyja = Stone.Find(Freyja);
            var hel = Stone.Find("Hel");

            var ward = ScriptableObject.CreateInstance<SE_Timed>();
            ward.name = BaldrWardName;
            ward.m_name = "$ssov_baldr_ward";
            ward.TooltipKey = "ssov_baldr_ward_tooltip";
            ward.m_icon = Runes.Icon(baldr.Rune, Color.white, "BaldrWard");
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(ward, false));

            var blessing = ScriptableObject.CreateInstance<SE_Blessing>();
            blessing.name = BlessingName;
            blessing.m_name = "$ssov_freyja_blessing";
            blessing.m_icon = Runes.Icon(freyja.Rune, new Color(1f, 0.55f, 0.7f), "FreyjaBlessing");
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(blessing, false));

            // Hel's mark comes off on its own once the mark's time is over.
            var mark = ScriptableObject.CreateInstance<SE_HelMark>();
            mark.name = HelMark.EffectName;
            mark.m_name = "$ssov_hel_mark";
            mark.m_icon = Runes.Icon(hel.Rune, new Color(0.6f, 0.45f, 0.9f), "HelMark");
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(mark, false));
        }

        // On a change of stone, Cold and Freezing are taken off, and the record of softened
        // effects is cleared.
        internal static void OnStoneChanged(Player player)
        {
            var se = player.GetSEMan();
            // The record is cleared and Cold and Freezing are removed, so any later Cold or
            // Freezing is handled under the new stone's rules.
            softened.Clear();
            if (se.HaveStatusEffect(coldHash)) se.RemoveStatusEffect(coldHash, true);
            if (se.HaveStatusEffect(freezingHash)) se.RemoveStatusEffect(freezingHash, true);
        }

        // Skadi moves the regen multipliers of Cold and Freezing toward 1 and shrinks their
        // health per tick, speed change and stamina drain, by the stone's first share. Each
        // effect is softened only once.
        private static readonly int coldHash = "Cold".GetStableHashCode();
        private static readonly int freezingHash = "Freezing".GetStableHashCode();
        private static readonly int corpseRunHash = "CorpseRun".GetStableHashCode();
        private static readonly FieldInfo seCharacter = AccessTools.Field(typeof(SEMan), "m_character");
        private static readonly HashSet<StatusEffect> softened = new HashSet<StatusEffect>();

        private static void Soften(StatusEffect effect)
        {
            var stats = effect as SE_Stats;
            // HashSet.Add fails for an effect already softened. Since values are changed in place,
            // softening twice would compound.
            if (stats == null || !softened.Add(effect)) return;

            var frac = Stone.Find("Skadi").P(0);
            Plugin.Debug("Skadi softens " + effect.name +
                ": health regen " + stats.m_healthRegenMultiplier +
                ", stamina regen " + stats.m_staminaRegenMultiplier +
                ", eitr regen " + stats.m_eitrRegenMultiplier +
                ", health per tick " + stats.m_healthPerTick +
                ", speed " + stats.m_speedModifier);
            // With a share of 0.5, a regen multiplier of 0.5 becomes 0.75, and a health per tick
            // of -2 becomes -1.
            stats.m_healthRegenMultiplier = Mathf.Lerp(stats.m_healthRegenMultiplier, 1f, frac);
            stats.m_staminaRegenMultiplier = Mathf.Lerp(stats.m_staminaRegenMultiplier, 1f, frac);
            stats.m_eitrRegenMultiplier = Mathf.Lerp(stats.m_eitrRegenMultiplier, 1f, frac);
            stats.m_healthPerTick *= 1f - frac;
            stats.m_speedModifier *= 1f - frac;
            stats.m_staminaDrainPerSec *= 1f - frac;
        }

        // Baldr takes a blow that would kill (counted with the world's damage rate, not in god
        // mode), once a day: health is set to a share of the maximum, and the ward keeps off
        // further damage for a while.
        private static bool BaldrSaves(Player player, HitData hit)
        {
            if (!StoneEffects.LocalHas(Baldr) || player.InGodMode()) return false;

            // The blow is scaled by the world's damage rate, as ApplyDamage would scale it. For
            // example, 30 health against 40 damage at rate 1 is saved, and so is a blow that
            // exactly equals health.
            var blow = hit.GetTotalDamage() * Game.m_localDamgeTakenRate;
            if (player.GetHealth() - blow > 0 || UsedToday(player, Baldr)) return false;

            var baldr = Stone.Find(Baldr);
            // The day is stored first, so a second killing blow today is not saved.
            StoneData.SetLastDaily(player, Baldr, Today());
            // At least 1 health, so a small share cannot leave the player at 0.
            player.SetHealth(Mathf.Max(1f, player.GetMaxHealth() * baldr.P(0)));
            var ward = player.GetSEMan().AddStatusEffect(BaldrWardHash, true);
            // The ward's duration comes from the stone, not from the effect's default.
            if (ward != null) ward.m_ttl = baldr.V(1);
            player.Message(MessageHud.MessageType.Center, "$ssov_baldr_saved");
            StoneEvents.PlayChooseEffect(player);
            Plugin.Debug("Baldr turned aside a blow of " + blow.ToString("F0"));
            return true;
        }

        internal static void CallDaily(Player player)
        {
            var stone = StoneData.Active(player);
            if (stone == null || stone.Id != Freyja || !StoneEffects.LocalHas(Freyja))
            {
                player.Message(MessageHud.MessageType.Center, "$ssov_no_power");
                return;
            }
            if (UsedToday(player, Freyja))
            {
                player.Message(MessageHud.MessageType.Center, "$ssov_freyja_used");
                return;
            }

            StoneData.SetLastDaily(player, Freyja, Today());
            var se = player.GetSEMan().AddStatusEffect(BlessingHash, true);
            // The blessing's length is the stone's third value.
            if (se != null) se.m_ttl = stone.V(2);
            player.Message(MessageHud.MessageType.Center, "$ssov_freyja_called");
            StoneEvents.PlayChooseEffect(player);
        }

        private static void KilledBy(Player killer)
        {
            if (killer == null) return;
            if (killer == Player.m_localPlayer)
            {
                HealIfBlessed();
            }
            else if (ZRoutedRpc.instance != null)
            {
                // The blessing lives on the killer's own client, so the kill is sent there.
                ZRoutedRpc.instance.InvokeRoutedRPC(killer.GetOwner(), KillRpc);
            }
        }

        private static void HealIfBlessed()
        {
            var player = Player.m_localPlayer;
            if (player == null || !player.GetSEMan().HaveStatusEffect(BlessingHash)) return;
            // Heals a share of maximum health. For example, a share of 0.1 and 200 maximum heals
            // 20.
            player.Heal(player.GetMaxHealth() * Stone.Find(Freyja).P(1), true);
        }

        // Vidarr's weaker block: while Humanoid.BlockAttack runs for a character with Vidarr's
        // stone, the block power is cut by the stone's second share. The flag is reset in the
        // postfix.
        private static bool weakBlock;

        [HarmonyPatch(typeof(SEMan), "Internal_AddStatusEffect")]
        private static class AddEffectPatch
        {
            // Only effects on the local player count: the corpse run lifts Hel's mark, and
            // Skadi softens Cold and Freezing.
            private static void Postfix(SEMan __instance, int nameHash, StatusEffect __result)
            {
                // Only effects on the local player are acted on, since powers and the mark are
                // kept for the local player only.
                if (__result == null || Player.m_localPlayer == null ||
                    seCharacter.GetValue(__instance) as Player != Player.m_localPlayer) return;
                if (nameHash == corpseRunHash)
                {
                    HelMark.Lift(Player.m_localPlayer);
                    return;
                }
                if ((nameHash == coldHash || nameHash == freezingHash) &&
                    StoneEffects.LocalHas("Skadi")) Soften(__result);
            }
        }

        // Loki takes a share off the health from food; Hel's mark takes a share off both the
        // health and the stamina.
        [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
        private static class FoodValuePatch
        {
            /// <summary>
            /// Loki and Hel multiply together. For example, with Loki's share at 0.3 and Hel's at
            /// 0.5, 100 food health gives 35.
            /// </summary>
            private static void Postfix(Player __instance, ref float hp, ref float stamina)
            {
                if (__instance != Player.m_localPlayer) return;
                if (StoneEffects.LocalHas("Loki"))
                    hp = hp * (1f - Stone.Find("Loki").P(2));
                if (HelMark.IsMarked(__instance))
                {
                    var f = 1f - Stone.Find("Hel").P(2);
                    hp = hp * f;
                    stamina = stamina * f;
                }
            }
        }

        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class DamagePatch
        {
            // While Baldr's ward is on, the local player takes no damage; otherwise Baldr may
            // turn aside a killing blow.
            private static bool Prefix(Character __instance, HitData hit, out bool __state)
            {
                // Records whether the target was alive before the hit, so the postfix counts only
                // the blow that killed it.
                __state = !__instance.IsDead() && __instance.GetHealth() > 0;
                var player = __instance as Player;
                if (player == null || player != Player.m_localPlayer || hit == null) return true;
                // Returning false skips ApplyDamage entirely, so no damage of any kind gets
                // through.
                if (player.GetSEMan().HaveStatusEffect(BaldrWardHash)) return false;

                return !BaldrSaves(player, hit);
            }

            private static void Postfix(Character __instance, HitData hit, bool __state)
            {
                // Only kills of non-player characters count for the blessing's heal.
                if (!__state || hit == null || __instance is Player || __instance.GetHealth() > 0) return;
                KilledBy(hit.GetAttacker() as Player);
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class RpcPatch
        {
            private static void Postfix()
            {
                // Registered on each Game.Start, once ZRoutedRpc exists, and before any kill or
                // hint can be sent.
                ZRoutedRpc.instance.Register(KillRpc, (long sender) => HealIfBlessed());
                Hints.RegisterRpcs();
                Commands.RegisterRpcs();
            }
        }

        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static class BlockPatch
        {
            private static void Prefix(Humanoid __instance)
            {
                // The flag is on only while BlockAttack runs, so only GetBlockPower calls made
                // inside it are cut.
                weakBlock = StoneEffects.Has(__instance, "Vidarr");
            }

            private static void Postfix()
            {
                // Cleared so that GetBlockPower calls outside a block keep their full value.
                weakBlock = false;
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetBlockPower", typeof(float))]
        private static class BlockPowerPatch
        {
            private static void Postfix(ref float __result)
            {
                // With a share of 0.25, a block power of 40 becomes 30.
                if (weakBlock) __result = __result * (1f - Stone.Find("Vidarr").P(1));
            }
        }

        [HarmonyPatch(typeof(Ship), "GetSailForce")]
        private static class SailPatch
        {
            private static void Postfix(Ship __instance, ref Vector3 __result)
            {
                if (Steering(__instance)) __result = __result * (1f + Stone.Find("Njord").P(0));
            }
        }

        // Rowing: the backward force is raised while steering, and put back afterwards.
        [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
        private static class RowPatch
        {
            private static void Prefix(Ship __instance, out float __state)
            {
                // The original force is kept so the postfix can put it back; otherwise the
                // increase would compound every fixed update.
                __state = __instance.m_backwardForce;
                if (Steering(__instance))
                    __instance.m_backwardForce = __state * (1f + Stone.Find("Njord").P(0));
            }

            private static void Postfix(Ship __instance, float __state)
            {
                __instance.m_backwardForce = __state;
            }
        }

        private static bool Steering(Ship ship)
        {
            var player = Player.m_localPlayer;
            // Only the ship's owner works out its forces, and only while the local player steers
            // this ship.
            return player != null && ship.IsOwner() && StoneEffects.LocalHas("Njord") &&
                player.GetControlledShip() == ship;
        }
    }

    // A plain status effect whose tooltip can come from a text key.
    internal class SE_Timed : StatusEffect
    {
        internal string TooltipKey;

        public override string GetTooltipString()
        {
            return TooltipKey != null ? Texts.Get(TooltipKey) : base.GetTooltipString();
        }
    }

    internal class SE_Blessing : SE_Timed
    {
        public override string GetTooltipString()
        {
            var freyja = Stone.Find("Freyja");
            return Texts.Get("ssov_freyja_blessing_tooltip",
                Mathf.RoundToInt(freyja.V(0)).ToString(), Mathf.RoundToInt(freyja.V(1)).ToString());
        }

        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            base.ModifyAttack(skill, ref hitData);
            // With a share of 0.2, every damage type of the attack is multiplied by 1.2.
            if (hitData != null) hitData.m_damage.Modify(1f + Stone.Find("Freyja").P(0));
        }
    }
}
