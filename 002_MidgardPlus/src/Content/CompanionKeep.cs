namespace MidgardPlus.Content
{
    /// <summary>A living companion's ZDO is kept with the world; on its death it is let go.</summary>
    internal static partial class CompanionKeep
    {
        public static void Keep(ZNetView nview, Character character)
        {
            if (nview != null && nview.IsValid() && character != null && !character.IsDead())
            {
                nview.GetZDO().Persistent = true;
            }
        }

        public static void Release(ZDO zdo)
        {
            if (zdo != null)
            {
                zdo.Persistent = false;
            }
        }
    }
}
