/*
 * Lets the local player look at and use a placed stone. Hovering shows the stone's name, plus
 * either a note that it is already chosen or the key to choose it. Use opens its lore in a rune
 * text window, and Alt + Use makes it the player's active stone and applies its effects. The stone
 * is looked up again from m_stoneId on every call, so an unset or unknown id gives empty hover
 * text and makes Interact do nothing. Interact records the find before reading or choosing, and on
 * a first find it also sends the found message.
 */
using Jotunn.Utils;
using UnityEngine;

namespace StandingStonesOfValheim
{
    // A stone in the world.
    //
    // Use:       read the stone - its lore, its kind and what it grants
    // Alt + Use: choose it
    internal class StandingStone : MonoBehaviour, Hoverable, Interactable
    {
        // Which stone this is
        public string m_stoneId;

        /// <summary>
        /// Searched anew on every access through Stone.Find; null when m_stoneId is null, empty or
        /// matches no stone's Id.
        /// </summary>
        private Stone Stone { get { return StandingStonesOfValheim.Stone.Find(m_stoneId); } }

        public string GetHoverName()
        {
            Stone stone = this.Stone;
            if (stone == null)
            {
                return "";
            }
            return Localization.instance.Localize(stone.NameToken);
        }

        public string GetHoverText()
        {
            Stone stone = this.Stone;
            Player player = Player.m_localPlayer;
            if (stone == null || player == null)
            {
                return "";
            }
            // The text is built from $ tokens and localized once at the end, so the name, key
            // labels and prompts are all translated by the one Localize call.
            string hover = stone.NameToken + "\n[<color=yellow><b>$KEY_Use</b></color>] $ssov_read";
            if (StoneData.IsActive(player, stone.Id))
            {
                hover += "\n<color=#9fd49f>$ssov_is_chosen</color>";
            }
            else
            {
                // Gamepad players see the gamepad alt-key label, others the keyboard one; either
                // way it is shown before $KEY_Use.
                string choose = ZInput.IsGamepadActive() ? "$KEY_AltKeys" : "$KEY_AltPlace";
                hover += "\n[<color=yellow><b>" + choose + " + $KEY_Use</b></color>] $ssov_choose";
            }
            return Localization.instance.Localize(hover);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A held Use key does nothing; only a press counts.
            if (hold) return false;

            Player player = user as Player;
            Stone stone = this.Stone;
            // Interactions by anyone but the local player are refused, so the records and messages
            // below concern only that player.
            if (player == null || player != Player.m_localPlayer || stone == null)
            {
                return false;
            }

            // The find is recorded before the read or choose step, whichever runs; the result,
            // first, decides below whether the found message is sent.
            bool first = StoneData.AddFound(player, stone.Id);

            if (alt)
            {
                Choose(player, stone);
            }
            else
            {
                Read(stone);
            }

            if (first)
            {
                StoneEvents.FoundFirstTime(player, stone, transform.position);
            }
            // A hint is asked for on every read and on a first find, but not when choosing a stone
            // already found.
            if (first || !alt)
            {
                Hints.Ask(stone, transform.position);
            }

            return true;
        }

        // The stone's lore, then its kind in its colour and what it grants
        private static void Read(Stone stone)
        {
            // The kind label's key comes from the enum name in lower case, e.g. StoneKind.Path
            // gives ssov_kind_path.
            string kind = Texts.Get("ssov_kind_" + stone.Kind.ToString().ToLowerInvariant());
            // The kind colour is blended a quarter of the way to white for the text: Path's (0.35,
            // 0.65, 1) becomes about (0.51, 0.74, 1).
            string tint = ColorUtility.ToHtmlStringRGB(Color.Lerp(stone.Glow, Color.white, 0.25f));
            string message = Texts.Get(stone.Key + "_lore") + "\n\n<color=#" + tint + ">" + kind + "</color>\n"
                + stone.EffectText();
            TextViewer.instance.ShowText(TextViewer.Style.Rune,
                Localization.instance.Localize(stone.NameToken), message, true);
        }

        /// <summary>
        /// Called by Interact on Alt + Use; choosing the stone that is already active only shows a
        /// message and changes nothing.
        /// </summary>
        internal static void Choose(Player player, Stone stone)
        {
            if (StoneData.IsActive(player, stone.Id))
            {
                player.Message(MessageHud.MessageType.Center,
                    Texts.Get("ssov_already_chosen", stone.NameToken));
                return;
            }
            // SetActive runs before Apply, which is passed only the player and not the stone.
            StoneData.SetActive(player, stone);
            StoneEffects.Apply(player);

            player.Message(MessageHud.MessageType.Center,
                Texts.Get("ssov_chosen", stone.NameToken), 0, Runes.Icon(stone));

            StoneEvents.PlayChooseEffect(player);
        }

        /// <summary>
        /// Using an item on the stone is not handled.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }
    }
}
