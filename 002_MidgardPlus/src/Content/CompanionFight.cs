/*
 * Steers a companion's fighting around the game's MonsterAI. Engage and Assist write a target
 * straight into the AI's private fields, and Notify sends an assist RPC to each living companion
 * of the owner within 50 m. Tick is called per companion with its own State: it logs changes of
 * target and weapon, holds the shield up and keeps the bow drawn. MindDoors and Follow handle
 * movement, opening doors when progress stalls and pacing the walk to a player. Private game
 * members are reached through field refs and delegates, each tested for null before use.
 * Per-creature timings sit in static dictionaries keyed by instance id, which are emptied outright
 * once they grow past a fixed size.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    // The fighting half of the companion: the game's MonsterAI does the swinging, this class decides what
    // it swings at, holds the shield and the drawn bow, keeps pace with the owner and opens doors in the way.
    internal static class CompanionFight
    {
        /// <summary>
        /// RPC name for the assist call; Notify sends the target's ZDOID and the reason with it.
        /// </summary>
        internal const string AssistRpc = "MP_CompanionAssist";
        // How the owner says he struck a thing: the companions round on it (see Notify).
        internal const string StruckWhy = "you struck it";

        /// <summary>
        /// Layer mask for the door search, built on first use and kept; -1 marks it as not built
        /// yet.
        /// </summary>
        private static int DoorMask
        {
            get
            {
                if (_doorMask == -1)
                    _doorMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "Default_small");
                return _doorMask;
            }
        }

        /// <summary>
        /// Logging is on only when the config entry exists and is set. Callers that build long
        /// strings, such as Tick and Swung, test Logging themselves to skip that work when it is
        /// off.
        /// </summary>
        internal static bool Logging { get { return Plugin.CompanionCombatLog != null && Plugin.CompanionCombatLog.Value; } }
        internal static void Log(string text) { if (Logging) Plugin.Log.LogInfo("Companion combat: " + text); }

        // A name, said in words: through the game's own table, falling back to what it was given
        // when there is no table, or when there is no text at all.
        internal static string Named(string raw)
        {
            return string.IsNullOrEmpty(raw) ? ""
                : Localization.instance == null ? raw
                : Localization.instance.Localize(raw);
        }
        internal static string Named(Character character) { return character == null ? "" : Named(character.m_name); }
        internal static string Named(ItemDrop.ItemData item) { return item == null || item.m_shared == null ? "" : Named(item.m_shared.m_name); }
        /// <summary>
        /// Delegates for BaseAI's SetAlerted, MoveTo and LookAt. Every use tests them for null, so
        /// when one is missing the step is skipped, Walk returns false and Follow hands back to the
        /// game.
        /// </summary>
        private static readonly System.Action<BaseAI, bool> Alert = SafeAccess.Call<System.Action<BaseAI, bool>>(typeof(BaseAI), "SetAlerted", typeof(bool));
        private static readonly System.Func<BaseAI, float, Vector3, float, bool, bool> MoveTo = SafeAccess.Call<System.Func<BaseAI, float, Vector3, float, bool, bool>>(typeof(BaseAI), "MoveTo", typeof(float), typeof(Vector3), typeof(float), typeof(bool));
        private static readonly System.Action<BaseAI, Vector3> LookTowards = SafeAccess.Call<System.Action<BaseAI, Vector3>>(typeof(BaseAI), "LookAt", typeof(Vector3));

        /// <summary>
        /// Companions are told apart only by their group string, so anything else given that group
        /// counts as one too.
        /// </summary>
        internal static bool IsCompanion(Character character)
        {
            return character != null && character.m_group == "MidgardPlusCompanion";
        }

        /// <summary>
        /// Returns MoveTo's own answer, or false when there is no AI or no bound MoveTo.
        /// </summary>
        internal static bool Walk(BaseAI ai, float dt, Vector3 point, float stopAt, bool run)
        {
            if (ai == null || MoveTo == null)
                return false;
            return MoveTo(ai, dt, point, stopAt, run);
        }

        internal static void Face(BaseAI ai, Vector3 point)
        {
            if (ai != null && LookTowards != null)
                LookTowards(ai, point);
        }

        /// <summary>
        /// Clears both the creature target and the static target and turns the alert off, leaving
        /// the AI with nothing set to chase.
        /// </summary>
        internal static void Drop(MonsterAI ai)
        {
            if (ai == null)
                return;
            if (TargetOf != null)
                TargetOf(ai) = null;
            if (StaticOf != null)
                StaticOf(ai) = null;
            Alert?.Invoke(ai, false);
        }

        /// <summary>
        /// Instance ids of AIs that are currently moving towards their player in Follow; membership
        /// picks which stop distance applies.
        /// </summary>
        private static readonly HashSet<int> Moving = new HashSet<int>();
        /// <summary>
        /// Time of each companion's last started attack, keyed by humanoid instance id; Tick reads
        /// it to spot a fighter that has stalled.
        /// </summary>
        private static readonly Dictionary<int, float> LastSwingAt = new Dictionary<int, float>();
        /// <summary>
        /// Time of the last assist call for each target and reason, so Notify sends at most one
        /// call per second for each pair.
        /// </summary>
        private static readonly Dictionary<int, float> LastCall = new Dictionary<int, float>();
        private static int _doorMask = -1;
        /// <summary>
        /// Shared result buffer for the door search; only the first 32 colliders found are looked
        /// at.
        /// </summary>
        private static readonly Collider[] DoorHits = new Collider[32];
        /// <summary>
        /// Refs to private MonsterAI and Character fields. Engage needs all four MonsterAI ones and
        /// refuses to act if any of them is missing.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<MonsterAI, Character> TargetOf = SafeAccess.FieldRef<MonsterAI, Character>("m_targetCreature");
        private static readonly HarmonyLib.AccessTools.FieldRef<MonsterAI, StaticTarget> StaticOf = SafeAccess.FieldRef<MonsterAI, StaticTarget>("m_targetStatic");
        private static readonly HarmonyLib.AccessTools.FieldRef<MonsterAI, Vector3> LastSeenAt = SafeAccess.FieldRef<MonsterAI, Vector3>("m_lastKnownTargetPos");
        private static readonly HarmonyLib.AccessTools.FieldRef<MonsterAI, bool> BeenThere = SafeAccess.FieldRef<MonsterAI, bool>("m_beenAtLastPos");
        internal static readonly HarmonyLib.AccessTools.FieldRef<BaseAI, Character> CharacterOf = SafeAccess.FieldRef<BaseAI, Character>("m_character");
        private static readonly HarmonyLib.AccessTools.FieldRef<Character, bool> BlockingOf = SafeAccess.FieldRef<Character, bool>("m_blocking");

        /// <summary>
        /// Points the AI at a target by writing its target fields directly. It refuses when a field
        /// ref is missing, the target fails Fair, the game does not count the target an enemy, or
        /// the companion's behaviour will not fight it. Returns true only when the target was set.
        /// </summary>
        internal static bool Engage(Character self, MonsterAI ai, Character target, string why)
        {
            if (self == null || ai == null || TargetOf == null || StaticOf == null || LastSeenAt == null || BeenThere == null
                || !Fair(target) || !BaseAI.IsEnemy(self, target))
                return false;

            CompanionBehaviour behaviour = CompanionBehaviour.For(ai);
            if (behaviour != null && !behaviour.WillFight(target))
                return false;

            TargetOf(ai) = target;
            StaticOf(ai) = null;
            // beenAtLastPos is the measure the game uses to tell whether the enemy has moved since the last
            // look, and it is usually still true from the look before ours, so the way was never remade for
            // a new target.
            LastSeenAt(ai) = target.transform.position;
            BeenThere(ai) = false;

            // The alert is part of the hand-over; WhyNot lists 'not alerted yet' as one reason a
            // swing is held back.
            Alert?.Invoke(ai, true);
            Log(Named(self) + " goes for " + Named(target) + " " + Vector3.Distance(self.transform.position, target.transform.position).ToString("0.0") + " m away: " + why + ".");
            return true;
        }

        /// <summary>
        /// Only living, untamed non-players that are not companions may be fought; Engage, Assist
        /// and Notify all pass through this check.
        /// </summary>
        internal static bool Fair(Character target)
        {
            return target != null && !target.IsDead() && !target.IsPlayer() && !target.IsTamed() && !IsCompanion(target);
        }

        /// <summary>
        /// True while the AI has a creature target, or until Time.time reaches OwnerFightUntil,
        /// even with no target set.
        /// </summary>
        internal static bool InFight(CompanionFight.State state, MonsterAI ai)
        {
            if (ai != null && ai.GetTargetCreature() != null)
                return true;
            return state != null && Time.time < state.OwnerFightUntil;
        }

        /// <summary>
        /// Handles calls for help: it checks range and the current target, then passes on to
        /// Engage. Range is measured from whoever the companion follows, or from itself if it
        /// follows no one. For example, with an alert range of 20 m and the owner 25 m from the
        /// target, the call is turned down even if the companion stands right beside the target.
        /// </summary>
        internal static bool Assist(Character self, MonsterAI ai, Character target, string why, bool preferNew = false)
        {
            if (self == null || ai == null || !Fair(target) || !BaseAI.IsEnemy(self, target))
                return false;

            GameObject guarded = ai.GetFollowTarget();
            Vector3 point = guarded != null ? guarded.transform.position : self.transform.position;
            float distance = Vector3.Distance(self.transform.position, target.transform.position);
            if (Vector3.Distance(point, target.transform.position) > ai.m_alertRange)
            {
                Log(Named(self) + " let " + Named(target) + " go (" + why + "): it is more than " + ai.m_alertRange.ToString("0") + " m out.");
                return false;
            }

            // His own target is only given up for a nearer thing, unless the new one is preferred.
            Character current = TargetOf != null ? TargetOf(ai) : null;
            if (!preferNew && current != null && current != target && !current.IsDead()
                && Vector3.Distance(self.transform.position, current.transform.position) < distance)
                return false;

            // This test is made here as well as in Engage so that the refusal gets its own log
            // line.
            CompanionBehaviour behaviour = CompanionBehaviour.For(ai);
            if (behaviour != null && !behaviour.WillFight(target))
            {
                Log(Named(self) + " left " + Named(target) + " alone (" + why + "): it is keeping out of trouble or holding its post.");
                return false;
            }

            return Engage(self, ai, target, why);
        }

        /// <summary>
        /// Asks the owner's nearby companions to help against a target. A call for the same target
        /// and reason is dropped within one second of the last. The key mixes the target's instance
        /// id with the reason's length, so 'you struck it' (13 letters) and 'it hurt you' (11) are
        /// kept apart. The table is emptied once it holds more than 256 entries.
        /// </summary>
        internal static void Notify(Player owner, Character target, string why)
        {
            if (owner == null || !Fair(target))
                return;

            int key = target.GetInstanceID() * 31 + why.Length;
            float at;
            if (LastCall.TryGetValue(key, out at) && Time.time - at < 1f)
                return;
            if (LastCall.Count > 256)
                LastCall.Clear();
            // The time is stored before the ZDOID check, so a target without one is not retried
            // within the second either.
            LastCall[key] = Time.time;

            ZDOID point = target.GetZDOID();
            if (point == ZDOID.None)
                return;

            // The RPC goes only to companions that are alive, within 50 m of the owner and whose
            // ZDO BelongsTo that owner; each one receives it through its own view.
            foreach (Character companion in Character.GetAllCharacters())
            {
                if (!IsCompanion(companion) || companion.IsDead())
                    continue;
                if (Vector3.Distance(companion.transform.position, owner.transform.position) > 50f)
                    continue;

                ZNetView view = companion.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !CompanionDismiss.BelongsTo(view.GetZDO(), owner))
                    continue;

                view.InvokeRPC(AssistRpc, point, why);
            }
        }

        /// <summary>
        /// Runs after each attack that actually started. It stamps the time, then, with logging on,
        /// reports the animation trigger and whether the body's animator has that trigger.
        /// </summary>
        internal static void Swung(Humanoid humanoid)
        {
            if (LastSwingAt.Count > 512)
                LastSwingAt.Clear();
            LastSwingAt[humanoid.GetInstanceID()] = Time.time;

            if (!Logging)
                return;

            ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
            string trigger = CompanionCombat.TriggerFor(weapon != null ? weapon.m_shared?.m_attack : null);
            ZSyncAnimation anim = humanoid.GetZAnim();
            bool ready = anim != null && anim.HasParameter(trigger, AnimatorControllerParameterType.Trigger);
            Log(Named(humanoid) + " swings " + (weapon != null ? Named(weapon) : "nothing") + ", animation '" + trigger + "' sent" + (ready ? "" : ", but its body has no such animation") + ".");
        }

        // Said once per thing, and again if the thing changes afterwards.
        internal static void Tick(State state, Character self, Humanoid humanoid, MonsterAI ai)
        {
            if (state == null || self == null || humanoid == null || ai == null || self.IsDead())
                return;

            // A dead target counts as none, so a kill is logged as losing the target.
            Character target = ai.GetTargetCreature();
            if (target != null && target.IsDead())
                target = null;

            if (target != state.Target)
            {
                if (target != null)
                {
                    Log(Named(self) + " has a target: " + Named(target) + " " + Vector3.Distance(self.transform.position, target.transform.position).ToString("0.0") + " m away.");
                    CompanionVoice.Battle(self);
                    // Holds off the 'not swinging' note for 3 s after a new target; for example, a
                    // target taken at 10 s gives no note before 13 s.
                    state.NextNote = Time.time + 3f;
                }
                else if (state.Target != null)
                    Log(Named(self) + " has no target any more.");
                state.Target = target;
            }

            // Once per weapon rather than once per frame.
            ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
            if (weapon != state.Weapon)
            {
                state.Weapon = weapon;
                if (weapon != null && weapon.m_shared != null && Logging)
                    Log(Named(self) + " picks " + Named(weapon) + " (" + (CompanionCombat.IsRangedWeapon(weapon) ? "ranged" : "melee")
                        + ", reach " + weapon.m_shared.m_aiAttackRange.ToString("0.#") + " m, animation '" + CompanionCombat.TriggerFor(weapon.m_shared.m_attack) + "')"
                        + (target != null ? " against " + Named(target) + " " + Vector3.Distance(self.transform.position, target.transform.position).ToString("0.0") + " m away" : "") + ".");
            }

            // Shield and bow are handled on every call, logging or not, because they change what
            // the companion does.
            Guard(state, self, humanoid, target);
            Aim(state, humanoid, weapon, target);

            if (target != null && weapon != null && Logging && Time.time >= state.NextNote)
            {
                state.NextNote = Time.time + 3f;
                float swungAt;
                // A companion that has never swung gets float.MaxValue, so it is always past the 3
                // s mark.
                float sinceSwing = LastSwingAt.TryGetValue(humanoid.GetInstanceID(), out swungAt) ? Time.time - swungAt : float.MaxValue;
                if (sinceSwing > 3f)
                    Log(Named(self) + " is not swinging at " + Named(target) + ": " + WhyNot(self, humanoid, ai, weapon, target) + ".");
            }
        }

        /// <summary>
        /// Works through a fixed list of conditions and returns the first one that fails; the last
        /// line is what is left when none match. Distance is measured to the target's edge: a
        /// target 6 m away with a 1 m radius and a reach of 2 m reads as 5.0 m off.
        /// </summary>
        private static string WhyNot(Character self, Humanoid humanoid, MonsterAI ai, ItemDrop.ItemData weapon, Character target)
        {
            ItemDrop.ItemData.SharedData data = weapon.m_shared;
            float distance = Vector3.Distance(target.transform.position, self.transform.position) - target.GetRadius();
            string trigger = CompanionCombat.TriggerFor(data.m_attack);
            ZSyncAnimation anim = self.GetZAnim();
            if (data.m_attack == null || trigger.Length == 0)
                return Named(data.m_name) + " has no attack";
            if (anim != null && !anim.HasParameter(trigger, AnimatorControllerParameterType.Trigger))
                return "its body has no '" + trigger + "' animation for " + Named(data.m_name);
            if (!string.IsNullOrEmpty(data.m_ammoType) && humanoid.GetInventory().GetAmmoItem(data.m_ammoType, null) == null)
                return "nothing to shoot, put " + data.m_ammoType + " in its bag";
            if (distance > data.m_aiAttackRange)
                return "out of reach, " + distance.ToString("0.0") + " m off with a reach of " + data.m_aiAttackRange.ToString("0.#") + " m";
            if (!ai.CanSeeTarget(target))
                return "it can't see it";
            if (!ai.IsAlerted())
                return "not alerted yet";
            if (Time.time - weapon.m_lastAttackTime < data.m_aiAttackInterval)
                return "waiting between swings";
            if (!ai.IsLookingAt(target.transform.position, data.m_aiAttackMaxAngle, data.m_aiInvertAngleCheck))
                return "still turning to face it";
            if (self.InAttack())
                return "already mid swing";
            if (!ai.CanUseAttack(weapon))
                return "the weapon can't be used here, swimming maybe";
            return "the game held the swing back, staggered or knocked about";
        }

        /// <summary>
        /// The shield goes up only when a shield is in the left hand, the target is mid attack, the
        /// companion is not, and the target's edge is under 5 m away. For example, a target 5.5 m
        /// away with a 1 m radius is 4.5 m off, so the shield goes up. Only the raising is logged.
        /// </summary>
        private static void Guard(State state, Character self, Humanoid humanoid, Character target)
        {
            ItemDrop.ItemData shield = humanoid.LeftItem;
            bool raise = shield != null && shield.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield
                && target != null && !self.InAttack() && target.InAttack()
                && Vector3.Distance(target.transform.position, self.transform.position) - target.GetRadius() < 5f;
            if (raise != state.Blocking)
            {
                state.Blocking = raise;
                if (raise)
                    Log(Named(self) + " raises its shield against " + Named(target) + ".");
            }
            // Hold the game's blocking flag to match.
            if (BlockingOf != null && BlockingOf(self) != raise)
                BlockingOf(self) = raise;
        }

        // Holds the bow drawn, by the bool the game animates the draw from, while a target is there.
        private static void Aim(State state, Humanoid humanoid, ItemDrop.ItemData weapon, Character target)
        {
            string drawn = target != null && weapon?.m_shared?.m_attack != null && CompanionCombat.IsRangedWeapon(weapon)
                ? weapon.m_shared.m_attack.m_drawAnimationState
                : null;
            // An empty draw name is treated as none, so the comparison with state.Aiming just
            // below sees no change.
            if (string.IsNullOrEmpty(drawn))
                drawn = null;
            if (drawn == state.Aiming)
                return;

            ZSyncAnimation anim = humanoid.GetZAnim();
            // With no animator the state is left as it was, so the change is tried again on the
            // next call.
            if (anim == null)
                return;
            // The old draw bool is cleared before the new one is set, so switching weapons does
            // not leave two draws raised.
            if (state.Aiming != null && anim.HasParameter(state.Aiming, AnimatorControllerParameterType.Bool))
                anim.SetBool(state.Aiming, false);
            if (drawn != null && anim.HasParameter(drawn, AnimatorControllerParameterType.Bool))
                anim.SetBool(drawn, true);
            state.Aiming = drawn;
        }

        // Opens a closed door that stands in the way when he has stopped getting anywhere, and closes it
        // again once he is past it and no player stands beside it.
        internal static void MindDoors(State state, Character self, MonsterAI ai)
        {
            if (state == null || self == null || ai == null)
                return;

            // LastMoved is reset whenever the companion gets more than 0.5 m from the spot it last
            // stood, so it measures how long it has been stuck.
            Vector3 position = self.transform.position;
            if (Vector3.Distance(position, state.LastSpot) > 0.5f)
            {
                state.LastSpot = position;
                state.LastMoved = Time.time;
            }

            // While a door is held, nothing else is done. After 20 s, or when the door's view is
            // gone, it is forgotten. After 3 s, once the companion is more than 3.5 m away, an
            // open door is shut unless a player is within 2.5 m, and then it is forgotten.
            if (state.Door != null)
            {
                ZNetView doorView = state.Door.GetComponent<ZNetView>();
                if (doorView == null || !doorView.IsValid() || Time.time - state.DoorOpenedAt > 20f)
                {
                    state.Door = null;
                    return;
                }
                if (Time.time - state.DoorOpenedAt > 3f && Vector3.Distance(position, state.Door.transform.position) > 3.5f)
                {
                    if (doorView.GetZDO().GetInt(ZDOVars.s_state, 0) != 0 && Player.GetClosestPlayer(state.Door.transform.position, 2.5f) == null)
                        doorView.InvokeRPC("UseDoor", false);
                    state.Door = null;
                }
                return;
            }

            Character target = ai.GetTargetCreature();
            GameObject follow = ai.GetFollowTarget();
            // A door is looked for only when there is somewhere to go, the companion has not moved
            // for 1.5 s, and the goal is at least 4 m away.
            if ((target == null && follow == null) || Time.time - state.LastMoved < 1.5f)
                return;

            Vector3 goal = target != null ? target.transform.position : follow.transform.position;
            if (Vector3.Distance(position, goal) < 4f)
                return;

            // Searches a 2.2 m sphere centred 1 m above the feet. It skips locked doors, doors
            // that cannot be closed, doors already open and doors whose guard stone check fails,
            // and opens the first door left.
            int count = Physics.OverlapSphereNonAlloc(position + Vector3.up, 2.2f, DoorHits, DoorMask);
            for (int i = 0; i < count; i++)
            {
                Collider hit = DoorHits[i];
                Door door = hit != null ? hit.GetComponentInParent<Door>() : null;
                if (door == null || door.m_keyItem != null || door.m_canNotBeClosed)
                    continue;

                ZNetView view = door.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || view.GetZDO().GetInt(ZDOVars.s_state, 0) != 0)
                    continue;
                if (door.m_checkGuardStone && !PrivateArea.CheckAccess(door.transform.position, 0f, false, false))
                    continue;

                Vector3 away = (position - door.transform.position).normalized;
                // The flag passed to UseDoor follows which side the companion stands on: it is
                // true when the companion is behind the door's forward direction.
                view.InvokeRPC("UseDoor", Vector3.Dot(door.transform.forward, away) < 0f);
                state.Door = door;
                state.DoorOpenedAt = Time.time;
                state.LastMoved = Time.time;
                Log(Named(self) + " opened a door that was in its way.");
                return;
            }
        }

        // Following a player: stop close by, walk when near, run when far or fleeing. Returns whether the
        // game's own follow should still run.
        internal static bool Follow(BaseAI ai, GameObject go, float dt)
        {
            Character self = ai != null && CharacterOf != null ? CharacterOf(ai) : null;
            // A caller that is not a companion following a player, or a missing MoveTo, falls back
            // to the game's own follow by returning true.
            if (self == null || go == null || MoveTo == null || !IsCompanion(self) || go.GetComponent<Player>() == null)
                return true;

            int id = ai.GetInstanceID();
            float distance = Vector3.Distance(go.transform.position, ai.transform.position);
            bool moving = Moving.Contains(id);
            // Two stop distances keep it from stopping and starting at the edge. Standing still,
            // it stays put until the player is 3.8 m away; once moving, it keeps going until
            // within 2.6 m. For example, at 3.0 m a still companion stays and a moving one keeps
            // walking.
            if (distance < (moving ? 2.6f : 3.8f))
            {
                if (moving)
                    Moving.Remove(id);
                self.SetWalk(false);
                ai.StopMoving();
                return false;
            }

            if (!moving)
            {
                if (Moving.Count > 512)
                    Moving.Clear();
                Moving.Add(id);
            }

            CompanionBehaviour behaviour = CompanionBehaviour.For(ai);
            // It runs beyond 9 m or when fleeing, walks under 5.5 m, and moves at normal pace in
            // between; for example, at 7 m it neither walks nor runs. A stop distance of 0 is
            // passed because stopping is handled above.
            bool run = distance > 9f || (behaviour != null && behaviour.Fleeing);
            self.SetWalk(!run && distance < 5.5f);
            MoveTo(ai, dt, go.transform.position, 0f, run);
            return false;
        }

        /// <summary>
        /// Per-companion memory kept between calls. Tick keeps the target, weapon, note timer,
        /// shield and draw; MindDoors keeps the door and the stuck timer; InFight reads
        /// OwnerFightUntil.
        /// </summary>
        internal sealed class State
        {
            public Character Target;
            public ItemDrop.ItemData Weapon;
            public float NextNote;
            public float OwnerFightUntil;
            public bool Blocking;
            public string Aiming;
            public Door Door;
            public float DoorOpenedAt;
            public Vector3 LastSpot;
            public float LastMoved;
            public bool DroppedErrand;
        }
    }
}
