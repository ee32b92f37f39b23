using BepInEx.Bootstrap;

namespace Groundwork;

/// <summary>
/// Hands cultivation to PlantEverything when that plugin is loaded. Decided once at start, before
/// the patches that read it in Prepare are applied.
/// </summary>
internal static class PlantEverythingCompatSystem
{
    internal const string PluginGuid = "advize.PlantEverything";

    internal static bool IsActive { get; private set; }

    internal static void Detect()
    {
        IsActive = Chainloader.PluginInfos.TryGetValue(PluginGuid, out BepInEx.PluginInfo info) && info.Instance;
        if (IsActive)
            GroundworkPlugin.ModLogger.LogInfo("PlantEverything is loaded: it keeps forage planting, persistence and uprooting.");
    }
}
