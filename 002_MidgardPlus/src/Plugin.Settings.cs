using BepInEx.Configuration;

namespace MidgardPlus
{
    public partial class Plugin
    {
        public static Synced<bool> AdminChangeLog;
        public static Synced<string> AdminPanelRemoteMods;
        public static Synced<string> AdminPanelSteamIds;
        public static ConfigEntry<KeyboardShortcut> AmmoSwitchKey;
        public static Synced<float> AnimalFoodAttractionRange;
        public static Synced<string> AnimalGrowUpTimes;
        public static Synced<float> AreaRepairRadius;
        public static Synced<bool> AxeCombosOnTrees;
        public static Synced<float> BaseEitrBonus;
        public static Synced<float> BaseHealthBonus;
        public static Synced<float> BaseStaminaBonus;
        public static Synced<float> BreedingLimitMultiplier;
        public static Synced<string> BreedingTimes;
        public static Synced<bool> BuilderPlansEnabled;
        public static Synced<float> BuilderWorkRange;
        public static Synced<bool> BuildingsDecayInRain;
        public static Synced<string> BushRegrowTimes;
        public static Synced<float> ChestSearchRange;
        public static Synced<bool> ChestSnapPointsEnabled;
        public static Synced<bool> ChestsPassToNeighbours;
        public static Synced<int> ComfortLevelBonus;
        public static Synced<float> ComfortRangeMultiplier;
        public static Synced<bool> CompanionCombatLog;
        public static Synced<float> CompanionFoodDurationMultiplier;
        public static Synced<bool> CompanionJobs;
        public static Synced<float> CompanionRecallDistance;
        public static Synced<float> CompanionRetreatHealth;
        public static Synced<bool> CompanionsEnabled;
        public static Synced<bool> CompanionSmartFight;
        public static Synced<int> CookStockTarget;
        public static Synced<bool> CraftFromNearbyChests;
        public static Synced<int> CraftingQueueAmount;
        public static Synced<string> CropGrowTimes;
        public static Synced<bool> CropsNeedRoom;
        public static Synced<float> CrouchHeight;
        public static Synced<int> DayLengthSeconds;
        public static Synced<bool> DetailedLog;
        public static Synced<int> DiscordOnlineMinutes;
        public static Synced<string> DiscordServerName;
        public static ConfigEntry<string> DiscordWebhookUrl;
        public static ConfigEntry<KeyboardShortcut> DiveKey;
        public static Synced<float> DivingBreathSeconds;
        public static ConfigEntry<KeyboardShortcut> DodgeKey;
        public static Synced<bool> DoubleTapDodge;
        public static Synced<float> EitrRegenMultiplier;
        public static Synced<string> FeederLook;
        public static Synced<float> FeederRange;
        public static Synced<bool> FermenterTimer;
        public static Synced<string> FermenterTimerStyle;
        public static Synced<float> FireNeedsOpenSpace;
        public static Synced<bool> FreeBuilding;
        public static Synced<float> GathererChestRange;
        public static Synced<float> GathererCombatStrength;
        public static Synced<float> GathererReach;
        public static Synced<bool> GodModeExtras;
        public static Synced<float> GroundCollectDelay;
        public static Synced<bool> GroundCollectEnabled;
        public static Synced<bool> GroundCollectOnlyHeld;
        public static Synced<float> GroundCollectRange;
        public static Synced<float> GroundHeightStep;
        public static ConfigEntry<KeyboardShortcut> GroundHigherKey;
        public static ConfigEntry<KeyboardShortcut> GroundLowerKey;
        public static Synced<float> GuardLeash;
        public static Synced<float> GuardRadius;
        public static Synced<bool> HammerRemovesShipsAndCarts;
        public static Synced<bool> HealerCompanion;
        public static Synced<float> HealerHealAmount;
        public static Synced<float> HealerHealRange;
        public static Synced<float> HealerHealSeconds;
        public static Synced<float> HealthRegenMultiplier;
        public static Synced<bool> HouseChests;
        public static Synced<bool> HoverStats;
        public static PlayerOption<bool> HoverStatsContainers;
        public static PlayerOption<bool> HoverStatsCreatures;
        public static PlayerOption<bool> HoverStatsItems;
        public static PlayerOption<bool> HoverStatsPickables;
        public static PlayerOption<bool> HoverStatsPieces;
        public static PlayerOption<bool> HoverStatsStations;
        public static Synced<int> HoverStatsTopItems;
        public static Synced<float> ItemDurabilityLossMultiplier;
        public static PlayerOption<bool> LockSettings;
        public static Synced<bool> MapShipsAndPortals;
        public static Synced<bool> MountsEnabled;
        public static ConfigEntry<KeyboardShortcut> MountWhistleKey;
        public static Synced<int> MultiCraftAmount;
        public static ConfigEntry<string> NeverStepAsideFor;
        public static Synced<bool> PlacedPickablesNotFarmable;
        public static Synced<float> PlantGrowTimeMultiplier;
        public static Synced<float> QuickStackRange;
        public static Synced<float> RainWearMultiplier;
        public static Synced<bool> RepairEverythingAtOnce;
        public static Synced<bool> RepairOnOpeningAStation;
        public static Synced<float> RestedDurationMultiplier;
        public static Synced<bool> ServerControlsPlayerOptions;
        public static Synced<bool> ShowBreedingStatus;
        public static Synced<bool> ShowGrowTimers;
        public static Synced<bool> ShowTamingProgress;
        public static Synced<bool> SmallerCrouchBody;
        public static Synced<bool> SmokePassesOpenPieces;
        public static Synced<float> SmokeSize;
        public static Synced<bool> SmoothHealthRegen;
        public static Synced<bool> SquareGroundTools;
        public static ConfigEntry<bool> StepAsideForOtherMods;
        public static Synced<float> TamingTimeMultiplier;
        public static Synced<string> TamingTimes;
        public static Synced<bool> ThemedTitleScreen;
        public static Synced<bool> UnderwaterDiving;
        public static Synced<bool> UseItemsInWater;
        public static Synced<bool> VehiclesComeApartWithCargo;
        public static Synced<bool> WakeFullyRestored;
        public static Synced<int> WaterproofCost;
        public static Synced<bool> WaterproofEnabled;
        public static ConfigEntry<KeyboardShortcut> WaterproofKey;
        public static Synced<float> WeaponReadoutAcross;
        public static Synced<bool> WeaponReadoutEnabled;
        public static Synced<string> WeaponReadoutPosition;
        public static Synced<float> WeaponReadoutUp;
        public static Synced<bool> WeaponsInWater;
        public static Synced<string> WetEffect;
        public static Synced<float> WorkbenchExtensionRangeMultiplier;
        public static Synced<int> WorldSaveIntervalMinutes;
        /// <summary>Binds the settings the parts read through Plugin.</summary>
        private void BindCore()
        {
        }

        /// <summary>Binds the settings held by the feature classes themselves.</summary>
        private void BindFeatures()
        {
        }
    }
}
