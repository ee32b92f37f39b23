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
    /// Plays the boss director's cues on a player's screen: the boss's name at its intro, a set piece's words, the marks
    /// of its strikes and, once the marks have stood for BossDirector.MarkTime, the blow to this player if one lands
    /// within reach of them; its death (with the slow motion setting, time slows for a moment). Each cue pulls the
    /// camera toward the boss for a few seconds (Shot).
    /// </summary>
    internal partial class BossCinema : MonoBehaviour
    {
        private static BossCinema _instance;

        /// <summary>The screen's cinema, made on first use; none where nobody watches.</summary>
        public static BossCinema Instance
        {
            get
            {
                if (_instance == null && !BossFx.NoScreen())
                {
                    GameObject go = new GameObject("MP_BossCinema");
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<BossCinema>();
                }

                return _instance;
            }
        }

        internal const float StrikeReach = 2.5f;
        internal const float SlowScale = 0.3f;

        /// <summary>What was played, newest last (kind and boss), for the log and the admin view.</summary>
        internal readonly List<string> Played = new List<string>();

        private readonly List<Vector3> _marks = new List<Vector3>();
        private float _strikeAt;
        private float _strikeDamage;
        private Vector3 _focus;
        private float _shotUntil;
        private float _slowUntil;

        public void Intro(BossProfile profile, ZDOID boss, Vector3 at)
        {
            Play("intro", profile, Loc.T("boss_intro", profile.Name()), at, 3f);
        }

        public void Stage(BossProfile profile, ZDOID boss, Vector3 at, int stage)
        {
            Play("stage " + stage, profile, Loc.T("boss_stage_" + stage, profile.Name()), at, 2f);
            // The Mosskin roars as each of his rage stages opens, to the music of his frenzy.
            MosskinLife mosskin = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(boss)?.GetComponent<MosskinLife>() : null;
            if (mosskin != null)
            {
                mosskin.Bellow();
                MosskinMusic.Frenzy();
            }
        }

        public void Strikes(BossProfile profile, ZDOID boss, Vector3 at, int stage, bool super, ZPackage pkg)
        {
            int count = Mathf.Clamp(pkg.ReadInt(), 0, BossDirector.MostImpacts);
            _marks.Clear();
            for (int i = 0; i < count; i++)
            {
                _marks.Add(pkg.ReadVector3());
            }

            _strikeAt = Time.time + BossDirector.MarkTime;
            // A super strike hits at the boss's full strike damage by the setting; a volley at half of it, more each stage.
            _strikeDamage = profile.StrikeDamage() * (super ? BossDirector.SuperScale : 0.5f * stage / 3f + 0.25f);
            Play((super ? "super " : "volley ") + stage, profile, super ? Loc.T("boss_super", profile.Name()) : null, at, super ? 2f : 0f);
        }

        public void Death(BossProfile profile, ZDOID boss, Vector3 at)
        {
            _marks.Clear();
            Play("death", profile, Loc.T("boss_death", profile.Name()), at, 3f);
            if (BossDirector.SlowOn)
            {
                Time.timeScale = SlowScale;
                _slowUntil = Time.unscaledTime + 1.5f;
            }
        }

        private void Play(string kind, BossProfile profile, string words, Vector3 at, float shot)
        {
            Played.Add(kind + " " + profile.Id);
            Plugin.Detail("Boss show: " + kind + " of " + profile.Id + ".");
            if (words != null)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, words);
            }

            if (shot > 0f)
            {
                _focus = at;
                _shotUntil = Time.time + shot;
            }
        }

        private void Update()
        {
            if (_slowUntil > 0f && Time.unscaledTime >= _slowUntil)
            {
                _slowUntil = 0f;
                Time.timeScale = 1f;
            }

            if (_marks.Count == 0 || Time.time < _strikeAt)
            {
                return;
            }

            Player me = Player.m_localPlayer;
            bool hit = false;
            foreach (Vector3 mark in _marks)
            {
                if (me != null && Utils.DistanceXZ(mark, me.transform.position) <= StrikeReach)
                {
                    hit = true;
                    break;
                }
            }

            _marks.Clear();
            if (hit && !me.IsDead())
            {
                HitData blow = new HitData();
                blow.m_damage.m_lightning = _strikeDamage;
                blow.m_point = me.transform.position;
                me.Damage(blow);
            }
        }

        /// <summary>While a shot runs, the camera turns to the boss and comes halfway to it.</summary>
        public static void Shot(GameCamera camera)
        {
            if (_instance == null || camera == null || Time.time >= _instance._shotUntil)
            {
                return;
            }

            Vector3 from = camera.transform.position;
            Vector3 to = _instance._focus + Vector3.up * 2f;
            if ((to - from).sqrMagnitude < 0.01f)
            {
                return;
            }

            camera.transform.position = Vector3.Lerp(from, to, 0.5f);
            camera.transform.rotation = Quaternion.LookRotation(to - camera.transform.position);
        }
    }
}
