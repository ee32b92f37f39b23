// 002_MidgardPlus's patch report: another mod in the same game breaks a method
// MidgardPlus hooks. Plugins load once per process, so the run is a child host (role server) with the
// HookBreaker driver in its <root>/plugins; it breaks Humanoid.EquipBestWeapon, which only
// CompanionBowPatches hooks.
using System.Linq;
using Xunit;

namespace Tests
{
    public sealed class MidgardPatchReportTests
    {
        [Fact]
        public void A_hook_another_mod_broke_is_listed_in_plain_words_and_the_rest_still_hook()
        {
            string root = ChildHost.NewRoot("patchreport", new[] { "HookBreaker" });
            try
            {
                using ChildHost server = ChildHost.Start("server", root, Game.FreePort());
                // WorldPatches' EnvMan.Awake postfix reads the game's own 1200 s day (without it the line says 1800 s).
                Assert.True(server.WaitFor("Day length set to 1200s (the game's own).", 60), string.Join("\n", server.Lines));
                string failure = Assert.Single(server.Lines, l => l.Contains("Could not hook"));
                Assert.StartsWith("[Warning:MidgardPlus] Could not hook companions keeping the bow in hand into the game: ", failure);
                Assert.EndsWith("is held by the hook breaker.", failure);
                Assert.Contains("[Info:MidgardPlus] MidgardPlus 1.54.2 loaded, but some parts could not hook into the game: companions keeping the bow in hand", server.Lines);
            }
            finally { ChildHost.Delete(root); }
        }
    }
}
