// Stand-in for the game's nested data types the mods name: item conversions of the cooking station, fermenter
// and smelter, drop table entries, food, zone locations, damage types and modifiers, map pins, wear materials,
// build placement states, piece categories and effect entries.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class CookingStation
{
    public partial class ItemConversion { public ItemDrop m_from; public ItemDrop m_to; public float m_cookTime = 10f; }
}

public partial class Fermenter
{
    public partial class ItemConversion { public ItemDrop m_from; public ItemDrop m_to; public int m_producedItems = 4; }
}

public partial class Smelter
{
    public partial class ItemConversion { public ItemDrop m_from; public ItemDrop m_to; }
}

public partial class DropTable
{
    public partial struct DropData { public GameObject m_item; public int m_stackMin; public int m_stackMax; public float m_weight; public bool m_dontScale; }
}

public partial class Player
{
    public partial class Food { public string m_name; public ItemDrop.ItemData m_item; public float m_time; public float m_health; public float m_stamina; public float m_eitr; }
    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensionMissingStation, WrongBiome, NeedCultivated, NeedDirt, NotInDungeon, NoRayHits }
}

public partial class ZoneSystem
{
    public partial class ZoneLocation { public bool m_enable = true; public string m_prefabName; public int m_hash; public GameObject m_prefab; public Heightmap.Biome m_biome; public int m_quantity; public bool m_unique; public string m_group; }
    public partial struct LocationInstance { public ZoneLocation m_location; public Vector3 m_position; public bool m_placed; }
}

public partial class HitData
{
    [Flags] public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512, Physical = 31, Elemental = 224, Damage = 543 }
    public partial struct DamageModPair { public DamageType m_type; public DamageModifier m_modifier; }
}

public partial class Minimap
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea, Hildir1, Hildir2, Hildir3 }
    public partial class PinData { public string m_name; public PinType m_type; public Vector3 m_pos; public bool m_save; public bool m_checked; public long m_ownerID; public bool m_doubleSize; public bool m_animate; public Sprite m_icon; public string m_author; }
}

public partial class WearNTear
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }
}

public partial class Piece
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Feasts, Food, Meads, Max, All = 100 }
}

public partial class EffectList
{
    public partial class EffectData { public GameObject m_prefab; public bool m_enabled = true; public bool m_attach; public bool m_inheritParentRotation; public bool m_inheritParentScale; public bool m_randomRotation; public bool m_scale; }
}

public partial struct SimulationDistance
{
    public int m_near, m_far;
    public bool m_includeFar;
    public SimulationDistance(int near, int far, bool includeFar) { m_near = near; m_far = far; m_includeFar = includeFar; }
}

public partial class HitData
{
    public partial struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }
}
