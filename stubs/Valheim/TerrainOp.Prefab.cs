// Stand-in for the game's TerrainOp.Settings: the stroke's prefab, sent first with the operation so the
// terrain owner knows which tool piece made it.
public partial class TerrainOp
{
    public partial class Settings
    {
        /// <summary>The stable hash of the stroke prefab's name (0 when unknown).</summary>
        public int m_prefabHash;
    }
}
