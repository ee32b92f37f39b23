namespace MidgardPlus.Content
{
    internal static partial class FarmingSkill
    {
        /// <summary>
        /// A reach with the farming skill's bonus on top. The bonus belongs to "Farming skill bonuses",
        /// which this code does not hold (no setting or skill table for it), so the reach comes back as it is.
        /// </summary>
        public static float ReachBonus(float metres)
        {
            return metres;
        }
    }
}
