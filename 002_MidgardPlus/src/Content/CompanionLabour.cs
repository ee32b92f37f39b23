/*
 * Drives a gatherer's tree chopping and rock breaking with axes and pickaxes taken from its hand
 * or its bag. Tools enumerates the candidates, with the hand first, and the helpers above Find use
 * it to pick an unbroken tool and judge wear. Find uses the available tool skills to decide which
 * scene objects to scan, then picks the nearest acceptable target. Swing deals one blow and drains
 * the tool's durability. The GivenUp table set by GiveUpOn suppresses targets until a deadline.
 * FindMender and Mend restore worn tools when a workbench stands within 3 m.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// A gatherer's labour: chopping trees with an axe and breaking rocks with a pickaxe, from the
    /// tools in its hand or its bag. A swing wears the tool; a tool worn to nothing is broken.
    /// Worn tools are mended at a workbench in reach.
    /// </summary>
    internal static partial class CompanionLabour
    {
        internal struct Job
        {
            public Component Target;
            /// <summary>
            /// True for rocks of either kind, false for trees; Swing picks a pickaxe or an axe from
            /// it.
            /// </summary>
            public bool Mine;
        }

        // Targets it could not reach, by instance id, until the time given.
        private static readonly Dictionary<int, float> GivenUp = new Dictionary<int, float>();

        /// <summary>
        /// How close, in metres, a workbench must be to the given position for Mend to work.
        /// </summary>
        private const float MendReach = 3f;

        /// <summary>
        /// Yields lazily. The held right-hand tool comes first, then bag items. The reference check
        /// against the hand item keeps the same item from being yielded twice.
        /// </summary>
        private static IEnumerable<ItemDrop.ItemData> Tools(Container bag, Humanoid humanoid)
        {
            ItemDrop.ItemData hand = humanoid != null ? humanoid.GetRightItem() : null;
            if (hand != null && IsTool(hand))
            {
                yield return hand;
            }
            if (bag != null && bag.GetInventory() != null)
            {
                foreach (ItemDrop.ItemData item in bag.GetInventory().GetAllItems())
                {
                    if (item != hand && IsTool(item))
                    {
                        yield return item;
                    }
                }
            }
        }

        private static bool IsTool(ItemDrop.ItemData item)
        {
            // Counts only items whose skill is Axes or Pickaxes; items with no shared data are
            // rejected.
            return item?.m_shared != null && (item.m_shared.m_skillType == Skills.SkillType.Axes || item.m_shared.m_skillType == Skills.SkillType.Pickaxes);
        }

        private static bool Broken(ItemDrop.ItemData item)
        {
            // A tool that does not use durability can never count as broken.
            return item.m_shared.m_useDurability && item.m_durability <= 0f;
        }

        /// <summary>A tool of the skill that is not broken.</summary>
        public static ItemDrop.ItemData Tool(Container bag, Humanoid humanoid, Skills.SkillType skill)
        {
            // Since Tools yields the hand item first, a usable tool in hand wins over one in the
            // bag.
            foreach (ItemDrop.ItemData item in Tools(bag, humanoid))
            {
                if (item.m_shared.m_skillType == skill && !Broken(item))
                {
                    return item;
                }
            }
            return null;
        }

        public static bool HasTool(Container bag, Humanoid humanoid)
        {
            return Tool(bag, humanoid, Skills.SkillType.Axes) != null || Tool(bag, humanoid, Skills.SkillType.Pickaxes) != null;
        }

        public static bool HasBrokenTool(Container bag, Humanoid humanoid)
        {
            foreach (ItemDrop.ItemData item in Tools(bag, humanoid))
            {
                if (Broken(item))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>A tool at half its durability or less.</summary>
        public static bool NeedsMending(Container bag, Humanoid humanoid)
        {
            foreach (ItemDrop.ItemData item in Tools(bag, humanoid))
            {
                // Example: with a maximum of 200, a durability of 100 or less counts as needing
                // mending, while 101 does not.
                if (item.m_shared.m_useDurability && item.m_durability <= item.GetMaxDurability() * 0.5f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The nearest tree (with an axe) or rock (with a pickaxe) in reach of the centre that nothing stands guard over.</summary>
        public static Job Find(Character character, Humanoid humanoid, Container bag, Vector3 centre, float limit, long ownerId, HashSet<string> wanted, Character threat, out string refusal)
        {
            refusal = null;
            Job job = default(Job);
            bool axe = Tool(bag, humanoid, Skills.SkillType.Axes) != null;
            bool pick = Tool(bag, humanoid, Skills.SkillType.Pickaxes) != null;
            if (!axe && !pick)
            {
                // Tells apart owning only broken tools from owning none, so the refusal text can
                // say which.
                refusal = HasBrokenTool(bag, humanoid) ? "its tools are broken" : "it has no axe or pickaxe";
                return job;
            }
            float best = limit;
            List<Component> targets = new List<Component>();
            if (axe)
            {
                // Objects are scanned scene-wide on every call, and a kind is included only when a
                // matching usable tool exists.
                targets.AddRange(Object.FindObjectsOfType<TreeBase>());
            }
            if (pick)
            {
                targets.AddRange(Object.FindObjectsOfType<MineRock>());
                targets.AddRange(Object.FindObjectsOfType<MineRock5>());
            }
            foreach (Component target in targets)
            {
                if (target == null || (GivenUp.TryGetValue(target.GetInstanceID(), out float until) && Time.time < until))
                {
                    continue;
                }
                // Any target within 8 m of the threat is skipped, so the gatherer does not walk up
                // to it.
                if (threat != null && Vector3.Distance(threat.transform.position, target.transform.position) < 8f)
                {
                    continue;
                }
                if (!CompanionSense.OwnerCanAccess(target.transform.position, ownerId))
                {
                    continue;
                }
                float distance = Vector3.Distance(target.transform.position, centre);
                if (distance <= best)
                {
                    best = distance;
                    job.Target = target;
                    // Both MineRock and MineRock5 count as mining, since only trees are excluded.
                    job.Mine = !(target is TreeBase);
                }
            }
            return job;
        }

        public static float DistanceTo(Job job, Vector3 position)
        {
            return job.Target == null ? float.MaxValue : Vector3.Distance(job.Target.transform.position, position);
        }

        /// <summary>
        /// One blow with the right tool: false when the target can no longer be worked. A tool worn
        /// to nothing by the blow comes back as broken.
        /// </summary>
        public static bool Swing(Character character, Humanoid humanoid, Container bag, Job job, out ItemDrop.ItemData broken)
        {
            broken = null;
            if (job.Target == null)
            {
                return false;
            }
            // The tool is looked up again at swing time, so a tool that broke since Find leaves
            // this returning false.
            ItemDrop.ItemData tool = Tool(bag, humanoid, job.Mine ? Skills.SkillType.Pickaxes : Skills.SkillType.Axes);
            if (tool == null)
            {
                return false;
            }
            // A target that is not IDestructible takes no damage, but durability is still drained
            // and experience still earned.
            if (job.Target is IDestructible destructible)
            {
                HitData hit = new HitData();
                hit.m_damage = tool.GetDamage();
                hit.m_point = job.Target.transform.position;
                hit.SetAttacker(character);
                destructible.Damage(hit);
            }
            if (tool.m_shared.m_useDurability)
            {
                // The drain is clamped at zero. Example: durability 1 with a drain of 1.5 gives 0,
                // and the tool comes back through broken.
                tool.m_durability = Mathf.Max(0f, tool.m_durability - tool.m_shared.m_useDurabilityDrain);
                if (tool.m_durability <= 0f)
                {
                    broken = tool;
                }
            }
            CompanionLevels.Earn(character, 1f);
            // Reports whether the target still compares non-null after the blow.
            return job.Target != null;
        }

        public static void GiveUpOn(Component target, float seconds)
        {
            if (target != null)
            {
                GivenUp[target.GetInstanceID()] = Time.time + seconds;
            }
        }

        /// <summary>A workbench in range that its owner may use.</summary>
        public static CraftingStation FindMender(Container bag, Humanoid humanoid, Vector3 position, float range, long ownerId)
        {
            CraftingStation best = null;
            float bestDistance = range;
            // Only stations named "$piece_workbench" qualify. Among equally near ones, the later
            // station wins because of <=.
            foreach (CraftingStation station in Object.FindObjectsOfType<CraftingStation>())
            {
                if (station == null || station.m_name != "$piece_workbench" || !CompanionSense.OwnerCanAccess(station.transform.position, ownerId))
                {
                    continue;
                }
                float distance = Vector3.Distance(station.transform.position, position);
                if (distance <= bestDistance)
                {
                    best = station;
                    bestDistance = distance;
                }
            }
            return best;
        }

        /// <summary>Beside a workbench, every worn tool is made whole; the count mended.</summary>
        public static int Mend(Container bag, Humanoid humanoid, Vector3 position, out string refused)
        {
            refused = null;
            // Ownership is passed as 0 for this check. Other callers pass the companion's owner
            // id.
            CraftingStation bench = FindMender(bag, humanoid, position, MendReach, 0L);
            if (bench == null)
            {
                return 0;
            }
            int mended = 0;
            foreach (ItemDrop.ItemData item in Tools(bag, humanoid))
            {
                // Every tool that is below its maximum is restored, including the held one, not
                // just those at half or less. The count covers only the tools changed.
                if (item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability())
                {
                    item.m_durability = item.GetMaxDurability();
                    mended++;
                }
            }
            return mended;
        }

        public static string Describe(Job job)
        {
            if (job.Target == null)
            {
                return null;
            }
            // The "(Clone)" suffix is stripped so the target's name reads cleanly in the message.
            return Loc.T(job.Mine ? "compb_task_mining" : "compb_task_chopping", job.Target.name.Replace("(Clone)", ""));
        }
    }
}
