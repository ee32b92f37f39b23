using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The training dummy and the archery target (the game's training dummies) as a training yard, up to the skill
    /// cap: each hit teaches the weapon's skill at the yard's pace, less as a bout goes on (a fiftieth less per hit
    /// before it), and nothing past the cap or after a minute of standing still; blocking with a dummy close in
    /// front teaches blocking once a second. A counter over the dummy shows the bout's damage per second, and after
    /// ten seconds without a hit the bout ends with a summary. A warrior companion's hits on a dummy earn it
    /// levels up to the cap's share of the top companion level.
    /// </summary>
    [HarmonyPatch]
    internal static partial class TrainingYard
    {
        public static Synced<int> SkillCap;
        public static Synced<float> XpMultiplier;

        private const float IdleSeconds = 60f, RestSeconds = 10f, BlockReach = 3f;

        private sealed class Bout
        {
            internal Character Dummy;
            internal int Hits;
            internal float Damage, Started, Last;
            internal readonly Dictionary<Skills.SkillType, float> From = new Dictionary<Skills.SkillType, float>();
            internal GameObject Counter;
        }

        private static Bout _bout;
        private static Vector3 _wasAt, _wasFacing;
        private static float _movedAt, _nextBlock;

        private static bool On => SkillCap != null && SkillCap.Value > 0;

        internal static bool IsTarget(Character body) => body != null && body.GetFaction() == Character.Faction.TrainingDummy;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "Damage")]
        private static void Hit(Character __instance, HitData hit)
        {
            if (!On || !IsTarget(__instance) || hit == null)
            {
                return;
            }
            Character by = hit.GetAttacker();
            if (by != null && by == Player.m_localPlayer)
            {
                Player player = (Player)by;
                ItemDrop.ItemData weapon = player.GetCurrentWeapon();
                Bout bout = Join(__instance);
                bout.Damage += hit.GetTotalDamage();
                Teach(player, weapon != null ? weapon.m_shared.m_skillType : Skills.SkillType.Unarmed, bout);
            }
            else if (CompanionFight.IsCompanion(by) && by.GetComponent<ZNetView>() is ZNetView view && view.IsValid() && CompanionRole.Read(view) == Role.Warrior
                && CompanionLevels.LevelOf(view.GetZDO()) < SkillCap.Value / 100f * (CompanionLevels.MaxLevel?.Value ?? 10))
            {
                CompanionLevels.Earn(by, XpMultiplier.Value);
            }
        }

        /// <summary>The bout at this dummy: the one going on, or a new one after a rest.</summary>
        private static Bout Join(Character dummy)
        {
            if (_bout != null && (_bout.Dummy != dummy || Time.time - _bout.Last > RestSeconds))
            {
                End();
            }
            _bout ??= new Bout { Dummy = dummy, Started = Time.time };
            _bout.Hits++;
            _bout.Last = Time.time;
            return _bout;
        }

        private static void Teach(Player player, Skills.SkillType skill, Bout bout)
        {
            Skills skills = player.GetSkills();
            if (!bout.From.ContainsKey(skill)) bout.From[skill] = skills.GetSkillLevel(skill);
            if (Time.time - _movedAt > IdleSeconds || skills.GetSkillLevel(skill) >= SkillCap.Value)
            {
                return;
            }
            skills.RaiseSkill(skill, XpMultiplier.Value / (1f + (bout.Hits - 1) / 50f));
            Skills.Skill trained = skills.GetSkill(skill);
            if (trained.m_level > SkillCap.Value) trained.m_level = SkillCap.Value;
        }

        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                _bout = null;
                return;
            }
            if (Vector3.Distance(player.transform.position, _wasAt) > 0.1f || Vector3.Angle(player.transform.forward, _wasFacing) > 5f)
            {
                _movedAt = Time.time;
                _wasAt = player.transform.position;
                _wasFacing = player.transform.forward;
            }
            if (On && Time.time >= _nextBlock && player.IsBlocking())
            {
                Character dummy = Character.GetAllCharacters().FirstOrDefault(c => IsTarget(c) && Vector3.Distance(c.transform.position, player.transform.position) <= BlockReach
                    && Vector3.Angle(player.transform.forward, c.transform.position - player.transform.position) < 60f);
                if (dummy != null)
                {
                    _nextBlock = Time.time + 1f;
                    Teach(player, Skills.SkillType.Blocking, Join(dummy));
                }
            }
            if (_bout == null)
            {
                return;
            }
            if (!On || _bout.Dummy == null || Time.time - _bout.Last > RestSeconds)
            {
                End();
                return;
            }
            Text counter = Counter();
            if (counter != null)
            {
                counter.text = Mathf.RoundToInt(Dps(_bout)) + " damage per second";
                Camera camera = Utils.GetMainCamera();
                if (camera != null) counter.transform.position = Utils.WorldToScreenPointScaled(camera, _bout.Dummy.GetTopPoint() + Vector3.up * 0.5f);
            }
        }

        private static float Dps(Bout bout) => bout.Damage / Mathf.Max(1f, bout.Last - bout.Started);

        private static Text Counter()
        {
            if (_bout.Counter == null && GUIManager.Instance != null && Hud.instance != null && Hud.instance.m_rootObject != null)
            {
                Vector2 centre = new Vector2(0.5f, 0.5f);
                _bout.Counter = GUIManager.Instance.CreateText("", Hud.instance.m_rootObject.transform, centre, centre, Vector2.zero,
                    GUIManager.Instance.AveriaSerif, 16, GUIManager.Instance.ValheimBeige, true, Color.black, 320f, 40f, false);
                _bout.Counter.name = "MP_TrainingCounter";
            }
            return _bout.Counter != null ? _bout.Counter.GetComponent<Text>() : null;
        }

        /// <summary>The bout's summary: hits, damage per second and what each skill gained.</summary>
        private static void End()
        {
            Bout bout = _bout;
            _bout = null;
            if (bout.Counter != null) Object.Destroy(bout.Counter);
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            string gains = string.Join(", ", bout.From.Select(s => s.Key + " +" + (player.GetSkills().GetSkillLevel(s.Key) - s.Value).ToString("0.#")));
            player.Message(MessageHud.MessageType.Center, "Training: " + bout.Hits + " hits, " + Mathf.RoundToInt(Dps(bout)) + " damage per second" + (gains.Length > 0 ? ", " + gains : "") + ".");
        }
    }
}
