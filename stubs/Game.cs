// Stand-in for the game's own types (the game is not on this machine): characters, status effects,
// items, pieces, the HUD, the map, day and night, and the Game object that spawns the player and
// keeps the profile. Plain rules that let the mod's code run; no renderer, no physics.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }

public class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows, Jump, Sneak, Run, Swim, Fishing, Farming, Ride }
}

public class HitData
{
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512 }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }
    public struct DamageModPair { public DamageType m_type; public DamageModifier m_modifier; }

    public struct DamageModifiers
    {
        public DamageModifier m_frost, m_fire, m_poison, m_blunt, m_slash, m_pierce;
        /// <summary>
        /// Keeps only frost, fire, poison, blunt, slash and pierce; a pair for chop, pickaxe,
        /// lightning or spirit is dropped. Valheim's DamageModifiers have a field for each of those
        /// types too.
        /// </summary>
        public void Apply(List<DamageModPair> modifiers)
        {
            foreach (DamageModPair pair in modifiers)
                switch (pair.m_type)
                {
                    case DamageType.Frost: m_frost = pair.m_modifier; break;
                    case DamageType.Fire: m_fire = pair.m_modifier; break;
                    case DamageType.Poison: m_poison = pair.m_modifier; break;
                    case DamageType.Blunt: m_blunt = pair.m_modifier; break;
                    case DamageType.Slash: m_slash = pair.m_modifier; break;
                    case DamageType.Pierce: m_pierce = pair.m_modifier; break;
                }
        }
    }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_fire, m_frost, m_poison;
        public void Modify(float multiplier) { m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_poison *= multiplier; }
        public float GetTotalDamage() { return m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_poison; }
        internal void ApplyResistance(DamageModifiers mods)
        {
            m_frost *= Factor(mods.m_frost); m_fire *= Factor(mods.m_fire); m_poison *= Factor(mods.m_poison);
            m_blunt *= Factor(mods.m_blunt); m_slash *= Factor(mods.m_slash); m_pierce *= Factor(mods.m_pierce);
        }
        private static float Factor(DamageModifier mod)
        {
            switch (mod)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.Immune: case DamageModifier.Ignore: return 0f;
                default: return 1f;
            }
        }
    }

    public DamageTypes m_damage;
    public float m_backstabBonus = 1f;
    public Skills.SkillType m_skill;
    private Character attacker;
    public float GetTotalDamage() { return m_damage.GetTotalDamage(); }
    public Character GetAttacker() { return attacker; }
    public void SetAttacker(Character character) { attacker = character; }
}

public class Character : MonoBehaviour
{
    public static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public bool m_tamed, m_running, m_crouching, m_godMode, m_blocking;
    public float m_health = 100f;
    public float m_walkSpeed = 5f;
    public HitData.DamageModifiers m_damageModifiers;
    protected float maxHealth = 100f;
    protected SEMan m_seman;
    private bool dead;

    protected virtual void Awake() { m_seman = new SEMan(this); s_characters.Add(this); }

    public bool IsDead() { return dead; }
    public float GetHealth() { return m_health; }
    public void SetHealth(float health) { m_health = Mathf.Min(health, maxHealth); }
    public float GetMaxHealth() { return maxHealth; }
    public void SetMaxHealth(float health) { maxHealth = health; m_health = Mathf.Min(m_health, health); }
    public float GetHealthPercentage() { return m_health / maxHealth; }
    public void Heal(float amount, bool showText = true) { if (!dead) m_health = Mathf.Min(maxHealth, m_health + amount); }
    public bool IsTamed() { return m_tamed; }
    public bool IsRunning() { return m_running; }
    public bool IsCrouching() { return m_crouching; }
    public bool InGodMode() { return m_godMode; }
    public SEMan GetSEMan() { return m_seman; }
    public long GetOwner() { ZNetView view = GetComponent<ZNetView>(); return view != null && view.IsValid() ? view.GetZDO().GetOwner() : ZDOMan.GetSessionID(); }
    public bool IsOwner() { return GetOwner() == ZDOMan.GetSessionID(); }

    // Speed after the status effects, as the movement code asks it.
    public float GetSpeed(Vector3 direction) { float speed = m_walkSpeed; m_seman.ModifySpeed(m_walkSpeed, ref speed, this, direction); return speed; }

