/*
 * Covers two legendary behaviours. Dainsleif's swing fires a cut projectile drawn as a thin,
 * local-space line in the blade's halo colour with its meshes hidden; on a hit it leaves a
 * short-lived slit line. An add-on's Scaling rule of 0.4 for the "bar" part makes each hit add a
 * fraction of a charge point, and the remainder carries over between hits. Both tests host a world
 * and stop it in finally.
 */
using System;
using System.Linq;
using MidgardPlus.Content;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>002 MidgardPlus: Dainsleif's cut drawn as a line and its slit on a foe; an add-on's part scale on the charge bar.</summary>
    public partial class MidgardLegendsTests
    {
        [Fact]
        public void DainsleifsCutFliesAsAThinLineInItsColourAndLeavesASlitOnTheFoeItStrikes()
        {
            Host();
            try
            {
                ItemDrop.ItemData blade = Wield("dainsleif");
                Player me = Player.m_localPlayer;
                Console("midgardplus legend grow 100");
                Character foe = Spawn("Greydwarf", me.transform.position + me.transform.forward * 4f);
                Assert.True(me.StartAttack(null, false));
                Projectile cut = Object.FindObjectsOfType<Projectile>().First(p => p.name.StartsWith("MP_Legend_Dainsleif_Cut"));
                // The line child is looked up by the name DainsleifLooks exposes, so a rename in
                // that class carries over here.
                LineRenderer line = cut.transform.Find(DainsleifLooks.LineName).GetComponent<LineRenderer>();
                Color halo = SupporterLegendaries.Of(blade).HaloColour;
                Assert.Equal(0.05f, line.widthMultiplier, 4);
                Assert.Equal(halo, line.startColor);
                // With world space off, the line's points move with the projectile as it flies.
                Assert.False(line.useWorldSpace);
                // The include-inactive flag makes every MeshRenderer count, so only the line can
                // be visible.
                Assert.All(cut.GetComponentsInChildren<MeshRenderer>(true), r => Assert.False(r.enabled));

                // The cut strikes the foe: a slit of its size across the flight, gone in a moment.
                cut.m_onHit(foe.GetComponentInChildren<Collider>(), foe.transform.position, false);
                LineRenderer slit = Object.FindObjectsOfType<LineRenderer>().Single(l => l.name == DainsleifLooks.SlitName);
                Assert.Equal(halo, slit.endColor);
                // Half a second is enough for the slit to remove itself.
                Engine.RunSeconds(0.5f);
                Assert.DoesNotContain(Object.FindObjectsOfType<LineRenderer>(), l => l.name == DainsleifLooks.SlitName);
            }
            finally { GameStart.Stop(); }
        }
    

        [Fact]
        public void AnAddonsBarPartScaleOfAFractionFillsTheBarWithTheRestCarriedFromHitToHit()
        {
            // The rule returns 0.4 only for the "bar" part of trajans_hrodvitnir and 1 for
            // everything else, so other items and parts keep their normal scale.
            Func<Player, ItemDrop.ItemData, string, float> rule = (player, item, part) => part == "bar" && SupporterLegendaries.Of(item)?.Id == "trajans_hrodvitnir" ? 0.4f : 1f;
            Host();
            MidgardPlus.Api.PowerApi.Scaling += rule;
            try
            {
                // Waking the legend first lets its hits charge the bar at all.
                Set(LegendWaking.StartDormant, false);
                Wield("trajans_hrodvitnir");
                // Spending empties the bar, so counting starts from zero.
                LegendCharge.Spend();
                Player me = Player.m_localPlayer;
                Character foe = Spawn("Greydwarf", me.transform.position + Vector3.forward * 3f);
                // 0.4 a hit: nothing, nothing, then one point.
                Strike(foe, 1f, me);
                Strike(foe, 1f, me);
                Assert.Equal(0, LegendCharge.Held);
                Strike(foe, 1f, me);
                Assert.Equal(1, LegendCharge.Held);
                Strike(foe, 1f, me);
                Strike(foe, 1f, me);
                Assert.Equal(2, LegendCharge.Held);
            }
            finally
            {
                // Removing the rule keeps it from scaling later tests that share the static event.
                MidgardPlus.Api.PowerApi.Scaling -= rule;
                LegendCharge.Spend();
                LegendWaking.StartDormant.Entry.Value = true;
                GameStart.Stop();
            }
        }
    }
}
