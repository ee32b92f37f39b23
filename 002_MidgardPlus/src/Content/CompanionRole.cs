/*
 * Reads a companion's role from the integer stored in its ZDO, and gives Warrior whenever the view
 * is missing or invalid, the value is out of range, or Healer is stored but disabled.
 */
namespace MidgardPlus.Content
{
    /// <summary>The role stored on a companion (MP_CompanionRole); a healer only while healers are on.</summary>
    internal static partial class CompanionRole
    {
        public static Role Read(ZNetView nview)
        {
            if (nview == null || !nview.IsValid())
            {
                return Role.Warrior;
            }
            int stored = nview.GetZDO().GetInt("MP_CompanionRole", 0);
            // Any int outside the span from Warrior to Healer is treated as Warrior rather than
            // cast into an undefined Role.
            if (stored < (int)Role.Warrior || stored > (int)Role.Healer)
            {
                return Role.Warrior;
            }
            Role role = (Role)stored;
            // A missing HealerCompanion setting counts as off.
            if (role == Role.Healer && (Plugin.HealerCompanion == null || !Plugin.HealerCompanion.Value))
            {
                return Role.Warrior;
            }
            return role;
        }
    }
}
