/*
 * Registers the altar as a hammer piece, cloned from the first base prefab that exists. The clone
 * is stripped of every script except its ZNetView and of every rigidbody, scaled to 1.7 units,
 * re-centred on its foot and given a box hitbox. It then gets a tint, Piece and WearNTear
 * components with effects borrowed from a stone wall, and RuneAltarPiece for interaction. A
 * Harmony postfix reports the piece as unknown while the player has found no stone. Interacting
 * opens AltarPanel for the local player when ward access allows it.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace StandingStonesOfValheim
{
    /////////////////////////////////////////////////////////////////////////////
    // The altar is cloned from a real vegvisir or runestone, so it keeps the
    // stone's own carving and look. Everything that made it a runestone is
    // stripped, it is scaled to a fixed height, set on its foot, given a
    // hitbox, tinted a little cool and registered as a hammer piece.
    /////////////////////////////////////////////////////////////////////////////
    internal static class RuneAltar
    {
        /// <summary>
        /// Token serves both as the piece's display name and as the name UnlockPatch matches on.
        /// </summary>
        internal const string PrefabName = "SSoV_RuneAltar";
        internal const string Token = "$ssov_altar";

        /// <summary>
        /// Target height of the altar, in world units.
        /// </summary>
        private const float Height = 1.7f;

        // What the altar is made from, in order of preference.
        private static readonly string[] Bases = new[]
        {
            "Vegvisir_Eikthyr", "Vegvisir_GDKing", "RuneStone_Meadows"
        };

        internal static void Register()
        {
            GameObject altar = null;
            string basePrefab = "";
            // The first base that exists wins; later entries are only fallbacks.
            foreach (string candidate in Bases)
            {
                if (PrefabManager.Instance.GetPrefab(candidate) != null)
                {
                    altar = PrefabManager.Instance.CreateClonedPrefab(PrefabName, candidate);
                    basePrefab = candidate;
                    break;
                }
            }

            // Without any base, Register returns and the altar is never registered.
            if (altar == null)
            {
                Plugin.Log.LogWarning("No vegvisir or runestone to make the rune altar from; the altar is left out.");
                return;
            }

            // Strip every script but the net view. A component another one
            // depends on only goes once that one is gone, hence the passes.
            for (int pass = 0; pass < 4; pass++)
            {
                // Components are fetched again on every pass, and DestroyImmediate removes them at
                // once, so each pass sees only what is left. There are at most four passes, ending
                // early once a pass removes nothing.
                bool removed = false;
                foreach (MonoBehaviour behaviour in altar.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (!(behaviour is ZNetView))
                    {
                        Object.DestroyImmediate(behaviour);
                        removed = true;
                    }
                }
                if (!removed)
                    break;
            }
            // Rigidbodies are not MonoBehaviours, so the passes above leave them and they are
            // removed here.
            foreach (Rigidbody body in altar.GetComponentsInChildren<Rigidbody>(true))
                Object.DestroyImmediate(body);

            ZNetView view = altar.GetComponent<ZNetView>();
            if (view == null)
                view = altar.AddComponent<ZNetView>();
            view.m_persistent = true;

            // Scale to the altar's height and stand it on its foot, centred.
            Bounds bounds = Bounds(altar, altar.transform);
            if (bounds.size.y > 0.01f)
                altar.transform.localScale = Vector3.one * (Height / bounds.size.y);
            // Children move in the same local space as the bounds, so the bottom centre of the
            // bounds lands on the root's origin whatever the scale is.
            foreach (Transform child in altar.transform)
                child.localPosition -= new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
            // Measured again, so the hitbox fits the shifted meshes.
            bounds = Bounds(altar, altar.transform);

            GameObject hitbox = new GameObject("SSoV_Hitbox");
            hitbox.layer = LayerMask.NameToLayer("piece");
            hitbox.transform.SetParent(altar.transform, false);
            hitbox.transform.localPosition = bounds.center;
            // Centre and size are local, so the root's scale also applies to the hitbox.
            hitbox.AddComponent<BoxCollider>().size = bounds.size;

            StoneBuilder.Tint(altar, new Color(0.65f, 0.8f, 1f));

            // Local bounds times the scale factor give the world size, used only for the debug
            // line.
            Vector3 size = bounds.size * (Height / Mathf.Max(bounds.size.y, 0.01f));
            Plugin.Debug("Rune altar from " + basePrefab + ": size " + size.ToString("F2")
                + ", renderers " + altar.GetComponentsInChildren<Renderer>(true).Length);

            Piece piece = altar.AddComponent<Piece>();
            piece.m_name = Token;
            piece.m_description = "$ssov_altar_desc";
            // Cached in Runes under the key "Altar", next to the stone icons that are keyed by
            // stone id.
            piece.m_icon = Runes.Icon(Rune.Ansuz, new Color(0.75f, 0.85f, 1f), "Altar");

            WearNTear wear = altar.AddComponent<WearNTear>();
            wear.m_materialType = WearNTear.MaterialType.Stone;
            wear.m_health = 1500f;
            wear.m_noRoofWear = true;
            wear.m_noSupportWear = true;
            // If the donor wall is missing, the altar keeps empty place, hit and destroy effects.
            CopyEffects(piece, wear);

            altar.AddComponent<RuneAltarPiece>();

            PieceConfig config = new PieceConfig();
            config.Name = Token;
            config.Description = "$ssov_altar_desc";
            config.PieceTable = "Hammer";
            config.Category = "Misc";
            config.Icon = piece.m_icon;
            // Jotunn's fourth argument marks the stone and wood as given back when the piece is
            // removed.
            config.Requirements = new[]
            {
                new RequirementConfig("Stone", 20, 0, true),
                new RequirementConfig("Wood", 10, 0, true)
            };
            PieceManager.Instance.AddPiece(new CustomPiece(altar, false, config));
            Plugin.Debug("Registered the rune altar");
        }

        // Bounds of every mesh under go, in space's own coordinates.
        private static Bounds Bounds(GameObject go, Transform space)
        {
            // Seeds the bounds with the first corner so the origin is not included. Inactive
            // children are skipped, and with no usable mesh a zero-size box at the origin is
            // returned.
            bool ready = false;
            Bounds bounds = new Bounds();
            foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>(false))
            {
                if (mf.sharedMesh == null)
                    continue;
                Bounds b = mf.sharedMesh.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    // Bits 0–2 of corner pick -/+ extents on x, y and z, which covers all eight
                    // corners of the mesh's box.
                    Vector3 p = b.center + Vector3.Scale(b.extents,
                        new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                    Vector3 local = space.InverseTransformPoint(mf.transform.TransformPoint(p));
                    if (!ready)
                    {
                        bounds = new Bounds(local, Vector3.zero);
                        ready = true;
                    }
                    else
                        bounds.Encapsulate(local);
                }
            }
            return bounds;
        }

        private static void CopyEffects(Piece piece, WearNTear wear)
        {
            GameObject donor = PrefabManager.Instance.GetPrefab("stone_wall_1x1");
            if (donor == null)
                return;
            Piece donorPiece = donor.GetComponent<Piece>();
            WearNTear donorWear = donor.GetComponent<WearNTear>();
            if (donorPiece != null)
                piece.m_placeEffect = donorPiece.m_placeEffect;
            if (donorWear != null)
            {
                wear.m_destroyedEffect = donorWear.m_destroyedEffect;
                wear.m_hitEffect = donorWear.m_hitEffect;
            }
        }

        // The altar stays unknown until the player has found a stone.
        [HarmonyPatch(typeof(Player), "HaveRequirements", new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static class UnlockPatch
        {
            private static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
            {
                // Only ever narrows a true IsKnown result for this one piece; it never makes
                // anything known or affordable.
                if (!__result || mode != Player.RequirementMode.IsKnown || piece == null)
                    return;
                if (piece.m_name != Token)
                    return;
                if (StoneData.Found(__instance).Count == 0)
                    __result = false;
            }
        }
    }

    /// <summary>
    /// The altar itself: step up, press the key, read what was found, offer.
    /// </summary>
    internal class RuneAltarPiece : MonoBehaviour, Interactable, Hoverable
    {
        public string GetHoverText()
        {
            return Localization.instance.Localize("$ssov_altar\n[<color=yellow><b>$KEY_Use</b></color>] $ssov_altar_open");
        }

        public string GetHoverName()
        {
            return Localization.instance.Localize("$ssov_altar");
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Hold interactions are ignored.
            if (hold)
                return false;
            Player player = user as Player;
            if (player == null || player != Player.m_localPlayer)
                return false;
            // Returns true even when access is denied, so the press counts as handled without
            // opening the panel.
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
                return true;
            // The altar's position becomes the point Tick measures walking away from.
            AltarPanel.Open(player, transform.position);
            return true;
        }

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