    // A hit: a block first, then resistances from the status effects, then the damage itself.
    public void Damage(HitData hit)
    {
        if (dead) return;
        if (m_blocking && this is Humanoid humanoid && humanoid.Block(hit)) return;
        HitData.DamageModifiers mods = m_damageModifiers;
        m_seman.ModifyDamageMods(ref mods);
        hit.m_damage.ApplyResistance(mods);
        ApplyDamage(hit, true, true);
    }

    protected void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects)
    {
        float damage = hit.GetTotalDamage() * (this is Player ? Game.m_localDamgeTakenRate : 1f);
        m_health -= damage;
        Debug.Log(m_name + " takes " + damage.ToString("F1") + " damage, health " + Mathf.Max(0f, m_health).ToString("F1"));
        if (m_health <= 0f && !m_godMode) { dead = true; m_health = 0f; OnDeath(); }
    }

    protected virtual void OnDeath() { s_characters.Remove(this); Debug.Log(m_name + " died"); UnityEngine.Object.Destroy(gameObject); }

    protected virtual void Update() { m_seman.Update(Time.deltaTime); }
}

public class Humanoid : Character
{
    protected readonly Inventory m_inventory = new Inventory();
    public ItemDrop.ItemData m_leftItem;
    public Inventory GetInventory() { return m_inventory; }

    internal bool Block(HitData hit) { return BlockAttack(hit, hit.GetAttacker()); }

