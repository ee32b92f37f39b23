// Stand-in for Jotunn's Jotunn.Configs name lists: the vanilla piece tables (by tool), piece categories and crafting stations.
namespace Jotunn.Configs
{
    public static partial class PieceTables
    {
        public const string Hammer = "_HammerPieceTable";
        public const string Hoe = "_HoePieceTable";
    }

    public static partial class PieceCategories
    {
        public const string Misc = "Misc";
        public const string Furniture = "Furniture";
    }

    public static partial class CraftingStations
    {
        public const string Workbench = "piece_workbench";
        public const string Forge = "forge";
    }
}
