using HarmonyLib;
using UnityEngine;

namespace StandingStonesOfValheim
{
    // Hel: a player with Hel's stone who dies and leaves a grave is marked for one day. While the
    // mark is on, food gives less health and stamina (see Powers.FoodValuePatch). Starting the
    // corpse run lifts the mark.
    //
    // Implementation: a custom status effect that shows the time left, and ends itself once the
    // mark has run out. It is only ever added on the local player.
    internal static class HelMark
    {
        /// <summary>
        /// The effect's name, also used as its hash key through GetStableHashCode; it must stay
        /// equal to the name given when the effect is registered in Powers.RegisterEffects.
        /// </summary>
        internal const string EffectName = "SSoV_SE_HelMark";

        /// <summary>
        /// These two flags are valid only during one OnDeath call. The prefix resets them,
        /// GravePatch sets graveMade, and the postfix reads and clears dyingWithHel.
        /// </summary>
        private static bool dyingWithHel;
        private static bool graveMade;

        private static int Hash
        {
            get { return EffectName.GetStableHashCode(); }
        }

        private static double Now()
        {
            // Without a network instance the time is 0, so any stored mark time above 0 then
            // counts as marked.
            return ZNet.instance == null ? 0 : ZNet.instance.GetTimeSeconds();
        }

        internal static bool IsMarked(Player player)
        {
            return StoneData.MarkUntil(player) > Now();
        }

        internal static double SecondsLeft(Player player)
        {
            return StoneData.MarkUntil(player) - Now();
        }

        internal static void Refresh(Player player, bool tell)
        {
            var se = player.GetSEMan();
            var marked = IsMarked(player);
            // An expired time is reset to 0 so that Lift later returns early and shows no message.
            if (!marked && StoneData.MarkUntil(player) > 0)
                StoneData.SetMarkUntil(player, 0);

            if (marked && !se.HaveStatusEffect(Hash))
            {
                se.AddStatusEffect(Hash);
                if (tell) player.Message(MessageHud.MessageType.Center, "$ssov_hel_marked");
            }
            else if (!marked && se.HaveStatusEffect(Hash))
            {
                se.RemoveStatusEffect(Hash, true);
            }
        }

        internal static void Lift(Player player)
        {
            // A stored time of 0 or less means no mark, so no message is shown.
            if (StoneData.MarkUntil(player) <= 0) return;

            StoneData.SetMarkUntil(player, 0);
            Refresh(player, false);
            player.Message(MessageHud.MessageType.Center, "$ssov_hel_lifted");
            Plugin.Debug("Hel's mark lifted");
        }

        // The mark is given at the moment of death, so that it is already on when the player
        // spawns back.
        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class DeathPatch
        {
            private static void Prefix(Player __instance)
            {
                dyingWithHel = __instance == Player.m_localPlayer && StoneEffects.LocalHas("Hel");
                graveMade = false;
            }

            private static void Postfix(Player __instance)
            {
                if (dyingWithHel && graveMade && EnvMan.instance != null)
                {
                    // The mark lasts one in-game day. With a 1800-second day, a death at 5000 s
                    // marks until 6800 s.
                    StoneData.SetMarkUntil(__instance, Now() + EnvMan.instance.m_dayLengthSec);
                    Plugin.Debug("Hel's mark until " + StoneData.MarkUntil(__instance).ToString("F0"));
                }
                dyingWithHel = false;
            }
        }

        // Only a death that leaves a grave for the local player gives the mark.
        [HarmonyPatch(typeof(TombStone), "Setup")]
        private static class GravePatch
        {
            private static void Postfix(long ownerUID)
            {
                // The grave must be set up while OnDeath runs, between its prefix and postfix; a
                // grave made later gives no mark.
                if (dyingWithHel && Player.m_localPlayer != null &&
                    ownerUID == Player.m_localPlayer.GetPlayerID())
                    graveMade = true;
            }
        }
    }

    // The day-long mark: the icon shows the time left, and it ends once the mark is over.
    internal class SE_HelMark : StatusEffect
    {
        public override bool IsDone()
        {
            var player = m_character as Player;
            return base.IsDone() || (player != null && !HelMark.IsMarked(player));
        }

        public override string GetIconText()
        {
            var player = m_character as Player;
            if (player == null) return "";

            var left = HelMark.SecondsLeft(player);
            if (left <= 0) return "";

            // The time is rounded up so the last second still shows. For example, 3725.3 s gives
            // "1:02:06" and 59.2 s gives "1:00".
            var s = Mathf.CeilToInt((float)left);
            var h = s / 3600;
            var min = (s / 60) % 60;
            if (h > 0) return h + ":" + min.ToString("00") + ":" + (s % 60).ToString("00");
            return min + ":" + (s % 60).ToString("00");
        }

        public override string GetTooltipString()
        {
            return Texts.Get("ssov_hel_mark_tooltip",
                Mathf.RoundToInt(Stone.Find("Hel").V(2)).ToString());
        }
    }
}