    // A raised shield takes up to its block power off each damage type.
    protected bool BlockAttack(HitData hit, Character attacker)
    {
        if (m_leftItem == null) return false;
        float power = m_leftItem.GetBlockPower(1f), total = hit.GetTotalDamage();
        if (total <= 0f) return true;
        hit.m_damage.Modify(Mathf.Max(0f, total - power) / total);
        Debug.Log(m_name + " blocks with power " + power.ToString("F1"));
        ApplyDamage(hit, true, true);
        return true;
    }
}

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }
    public class Food { public string m_name; public float m_health, m_stamina, m_eitr, m_time; }

    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    public readonly List<Food> m_foods = new List<Food>();
    public long m_playerID;
    public string m_playerName = "";
    public bool m_noPlacementCost;
    public int m_comfortLevel = 1;
    public float m_maxCarryWeight = 300f, m_baseHealthRegen = 1f;
    public Ship m_controlledShip;

    protected override void Awake() { base.Awake(); s_players.Add(this); }

    public long GetPlayerID() { return m_playerID; }
    public string GetPlayerName() { return m_playerName; }
    public bool NoCostCheat() { return m_noPlacementCost; }
    public Ship GetControlledShip() { return m_controlledShip; }
    public int GetComfortLevel() { return m_comfortLevel; }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer) MessageHud.Show(type, msg);
    }

    /// <summary>
    /// Moves the player at once and always returns true. In Valheim a teleport takes time, and the
    /// call returns false while one is already under way.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport) { transform.position = pos; transform.rotation = rot; Debug.Log(m_playerName + " teleported to " + pos.ToString("F0")); return true; }

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        foreach (Player p in s_players)
            if (p != null && !p.IsDead() && Vector3.Distance(p.transform.position, point) <= maxRange && (best == null || Vector3.Distance(p.transform.position, point) < Vector3.Distance(best.transform.position, point))) best = p;
        return best;
    }

    // The game calls this once the player stands in the world.
    public void OnSpawned() { UpdateKnownRecipesList(); }

    public bool TakeInput() { return !Jotunn.Managers.GUIManager.IsInputBlocked; }

    public void Eat(string name, float health, float stamina, float eitr, float time)
    {
        m_foods.RemoveAll(f => f.m_name == name);
        m_foods.Add(new Food { m_name = name, m_health = health, m_stamina = stamina, m_eitr = eitr, m_time = time });
        UpdateFood(0f, true);
    }

    // Food runs down at Game.m_foodRate; the foods eaten give the maximum health.
    public void UpdateFood(float dt, bool forceUpdate)
    {
        foreach (Food food in m_foods) food.m_time -= dt * Game.m_foodRate;
        foreach (Food food in m_foods.Where(f => f.m_time <= 0f).ToList()) { m_foods.Remove(food); Message(MessageHud.MessageType.Center, food.m_name + " wore off"); }
        float hp, stamina, eitr;
        GetTotalFoodValue(out hp, out stamina, out eitr);
        SetMaxHealth(hp);
    }

    private void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = 25f; stamina = 50f; eitr = 0f;
        foreach (Food food in m_foods) { hp += food.m_health; stamina += food.m_stamina; eitr += food.m_eitr; }
    }

    public float GetMaxCarryWeight() { float limit = m_maxCarryWeight; m_seman.ModifyMaxCarryWeight(m_maxCarryWeight, ref limit); return limit; }

    public float GetNoise(float baseNoise) { float noise = baseNoise; m_seman.ModifyNoise(baseNoise, ref noise); return noise; }

    public float GetSwimStaminaUse(float baseUse) { float use = baseUse; m_seman.ModifySwimStaminaUsage(baseUse, ref use); return use; }

    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        float factor = 1f;
        m_seman.ModifyRaiseSkill(skill, ref factor);
        Debug.Log(skill + " skill raised by " + (value * factor).ToString("F2"));
    }

    // A swing at a target: the attack as the status effects change it, backstab when unseen.
    public HitData Attack(Character target, Skills.SkillType skill, float damage, bool backstab)
    {
        var hit = new HitData { m_skill = skill };
        hit.m_damage.m_slash = damage;
        hit.m_backstabBonus = 3f;
        hit.SetAttacker(this);
        m_seman.ModifyAttack(skill, ref hit);
        if (backstab) hit.m_damage.Modify(hit.m_backstabBonus);
        target.Damage(hit);
        return hit;
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        // IsKnown always passes here, so UpdateKnownRecipesList learns every hammer piece at once.
        // CanAlmostBuild is checked like CanBuild. Valheim's IsKnown check instead needs each
        // resource to be a known material.
        if (mode == RequirementMode.IsKnown) return true;
        if (m_noPlacementCost) return true;
        foreach (Piece.Requirement req in piece.m_resources)
            if (req.m_resItem != null && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount) return false;
        return true;
    }

    // Learns the pieces whose requirements are known now.
    private void UpdateKnownRecipesList()
    {
        foreach (Piece piece in Jotunn.Managers.PieceManager.Instance.GetPieces("Hammer"))
            if (!m_knownRecipes.Contains(piece.m_name) && HaveRequirements(piece, RequirementMode.IsKnown))
            {
                m_knownRecipes.Add(piece.m_name);
                Message(MessageHud.MessageType.TopLeft, "New piece: " + piece.m_name);
            }
    }

    protected override void OnDeath()
    {
        Debug.Log(m_playerName + " died");
        var grave = new GameObject("Player_tombstone");
        grave.transform.position = transform.position;
        grave.AddComponent<TombStone>().Setup(m_playerName, m_playerID);
        s_players.Remove(this);
        if (Game.instance != null) Game.instance.OnLocalPlayerDied(this);
    }

    protected override void Update()
    {
        base.Update();
        if (IsDead()) return;
        UpdateFood(Time.deltaTime, false);
        float regen = 1f;
        m_seman.ModifyHealthRegen(ref regen);
        if (m_health < maxHealth) Heal(m_baseHealthRegen * regen * Time.deltaTime, false);
    }
}

