/*
 * Finds and performs building-repair work for a companion. Find scans every damaged building
 * piece, keeps those within the radius of the anchor that are not set aside and that the owner may
 * access, and returns the nearest as a Repair task. Do carries out that task, and Describe turns
 * it into a status line. GiveUp fills the shared set-aside table that Find consults. When no task
 * is found, LastLook records whether worn pieces existed at all.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// A builder's work: the nearest worn building piece within its range that its owner may touch,
    /// mended when it stands beside it. LastLook says why it found nothing.
    /// </summary>
    internal static partial class CompanionBuild
    {
        /// <summary>
        /// None means the task is empty; default(Task) starts as None with no target.
        /// </summary>
        public enum Job { None, Repair }

        internal struct Task
        {
            public Job Job;
            public Component Target;
        }

        /// <summary>
        /// Written only when Find returns an empty task; a successful search leaves the previous
        /// reason in place.
        /// </summary>
        public static string LastLook;

        // Pieces it could not reach, by instance id, until the time given.
        private static readonly Dictionary<int, float> GivenUp = new Dictionary<int, float>();

        /// <summary>
        /// Returns default(Task), which is None, for a null character. The bag parameter is not
        /// read here.
        /// </summary>
        public static Task Find(Character character, Container bag, float radius, Vector3 anchor, long ownerId)
        {
            Task task = default(Task);
            if (character == null)
            {
                return task;
            }
            // Starting best at the radius and comparing with <= means a tie goes to the later
            // piece. Example: with radius 10, pieces at 6 m and 4 m give a target at 4 m.
            float best = radius;
            bool anyWorn = false;
            foreach (WearNTear piece in WearNTear.GetAllInstances())
            {
                // Pieces at full health are skipped. Only a piece below 100% counts as worn.
                if (piece == null || piece.GetHealthPercentage() >= 1f)
                {
                    continue;
                }
                float distance = DistanceTo(piece, anchor);
                if (distance > radius)
                {
                    continue;
                }
                // This is set before the set-aside and access checks, so LastLook can tell
                // "nothing worn" apart from "worn but unreachable or warded".
                anyWorn = true;
                // A set-aside piece is skipped until Time.time reaches its stored deadline. After
                // that the stale entry is simply ignored.
                if (GivenUp.TryGetValue(piece.GetInstanceID(), out float until) && Time.time < until)
                {
                    continue;
                }
                if (!CompanionSense.OwnerCanAccess(piece.transform.position, ownerId))
                {
                    continue;
                }
                if (distance <= best)
                {
                    best = distance;
                    task.Job = Job.Repair;
                    task.Target = piece;
                }
            }
            if (task.Job == Job.None)
            {
                LastLook = anyWorn ? "what is worn is out of its reach or behind a ward" : "nothing is worn";
            }
            return task;
        }

        public static void Do(Task task, Character character, Container bag)
        {
            // The pattern match also passes destroyed Unity objects, so the explicit null test is
            // needed. Experience and the message follow only when Repair() reports success.
            if (task.Job == Job.Repair && task.Target is WearNTear piece && piece != null && piece.Repair())
            {
                CompanionLevels.Earn(character, 1f);
                // The "(Clone)" suffix Unity adds to instantiated objects is stripped from the
                // name shown.
                Plugin.Detail((character != null ? character.m_name : "A builder") + " mended " + piece.name.Replace("(Clone)", "") + ".");
            }
        }

        /// <summary>From the point to the thing's spot.</summary>
        public static float DistanceTo(Component target, Vector3 position)
        {
            // A missing target yields float.MaxValue, so any range comparison treats it as out of
            // reach.
            return target == null ? float.MaxValue : Vector3.Distance(target.transform.position, position);
        }

        public static void GiveUp(Component target, float seconds)
        {
            if (target != null)
            {
                // A later call overwrites the earlier deadline for the same piece rather than
                // extending it.
                GivenUp[target.GetInstanceID()] = Time.time + seconds;
            }
        }

        /// <summary>"mending the X", or null when there is nothing to say.</summary>
        public static string Describe(Task task)
        {
            if (task.Job != Job.Repair || task.Target == null)
            {
                return null;
            }
            // Falls back to the object name when the target carries no Piece component.
            Piece piece = task.Target.GetComponent<Piece>();
            return Loc.T("compb_task_mend_piece", CompanionFight.Named(piece != null ? piece.m_name : task.Target.name));
        }

        /// <summary>Forgets set-aside targets whose time is up.</summary>
        public static void DropExpired(Dictionary<int, float> skipUntil)
        {
            if (skipUntil == null)
            {
                return;
            }
            // Expired keys are collected first because removing from a Dictionary while
            // enumerating it throws.
            List<int> done = null;
            foreach (KeyValuePair<int, float> entry in skipUntil)
            {
                if (Time.time >= entry.Value)
                {
                    (done ??= new List<int>()).Add(entry.Key);
                }
            }
            if (done != null)
            {
                foreach (int key in done)
                {
                    skipUntil.Remove(key);
                }
            }
        }
    }
}
