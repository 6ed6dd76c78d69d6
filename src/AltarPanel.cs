/*
 * Runs the altar's panel and draws the rune sprites it shows. Open records where the altar stands
 * and builds the panel once; Tick closes it again on distance, death, Escape or a later Use press.
 * Each touched stone becomes a row whose button either pays the stone's offering (Bind) or makes a
 * paid stone the active one (Choose). After a click, Refresh rewrites row texts and the status
 * line from StoneData. Runes turns each rune's stroke point lists into textures by measuring every
 * pixel's distance to the nearest stroke, and caches the icons by key.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace StandingStonesOfValheim
{
    /////////////////////////////////////////////////////////////////////////////
    // The altar's panel: every stone the player has touched, and which one they
    // stood on. Choosing is also where the offering is asked for, because until
    // a stone is both touched and paid for it does nothing.
    //
    // Built on a Jotunn woodpanel rather than by hand: the panel texture, the
    // title ribbon, the border and the click sound are already there, so this
    // is layout, not art.
    /////////////////////////////////////////////////////////////////////////////
    internal static class AltarPanel
    {
        /// <summary>
        /// The x offsets used below, from -405 for the icon to 360 for the button, are measured
        /// from the panel's top centre and fall inside this width.
        /// </summary>
        private const float Width = 900f;
        /// <summary>
        /// Used both as the vertical step between rows and as the box height of every label that
        /// Text creates.
        /// </summary>
        private const float RowHeight = 42f;

        /// <summary>
        /// Root of the open panel; null means closed. IsOpen, the guard in Build and the guard in
        /// Clicked all depend on it.
        /// </summary>
        private static GameObject panel;
        /// <summary>
        /// Tick measures the player's distance from this point.
        /// </summary>
        private static Vector3 altarAt;
        /// <summary>
        /// Tick ignores Use for 0.3 s after this time, so a Use press at the moment of opening is
        /// not read as a close.
        /// </summary>
        private static float openedAt;

        /// <summary>
        /// Status text and colour outlive each Refresh: Tell stores them, Refresh copies them into
        /// statusText. Open clears the text but leaves the last colour.
        /// </summary>
        private static string status = "";
        private static Color statusColor = Color.white;
        private static Text statusText;

        /// <summary>
        /// Ties one stone to the widgets Refresh rewrites for it.
        /// </summary>
        private class Row
        {
            internal Stone Stone;
            internal Text Info;
            internal GameObject Button;
            internal Text ButtonLabel;
        }

        /// <summary>
        /// Holds only the current panel's rows; Build clears it, because after Close it still
        /// points at destroyed widgets.
        /// </summary>
        private static readonly List<Row> rows = new List<Row>();

        internal static bool IsOpen
        {
            get { return panel != null; }
        }

        /// <summary>
        /// If a panel already exists, Build returns at once, so opening again only moves altarAt,
        /// restarts the 0.3 s Use delay and blanks status without redrawing it.
        /// </summary>
        internal static void Open(Player player, Vector3 at)
        {
            altarAt = at;
            openedAt = Time.time;
            status = "";
            Build(player);
        }

        /// <summary>
        /// With no panel this does nothing; otherwise it also lifts the input block that Build set.
        /// </summary>
        internal static void Close()
        {
            if (panel == null)
                return;
            UnityEngine.Object.Destroy(panel);
            panel = null;
            GUIManager.BlockInput(false);
        }

        // Walking away, dying, pressing Use again or Escape closes it.
        internal static void Tick()
        {
            if (panel == null)
                return;
            Player player = Player.m_localPlayer;
            // The distance check runs before the key checks, so standing more than 6 units away
            // (6.1, say) closes the panel whatever is pressed.
            if (player == null || player.IsDead() || Vector3.Distance(player.transform.position, altarAt) > 6f)
                Close();
            else if (Input.GetKeyDown(KeyCode.Escape) || (Time.time - openedAt > 0.3f && ZInput.GetButtonDown("Use")))
                Close();
        }

        /// <summary>
        /// Builds nothing when a panel is already up or when Jotunn's GUI is not ready yet; in that
        /// case Open leaves IsOpen false.
        /// </summary>
        private static void Build(Player player)
        {
            if (panel != null)
                return;
            GUIManager gui = GUIManager.Instance;
            if (gui == null || GUIManager.CustomGUIFront == null)
                return;

            // Found stones keep the order of Stone.All, and that order becomes the row order.
            List<Stone> found = new List<Stone>();
            foreach (Stone stone in Stone.All)
                if (StoneData.HasFound(player, stone.Id))
                    found.Add(stone);

            // Each found stone gets a row; with none, the panel says so.
            float height = 215f + Mathf.Max(1, found.Count) * RowHeight;
            // The height computed above is 215 plus one row per found stone, with at least one
            // row. For 3 stones that is 215 + 3·42 = 341; with none it is 257, which leaves room
            // for the empty message.
            Vector2 pivot = new Vector2(0.5f, 0.5f);
            panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, pivot, pivot, Vector2.zero, Width, height, false);
            // Rows from an earlier panel refer to destroyed widgets, so the list starts empty.
            rows.Clear();

            // All y values are negative because every element is anchored to the panel's top
            // centre and placed downward from it.
            Text(Localization.instance.Localize("$ssov_altar"), 0, -38, 840, 30, gui.AveriaSerifBold, TextAnchor.MiddleCenter, new Color(1f, 0.82f, 0.45f));
            Text(Texts.Get("ssov_altar_help"), 0, -82, 820, 16, gui.AveriaSerif, TextAnchor.MiddleCenter, Color.white);

            if (found.Count == 0)
            {
                Text(Texts.Get("ssov_altar_empty"), 0, -130, 820, 18, gui.AveriaSerif, TextAnchor.MiddleCenter, Color.white);
            }
            else
            {
                for (int i = 0; i < found.Count; i++)
                {
                    Row row = new Row();
                    row.Stone = found[i];
                    // The first row sits at -130 and each later one 42 lower, so the third row (i
                    // = 2) lands at -214.
                    float y = -130 - i * RowHeight;
                    Icon(row.Stone, -405, y);
                    Text(Localization.instance.Localize(row.Stone.NameToken), -245, y, 260, 18, gui.AveriaSerifBold, TextAnchor.MiddleLeft, Color.Lerp(row.Stone.Glow, Color.white, 0.55f));
                    row.Info = Text("", 120, y, 400, 15, gui.AveriaSerif, TextAnchor.MiddleLeft, Color.white);
                    // The label starts empty and Refresh fills it in. The lambda captures row,
                    // which is declared inside the loop, so each button calls back with its own
                    // row.
                    row.Button = Button("", 360, y, () => Clicked(row));
                    // May be null if the button has no Text child; Refresh checks for that.
                    row.ButtonLabel = row.Button.GetComponentInChildren<Text>();
                    rows.Add(row);
                }
            }

            // These are placed from the bottom: with height 341 the status line sits at -253 and
            // the close button at -301.
            statusText = Text("", 0, -height + 88, 820, 17, gui.AveriaSerifBold, TextAnchor.MiddleCenter, Color.white);
            Button(Texts.Get("ssov_altar_close"), 0, -height + 40, Close);

            // Row texts and button labels are filled before input is blocked; Close lifts that
            // block again.
            Refresh(player);
            GUIManager.BlockInput(true);
        }

        // ---- the two actions ---------------------------------------------

        private static void Clicked(Row row)
        {
            // A stone that is already paid for is chosen; otherwise Bind tries to take the
            // offering. Both paths only store a message through Tell, and the Refresh at the end
            // shows it.
            Player player = Player.m_localPlayer;
            if (player == null || panel == null)
                return;
            if (StoneData.HasBound(player, row.Stone.Id))
            {
                StandingStone.Choose(player, row.Stone);
                Tell(Texts.Get("ssov_chosen", row.Stone.NameToken), Color.Lerp(row.Stone.Glow, Color.white, 0.55f));
            }
            else
                Bind(player, row.Stone);
            Refresh(player);
        }

        private static void Refresh(Player player)
        {
            // The active stone is compared to each row's stone by reference.
            Stone active = StoneData.Active(player);
            foreach (Row row in rows)
            {
                bool bound = StoneData.HasBound(player, row.Stone.Id);
                // An unpaid stone shows its offering, the paid active stone shows the chosen text,
                // and any other paid stone shows nothing.
                row.Info.text = !bound
                    ? Texts.Get("ssov_altar_offering", OfferingText(row.Stone))
                    : (row.Stone == active ? Texts.Get("ssov_altar_chosen") : "");
                // Only the row of the paid, active stone loses its button; every other row shows
                // either Bind or Choose.
                row.Button.SetActive(!bound || row.Stone != active);
                if (row.ButtonLabel != null)
                    row.ButtonLabel.text = Texts.Get(bound ? "ssov_altar_choose" : "ssov_altar_bind");
            }
            if (statusText != null)
            {
                statusText.text = status;
                statusText.color = statusColor;
            }
        }

        // ---- building blocks ---------------------------------------------

        private static Text Text(string text, float x, float y, float width, int size, Font font, TextAnchor anchor, Color color)
        {
            // Every label hangs from the panel's top centre at (x, y), is RowHeight tall and needs
            // panel to exist. It returns null if the created object has no Text component.
            Vector2 up = new Vector2(0.5f, 1f);
            GameObject go = GUIManager.Instance.CreateText(text, panel.transform, up, up,
                new Vector2(x, y), font, size, color, true, Color.black, width, RowHeight, false);
            Text t = go.GetComponent<Text>();
            if (t != null)
                t.alignment = anchor;
            return t;
        }

        private static void Icon(Stone stone, float x, float y)
        {
            // Draws a 34×34 image of the stone's cached rune icon, anchored like the labels.
            GameObject go = new GameObject("icon", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(panel.transform, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(34, 34);
            go.GetComponent<Image>().sprite = Runes.Icon(stone);
        }

        private static GameObject Button(string text, float x, float y, UnityAction onClick)
        {
            Vector2 up = new Vector2(0.5f, 1f);
            // Every button is 140×34 and anchored to the panel's top centre.
            GameObject go = GUIManager.Instance.CreateButton(text, panel.transform, up, up, new Vector2(x, y), 140, 34);
            Button button = go.GetComponent<Button>();
            // Drop the hover selection as well, or the next Enter or Space
            // presses the last button that was clicked a second time.
            button.onClick.AddListener(() => { if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null); });
            // Added after the deselect listener, so the selection is already cleared when the
            // action runs.
            button.onClick.AddListener(onClick);
            return go;
        }

        // ---- offering ----------------------------------------------------

        internal static string OfferingText(Stone stone)
        {
            // Uses the item's shared name when ObjectDB knows the prefab, and the raw prefab name
            // otherwise. The parts are joined with ", ", so two offerings give "A, B", and a stone
            // with no offerings gives an empty string.
            List<string> parts = new List<string>();
            foreach (Offering offering in stone.Offerings)
            {
                ItemDrop item = ItemOf(offering);
                parts.Add(Texts.Amount(offering.Amount, item != null ? item.m_itemData.m_shared.m_name : offering.Item));
            }
            return string.Join(", ", parts.ToArray());
        }

        private static ItemDrop ItemOf(Offering offering)
        {
            // Returns null before ObjectDB exists or when the prefab name is unknown.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(offering.Item) : null;
            return prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        }

        private static void Bind(Player player, Stone stone)
        {
            // There are two passes. The first checks every amount and the second removes, so
            // nothing is taken unless all of it is present. Offerings whose item cannot be
            // resolved are skipped in both passes.
            Inventory inv = player.GetInventory();
            // With the no-cost cheat on, the check and the removal are both skipped, but the stone
            // is still bound.
            bool cheats = player.NoCostCheat();
            foreach (Offering offering in stone.Offerings)
            {
                ItemDrop item = ItemOf(offering);
                if (item == null)
                    continue;
                if (!cheats && inv.CountItems(item.m_itemData.m_shared.m_name, -1, false) < offering.Amount)
                {
                    // Returns before anything is removed; the message lists the whole offering,
                    // not just the part that is missing.
                    Tell(Texts.Get("ssov_altar_missing", OfferingText(stone)), new Color(1f, 0.55f, 0.45f));
                    return;
                }
            }
            if (!cheats)
                foreach (Offering offering in stone.Offerings)
                {
                    ItemDrop item = ItemOf(offering);
                    if (item != null)
                        inv.RemoveItem(item.m_itemData.m_shared.m_name, offering.Amount, -1, false);
                }
            // The stone is recorded as bound only once payment is done.
            StoneData.AddBound(player, stone.Id);
            Tell(Texts.Get("ssov_altar_bound", stone.NameToken), Color.Lerp(stone.Glow, Color.white, 0.55f));
            StoneEvents.PlayChooseEffect(player);
        }

        /// <summary>
        /// Only stores the message; it appears on the next Refresh.
        /// </summary>
        private static void Tell(string text, Color color)
        {
            status = text;
            statusColor = color;
        }
    }

    /////////////////////////////////////////////////////////////////////////////
    // The rune carving, drawn rather than shipped.
    //
    // Every stone gets its own glyph and its own colour, so the art has to come
    // from somewhere: drawing the runes as point lists keeps the mod free of
    // art assets and makes recolouring them free. These are simplified runes,
    // drawn here, once, into icons.
    /////////////////////////////////////////////////////////////////////////////
    internal static class Runes
    {
        /// <summary>
        /// Icons are cached by key. Icon(Stone) uses the stone's Id, so the first rune and glow
        /// drawn for an id are reused for every later call with that id.
        /// </summary>
        private static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();

        /// <summary>
        /// Built on the first call to Dot and reused after that.
        /// </summary>
        private static Sprite dot;

        /// <summary>
        /// Each rune is a list of polylines in unit glyph space. Texture rows are filled from the
        /// bottom, so y 0.9 ends up near the top. Any rune without a case here gets the default
        /// shape.
        /// </summary>
        private static Vector2[][] Strokes(Rune rune)
        {
            switch (rune)
            {
                case Rune.Tiwaz: return L(P(.50f, .10f, .50f, .90f), P(.25f, .65f, .50f, .90f, .75f, .65f));
                case Rune.Mannaz: return L(P(.30f, .10f, .30f, .90f), P(.70f, .10f, .70f, .90f), P(.30f, .90f, .70f, .55f), P(.70f, .90f, .30f, .55f));
                case Rune.Othala: return L(P(.22f, .10f, .72f, .60f, .50f, .88f, .28f, .60f, .78f, .10f));
                case Rune.Ingwaz: return L(P(.50f, .15f, .78f, .50f, .50f, .85f, .22f, .50f, .50f, .15f));
                case Rune.Eihwaz: return L(P(.50f, .10f, .50f, .90f), P(.50f, .90f, .72f, .72f), P(.50f, .10f, .28f, .28f));
                case Rune.Hagalaz: return L(P(.30f, .10f, .30f, .90f), P(.70f, .10f, .70f, .90f), P(.30f, .62f, .70f, .38f));
                case Rune.Berkano: return L(P(.35f, .10f, .35f, .90f), P(.35f, .90f, .68f, .70f, .35f, .50f, .68f, .30f, .35f, .10f));
                case Rune.Isa: return L(P(.50f, .10f, .50f, .90f));
                case Rune.Algiz: return L(P(.50f, .10f, .50f, .90f), P(.25f, .85f, .50f, .50f, .75f, .85f));
                case Rune.Thurisaz: return L(P(.36f, .10f, .36f, .90f), P(.36f, .72f, .66f, .50f, .36f, .28f));
                case Rune.Sowilo: return L(P(.66f, .90f, .34f, .60f, .66f, .40f, .34f, .10f));
                case Rune.Ansuz: return L(P(.36f, .10f, .36f, .90f), P(.36f, .90f, .70f, .68f), P(.36f, .68f, .70f, .46f));
                case Rune.Fehu: return L(P(.36f, .10f, .36f, .90f), P(.36f, .60f, .72f, .86f), P(.36f, .38f, .72f, .64f));
                case Rune.Kenaz: return L(P(.64f, .85f, .36f, .50f, .64f, .15f));
                case Rune.Uruz: return L(P(.30f, .10f, .30f, .90f, .70f, .66f, .70f, .10f));
                default: return L(P(.42f, .10f, .42f, .90f, .70f, .64f));
            }
        }

        /// <summary>
        /// Only gathers its arguments into an array of strokes.
        /// </summary>
        private static Vector2[][] L(params Vector2[][] lines) { return lines; }

        /// <summary>
        /// Reads the floats as x,y pairs: P(.5f,.1f,.5f,.9f) gives (0.5,0.1) and (0.5,0.9). An odd
        /// trailing value is dropped by the integer division.
        /// </summary>
        private static Vector2[] P(params float[] xy)
        {
            Vector2[] points = new Vector2[xy.Length / 2];
            for (int i = 0; i < points.Length; i++)
                points[i] = new Vector2(xy[2 * i], xy[2 * i + 1]);
            return points;
        }

        // Distance from p to the nearest stroke, in glyph space.
        private static float Distance(Vector2[][] strokes, Vector2 p)
        {
            // The start value of 10 is larger than any distance inside the unit square. A stroke
            // with fewer than two points adds no segment, so with no segments the result stays 10
            // and the pixel stays transparent.
            float best = 10f;
            foreach (Vector2[] stroke in strokes)
                for (int i = 0; i + 1 < stroke.Length; i++)
                {
                    Vector2 a = stroke[i];
                    Vector2 ab = stroke[i + 1] - a;
                    // Projects p onto segment ab and clamps to its ends. The Max keeps repeated
                    // points from dividing by zero. For a=(0.5,0.1), b=(0.5,0.9) and p=(0.6,0.5):
                    // t=0.5, the nearest point is (0.5,0.5) and the distance is 0.1.
                    float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(ab.sqrMagnitude, 1e-6f));
                    best = Mathf.Min(best, (a + ab * t - p).magnitude);
                }
            return best;
        }

        // A glyph carved into a plaque: a glow, with darker stone behind it, so
        // it reads as cut into the board rather than painted on it.
        internal static Sprite Icon(Stone stone)
        {
            return Icon(stone.Rune, stone.Glow, stone.Id);
        }

        /// <summary>
        /// Draws a 64×64 sprite only on a cache miss. Every pixel is coloured from its distance to
        /// the glyph.
        /// </summary>
        internal static Sprite Icon(Rune rune, Color glow, string key)
        {
            Sprite sprite;
            if (icons.TryGetValue(key, out sprite))
                return sprite;

            const int size = 64;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Vector2[][] strokes = Strokes(rune);
            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // The pixel's centre, in 0..1 texture space.
                    Vector2 g = new Vector2((x + 0.5f) / size, (y + 0.5f) / size);
                    // Leave a margin round the glyph
                    Vector2 q = new Vector2((g.x - 0.5f) / 0.78f + 0.5f, (g.y - 0.44f) / 0.76f + 0.5f);
                    // q maps texture space into glyph space, so the glyph's 0.1–0.9 range covers x
                    // 0.188–0.812 and y 0.136–0.744: a margin all round, with the glyph sitting a
                    // little low.
                    float d = Distance(strokes, q);
                    // Ramps for the three layers: fill is solid within 0.075, the dark groove
                    // reaches 0.115, and the glow halo reaches 0.24. At d=0.1, fill is 0, groove
                    // is about 0.83 and halo is 1.
                    float fill = Mathf.Clamp01((0.075f - d) / 0.018f);
                    float groove = Mathf.Clamp01((0.115f - d) / 0.018f);
                    float halo = Mathf.Clamp01((0.240f - d) / 0.130f);
                    // The stroke ink is brightest on its centre line (70% toward white at d=0) and
                    // falls to 35% from d=0.05 outward.
                    Color ink = Color.Lerp(glow, Color.white, 0.35f + 0.35f * Mathf.Clamp01(1f - d / 0.05f));
                    // Layers from back to front: tinted halo with alpha halo²·0.45, dark groove,
                    // then ink. The final Max makes groove and ink opaque even where the halo is
                    // faint.
                    Color c = new Color(glow.r, glow.g, glow.b, halo * halo * 0.45f);
                    c = Color.Lerp(c, new Color(0.06f, 0.05f, 0.04f, 1f), groove);
                    c = Color.Lerp(c, ink, fill);
                    c.a = Mathf.Max(c.a, Mathf.Max(groove, fill));
                    pixels[y * size + x] = c;
                }
            texture.SetPixels(pixels);
            texture.Apply();
            sprite = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
            sprite.name = "SSoV_Icon_" + key;
            icons[key] = sprite;
            return sprite;
        }

        // Heimdall's eye: a red dot.
        internal static Sprite Dot()
        {
            if (dot != null)
                return dot;
            Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[32 * 32];
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    // r is 0 at the centre and 1 at the edge midpoints. The colour is red inside
                    // 0.62 and dark red outside it; alpha stays full up to about r=0.867 and
                    // reaches 0 at 0.95.
                    float r = new Vector2(x + 0.5f - 16f, y + 0.5f - 16f).magnitude / 16f;
                    Color c = r < 0.62f ? new Color(0.95f, 0.15f, 0.10f) : new Color(0.10f, 0.02f, 0.02f);
                    c.a = Mathf.Clamp01((0.95f - r) * 12f);
                    pixels[y * 32 + x] = c;
                }
            texture.SetPixels(pixels);
            texture.Apply();
            dot = Sprite.Create(texture, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
            dot.name = "SSoV_Heimdall";
            return dot;
        }

        // The rune alone, on transparency, with a soft glow around it.
        internal static Sprite Carving(Stone stone)
        {
            // Not cached: each call makes a new 128-pixel texture with no margin transform.
            // Passing size as pixels per unit makes the sprite one unit wide.
            const int size = 128;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Vector2[][] strokes = Strokes(stone.Rune);
            Color glow = stone.Glow;
            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    Vector2 g = new Vector2((x + 0.5f) / size, (y + 0.5f) / size);
                    float d = Distance(strokes, g);
                    // Thinner than the icon: fill is solid within 0.045, and the halo fades out by
                    // 0.12 with alpha at most 0.55.
                    float fill = Mathf.Clamp01((0.045f - d) / 0.012f);
                    float halo = Mathf.Clamp01((0.120f - d) / 0.075f);
                    Color c = Color.Lerp(glow, Color.white, fill * 0.35f);
                    c.a = Mathf.Max(fill, halo * halo * 0.55f);
                    pixels[y * size + x] = c;
                }
            texture.SetPixels(pixels);
            texture.Apply();
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), size);
            sprite.name = "SSoV_Rune_" + stone.Id;
            return sprite;
        }
    }
}
