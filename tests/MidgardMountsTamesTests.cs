/*
 * Checks two mount settings and the tame window's text on a running host. The first test saddles a
 * fed wolf, rides it at a run for two seconds and then lets it rest, comparing stamina before and
 * after. The second test opens the tame window with a rebound key, before and after the long-text
 * option is on. Each test changes shared plugin settings before its try block and puts them back
 * in finally, so later tests in the class start from neutral values.
 */
using System.Linq;
using MidgardPlus;
using MidgardPlus.Content;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>002 MidgardPlus: a ridden mount's stamina drain and a fed mount's regen by their settings, and the tame window's long text.</summary>
    public partial class MidgardCompanionsTests
    {
        [Fact]
        public void AMountTiresByTheDrainMultiplierAndAFedOneRecoversByTheRegenMultiplier()
        {
            Player player = StartMountHost("Courier");
            Mounts.StaminaDrain.Entry.Value = 2f;
            Mounts.FedRegen.Entry.Value = 3f;
            try
            {
                Tameable tame = TameWolf(player, new Vector3(2f, 0f, 0f));
                // A long fed duration, with the last feeding stamped at the current game time,
                // keeps the wolf counted as fed for the whole test, so the rest phase sees the fed
                // regen rate.
                tame.m_fedDuration = 10000;
                tame.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
                // Using the saddle item on the tame fits it; the two frames after let the saddle
                // component appear before m_saddle is read.
                Assert.True(tame.UseItem(player, Saddle(player, 1)));
                Engine.Run(2);
                Sadle sadle = tame.m_saddle;
                // Mounting goes through Interact, and 0.6 s lets the rider settle into the seat
                // before the first stamina sample.
                Assert.True(sadle.Interact(player, false, false));
                Engine.RunSeconds(0.6f);

                // The wolf saddle uses 3 a second at a run: twice that here.
                float before = sadle.GetStamina();
                Input.Press(KeyCode.LeftShift);
                Input.Press(KeyCode.W);
                Engine.RunSeconds(2f);
                Input.Release(KeyCode.W);
                Input.Release(KeyCode.LeftShift);
                // 3 a second doubled by the drain multiplier of 2 is 6 a second, so 2 s of running
                // costs 12, with half a unit either way for frame timing.
                Assert.InRange(before - sadle.GetStamina(), 11.5f, 12.5f);

                // Fed, it gets 1.5 a second back once a second has passed: three times that here.
                Engine.RunSeconds(1.5f);
                float rested = sadle.GetStamina();
                Engine.RunSeconds(1f);
                // 1.5 a second tripled is 4.5 for the one second measured; the 1.5 s wait above
                // runs past the one-second pause after running, so the whole measured second is at
                // the fed rate.
                Assert.InRange(sadle.GetStamina() - rested, 4.3f, 4.7f);
            }
            finally
            {
                // Both multipliers go back to 1 even when an assertion fails.
                Mounts.StaminaDrain.Entry.Value = 1f;
                Mounts.FedRegen.Entry.Value = 1f;
            }
        }
    

        [Fact]
        public void WithLongTameSkillTextTheTameWindowSaysInFullWhatEachSkillGives()
        {
            Player player = StartMountHost("Herder");
            // K is bound as the window's key so the single tap below opens it.
            TameWindow.Key.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.K);
            TameSkills.Enabled.Entry.BoxedValue = true;
            try
            {
                Tameable tame = TameWolf(player, new Vector3(0f, 0f, 2f));
                Engine.Run(2);
                Input.Tap(KeyCode.K);
                Engine.Run(2);
                Assert.True(TameWindow.IsOpen);
                // Reads every UI Text under Jotunn's front GUI layer on each call, so each check
                // sees the window as it is drawn at that moment.
                string[] Texts() => Jotunn.Managers.GUIManager.CustomGUIFront.GetComponentsInChildren<UnityEngine.UI.Text>().Select(t => t.text).ToArray();
                Assert.Contains(Texts(), t => t.EndsWith(" carrying"));
                // With short text a line ends in " carrying" and no line has the long " more as a
                // mount" form.
                Assert.DoesNotContain(Texts(), t => t.EndsWith(" more as a mount"));

                TameWindow.LongText.Value = true;
                // 0.6 s lets the open window redraw with the long text after the option changes.
                Engine.RunSeconds(0.6f);
                Assert.Contains(Texts(), t => t.StartsWith("carries ") && t.EndsWith(" more as a mount"));
                Assert.Contains(Texts(), t => t.EndsWith(" more health than its kind"));
            }
            finally { TameWindow.LongText.Value = false; }
        }
    }
}
