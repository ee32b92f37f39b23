/*
 * Registers a reinforced chest and declares the data types that describe legendary items. Register
 * clones the wooden chest prefab, resizes its storage, attaches a recipe and build settings, hands
 * the piece to Features.TrackChest, then adds it to Jotunn's piece manager. The remaining classes
 * only hold data: LegendDrop describes one way to obtain an item, LegendTier carries its stats,
 * Legend gathers every setting for one item, and LegendElementPart names a model part tied to an
 * element.
 */
using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MidgardPlus.Content;

/// <summary>Features that generate their own recipe.</summary>
internal static class Structures
{
    /// <summary>
    /// The clone's prefab name also serves as the key for its icon sprite.
    /// </summary>
    private const string ReinforcedChestName = "MP_ChestReinforced";
    private const string BaseChest = "piece_chest_wood";

    /// <summary>Clone the wooden chest into a larger one built from fine wood and iron.</summary>
    internal static void Register()
    {
        // A null clone ends registration after a warning, so the recipe, tracking and piece
        // registration below are all skipped.
        GameObject asset = PrefabManager.Instance.CreateClonedPrefab(ReinforcedChestName, BaseChest);
        if (asset == null)
        {
            Plugin.Log.LogWarning("Could not clone 'piece_chest_wood'; the reinforced chest will be unavailable.");
            return;
        }

        // If the clone has no Container, the piece is still registered but keeps whatever storage
        // the base chest has; otherwise it gets 8 by 4, which is 32 slots.
        Container container = asset.GetComponent<Container>();
        if (container != null)
        {
            container.m_name = Loc.Token("featb_chest_name");
            container.m_width = 8;
            container.m_height = 4;
        }

        // Reference fixing is off because the asset is a clone of a game prefab rather than one
        // built from mock references. Recover lets deconstruction return the fine wood and iron.
        CustomPiece piece = new(asset, fixReference: false, new PieceConfig
        {
            Name = Loc.Token("featb_chest_name"),
            Description = Loc.Token("featb_chest_desc"),
            Icon = Art.Sprite(ReinforcedChestName),
            PieceTable = PieceTables.Hammer,
            Category = PieceCategories.Furniture,
            CraftingStation = CraftingStations.Workbench,
            Requirements = new[]
            {
                new RequirementConfig { Item = "FineWood", Amount = 10, Recover = true },
                new RequirementConfig { Item = "Iron", Amount = 4, Recover = true }
            }
        });

        // Tracking runs before AddPiece, so the piece is tracked even when AddPiece returns false.
        Features.TrackChest(piece);

        // Only success is logged; a failed add is silent here.
        if (PieceManager.Instance.AddPiece(piece))
        {
            Plugin.Log.LogInfo("Registered Reinforced Chest.");
        }
    }
}

/// <summary>One way a legendary can be obtained.</summary>
internal sealed class LegendDrop
{
    internal readonly string Source;

    /// <summary>Whether this path is a find rather than a kill.</summary>
    internal readonly bool Chest;
    /// <summary>
    /// Percent is the chance of obtaining the item through this source.
    /// </summary>
    internal readonly float Percent;
    /// <summary>
    /// Stars defaults to 0 when a drop gives no star count.
    /// </summary>
    internal readonly int Stars;

    internal LegendDrop(string source, bool chest, float percent, int stars = 0)
    {
        Source = source;
        Chest = chest;
        Percent = percent;
        Stars = stars;
    }
}

/// <summary>A legendary's stats.</summary>
internal sealed class LegendTier(string name, float physical, float element, float durability, float block, float chop = 0f, float stamina = 0f)
{
    internal readonly string Name = name;
    internal readonly float Physical = physical;
    internal readonly float Element = element;
    internal readonly float Durability = durability;
    internal readonly float Block = block;
    internal readonly float Chop = chop;
    internal readonly float Stamina = stamina;
    /// <summary>
    /// These stats are not constructor parameters; they start at -1, or NaN for Movement, until
    /// assigned after construction.
    /// </summary>
    internal float BlockForce = -1;
    internal float Parry = -1;
    internal float Weight = -1;
    internal float Movement = float.NaN;
    internal float Knockback = -1;
    internal float Armor = -1;
}

/// <summary>One legendary.</summary>
internal sealed class Legend
{
    internal string Prefab;
    internal string Base;
    internal string Id;
    internal string Supporter;
    internal string Set = "";
    internal HitData.DamageType Element;
    internal int Step;
    internal UnityEngine.Color[] Tints;
    internal readonly System.Collections.Generic.List<LegendCast> Casts = [];
    internal LegendDrop[] Drops;
    internal bool Held;
    internal bool Worn;
    internal LegendTier Tier;
    internal string RepairAt;
    internal string NameEnglish = "";
    internal int Kind = -1;
    internal string Model;
    internal string ModelBundle = "midgardplus_legendaries";
    internal UnityEngine.GameObject Made;
    internal UnityEngine.Vector3 ModelTurn;
    internal string Icon;
    internal string IconBundle = "midgardplus_legendaries";
    internal LegendBolt Bolt;
    internal LegendWave Wave;
    internal LegendPassive Passive;
    internal LegendQuiver Quiver;
    internal LegendQuiver Beam;
    internal LegendRain Rain;
    internal LegendForm Form;
    internal LegendSlash Slash;
    internal LegendShield Shield;
    internal LegendBar Bar;
    internal LegendGrow Grow;
    internal float ImbueBlade;
    internal float ImbueLife;
    internal bool ImbueLocal;
    internal bool ImbueFlip;
    internal float Imbue = 1f;
    internal float ImbueHead = 0.62f;
    internal bool EmberFirst = true;
    internal readonly System.Collections.Generic.List<string> Hush = [];
    internal bool ImbueToward = true;
    internal int BeamEvery = 5;
    internal bool Mist;
    internal ThrowRule Throw;
    internal BeamRule Channel;
    internal UnityEngine.Color Lit;
    internal bool Halo = true;
    internal string Origin = "";
    internal LegendTwin Twin;
    internal UnityEngine.Color HaloColour = SupporterLegendaries.HaloRed;
    internal readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, UnityEngine.Color>> HaloParts = [];
    internal readonly System.Collections.Generic.List<LegendElementPart> ElementParts = [];
    /// <summary>
    /// Ordinal comparison makes key lookups case-sensitive and independent of culture.
    /// </summary>
    internal readonly System.Collections.Generic.Dictionary<string, object> Classes = new(System.StringComparer.Ordinal);
    internal bool Shaped;
    internal int Slot;
    internal string CreditKey;
    internal string Token;
    internal bool Plain;
    internal string Digest = "";

    /// <summary>
    /// With an Id of "frost", this gives "legend_frost_name"; DescKey below gives
    /// "legend_frost_desc".
    /// </summary>
    internal string NameKey => "legend_" + Id + "_name";

    internal string DescKey => "legend_" + Id + "_desc";
}

/// <summary>
/// Pairs a model part name with a kind and a left-side flag; Kind starts at -1, matching the
/// default of Legend.Kind.
/// </summary>
internal sealed class LegendElementPart
{
    internal int Kind = -1;
    internal string Part = "";
    internal bool Left;
}