public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) { m_character = character; }

    public List<StatusEffect> GetStatusEffects() { return m_statusEffects; }
    public bool HaveStatusEffect(int nameHash) { return m_statusEffects.Any(se => se.NameHash() == nameHash); }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        return Internal_AddStatusEffect(nameHash, resetTime, itemLevel, skillLevel);
    }

    private StatusEffect Internal_AddStatusEffect(int nameHash, bool resetTime, int itemLevel, float skillLevel)
    {
        StatusEffect have = m_statusEffects.Find(se => se.NameHash() == nameHash);
        if (have != null) { if (resetTime) have.m_time = 0f; return have; }
        StatusEffect prototype = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (prototype == null) return null;
        StatusEffect effect = UnityEngine.Object.Instantiate(prototype);
        effect.name = prototype.name;
        effect.m_character = m_character;
        effect.m_time = 0f;
        m_statusEffects.Add(effect);
        return effect;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) { return m_statusEffects.RemoveAll(se => se.NameHash() == nameHash) > 0; }

    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToArray())
        {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone()) m_statusEffects.Remove(effect);
        }
    }

    public void ModifyRaiseSkill(Skills.SkillType skill, ref float value) { foreach (StatusEffect se in m_statusEffects) se.ModifyRaiseSkill(skill, ref value); }
    public void ModifyHealthRegen(ref float regen) { foreach (StatusEffect se in m_statusEffects) se.ModifyHealthRegen(ref regen); }
    public void ModifyMaxCarryWeight(float baseLimit, ref float limit) { foreach (StatusEffect se in m_statusEffects) se.ModifyMaxCarryWeight(baseLimit, ref limit); }
    public void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { foreach (StatusEffect se in m_statusEffects) se.ModifySpeed(baseSpeed, ref speed, character, dir); }
    public void ModifyAttack(Skills.SkillType skill, ref HitData hit) { foreach (StatusEffect se in m_statusEffects) se.ModifyAttack(skill, ref hit); }
    public void ModifyNoise(float baseNoise, ref float noise) { foreach (StatusEffect se in m_statusEffects) se.ModifyNoise(baseNoise, ref noise); }
    public void ModifySwimStaminaUsage(float baseUse, ref float use) { foreach (StatusEffect se in m_statusEffects) se.ModifySwimStaminaUsage(baseUse, ref use); }
    public void ModifyDamageMods(ref HitData.DamageModifiers mods) { foreach (StatusEffect se in m_statusEffects) se.ModifyDamageMods(ref mods); }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "", m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    protected internal float m_time;
    public Character m_character;

    internal int NameHash() { return name.GetStableHashCode(); }
    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }
    public virtual bool IsDone() { return m_ttl > 0f && m_time > m_ttl; }
    public float GetRemaningTime() { return m_ttl - m_time; }
    public virtual string GetTooltipString() { return m_tooltip; }
    public virtual string GetIconText() { return m_ttl > 0f ? Mathf.CeilToInt(GetRemaningTime()) + "s" : ""; }
    public virtual void ModifyRaiseSkill(Skills.SkillType skill, ref float value) { }
    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    public virtual void ModifyNoise(float baseNoise, ref float noise) { }
    public virtual void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { }
}

public class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f, m_staminaRegenMultiplier = 1f, m_eitrRegenMultiplier = 1f;
    public float m_healthPerTick, m_speedModifier, m_staminaDrainPerSec;
    public override void ModifyHealthRegen(ref float regenMultiplier) { regenMultiplier *= m_healthRegenMultiplier; }
    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { speed += baseSpeed * m_speedModifier; }
}

public class SE_Rested : SE_Stats
{
    public float m_baseTTL = 300f, m_TTLPerComfortLevel = 60f;
    public void UpdateTTL()
    {
        Player player = m_character as Player;
        float ttl = m_baseTTL + ((player != null ? player.GetComfortLevel() : 1) - 1) * m_TTLPerComfortLevel;
        if (ttl > GetRemaningTime()) { m_ttl = ttl; m_time = 0f; }
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData { public string m_name = ""; public float m_blockPower; }
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float GetBlockPower(float skillFactor) { return m_shared.m_blockPower * (1f + skillFactor * 0.5f); }
    }
    public ItemData m_itemData = new ItemData();
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
    public List<ItemDrop.ItemData> GetAllItems() { return items; }
    public void AddItem(ItemDrop.ItemData shared, int amount) { items.Add(new ItemDrop.ItemData { m_shared = shared.m_shared, m_stack = amount }); }
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) { return items.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack); }
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in items.Where(i => i.m_shared.m_name == name).ToList())
        {
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack == 0) items.Remove(item);
            if (amount == 0) return;
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private void Awake() { instance = this; }
    public GameObject GetItemPrefab(string name) { return m_items.Find(i => i.name == name); }
    public StatusEffect GetStatusEffect(int nameHash) { return m_StatusEffects.Find(se => se.name.GetStableHashCode() == nameHash); }
}

public class EffectList { public GameObject[] m_effectPrefabs = new GameObject[0]; }

public class Piece : MonoBehaviour
{
    public class Requirement { public ItemDrop m_resItem; public int m_amount; }
    public string m_name = "", m_description = "";
    public Sprite m_icon;
    public EffectList m_placeEffect = new EffectList();
    public Requirement[] m_resources = new Requirement[0];
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood }
    public EffectList m_destroyedEffect = new EffectList(), m_hitEffect = new EffectList();
    public MaterialType m_materialType;
    public bool m_noRoofWear, m_noSupportWear;
    public float m_health = 100f;
}

