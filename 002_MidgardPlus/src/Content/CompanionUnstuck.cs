using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// "Companions get unstuck": a companion that wants to walk somewhere but has not moved for a
    /// while first steps aside, one side and then the other, for a moment each; still stuck after
    /// that, it is moved beside its owner when it was following the owner.
    /// </summary>
    internal partial class CompanionUnstuck
    {
        internal static Synced<bool> Setting;

        private const float StallSeconds = 3f;
        private const float StepSeconds = 1.5f;
        private const int StepsBeforeJump = 2;

        public static bool On
        {
            get { return Setting != null && Setting.Value; }
        }

        public bool Stepping;

        private Vector3 _lastSpot;
        private float _movedAt;
        private float _stepUntil;
        private Vector3 _stepDir;
        private int _steps;

        /// <summary>One check; true when it moved the companion beside its owner.</summary>
        public bool Tick(Character character, Vector3 goal, bool wants, Player leader, bool mayJumpToOwner)
        {
            if (character == null)
            {
                return false;
            }
            if (Stepping && Time.time >= _stepUntil)
            {
                Stepping = false;
            }
            Vector3 here = character.transform.position;
            if (!wants || Vector3.Distance(here, _lastSpot) > 0.5f)
            {
                _lastSpot = here;
                _movedAt = Time.time;
                if (!wants)
                {
                    _steps = 0;
                }
                return false;
            }
            if (!On || Stepping || Time.time - _movedAt < StallSeconds)
            {
                return false;
            }
            if (_steps < StepsBeforeJump)
            {
                Vector3 toward = goal - here;
                toward.y = 0f;
                Vector3 side = Vector3.Cross(Vector3.up, toward.sqrMagnitude > 0.01f ? toward.normalized : character.transform.forward);
                _stepDir = _steps % 2 == 0 ? side : -side;
                _steps++;
                Stepping = true;
                _stepUntil = Time.time + StepSeconds;
                _movedAt = Time.time;
                Plugin.Detail(character.m_name + " is stuck and steps aside.");
                return false;
            }
            _steps = 0;
            _movedAt = Time.time;
            if (!mayJumpToOwner || leader == null)
            {
                return false;
            }
            Vector3 spot = Companion.SpotBeside(leader.transform, 0);
            if (!CreatureMover.Move(character, spot, Companion.FacingFrom(spot, leader.transform)))
            {
                return false;
            }
            _lastSpot = spot;
            Plugin.Log.LogInfo(character.m_name + " was stuck and was moved beside " + leader.GetPlayerName() + ".");
            return true;
        }

        /// <summary>While stepping aside: a step along the side, after the creature's own thinking.</summary>
        public void Steer(Character character, MonsterAI ai)
        {
            if (!Stepping || ai == null)
            {
                return;
            }
            if (Time.time >= _stepUntil)
            {
                Stepping = false;
                return;
            }
            ai.MoveTowards(_stepDir, false);
        }
    }
}
