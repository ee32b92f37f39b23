/*
 * Binds the health and damage of the Mosskin, Vordr, the Gravejarl and the Red One to static
 * fields on those classes. All of them sit in section "0 - Features", and each goes through Range
 * with a default and bounds.
 */
using MidgardPlus.Content;

namespace MidgardPlus
{
    public partial class Plugin
    {
        /// <summary>
        /// Binds the twelve boss balance settings (BossBalanceKeys) where the boss settings stand, so the move of
        /// their earlier defaults finds them.
        /// </summary>
        private void BindBossBalance()
        {
            // The section name is part of each entry's identity in the config, so changing it
            // leaves the saved values behind.
            const string sec = "0 - Features";
            // The numbers are the default, the lowest and the highest: 5000 lies within 100 to
            // 100000. The health bounds are the same for every boss, and damage runs from 1 to
            // 1000.
            Mosskin.Health = Range(sec, "Mosskin health", 5000f, 100f, 100000f, "How much health the Mosskin has. This is a server setting.");
            Mosskin.Damage = Range(sec, "Mosskin damage", 90f, 1f, 1000f, "How hard the Mosskin's blows hit. This is a server setting.");
            Mosskin.EarthquakeDamage = Range(sec, "Mosskin earthquake damage", 60f, 1f, 1000f, "How hard the Mosskin's earthquake hits. This is a server setting.");
            Vordr.Health = Range(sec, "Vordr health", 8000f, 100f, 100000f, "How much health Vordr has. This is a server setting.");
            Vordr.Damage = Range(sec, "Vordr damage", 135f, 1f, 1000f, "How hard Vordr's blows hit. This is a server setting.");
            Vordr.PoisonPoolDamage = Range(sec, "Vordr poison pool damage", 15f, 1f, 1000f, "How hard Vordr's poison pools hurt. This is a server setting.");
            Gravejarl.Health = Range(sec, "Gravejarl health", 10000f, 100f, 100000f, "How much health the Gravejarl has. This is a server setting.");
            Gravejarl.Damage = Range(sec, "Gravejarl damage", 60f, 1f, 1000f, "How hard the Gravejarl's blows hit. This is a server setting.");
            RedOne.Health = Range(sec, "Red One health", 30000f, 100f, 100000f, "How much health the Red One has. This is a server setting.");
            RedOne.Damage = Range(sec, "Red One damage", 140f, 1f, 1000f, "How hard the Red One's blows hit. This is a server setting.");
            RedOne.SkyDamage = Range(sec, "Red One sky damage", 105f, 1f, 1000f, "How hard the sky the Red One calls down hits. This is a server setting.");
            // The wolves' health has its own bounds, 10 to 10000, a tenth of the bosses' health
            // bounds, and the default of 900 applies to each wolf.
            RedOne.WolfHealth = Range(sec, "Red One wolf health", 900f, 10f, 10000f, "How much health each of the Red One's wolves has. This is a server setting.");
        }
    }
}
