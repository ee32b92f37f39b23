// Stand-in for the Jotunn mod library's own plugin, Jotunn.Main: the mod loader loads it like any other
// plugin (parts name it by ModGuid in [BepInDependency]); it builds the GUI containers of GUIManager
// unless the game runs headless.
using BepInEx;
using Jotunn.Managers;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public partial class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.24.3";

        public static Main Instance { get; private set; }

        private void Awake()
        {
            Instance = this;
            GUIManager.Instance.CreateContainers();
        }

        // The containers are built again when they went missing, or when graphics appeared after Awake.
        private void Update() => GUIManager.Instance.CreateContainers();
    }
}
