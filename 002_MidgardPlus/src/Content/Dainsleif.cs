using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Dainsleif, the blade whose cut will not close: every swing looses its thin line
    /// (<see cref="UnclosingCut"/>), and each foe the line strikes takes wounds that bleed on for a
    /// while.
    /// </summary>
    [HarmonyPatch]
    internal static partial class Dainsleif
    {
        private const float BleedFor = 8f;
        private const float BleedEvery = 1f;
        private const float BleedPerWound = 2f;

        private static readonly Dictionary<Character, Wounds> Open = new Dictionary<Character, Wounds>();
        private static readonly List<Character> Closed = new List<Character>(4);
        private static float _next;

        /// <summary>The line's bite: its rolled damage as a cut.</summary>
        public static HitData.DamageTypes Bite(float dmg)
        {
            HitData.DamageTypes bite = default(HitData.DamageTypes);
            bite.m_slash = Mathf.Max(0f, dmg);
            return bite;
        }

        public static void Show(string look, Vector3 at)
        {
            LegendFx.Show(look, at, Quaternion.identity, 1f, 2f, FxNear.Push);
        }

        /// <summary>Opens wounds on a foe the line struck; each bleeds for a while.</summary>
        public static void Wound(Player player, Character hitOne, int many)
        {
            if (hitOne == null || hitOne.IsDead() || many <= 0)
            {
                return;
            }
            if (!Open.TryGetValue(hitOne, out Wounds wounds))
            {
                wounds = new Wounds();
                Open[hitOne] = wounds;
            }
            wounds.By = player;
            wounds.Count += many;
            wounds.Until = Time.time + BleedFor;
        }

        /// <summary>The open wounds bleed, once a second, until they close.</summary>
        public static void Tick()
        {
            if (Open.Count == 0 || Time.time < _next)
            {
                return;
            }
            _next = Time.time + BleedEvery;
            Closed.Clear();
            foreach (KeyValuePair<Character, Wounds> open in Open)
            {
                Character body = open.Key;
                if (body == null || body.IsDead() || Time.time >= open.Value.Until)
                {
                    Closed.Add(body);
                    continue;
                }
                HitData hit = new HitData();
                hit.m_damage.m_slash = BleedPerWound * open.Value.Count;
                hit.m_point = body.transform.position;
                hit.SetAttacker(open.Value.By);
                body.Damage(hit);
            }
            foreach (Character gone in Closed)
            {
                Open.Remove(gone);
            }
        }

        /// <summary>Every swing of the local player's Dainsleif looses the line.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static void Swung(Humanoid __instance, bool __result, bool secondaryAttack)
        {
            Player player = __instance as Player;
            if (!__result || secondaryAttack || player == null || player != Player.m_localPlayer)
            {
                return;
            }
            ItemDrop.ItemData item = player.GetCurrentWeapon();
            Legend legend = SupporterLegendaries.Of(item);
            UnclosingCut cut = LegendLibrary.StateOf<UnclosingCut>(legend, "unclosing_cut");
            if (cut != null && LegendWaking.Lets(legend, "unclosing_cut"))
            {
                cut.Loose(player, item, legend);
            }
        }

        private sealed class Wounds
        {
            internal Player By;
            internal int Count;
            internal float Until;
        }
    }
}