// A ward: inside its radius only its permitted players may use things.
public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public long m_owner;
    public readonly List<long> m_permitted = new List<long>();
    private void Awake() { m_allAreas.Add(this); }

    /// <summary>
    /// Every listed ward blocks here, and wardCheck is ignored. In Valheim only an enabled ward
    /// denies access.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
        foreach (PrivateArea area in m_allAreas)
            if (area != null && Vector3.Distance(area.transform.position, point) <= area.m_radius + radius && area.m_owner != me && !area.m_permitted.Contains(me))
            {
                if (flash && Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                return false;
            }
        return true;
    }
}

// A grave with the dead player's items; taking them back gives the corpse run.
public class TombStone : MonoBehaviour, Interactable, Hoverable
{
    public string m_ownerName;
    public long m_ownerUID;
    public void Setup(string ownerName, long ownerUID) { m_ownerName = ownerName; m_ownerUID = ownerUID; }
    public string GetHoverText() { return m_ownerName + "'s grave"; }
    public string GetHoverName() { return m_ownerName; }
    /// <summary>
    /// Moves no items and leaves the inventory as it is; it only adds CorpseRun and removes the
    /// grave. Valheim's tombstone puts its items back into the player's inventory.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Player player = user as Player;
        if (player == null || player.GetPlayerID() != m_ownerUID) return false;
        player.GetSEMan().AddStatusEffect("CorpseRun".GetStableHashCode(), true);
        Debug.Log("Items taken back from the grave");
        UnityEngine.Object.Destroy(gameObject);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}

public class Ship : MonoBehaviour
{
    public float m_backwardForce = 0.5f, m_sailForceFactor = 0.1f;
    public float m_lastForce, m_lastRow;
    public bool IsOwner() { ZNetView view = GetComponent<ZNetView>(); return view == null || view.IsOwner(); }
    private Vector3 GetSailForce(float sailSize, float dt) { return transform.forward * (m_sailForceFactor * sailSize); }
    // One physics step: the sail pushes, and rowing backward uses m_backwardForce.
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        // Only records the sail force and the backward force; nothing moves the ship. The game's
        // ship applies forces to its rigidbody here.
        m_lastForce = GetSailForce(1f, fixedDeltaTime).magnitude;
        m_lastRow = m_backwardForce;
    }
}

// A creature's mind: it targets the closest player within its view range and walks to it.
public class BaseAI : MonoBehaviour
{
    public static readonly List<BaseAI> BaseAIInstances = new List<BaseAI>();
    public float m_viewRange = 40f;
    private Character target;
    private void Awake() { BaseAIInstances.Add(this); }
    public bool HaveTarget() { return target != null; }
    public Character GetTargetCreature() { return target; }
    /// <summary>
    /// Decides only by whether each side is a player and whether either is tamed. Valheim's BaseAI
    /// compares the characters' factions.
    /// </summary>
    public static bool IsEnemy(Character a, Character b) { return (a is Player) != (b is Player) && !a.IsTamed() && !b.IsTamed(); }
    private void Update()
    {
        Character me = GetComponent<Character>();
        if (me == null || me.IsDead()) { BaseAIInstances.Remove(this); return; }
        Player closest = Player.GetClosestPlayer(transform.position, m_viewRange);
        target = closest != null && IsEnemy(me, closest) ? closest : null;
        if (target != null && Vector3.Distance(transform.position, target.transform.position) > 2f)
        {
            Vector3 way = target.transform.position - transform.position;
            transform.position += way.normalized * Mathf.Min(way.magnitude - 2f, me.GetSpeed(way) * Time.deltaTime);
        }
    }
}

// Markers the world's objects carry; the mod only asks whether a prefab has them.
public class TerrainComp : MonoBehaviour { }
public class Container : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class TreeBase : MonoBehaviour { }
public class TreeLog : MonoBehaviour { }
public class Destructible : MonoBehaviour { }
public class Pickable : MonoBehaviour { }
public class RuneStone : MonoBehaviour { }
public class Vegvisir : MonoBehaviour { }
public class LocationProxy : MonoBehaviour { }
public class Location : MonoBehaviour { public bool m_applyRandomDamage; }

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset }
    public bool m_level, m_smooth, m_paintCleared;
    public float m_levelRadius, m_levelOffset, m_smoothRadius, m_smoothPower, m_paintRadius;
    public PaintType m_paintType;
}

