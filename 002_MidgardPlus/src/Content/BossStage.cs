using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// A boss's stages, run by whoever owns it: the intro when a player first comes within reach, the second and third
    /// stages as its health falls past the profile's shares (each opened by a set piece it cannot be hurt through, and a
    /// ring of super strikes round it), a volley of strikes toward the nearest player every half minute of the fight,
    /// and its death. Every part goes out as a cue (BossDirector.Begin/Send) that each player's screen plays.
    /// </summary>
    internal partial class BossStage : MonoBehaviour
    {
        public BossProfile Profile;

        /// <summary>How many bosses are unhurtable at this moment, so the damage guard costs nothing otherwise.</summary>
        public static int Guarded;

        public bool Invulnerable;

        internal const float VolleySeconds = 30f;

        private Character _me;
        private ZNetView _view;
        private int _stage = 1;
        private float _guardUntil;
        private float _nextVolley;
        private bool _dead;

        internal int Stage => _stage;

        private void Awake()
        {
            _me = GetComponent<Character>();
            _view = GetComponent<ZNetView>();
        }

        private void Update()
        {
            if (Invulnerable && Time.time >= _guardUntil)
            {
                Unguard();
            }

            if (_dead || Profile == null || !BossDirector.On || _me == null || _view == null || !_view.IsValid() || !_view.IsOwner() || _me.IsDead())
            {
                return;
            }

            Vector3 at = transform.position;
            Player near = Nearest(BossDirector.ShowReach);
            if (near == null)
            {
                return;
            }

            ZDOID id = _view.GetZDO().m_uid;
            if (!BossDirector.Introduced.Contains(id) && Vector3.Distance(near.transform.position, at) <= BossDirector.IntroReach)
            {
                BossDirector.Introduced.Add(id);
                BossDirector.Send(BossDirector.Begin(BossDirector.CueIntro, id, Profile, at));
                _nextVolley = Time.time + VolleySeconds;
            }

            float share = _me.GetMaxHealth() > 0f ? _me.GetHealth() / _me.GetMaxHealth() : 1f;
            int want = share <= Profile.ThirdAt ? 3 : share <= Profile.SecondAt ? 2 : 1;
            if (want > _stage)
            {
                _stage = want;
                if (BossDirector.SetPiecesOn)
                {
                    Guard(Profile.SetPieceSeconds);
                    ZPackage stage = BossDirector.Begin(BossDirector.CueStage, id, Profile, at);
                    stage.Write(_stage);
                    BossDirector.Send(stage);
                }

                if (BossDirector.SupersOn)
                {
                    BossDirector.Send(Strikes(BossDirector.CueSuper, id, at, Ring(at, 6f + 2f * _stage, 8 + 4 * _stage)));
                }

                _nextVolley = Time.time + VolleySeconds;
            }
            else if (BossDirector.Introduced.Contains(id) && Time.time >= _nextVolley && BossDirector.SetPiecesOn)
            {
                _nextVolley = Time.time + VolleySeconds;
                BossDirector.Send(Strikes(BossDirector.CueVolley, id, at, Line(at, near.transform.position, 2 + 2 * _stage)));
            }
        }

        /// <summary>A strike cue: the stage, then the count of impacts and each impact.</summary>
        private ZPackage Strikes(int kind, ZDOID id, Vector3 at, List<Vector3> impacts)
        {
            ZPackage pkg = BossDirector.Begin(kind, id, Profile, at);
            pkg.Write(_stage);
            int count = Mathf.Min(impacts.Count, BossDirector.MostImpacts);
            pkg.Write(count);
            for (int i = 0; i < count; i++)
            {
                pkg.Write(impacts[i]);
            }

            return pkg;
        }

        private static List<Vector3> Ring(Vector3 at, float radius, int count)
        {
            List<Vector3> ring = new List<Vector3>();
            for (int i = 0; i < count; i++)
            {
                float a = i * Mathf.PI * 2f / count;
                ring.Add(at + new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius));
            }

            return ring;
        }

        private static List<Vector3> Line(Vector3 from, Vector3 to, int count)
        {
            List<Vector3> line = new List<Vector3>();
            for (int i = 1; i <= count; i++)
            {
                line.Add(Vector3.Lerp(from, to, (float)i / count));
            }

            return line;
        }

        private Player Nearest(float reach)
        {
            Player best = null;
            float bestDistance = reach;
            foreach (Player p in Player.GetAllPlayers())
            {
                float d = Vector3.Distance(p.transform.position, transform.position);
                if (!p.IsDead() && d <= bestDistance)
                {
                    best = p;
                    bestDistance = d;
                }
            }

            return best;
        }

        private void Guard(float seconds)
        {
            _guardUntil = Time.time + seconds;
            if (!Invulnerable)
            {
                Invulnerable = true;
                Guarded++;
            }
        }

        private void Unguard()
        {
            if (Invulnerable)
            {
                Invulnerable = false;
                Guarded = Mathf.Max(0, Guarded - 1);
            }
        }

        /// <summary>The boss fell: the guard goes, and its owner sends the death scene.</summary>
        public void Died()
        {
            if (_dead)
            {
                return;
            }

            _dead = true;
            Unguard();
            if (Profile != null && BossDirector.On && _view != null && _view.IsValid() && _view.IsOwner())
            {
                BossDirector.Send(BossDirector.Begin(BossDirector.CueDeath, _view.GetZDO().m_uid, Profile, transform.position));
            }
        }

        private void OnDestroy() => Unguard();
    }
}
