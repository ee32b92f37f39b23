// Stand-in for the game's characters: Character (health, faction, damage and death), Humanoid,
// Player (the local player, skills, messages, state flags), HitData, Skills, Heightmap biomes
// (plain rings around the world's centre) and Ship.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    public partial struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public HitType m_hitType;
    public Vector3 m_point;
    public Vector3 m_dir;
    public ZDOID m_attacker = ZDOID.None;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    public Character GetAttacker()
    {
        if (m_attacker.IsNone()) return null;
        ZNetView view = ZNetScene.instance?.FindInstance(ZDOMan.instance?.GetZDO(m_attacker));
        return view != null ? view.GetComponent<Character>() : null;
    }
}

public partial class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy, AshlandsMonsters }

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public bool m_tamed;
    public float m_health = 10f;
    protected ZNetView m_nview;
    private HitData m_lastHit;
    /// <summary>
    /// Health is kept in this field, whereas the game keeps it on the character's ZDO, so here no
    /// other copy or peer sees a change.
    /// </summary>
    private float m_hp;
    private bool m_dead;
    public static readonly List<Character> s_characters = new List<Character>();

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hp = m_health;
        s_characters.Add(this);
    }
    protected virtual void OnDestroy() => s_characters.Remove(this);

    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_tamed;
    public bool IsBoss() => m_boss;
    public Faction GetFaction() => m_faction;
    public float GetHealth() => m_hp;
    public float GetMaxHealth() => m_health;
    public void SetHealth(float health) => m_hp = health;
    public virtual bool IsDead() => m_dead;
    public ZDOID GetZDOID() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None;
    public string GetHoverName() => m_name;

    /// <summary>A hit from anyone: applied by the owner.</summary>
    public void Damage(HitData hit)
    {
        if (m_dead) return;
        RPC_Damage(ZNet.GetUID(), hit);
    }

    /// <summary>
    /// showDamageText, triggerEffects and mod are ignored and the whole total comes off health,
    /// whereas the game also shows damage text and plays hit effects.
    /// </summary>
    protected void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod)
    {
        if (m_dead) return;
        m_lastHit = hit;
        float damage = hit.GetTotalDamage();
        m_hp -= damage;
        AddStaggerDamage(damage * hit.m_staggerMultiplier, hit.m_dir);
        if (m_hp <= 0f && !m_dead)
        {
            m_dead = true;
            OnDeath();
        }
    }

    protected virtual void OnDeath()
    {
        m_onDeath?.Invoke();
        if (m_nview != null && m_nview.GetZDO() != null) ZNetScene.instance?.Destroy(gameObject);
    }
}

public partial class Humanoid : Character
{
    /// <summary>Its own bag: not serialized, so each copy of a creature starts with a new one.</summary>
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);
    public Inventory GetInventory() => m_inventory;
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    private string m_playerName = "Stranger";
    private Skills m_skills;
    public bool m_teleporting;
    public Transform m_attachPoint;
    public Ship m_standingOnShip;

    protected override void Awake()
    {
        m_faction = Faction.Players;
        m_health = 25f;
        base.Awake();
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        s_players.Add(this);
    }
    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void SetLocalPlayer() => m_localPlayer = this;
    public void SetPlayerName(string name) => m_playerName = name;
    public string GetPlayerName() => m_playerName;
    /// <summary>The local player's id is its character's (the profile's); another player's is what its ZDO holds.</summary>
    public long GetPlayerID() => this != m_localPlayer && m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L) != 0L ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L) : Game.instance != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;
    public override bool IsPlayer() => true;
    public Skills GetSkills() => m_skills;
    public override bool IsTeleporting() => m_teleporting;
    public bool IsAttached() => m_attachPoint != null;
    public Ship GetStandingOnShip() => m_standingOnShip;
    /// <summary>
    /// Here swimming only means being more than 1.5 below m_waterLevel, whereas the game decides it
    /// from water contact in its movement update.
    /// </summary>
    public bool IsSwimming() => transform.position.y < m_waterLevel - 1.5f;
    public Heightmap.Biome GetCurrentBiome() => Heightmap.FindBiome(transform.position);

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer) MessageHud.instance?.ShowMessage(type, msg, amount, icon);
    }

    /// <summary>
    /// This only logs, unlike the game, which leaves a tombstone with the player's items. Because
    /// base.OnDeath is not called, m_onDeath never fires for a player and the object is not
    /// destroyed.
    /// </summary>
    protected override void OnDeath()
    {
        Debug.Log("Player " + m_playerName + " died");
    }
}

public partial class Inventory
{
    private readonly string m_name;
    private readonly int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Inventory(string name, int w, int h) { m_name = name; m_width = w; m_height = h; }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
}

public partial class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed = 11, Pickaxes, WoodCutting, Crossbows, Jump = 100, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting, Ride = 110, All = 999 }

    public partial class SkillDef { public SkillType m_skill; public float m_increseStep = 1f; }

    public partial class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;
        public Skill(SkillDef info) { m_info = info; }
        /// <summary>Progress toward the next level, 0..1.</summary>
        public float GetLevelPercentage() => m_level >= 100f ? 0f : Mathf.Clamp01(m_accumulator / GetNextLevelRequirement());
        public float GetNextLevelRequirement() => Mathf.Pow(m_level + 1f, 1.5f) * 0.5f + 0.5f;
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            if (m_accumulator < GetNextLevelRequirement()) return false;
            m_level = Mathf.Min(100f, m_level + 1f);
            m_accumulator = 0f;
            return true;
        }
    }

    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public Skill GetSkill(SkillType type)
    {
        if (!m_skillData.TryGetValue(type, out Skill s)) m_skillData[type] = s = new Skill(new SkillDef { m_skill = type });
        return s;
    }
    public List<Skill> GetSkillList() => m_skillData.Values.ToList();
    public float GetSkillLevel(SkillType type) => m_skillData.TryGetValue(type, out Skill s) ? s.m_level : 0f;
    public float GetSkillFactor(SkillType type) => GetSkillLevel(type) / 100f;
    /// <summary>
    /// Only the numbers change here, whereas the game's RaiseSkill also tells the player about a
    /// new level.
    /// </summary>
    public void RaiseSkill(SkillType type, float factor = 1f) => GetSkill(type).Raise(factor);
}

public partial class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    private static readonly (float radius, Biome biome)[] Rings =
    {
        (1000f, Biome.Meadows), (2000f, Biome.BlackForest), (3000f, Biome.Swamp), (4000f, Biome.Mountain),
        (5000f, Biome.Plains), (6000f, Biome.Mistlands), (7000f, Biome.Ocean), (9000f, Biome.AshLands), (float.MaxValue, Biome.DeepNorth)
    };

    /// <summary>The stand-in world: biomes in rings of 1000 m around the centre.</summary>
    public static Biome FindBiome(Vector3 point)
    {
        // The game looks up the heightmap under the point instead. Here only the flat distance
        // from the centre counts: (600, y, 800) gives 1000, which is not under 1000, so the result
        // is BlackForest.
        float d = Mathf.Sqrt(point.x * point.x + point.z * point.z);
        foreach (var ring in Rings) if (d < ring.radius) return ring.biome;
        return Biome.None;
    }
}

public partial class Ship : MonoBehaviour { }
