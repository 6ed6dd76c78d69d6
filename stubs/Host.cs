// Stand-in for the game's session and console (the game is not on this machine). Game spawns the
// local player from a saved profile and saves the profile and the world; Terminal runs a typed line
// through the registered ConsoleCommands, and holds the few plain verbs that stand for what a player
// does in the game (walk, use, fight, eat, build, wait...), listed by "help".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Stands in for the game's session and console: Game builds the local player from a tab-separated
/// profile file, saves that profile and respawns the player three seconds after death, and writes
/// and reads the world as tab-separated records. Terminal keeps the ConsoleCommands in one static
/// table, keyed by the lower-cased name, and runs a typed line through it. Its commands act for the
/// player: they move, fight, eat, build, let time pass and read back what changed.
/// </summary>
public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_foodRate = 1f;
    public static float m_localDamgeTakenRate = 1f;
    public string m_saveFolder = "";
    public string m_worldName = "World";
    public string m_playerName = "Player";
    public Vector3 m_spawnPoint;
    private float respawnAt = -1f;

    private void Awake() { instance = this; }

    private void Start() { SpawnPlayer(); }

    private string ProfilePath { get { return Path.Combine(m_saveFolder, "characters", m_playerName + ".txt"); } }
    private string WorldPath { get { return Path.Combine(m_saveFolder, "worlds", m_worldName + ".txt"); } }
    private static string Num(double value) { return value.ToString("R", CultureInfo.InvariantCulture); }
    private static float F(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }

    // The player stands in the world with the profile's data; OnSpawned follows, as in the game.
    private void SpawnPlayer()
    {
        var go = new GameObject("Player");
        Player player = go.AddComponent<Player>();
        player.m_name = player.m_playerName = m_playerName;
        player.m_playerID = m_playerName.GetStableHashCode() & 0x7fffffff;
        go.transform.position = m_spawnPoint;
        if (File.Exists(ProfilePath))
            foreach (string line in File.ReadAllLines(ProfilePath))
            {
                string[] parts = line.Split('\t');
                if (parts[0] == "data") player.m_customData[Uri.UnescapeDataString(parts[1])] = Uri.UnescapeDataString(parts[2]);
                else if (parts[0] == "pos") go.transform.position = new Vector3(F(parts[1]), F(parts[2]), F(parts[3]));
            }
        Player.m_localPlayer = player;
        player.OnSpawned();
        Debug.Log(m_playerName + " spawned at " + go.transform.position.ToString("F0"));
    }

    // The profile is saved when the player comes back, after everything that runs on death.
    internal void OnLocalPlayerDied(Player player)
    {
        dead = player;
        respawnAt = Time.time + 3f;
        UnityEngine.Object.Destroy(player.gameObject);
    }

    private Player dead;

    private void Update()
    {
        if (respawnAt >= 0f && Time.time >= respawnAt) { respawnAt = -1f; SavePlayerProfile(dead); SpawnPlayer(); }
    }

    public void SavePlayerProfile(Player player = null)
    {
        player = player ?? Player.m_localPlayer;
        if ((object)player == null || string.IsNullOrEmpty(m_saveFolder)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(ProfilePath));
        var lines = new List<string>();
        Vector3 p = player.IsDead() ? m_spawnPoint : player.transform.position;
        lines.Add("pos\t" + Num(p.x) + "\t" + Num(p.y) + "\t" + Num(p.z));
        foreach (KeyValuePair<string, string> data in player.m_customData) lines.Add("data\t" + Uri.EscapeDataString(data.Key) + "\t" + Uri.EscapeDataString(data.Value));
        File.WriteAllLines(ProfilePath, lines);
    }

    // The world's records: its id and time, global keys, explored zones, locations and objects.
    public void SaveWorld()
    {
        ZoneSystem zones = ZoneSystem.instance;
        Directory.CreateDirectory(Path.GetDirectoryName(WorldPath));
        var lines = new List<string> { "uid\t" + ZNet.instance.GetWorldUID(), "seed\t" + WorldGenerator.instance.GetSeed(), "time\t" + Num(ZNet.instance.GetTimeSeconds()), "generated\t" + zones.LocationsGenerated };
        foreach (string key in zones.GetGlobalKeys()) lines.Add("key\t" + key);
        foreach (Vector2i zone in zones.GetGeneratedZones()) lines.Add("zone\t" + zone.x + "\t" + zone.y);
        foreach (ZoneSystem.LocationInstance i in zones.GetLocationList())
            lines.Add("location\t" + i.m_location.m_prefabName + "\t" + Num(i.m_position.x) + "\t" + Num(i.m_position.y) + "\t" + Num(i.m_position.z) + "\t" + i.m_placed);
        foreach (ZDO zdo in ZDOMan.instance.All())
            lines.Add("zdo\t" + zdo.GetPrefab() + "\t" + Num(zdo.GetPosition().x) + "\t" + Num(zdo.GetPosition().y) + "\t" + Num(zdo.GetPosition().z));
        File.WriteAllLines(WorldPath, lines);
    }

    private string[] saved;

    // Reads a saved world's seed and id; false when there is none yet. RestoreWorld puts back the rest.
    public bool LoadWorld(out int seed, out long uid)
    {
        seed = 0; uid = 0;
        if (!File.Exists(WorldPath)) return false;
        saved = File.ReadAllLines(WorldPath);
        foreach (string line in saved)
        {
            string[] parts = line.Split('\t');
            if (parts[0] == "seed") seed = int.Parse(parts[1]);
            else if (parts[0] == "uid") uid = long.Parse(parts[1]);
        }
        return true;
    }

    public void RestoreWorld()
    {
        ZoneSystem zones = ZoneSystem.instance;
        foreach (string line in saved)
        {
            string[] parts = line.Split('\t');
            switch (parts[0])
            {
                case "time": ZNet.instance.m_netTime = double.Parse(parts[1], CultureInfo.InvariantCulture); break;
                case "generated": zones.LocationsGenerated = bool.Parse(parts[1]); break;
                case "key": zones.SetGlobalKey(parts[1]); break;
                case "zone": zones.GetGeneratedZones().Add(new Vector2i(int.Parse(parts[1]), int.Parse(parts[2]))); break;
                case "location":
                    ZoneSystem.ZoneLocation location = zones.m_locations.Find(l => l.m_prefabName == parts[1]);
                    var at = new Vector3(F(parts[2]), F(parts[3]), F(parts[4]));
                    if (location != null) zones.m_locationInstances[ZoneSystem.GetZone(at)] = new ZoneSystem.LocationInstance { m_location = location, m_position = at, m_placed = bool.Parse(parts[5]) };
                    break;
                case "zdo":
                    ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(F(parts[2]), F(parts[3]), F(parts[4])), int.Parse(parts[1]));
                    GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                    if (prefab != null && prefab.GetComponent<Piece>() != null) ZNetScene.instance.Restore(zdo);
                    break;
            }
        }
        zones.SpawnPlaced();
    }
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
        public int Length { get { return Args.Length; } }
        public string this[int i] { get { return Args[i]; } }
    }

    public class ConsoleCommand
    {
        public readonly string Command, Description;
        public readonly bool IsCheat;
        private readonly ConsoleEvent action;

        /// <summary>
        /// The isNetwork, onlyServer, isSecret, allowInDevBuild, remoteCommand and optionsFetcher
        /// arguments are ignored in this stub, unlike the game's class, which keeps them on the
        /// command.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool remoteCommand = false, ConsoleOptionsFetcher optionsFetcher = null)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            IsCheat = isCheat;
            this.action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) { action(args); }
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    protected static bool m_cheat;

    /// <summary>
    /// Lines only go to Unity's log in this stub, unlike the game, which shows them in the console
    /// window.
    /// </summary>
    public void AddString(string text) { Debug.Log(text); }
    public bool IsCheatsEnabled() { return m_cheat; }

    public void TryRunCommand(string text)
    {
        string[] args = text.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        ConsoleCommand command;
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out command)) { AddString("Unknown command: " + args[0]); return; }
        if (command.IsCheat && !m_cheat) { AddString("Cheats are off (devcommands)."); return; }
        command.RunAction(new ConsoleEventArgs { Args = args, FullLine = text, Context = this });
    }

    // The game's own commands, and the player's plain verbs.
    public void InitTerminal()
    {
        new ConsoleCommand("help", "- the commands", a => { foreach (ConsoleCommand c in commands.Values.OrderBy(c => c.Command)) a.Context.AddString(c.Command + " " + c.Description); });
        new ConsoleCommand("devcommands", "- cheats on or off", a => { m_cheat = !m_cheat; a.Context.AddString("Dev commands: " + m_cheat); });
        new ConsoleCommand("pos", "- where you stand", a => a.Context.AddString("Position " + Me().transform.position.ToString("F1") + ", " + WorldGenerator.instance.GetBiome(Me().transform.position)));
        new ConsoleCommand("walk", "x z - walk to a spot", a => { Me().transform.position = new Vector3(F(a[1]), WorldGenerator.instance.GetHeight(F(a[1]), F(a[2])), F(a[2])); a.Context.AddString("Now at " + Me().transform.position.ToString("F1")); });
        new ConsoleCommand("look", "[radius] - what is near, with its hover text, and what each stone shows", a => Look(a.Length > 1 ? F(a[1]) : 12f));
        new ConsoleCommand("use", "[alt] - use what is nearest, within 10 m (alt: with the alternative key held)", a => Use(a.Length > 1 && a[1] == "alt"));
        new ConsoleCommand("key", "name - press a key for one frame (E, Escape, H...)", a => Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), a[1], true)));
        new ConsoleCommand("wait", "seconds - let time pass (in real time while connected to others)", a => { for (float t = 0f; t < F(a[1]); t += 0.1f) { Engine.Tick(0.1f); if (ZNet.instance.m_peers.Count > 0) System.Threading.Thread.Sleep(100); } a.Context.AddString("Day " + EnvMan.instance.GetDay() + (EnvMan.IsNight() ? ", night" : ", day")); });
        new ConsoleCommand("hit", "damage [frost] [block] - a creature strikes you", a => Struck(F(a[1]), a.FullLine.Contains("frost"), a.FullLine.Contains("block")));
        new ConsoleCommand("die", "- you die", a => Struck(100000f, false, false));
        new ConsoleCommand("spawn", "distance - an enemy appears that far away", a => Spawn(F(a[1])));
        new ConsoleCommand("attack", "[skill] [damage] [backstab] - strike the nearest creature", a => Attack(a.Length > 1 ? a[1] : "Swords", a.Length > 2 ? F(a[2]) : 10f, a.FullLine.Contains("backstab")));
        new ConsoleCommand("give", "item amount - into your inventory (a shield into your left hand)", a => Give(a[1], a.Length > 2 ? int.Parse(a[2]) : 1));
        new ConsoleCommand("eat", "name health seconds - eat a food", a => Me().Eat(a[1], F(a[2]), 20f, 0f, F(a[3])));
        new ConsoleCommand("build", "piece - build a piece of the Hammer in front of you", a => Build(string.Join(" ", a.Args.Skip(1))));
        new ConsoleCommand("ward", "- a ward of another player here", a => { var w = new GameObject("guard_stone"); w.transform.position = Me().transform.position; w.AddComponent<PrivateArea>().m_owner = 1; a.Context.AddString("A ward stands here."); });
        new ConsoleCommand("run", "- run, or walk again", a => { Me().m_running = !Me().m_running; a.Context.AddString(Me().m_running ? "Running." : "Walking."); });
        new ConsoleCommand("sneak", "- sneak, or stand up again", a => { Me().m_crouching = !Me().m_crouching; a.Context.AddString(Me().m_crouching ? "Sneaking." : "Standing."); });
        new ConsoleCommand("status", "- your health, effects and what they change", a => Status());
        new ConsoleCommand("rest", "comfort - rest by a fire", a => { Me().m_comfortLevel = int.Parse(a[1]); var se = Me().GetSEMan().AddStatusEffect("Rested".GetStableHashCode(), true) as SE_Rested; if (se != null) se.UpdateTTL(); });
        new ConsoleCommand("effect", "name - a status effect of the game (Cold, Freezing...)", a => Me().GetSEMan().AddStatusEffect(a[1].GetStableHashCode(), true));
        new ConsoleCommand("sail", "- board a ship, steer it, and read its forces", a => Sail());
        new ConsoleCommand("pins", "- the minimap's pins", a => { foreach (Minimap.PinData p in Minimap.instance.m_pins) a.Context.AddString("Pin " + p.m_type + " at " + p.m_pos.ToString("F0")); a.Context.AddString(Minimap.instance.m_pins.Count + " pins"); });
        new ConsoleCommand("panel", "- the open panel's texts and buttons", a => Panel(-1));
        new ConsoleCommand("click", "n - click the n-th button of the open panel", a => Panel(int.Parse(a[1])));
        new ConsoleCommand("compendium", "text - a page of the compendium", a => Compendium(string.Join(" ", a.Args.Skip(1))));
        new ConsoleCommand("language", "name - the game's language", a => Localization.instance.SetupLanguage(a[1]));
        new ConsoleCommand("save", "- save the world and your character", a => { Game.instance.SaveWorld(); Game.instance.SavePlayerProfile(); a.Context.AddString("Saved."); });
    }

    private static float F(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }
    private static Player Me() { return Player.m_localPlayer; }

    private static IEnumerable<MonoBehaviour> Near(float radius)
    {
        return Engine.Behaviours.Where(b => b != null && b.gameObject.activeInHierarchy && !(b is Player) && Vector3.Distance(b.transform.position, Me().transform.position) <= radius)
            .OrderBy(b => Vector3.Distance(b.transform.position, Me().transform.position));
    }

    private void Look(float radius)
    {
        foreach (MonoBehaviour b in Near(radius))
        {
            string extra = b is Hoverable h ? ": " + h.GetHoverText().Replace("\n", " | ") : "";
            Light light = b.GetComponent<Light>();
            if (light != null) extra += " light " + light.intensity.ToString("F2") + (light.enabled ? " on" : " off");
            if (b is Location) extra += " shows " + string.Join(", ", b.GetComponentsInChildren<MeshRenderer>().Select(r => r.name).Distinct());
            AddString(b.GetType().Name + " on " + b.name + " at " + Vector3.Distance(b.transform.position, Me().transform.position).ToString("F1") + " m" + extra);
        }
    }

    private void Use(bool alt)
    {
        Interactable target = Near(10f).OfType<Interactable>().FirstOrDefault();
        if (target == null) { AddString("Nothing to use here."); return; }
        if (alt) Input.Hold(KeyCode.LeftShift);
        bool done = target.Interact(Me(), false, alt);
        if (alt) Input.Release(KeyCode.LeftShift);
        if (!done) AddString("Nothing happens.");
    }

    private void Struck(float damage, bool frost, bool block)
    {
        var hit = new HitData();
        if (frost) hit.m_damage.m_frost = damage; else hit.m_damage.m_blunt = damage;
        Me().m_blocking = block;
        Me().Damage(hit);
        Me().m_blocking = false;
        AddString("Health " + Me().GetHealth().ToString("F1") + " of " + Me().GetMaxHealth().ToString("F1"));
    }

    private void Spawn(float distance)
    {
        var go = new GameObject("Greyling");
        go.transform.position = Me().transform.position + new Vector3(distance, 0f, 0f);
        go.AddComponent<ZNetView>().SetZDO(ZDOMan.instance.CreateNewZDO(go.transform.position, "Greyling".GetStableHashCode()));
        go.AddComponent<Character>().m_name = "Greyling";
        go.AddComponent<BaseAI>();
        AddString("A Greyling appears " + distance + " m away.");
    }

    private void Attack(string skill, float damage, bool backstab)
    {
        Character target = Character.s_characters.Where(c => c != null && !(c is Player) && !c.IsDead()).OrderBy(c => Vector3.Distance(c.transform.position, Me().transform.position)).FirstOrDefault();
        if (target == null) { AddString("No creature near."); return; }
        var type = (Skills.SkillType)Enum.Parse(typeof(Skills.SkillType), skill, true);
        HitData hit = Me().Attack(target, type, damage, backstab);
        Me().RaiseSkill(type);
        AddString("You strike " + target.m_name + " for " + hit.GetTotalDamage().ToString("F1"));
    }

    private void Give(string item, int amount)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
        if (prefab == null) { AddString("No item " + item); return; }
        ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData;
        Me().GetInventory().AddItem(data, amount);
        // A shield goes into the left hand.
        if (data.m_shared.m_blockPower > 0f) Me().m_leftItem = Me().GetInventory().GetAllItems().Last();
        AddString("Got " + amount + " " + Localization.instance.Localize(data.m_shared.m_name));
    }

    private void Build(string name)
    {
        Piece piece = Jotunn.Managers.PieceManager.Instance.GetPieces("Hammer").Find(p => Localization.instance.Localize(p.m_name).Equals(name, StringComparison.OrdinalIgnoreCase) || p.name == name);
        if (piece == null || !Me().m_knownRecipes.Contains(piece.m_name) || !Me().HaveRequirements(piece, Player.RequirementMode.IsKnown)) { AddString("You don't know that piece."); return; }
        if (!Me().HaveRequirements(piece, Player.RequirementMode.CanBuild)) { AddString("You lack the materials."); return; }
        if (!Me().NoCostCheat()) foreach (Piece.Requirement r in piece.m_resources) Me().GetInventory().RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
        ZNetScene.instance.Spawn(piece.name, Me().transform.position + Me().transform.forward * 2f, Quaternion.identity);
        AddString("Built " + Localization.instance.Localize(piece.m_name));
    }

    private void Status()
    {
        Player me = Me();
        AddString("Health " + me.GetHealth().ToString("F1") + " of " + me.GetMaxHealth().ToString("F1") + ", carry " + me.GetMaxCarryWeight().ToString("F0") + ", speed " + me.GetSpeed(Vector3.forward).ToString("F2") + ", noise " + me.GetNoise(10f).ToString("F1") + " of 10, swim stamina " + me.GetSwimStaminaUse(10f).ToString("F1") + " of 10");
        foreach (StatusEffect se in me.GetSEMan().GetStatusEffects())
            AddString("Effect " + Localization.instance.Localize(se.m_name) + " " + se.GetIconText() + ": " + Localization.instance.Localize(se.GetTooltipString()).Replace("\n", " | "));
    }

    private void Sail()
    {
        Ship ship = Near(20f).OfType<Ship>().FirstOrDefault();
        if (ship == null) { var go = new GameObject("Karve"); go.transform.position = Me().transform.position; ship = go.AddComponent<Ship>(); }
        Me().m_controlledShip = ship;
        ship.CustomFixedUpdate(0.02f);
        AddString("Sail force " + ship.m_lastForce.ToString("F3") + ", rowing force " + ship.m_lastRow.ToString("F3"));
    }

    private void Panel(int click)
    {
        if (Jotunn.Managers.GUIManager.CustomGUIFront == null) return;
        Button[] buttons = Jotunn.Managers.GUIManager.CustomGUIFront.GetComponentsInChildren<Button>();
        if (click >= 0)
        {
            if (click >= buttons.Length) { AddString("No such button."); return; }
            buttons[click].onClick.Invoke();
            return;
        }
        foreach (Text text in Jotunn.Managers.GUIManager.CustomGUIFront.GetComponentsInChildren<Text>())
        {
            int index = Array.FindIndex(buttons, b => b.transform == text.transform.parent);
            if (text.text.Length > 0) AddString((index >= 0 ? "[" + index + "] " : "") + text.text);
        }
    }

    private void Compendium(string text)
    {
        TextsDialog dialog = Engine.Behaviours.OfType<TextsDialog>().FirstOrDefault() ?? new GameObject("TextsDialog", typeof(RectTransform)).AddComponent<TextsDialog>();
        dialog.ShowText(new TextsDialog.TextInfo("Compendium", text));
    }
}

public class Console : Terminal
{
    public static Console instance;
    private void Awake() { instance = this; InitTerminal(); }
}
