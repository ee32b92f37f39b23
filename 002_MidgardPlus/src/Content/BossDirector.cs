/*
 * Directs boss fights by sending cues between players and by patching game methods. Begin writes a
 * cue, Send routes it over a named RPC or, with no network, feeds it straight to Heard. Heard
 * decodes the cue, checks the version, the profile and the matching Synced toggle, then passes it
 * to BossCinema. A Game.Start postfix clears kept state and registers the RPC. Character patches
 * attach a BossStage to prefab copies named with the MP_ prefix, drop damage while that stage is
 * invulnerable, and report deaths to it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Boss encounter direction: an introduction when the fight begins, set pieces
    /// between the stages, strikes across the arena, the death of a boss, and
    /// camera shots for strikes close to the player.
    /// </summary>
    [HarmonyPatch]
    internal static class BossDirector
    {
        /// <summary>
        /// RPC name shared by Register and InvokeRoutedRPC; both must use the same string or cues
        /// are never delivered.
        /// </summary>
        internal const string CueCall = "MP_BossCue";
        /// <summary>
        /// Written first by Begin and compared first by Heard, which drops any package with another
        /// value before reading further; it must change whenever the field layout changes.
        /// </summary>
        internal const int CueVersion = 1;

        /// <summary>The introduction, played when the fight begins.</summary>
        internal const int CueIntro = 1;

        /// <summary>A set piece between two stages.</summary>
        internal const int CueStage = 2;

        /// <summary>A ring of lightning around the arena.</summary>
        internal const int CueSuper = 3;

        /// <summary>A sweep of strikes between stages.</summary>
        internal const int CueVolley = 4;

        /// <summary>The death of a boss.</summary>
        internal const int CueDeath = 5;

        internal const float MarkTime = 1.5f;

        internal const int MostImpacts = 48;

        internal const float IntroReach = 60f;

        internal const float ShowReach = 120f;

        /// <summary>
        /// Shared settings; any of them may still be null, and every getter below treats null as
        /// off.
        /// </summary>
        internal static Synced<bool> Enabled;
        internal static Synced<bool> Intro;
        internal static Synced<bool> Music;
        internal static Synced<bool> Arena;
        internal static Synced<float> ArenaHealing;
        internal static Synced<bool> SetPieces;
        internal static Synced<bool> Supers;
        internal static Synced<float> SuperDamage;
        internal static Synced<bool> Ambient;
        internal static Synced<bool> Deaths;
        internal static Synced<bool> SlowMotion;

        /// <summary>True once an unreadable cue has been reported, so the log says it only once.</summary>
        static bool saidBadCue;

        /// <summary>
        /// Master switch: every other toggle property requires this first, so turning Enabled off
        /// silences all parts.
        /// </summary>
        internal static bool On
        {
            get { return Enabled != null && Enabled.Value; }
        }

        internal static bool IntroOn
        {
            get { return On && Intro != null && Intro.Value; }
        }

        internal static bool MusicOn
        {
            get { return On && Music != null && Music.Value; }
        }

        internal static bool ArenaOn
        {
            get { return On && Arena != null && Arena.Value; }
        }

        internal static bool SetPiecesOn
        {
            get { return On && SetPieces != null && SetPieces.Value; }
        }

        internal static bool SupersOn
        {
            get { return On && Supers != null && Supers.Value; }
        }

        internal static bool AmbientOn
        {
            get { return On && Ambient != null && Ambient.Value; }
        }

        internal static bool DeathsOn
        {
            get { return On && Deaths != null && Deaths.Value; }
        }

        internal static bool SlowOn
        {
            get { return On && SlowMotion != null && SlowMotion.Value; }
        }

        /// <summary>The chosen share, as a fraction.</summary>
        internal static float HealShare
        {
            // Setting is a percent clamped to 0..5, then divided by 100: 2 gives 0.02, 10 gives
            // 0.05, -1 gives 0, and an unbound setting gives 0.01.
            get { return ArenaHealing == null ? 0.01f : Mathf.Clamp(ArenaHealing.Value, 0f, 5f) / 100f; }
        }

        /// <summary>The chosen scale for announced strikes.</summary>
        internal static float SuperScale
        {
            // Clamped to 0.1..5: 0.05 gives 0.1, 8 gives 5, and an unbound setting gives 1.
            get { return SuperDamage == null ? 1f : Mathf.Clamp(SuperDamage.Value, 0.1f, 5f); }
        }

        /// <summary>Drops what is kept between worlds.</summary>
        internal static void Reset()
        {
            // Runs on every Game.Start, so boss ids recorded in one world do not carry into the
            // next.
            Introduced.Clear();
        }

        /// <summary>
        /// Boss ids kept until Reset; as a HashSet it holds each id once however often it is added.
        /// </summary>
        internal static readonly HashSet<ZDOID> Introduced = new HashSet<ZDOID>();

        /// <summary>Builds a cue to hand to Send.</summary>
        internal static ZPackage Begin(int kind, ZDOID boss, BossProfile profile, Vector3 at)
        {
            // Field order must match Heard's reads: version, kind, boss id, profile id, position.
            // Stage and strike cues need the caller to append an int after these, which Heard
            // reads next.
            ZPackage pkg = new ZPackage();
            pkg.Write(CueVersion);
            pkg.Write(kind);
            pkg.Write(boss);
            pkg.Write(profile.Id);
            pkg.Write(at);
            return pkg;
        }

        /// <summary>Sends a cue to every connected player, or plays it locally when there is no network.</summary>
        internal static void Send(ZPackage pkg)
        {
            if (pkg == null)
            {
                return;
            }

            if (ZRoutedRpc.instance == null)
            {
                // Rewinds the package so Heard reads from the start of what was written rather
                // than from where writing stopped.
                pkg.SetPos(0);
                Heard(0L, pkg);
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(0L, CueCall, pkg);
        }

        /// <summary>A received cue; anything unintelligible plays nothing.</summary>
        static void Heard(long sender, ZPackage pkg)
        {
            // Nothing is decoded when BossFx.NoScreen reports true.
            if (pkg == null || BossFx.NoScreen())
            {
                return;
            }

            // A short or malformed package throws during a read and ends in the catch below, so a
            // bad cue plays nothing.
            try
            {
                if (pkg.ReadInt() != CueVersion)
                {
                    return;
                }

                int kind = pkg.ReadInt();
                ZDOID boss = pkg.ReadZDOID();
                // A profile id that BossProfiles.Get cannot resolve yields null, and the check
                // below then drops the cue.
                BossProfile profile = BossProfiles.Get(pkg.ReadString());
                Vector3 at = pkg.ReadVector3();

                // The receiving side rechecks the master switch and the profile's Live state
                // before anything plays.
                if (profile == null || !On || !profile.Live())
                {
                    return;
                }

                BossCinema cinematic = BossCinema.Instance;

                if (cinematic == null)
                {
                    return;
                }

                // Unknown kinds match no case and play nothing.
                switch (kind)
                {
                    case CueIntro:
                        if (IntroOn)
                        {
                            cinematic.Intro(profile, boss, at);
                        }

                        break;

                    case CueStage:
                        if (SetPiecesOn)
                        {
                            // Stage number follows the common fields and is clamped to 2..3, so 1
                            // becomes 2 and 7 becomes 3.
                            cinematic.Stage(profile, boss, at, Mathf.Clamp(pkg.ReadInt(), 2, 3));
                        }

                        break;

                    case CueSuper:
                    case CueVolley:
                        // Read even when the toggle is off; clamped to 1..3, so 0 becomes 1. The
                        // package goes on to Strikes, which continues reading after this int.
                        int second = Mathf.Clamp(pkg.ReadInt(), 1, 3);
                        // Chooses the gate: Supers for CueSuper, SetPieces for CueVolley.
                        bool super = kind == CueSuper;

                        if (super ? SupersOn : SetPiecesOn)
                        {
                            cinematic.Strikes(profile, boss, at, second, super, pkg);
                        }

                        break;

                    case CueDeath:
                        if (DeathsOn)
                        {
                            cinematic.Death(profile, boss, at);
                        }

                        break;
                }
            }
            catch (Exception ex)
            {
                // Only the first failure is logged; the flag is never cleared, not even by Reset,
                // so later failures stay silent for the rest of the process.
                if (!saidBadCue)
                {
                    saidBadCue = true;
                    Plugin.Log.LogWarning("A boss fight cue could not be read, so that part of the show is skipped. The fight itself is unaffected. " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Postfix on Game.Start: clears kept ids, then registers Heard so routed cues reach this
        /// peer.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        static void RegisterCue()
        {
            Reset();

            // Without an RPC instance nothing is registered, and Send then plays cues locally.
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            try
            {
                // If Register throws, the session continues without shared cues.
                ZRoutedRpc.instance.Register(CueCall, new Action<long, ZPackage>(Heard));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Boss fight cues could not be shared with other players this session: " + ex.Message);
            }
        }

        /// <summary>Gives a boss copy its stage when it enters the world.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Awake")]
        static void Attach(Character __instance)
        {
            // Players never get a stage.
            if (__instance == null || __instance.IsPlayer())
            {
                return;
            }

            // A boss copy is recognised by the name the prefab was copied under:
            // anything else is not one.
            string name = __instance.gameObject.name;

            if (name == null || !name.StartsWith("MP_", StringComparison.Ordinal))
            {
                return;
            }

            BossProfile profile = BossProfiles.ForPrefab(Utils.GetPrefabName(__instance.gameObject));

            // A character with no matching profile is skipped, and one that already has a
            // BossStage does not get a second.
            if (profile == null || __instance.GetComponent<BossStage>() != null)
            {
                return;
            }

            __instance.gameObject.AddComponent<BossStage>().Profile = profile;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        static bool Guard(Character __instance)
        {
            // Fast path: while BossStage.Guarded is zero or less, every damage call goes ahead
            // without a component lookup.
            if (BossStage.Guarded <= 0 || __instance == null)
            {
                return true;
            }

            BossStage stage = __instance.GetComponent<BossStage>();

            // Returning false from a Harmony prefix skips RPC_Damage, so the hit is dropped
            // entirely while the stage is Invulnerable.
            return stage == null || !stage.Invulnerable;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "OnDeath")]
        static void Fell(Character __instance)
        {
            if (__instance == null || __instance.IsPlayer())
            {
                return;
            }

            // Only characters carrying a BossStage are reported; other deaths pass untouched.
            BossStage stage = __instance.GetComponent<BossStage>();

            if (stage != null)
            {
                stage.Died();
            }
        }

        /// <summary>Pulls the camera in for a strike that lands close to it.</summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        static void Shot(GameCamera __instance)
        {
            // Priority.Last makes this postfix run after other UpdateCamera postfixes, so the shot
            // set by BossCinema.Shot is what stays in place for that frame.
            BossCinema.Shot(__instance);
        }
    }
}