// The messages in the middle and the corner of the screen, written to the console here.
public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    internal static void Show(MessageType type, string text)
    {
        string line = "[" + type + "] " + (Localization.instance != null ? Localization.instance.Localize(text) : text);
        Debug.Log(line);
    }
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4 }
    public class PinData { public string m_name; public PinType m_type; public Vector3 m_pos; public Sprite m_icon; }
    public static Minimap instance;
    public readonly List<PinData> m_pins = new List<PinData>();
    private void Awake() { instance = this; }
    /// <summary>
    /// Stores only the position, type and name; save, isChecked, ownerID and author are ignored and
    /// no icon is set. Valheim keeps those values on the pin and picks its icon from the type.
    /// </summary>
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID, Splatform.PlatformUserID author)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name };
        m_pins.Add(pin);
        return pin;
    }
    public void RemovePin(PinData pin) { m_pins.Remove(pin); }
}

namespace Splatform { public struct PlatformUserID { } }

// Day and night: a day lasts m_dayLengthSec seconds of the world's time; night is the last quarter.
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200;
    private void Awake() { instance = this; }
    private static double Now() { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time; }
    public int GetDay() { return (int)(Now() / m_dayLengthSec); }
    public static bool IsNight() { return instance != null && Now() % instance.m_dayLengthSec / instance.m_dayLengthSec > 0.75; }
}

public static class ZInput
{
    public static bool m_gamepadActive;
    /// <summary>
    /// Only the Use button, read from the E key, can be down here; any other name gives false.
    /// ZInput in Valheim looks every button name up in its key and gamepad bindings.
    /// </summary>
    public static bool GetButtonDown(string name) { return name == "Use" && Input.GetKeyDown(KeyCode.E); }
    public static bool IsGamepadActive() { return m_gamepadActive; }
}

public class TextViewer : MonoBehaviour
{
    public enum Style { Rune, Intro, Raven }
    public static TextViewer instance;
    private bool visible;
    private void Awake() { instance = this; }
    public void ShowText(Style style, string topic, string text, bool autoHide)
    {
        visible = true;
        Debug.Log("=== " + topic + " ===\n" + (Localization.instance != null ? Localization.instance.Localize(text) : text));
    }
    public bool IsVisible() { return visible; }
    // Escape closes it.
    private void Update() { if (visible && Input.GetKeyDown(KeyCode.Escape)) { visible = false; Debug.Log("(text closed)"); } }
}

// The compendium: one page of text shown in its text area.
public class TextsDialog : MonoBehaviour
{
    public class TextInfo { public string m_topic, m_text; public TextInfo(string topic, string text) { m_topic = topic; m_text = text; } }
    public TMPro.TMP_Text m_textArea;
    public void ShowText(TextInfo text)
    {
        if (m_textArea == null) m_textArea = gameObject.AddComponent<TMPro.TextMeshProUGUI>();
        m_textArea.text = Localization.instance.Localize(text.m_text);
        Debug.Log("=== " + Localization.instance.Localize(text.m_topic) + " ===\n" + m_textArea.text);
    }
}

public class FejdStartup : MonoBehaviour
{
    public void SetupGui() { Localization.instance.SetupLanguage(Localization.instance.GetSelectedLanguage()); }
}

// Words by key; a text's $tokens are replaced by their words, an unknown one shows as [key].
public class Localization
{
    private static Localization own;
    public static Localization instance { get { return own ?? (own = new Localization()); } }
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string language = "English";

    private Localization() { SetupLanguage(language); }

    public string GetSelectedLanguage() { return language; }

    public void SetupLanguage(string language)
    {
        this.language = language;
        AddWord("KEY_Use", "E");
        AddWord("KEY_AltPlace", "Shift");
        AddWord("KEY_AltKeys", "LB");
        foreach (KeyValuePair<string, string> word in Jotunn.Entities.CustomLocalization.WordsFor(language)) AddWord(word.Key, word.Value);
    }

    public void AddWord(string key, string value) { m_translations[key] = value; }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var result = new System.Text.StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] != '$') { result.Append(text[i]); continue; }
            int end = i + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            string key = text.Substring(i + 1, end - i - 1);
            string word;
            result.Append(key.Length == 0 ? "$" : m_translations.TryGetValue(key, out word) ? Localize(word) : "[" + key + "]");
            i = end - 1;
        }
        return result.ToString();
    }
}
