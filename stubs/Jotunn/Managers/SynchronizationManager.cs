// Stand-in for Jotunn's Jotunn.Managers.SynchronizationManager: whether the local player is an admin on the server.
namespace Jotunn.Managers
{
    public partial class SynchronizationManager
    {
        private static SynchronizationManager _instance;
        public static SynchronizationManager Instance => _instance ??= new SynchronizationManager();

        /// <summary>Set by the server's answer; false off a server.</summary>
        public bool PlayerIsAdmin { get; set; }
    }
}
