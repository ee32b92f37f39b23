/*
 * Binds the two settings of the mod's own skills, then registers the skills.
 */
namespace MidgardPlus
{
    public partial class Plugin
    {
        /// <summary>The mod's own skills: their settings, then the skills themselves.</summary>
        private void BindNewSkills()
        {
            Content.MidgardSkills.Enabled = Bind("0 - Features", "New skills", false, "New skills. Two skills of your own that rise as you use them. Breathing rises while you swim under water, and makes a breath last longer: twice as long at level 100. Packhorse rises while you ride a mount with your bag at least half full, and lets the mount carry more: twice as much at level 100. Off, they neither rise nor help. This is a server setting.");
            // The value ranges from 0 to 3 at level 100; 1 doubles and 0.5 adds half again, so 3
            // gives four times as much.
            Content.MidgardSkills.Strength = Range("0 - Features", "New skill strength", 1f, 0f, 3f, "New skill strength. What the new skills give at level 100: 1 doubles a breath and a mount's load, 0.5 gives half again, 0 gives nothing. This is a server setting.");
            // Runs after both settings are bound, so their fields are already set when the skills
            // are registered.
            Content.MidgardSkills.Register();
        }
    }
}
