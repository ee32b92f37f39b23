/*
 * Builds the extra attacks that legendary weapons carry and steers them at runtime through Harmony
 * patches. Arm runs once per item's shared data. It looks up or clones projectile, shockwave,
 * crescent and rainfall prefabs through Jotunn's PrefabManager, wires them into the item's attacks
 * or equip effect, and returns a text fragment naming each power that took hold. Bows with a beam
 * are registered in Drawn and Loosed, and CountTheDraw counts their successful primary draws to
 * swap the loaded projectile between bolt and beam. The Projectile and Aoe Setup patches recognise
 * prefabs by their name prefix, place them, fill in damage from the weapon and keep them off the
 * wielder, while Describe builds tooltip lines from the same settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Marking the class lets Harmony find the annotated patch methods further down.
    /// </summary>
    [HarmonyPatch]
    internal static class LegendPowers
    {
        /// <summary>
        /// Ours tests object names against this prefix, so every prefab built here counts as one of
        /// this class's own. Names taken from Donors or from the fallback in Borrowed start with it
        /// as well.
        /// </summary>
        private const string Prefix = "MP_Legend_";
        /// <summary>
        /// Suffixes added to a legend's prefab name to name the prefab each builder registers.
        /// StormTail names the held status effect instead.
        /// </summary>
        private const string BoltTail = "_Bolt";
        private const string WaveTail = "_Wave";
        private const string StormTail = "_Storm";

        /// <summary>
        /// Bolt tuning. Lift and Ahead move the launch point up from the owner's centre and then
        /// forward along the aim. Ray is the projectile's ray radius and Force its push. Raise is
        /// the skill gain per bolt, and Size and Light scale the cloned particles and lights.
        /// </summary>
        private const float BoltLift = 0.25f;
        private const float BoltAhead = 0.9f;
        private const float BoltRay = 0.38f;
        private const float BoltForce = 30f;
        private const float BoltRaise = 0.2f;
        private const float BoltSize = 3.4f;
        private const float BoltLight = 3.2f;
        /// <summary>
        /// Shockwave tuning. Arms is how many copies of the first look stand in a ring, at Reach
        /// times the radius from the centre and Lift above it. Force is the push, and Life is the
        /// Aoe's lifetime in seconds.
        /// </summary>
        private const float WaveForce = 80f;
        private const int WaveArms = 8;
        private const float WaveReach = 0.62f;
        private const float WaveLift = 0.35f;
        private const float WaveLife = 3f;
        private const float WaveLook = 0.5f;
        /// <summary>
        /// Beam and quiver tuning. Slow sets the minimum launch speed as a fraction of the full
        /// speed: a speed of 60 gives 33. Ray and Life are the ray radius and the lifetime in
        /// seconds.
        /// </summary>
        private const string QuiverTail = "_Shaft";
        private const string BeamTail = "_Beam";
        private const string RainTail = "_Rain";
        private const float BeamStamina = 26f;
        private const float QuiverRay = 0.3f;
        private const float QuiverLife = 6f;
        private const float QuiverSlow = 0.55f;
        /// <summary>
        /// Effect played where a bolt launches, together with the first sound from BoltSounds that
        /// the game has.
        /// </summary>
        private const string BoltFlash = "vfx_lightningstaff_fire";
        /// <summary>
        /// Storm tuning. The storm lands StormAhead metres along the eye's facing and drops Shafts
        /// times StormTimes shafts over a radius StormWide times wider. With 6 shafts and a 5 m
        /// radius, that is 24 shafts over 8 m.
        /// </summary>
        private const float StormAhead = 14f;
        private const int StormTimes = 4;
        private const float StormWide = 1.6f;

        /// <summary>
        /// Hit effects for quiver projectiles. They are also the fallback when a slash names no
        /// Boom effects. Missing names are dropped by Effects.
        /// </summary>
        private static readonly string[] QuiverHits = { "fx_lightningweapon_hit", "fx_chainlightning_hit" };
        /// <summary>
        /// Tried in order, and Flash keeps the first one that exists.
        /// </summary>
        private static readonly string[] BoltSounds = { "sfx_staff_lightning_fire", "sfx_StaffLightning_fire" };
        private static readonly string[] WaveHits = { "fx_lightningweapon_hit", "vfx_HitSparks" };
        /// <summary>
        /// Reads Projectile's private m_owner. Spare checks the accessor itself for null before
        /// calling it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Projectile, Character> BoltOwner = SafeAccess.FieldRef<Projectile, Character>("m_owner");

        /// <summary>
        /// When a legend has a Slot above zero, Borrowed names its prefab after the donor here plus
        /// the tail. The legend then reuses the prefab the donor built and never builds its own, so
        /// for "_Beam" it looks up "MP_Legend_SweatysTalon_Beam". Tails not listed fall back to
        /// UlfrinnsFang.
        /// </summary>
        private static readonly Dictionary<string, string> Donors = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "_Bolt", "MP_Legend_UlfrinnsFang" },
            { "_Wave", "MP_Legend_UlfrinnsFang" },
            { "_Shaft", "MP_Legend_SweatysTalon" },
            { "_Beam", "MP_Legend_SweatysTalon" },
            { "_Rain", "MP_Legend_SweatysTalon" },
            { "_Slash", "MP_Legend_NightgodsEdge" },
            { "_GreatSlash", "MP_Legend_NightgodsEdge" }
        };

        /// <summary>
        /// Drawn holds the bows whose beam was built, keyed by shared-data reference. Loosed counts
        /// their successful primary draws. Arm fills both, Forget clears both, and CountTheDraw,
        /// BeamNext and StormOf read them.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, Legend> Drawn = new Dictionary<ItemDrop.ItemData.SharedData, Legend>();
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, int> Loosed = new Dictionary<ItemDrop.ItemData.SharedData, int>();

        /// <summary>
        /// EnergyCore has channels above 1, which makes the crescent core render brighter than
        /// plain white would. NightSkin is the near-black outer layer.
        /// </summary>
        private static readonly Color EnergyCore = new Color(1.75f, 0.08f, 0.38f, 1f);
        private static readonly Color NightSkin = new Color(0.055f, 0.004f, 0.075f, 1f);
        /// <summary>
        /// Energy sets each of these colour properties only when the chosen shader has it. Energy
        /// tries the shaders in this order and takes the first one Shader.Find returns.
        /// </summary>
        private static readonly string[] Tints = { "_Color", "_TintColor", "_EmissionColor", "_AddColor" };
        private static readonly string[] Shaders = { "Particles/Standard Unlit", "Legacy Shaders/Particles/Alpha Blended Premultiply", "Sprites/Default", "Unlit/Color" };
        /// <summary>
        /// Keyed by status-effect name, so re-arming a legend refreshes its existing SE_Stats
        /// instead of creating another.
        /// </summary>
        private static readonly Dictionary<string, SE_Stats> Storms = new Dictionary<string, SE_Stats>(StringComparer.Ordinal);

        /// <summary>
        /// Both are built lazily on first use and then shared by every legend.
        /// </summary>
        private static EffectList _flash;
        private static Mesh _crescent;

        /// <summary>
        /// Each block runs only when the legend defines that power and its builder succeeds, and
        /// each appends a fragment beginning with ", ". Order matters: Rain reads
        /// legend.Quiver.Made, which the Quiver block sets, and the beam shares Quiver's builder.
        /// Failed powers leave the item's attacks untouched and add no text.
        /// </summary>
        internal static string Arm(ItemDrop.ItemData.SharedData shared, Legend legend)
        {
            StringBuilder text = new StringBuilder();
            if (legend.Bolt != null && shared.m_attack != null && Bolt(legend))
            {
                // The edits below go to a fresh copy rather than to the Attack instance the shared
                // data held before.
                shared.m_attack = shared.m_attack.Clone();
                shared.m_attack.m_spawnOnTrigger = legend.Bolt.Made;
                text.Append(", a bolt on every swing out to ");
                text.Append(Mathf.RoundToInt(legend.Bolt.Range).ToString(CultureInfo.InvariantCulture));
                text.Append(" m");
            }
            // Besides the spawned shockwave, the secondary attack takes the stamina cost set by
            // the wave.
            if (legend.Wave != null && shared.m_secondaryAttack != null && Wave(legend))
            {
                shared.m_secondaryAttack = shared.m_secondaryAttack.Clone();
                shared.m_secondaryAttack.m_spawnOnTrigger = legend.Wave.Made;
                shared.m_secondaryAttack.m_attackStamina = legend.Wave.Stamina;
                text.Append(", a shockwave of ");
                text.Append(Mathf.RoundToInt(legend.Wave.Radius).ToString(CultureInfo.InvariantCulture));
                text.Append(" m on the secondary attack");
            }
            if (legend.Quiver != null && shared.m_attack != null && Quiver(legend, legend.Quiver, QuiverTail))
            {
                // An empty ammo type lets the bow attack without drawing arrows, which matches the
                // text added below.
                shared.m_ammoType = "";
                shared.m_attack = shared.m_attack.Clone();
                shared.m_attack.m_attackProjectile = legend.Quiver.Made;
                shared.m_attack.m_projectileVel = legend.Quiver.Speed;
                // Speed 50 gives a minimum of 27.5, because QuiverSlow is 0.55.
                shared.m_attack.m_projectileVelMin = legend.Quiver.Speed * QuiverSlow;
                shared.m_attack.m_projectileAccuracy = 0f;
                shared.m_attack.m_projectileAccuracyMin = 0f;
                shared.m_attack.m_useCharacterFacingYAim = true;
                text.Append(", drawing no arrow and loosing its own bolt at ");
                text.Append(Mathf.RoundToInt(legend.Quiver.Speed).ToString(CultureInfo.InvariantCulture));
                text.Append(" m a second");
            }
            // Needs a quiver as well. Rain also refuses when the quiver prefab was never built.
            if (legend.Rain != null && legend.Quiver != null && Rain(legend))
            {
                text.Append(", and ");
                text.Append(legend.Rain.Shafts.ToString(CultureInfo.InvariantCulture));
                text.Append(" shafts out of the sky on ");
                text.Append(Mathf.RoundToInt(legend.Rain.Chance * 100f).ToString(CultureInfo.InvariantCulture));
                text.Append(" hits in a hundred");
            }
            // The form's own crescent is built under the "_GreatSlash" tail. Its result adds no
            // text.
            if (legend.Form != null && legend.Form.Slash != null)
            {
                Slash(legend, legend.Form.Slash, "_GreatSlash");
            }
            // The fragment names every 5th swing as a fixed "5", whatever the slash's own settings
            // are.
            if (legend.Slash != null && Slash(legend, legend.Slash, "_Slash"))
            {
                text.Append(", and every ");
                text.Append("5");
                text.Append("th swing throws a crescent");
            }
            if (legend.Form != null && LegendForms.Setup(legend, shared))
            {
                text.Append(", and it changes shape at a touch");
            }
            // Registering the shared data here is what lets CountTheDraw act on this bow. The draw
            // count restarts at zero on each arm.
            if (legend.Beam != null && shared.m_attack != null && Quiver(legend, legend.Beam, BeamTail))
            {
                Drawn[shared] = legend;
                Loosed[shared] = 0;
                text.Append(", and every ");
                text.Append(legend.BeamEvery.ToString(CultureInfo.InvariantCulture));
                text.Append("th draw looses a beam instead of the bolt");
            }
            if (legend.Throw != null && LegendThrow.Arm(shared, legend))
            {
                text.Append(", a throw that pierces out to ");
                text.Append(Mathf.RoundToInt(legend.Throw.Range).ToString(CultureInfo.InvariantCulture));
                text.Append(" m and flies back to the hand");
            }
            // Once built, the status effect becomes the item's equip effect, and its object name
            // appears in the text.
            if (legend.Passive != null && Passive(legend))
            {
                shared.m_equipStatusEffect = legend.Passive.Made;
                text.Append(", and ");
                text.Append(legend.Passive.Made.name);
                text.Append(" while held");
            }
            // Casts always add a fragment. Underscores in the trigger name are shown as spaces.
            foreach (LegendCast cast in legend.Casts)
            {
                text.Append(", ");
                text.Append(cast.Prefab);
                text.Append(" on ");
                text.Append(cast.Trigger.Replace('_', ' '));
            }
            if (legend.Bar != null)
            {
                text.Append(", a bar of ");
                text.Append(legend.Bar.Full.ToString(CultureInfo.InvariantCulture));
                text.Append(" filled by ");
                text.Append(legend.Bar.Fill);
            }
            // The energy fragment always comes last.
            text.Append(LegendEnergy.Arm(shared, legend));
            return text.ToString();
        }

        /// <summary>
        /// Removing the entry stops draw counting, beam swapping and StormOf for this shared data.
        /// A null argument does nothing.
        /// </summary>
        internal static void Forget(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null)
            {
                return;
            }
            Drawn.Remove(shared);
            Loosed.Remove(shared);
        }

        /// <summary>
        /// With no slot, the name is the legend's own prefab plus the tail, and the result is
        /// false, so the caller may create the prefab. With a slot, the donor's name is used and
        /// the result is true, so the caller only looks it up. That lookup fails unless the donor
        /// legend was armed first.
        /// </summary>
        private static bool Borrowed(Legend legend, string tail, out string name)
        {
            if (legend.Slot <= 0)
            {
                name = legend.Prefab + tail;
                return false;
            }
            name = (Donors.TryGetValue(tail, out string donor) ? donor : "MP_Legend_UlfrinnsFang") + tail;
            return true;
        }

        /// <summary>
        /// An already registered prefab is reused as is, so only the first arm clones and tunes it.
        /// The source must carry a Projectile. Damage is zeroed here because Launch sets it at fire
        /// time. The lifetime is range over speed: 30 m at 60 m/s gives 0.5 s.
        /// </summary>
        private static bool Bolt(Legend legend)
        {
            LegendBolt bolt = legend.Bolt;
            bool borrowed = Borrowed(legend, BoltTail, out string name);
            GameObject made = PrefabManager.Instance.GetPrefab(name);
            if (made == null && borrowed)
            {
                return false;
            }
            if (made == null)
            {
                GameObject source = PrefabManager.Instance.GetPrefab(bolt.Source);
                if (source == null || source.GetComponent<Projectile>() == null)
                {
                    Plugin.Log.LogWarning("Supporter legendaries: the game has no " + bolt.Source + " to make " + legend.Prefab + "'s bolt from, so it swings without one. Everything else is unaffected.");
                    return false;
                }
                made = PrefabManager.Instance.CreateClonedPrefab(name, source);
                if (made == null)
                {
                    return false;
                }
                Projectile projectile = made.GetComponent<Projectile>();
                projectile.m_damage = default(HitData.DamageTypes);
                projectile.m_aoe = bolt.Radius;
                projectile.m_aoeSkipWearNTear = true;
                projectile.m_hitMidFlight = false;
                projectile.m_gravity = 0f;
                projectile.m_drag = 0f;
                projectile.m_ttl = bolt.Range / bolt.Speed;
                projectile.m_rayRadius = BoltRay;
                projectile.m_hitOwner = false;
                projectile.m_hitFriendly = false;
                projectile.m_noDamageFriendly = true;
                projectile.m_dodgeable = true;
                projectile.m_blockable = true;
                projectile.m_attackForce = BoltForce;
                projectile.m_doOwnerRaytest = true;
                projectile.m_statusEffect = "";
                projectile.m_bounce = false;
                projectile.m_spawnOnHit = null;
                projectile.m_randomSpawnOnHit = new List<GameObject>();
                projectile.m_spawnOnTtl = false;
                projectile.m_respawnItemOnHit = false;
                projectile.m_stayAfterHitStatic = false;
                projectile.m_stayAfterHitDynamic = false;
                // Brighten works only on the newly cloned prefab, so reused prefabs are not scaled
                // a second time.
                Brighten(made);
                // Once registered, the next Bolt call finds this prefab through GetPrefab and
                // skips the cloning.
                PrefabManager.Instance.AddPrefab(new CustomPrefab(made, false));
            }
            bolt.Made = made;
            return true;
        }

        /// <summary>
        /// Multiplies every particle start size by 3.4, every light range by 3.2 and every light
        /// intensity by 1.4, inactive children included. A light with a 5 m range ends up reaching
        /// 16 m.
        /// </summary>
        private static void Brighten(GameObject made)
        {
            foreach (ParticleSystem particles in made.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = particles.main;
                main.startSizeMultiplier *= BoltSize;
            }
            foreach (Light light in made.GetComponentsInChildren<Light>(true))
            {
                light.range = light.range * BoltLight;
                light.intensity = light.intensity * 1.4f;
            }
        }

        /// <summary>
        /// Follows the same reuse-or-clone steps as Bolt, except that the source needs no
        /// component. An Aoe is added when the source lacks one. Turning off the attack settings
        /// makes the fields set here apply. Damage stays zero until Quake fills it from the weapon.
        /// </summary>
        private static bool Wave(Legend legend)
        {
            LegendWave wave = legend.Wave;
            bool borrowed = Borrowed(legend, WaveTail, out string name);
            GameObject made = PrefabManager.Instance.GetPrefab(name);
            if (made == null && borrowed)
            {
                return false;
            }
            if (made == null)
            {
                GameObject source = PrefabManager.Instance.GetPrefab(wave.Source);
                if (source == null)
                {
                    Plugin.Log.LogWarning("Supporter legendaries: the game has no " + wave.Source + " to make " + legend.Prefab + "'s shockwave from, so its secondary attack stays as the game made it. Everything else is unaffected.");
                    return false;
                }
                made = PrefabManager.Instance.CreateClonedPrefab(name, source);
                if (made == null)
                {
                    return false;
                }
                Aoe aoe = made.GetComponent<Aoe>() ?? made.AddComponent<Aoe>();
                aoe.m_name = name;
                aoe.m_useAttackSettings = false;
                aoe.m_damage = default(HitData.DamageTypes);
                aoe.m_damagePerLevel = default(HitData.DamageTypes);
                aoe.m_radius = wave.Radius;
                aoe.m_ttl = WaveLife;
                aoe.m_hitInterval = 0f;
                aoe.m_hitOwner = false;
                aoe.m_hitSame = false;
                aoe.m_hitFriendly = false;
                aoe.m_hitEnemy = true;
                aoe.m_hitCharacters = true;
                aoe.m_hitProps = false;
                aoe.m_hitTerrain = false;
                aoe.m_useTriggers = false;
                aoe.m_attackForce = WaveForce;
                aoe.m_dodgeable = true;
                aoe.m_blockable = true;
                aoe.m_canRaiseSkill = false;
                aoe.m_statusEffect = "";
                aoe.m_hitEffects = Effects(WaveHits);
                // The shockwave's look is built only on the freshly cloned prefab.
                Dress(made, wave);
                PrefabManager.Instance.AddPrefab(new CustomPrefab(made, false));
            }
            wave.Made = made;
            return true;
        }

        /// <summary>
        /// Puts WaveArms copies of the first look in an evenly spaced ring, each turned to face
        /// outward. Every later look gets one centred copy. All copies are lifted and scaled by
        /// Spread, and their particles are set to stop looping so they play once. A 6 m radius
        /// places the ring copies 3.72 m out, every 45 degrees.
        /// </summary>
        private static void Dress(GameObject made, LegendWave wave)
        {
            int pieces = 0;
            for (int look = 0; look < wave.Looks.Length; look++)
            {
                GameObject source = PrefabManager.Instance.GetPrefab(wave.Looks[look]);
                if (source == null)
                {
                    Plugin.Log.LogWarning("Supporter legendaries: the game has no " + wave.Looks[look] + " to build the shockwave's look from, so it goes without that piece. Everything else is unaffected.");
                    continue;
                }
                // Only index 0 gets the ring. With a single copy the angle works out to 0, so the
                // piece sits at the centre.
                int copies = look == 0 ? WaveArms : 1;
                for (int copy = 0; copy < copies; copy++)
                {
                    GameObject piece = Object.Instantiate(source, made.transform);
                    piece.name = wave.Looks[look] + "_" + copy.ToString();
                    float angle = 360f * copy / copies;
                    piece.transform.localRotation = Quaternion.Euler(0f, angle, 0f);
                    piece.transform.localPosition = copies == 1
                        ? Vector3.up * WaveLift
                        : Quaternion.Euler(0f, angle, 0f) * Vector3.forward * (wave.Radius * WaveReach) + Vector3.up * WaveLift;
                    piece.transform.localScale = Vector3.one * wave.Spread;
                    foreach (ParticleSystem particles in piece.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        ParticleSystem.MainModule main = particles.main;
                        main.loop = false;
                    }
                    pieces++;
                }
            }
            Plugin.Detail("Supporter legendaries: the shockwave wears " + pieces.ToString() + " piece(s) of its own.");
        }

        /// <summary>
        /// Takes the held weapon's current damage, or all zeros when there is no player or weapon.
        /// It is scaled by Rain.Spread only when that value is positive. Rainfall passes the result
        /// to the falling shafts.
        /// </summary>
        private static HitData.DamageTypes Bite(Player player, Legend legend)
        {
            ItemDrop.ItemData weapon = player == null ? null : player.GetCurrentWeapon();
            HitData.DamageTypes bite = weapon != null ? weapon.GetDamage() : default(HitData.DamageTypes);
            if (legend.Rain != null && legend.Rain.Spread > 0f)
            {
                bite.Modify(legend.Rain.Spread);
            }
            return bite;
        }

        /// <summary>
        /// Writes the beam or the regular bolt into the primary attack, with the same minimum-speed
        /// rule Arm uses. Because this runs on every counted draw, the draw after a beam puts the
        /// bolt back.
        /// </summary>
        private static void Load(ItemDrop.ItemData.SharedData shared, Legend legend, bool beam)
        {
            LegendQuiver quiver = beam ? legend.Beam : legend.Quiver;
            if (quiver == null || quiver.Made == null || shared.m_attack == null)
            {
                return;
            }
            shared.m_attack.m_attackProjectile = quiver.Made;
            shared.m_attack.m_projectileVel = quiver.Speed;
            shared.m_attack.m_projectileVelMin = quiver.Speed * QuiverSlow;
        }

        /// <summary>
        /// Only successful primary attacks by a weapon registered in Drawn are counted. With
        /// BeamEvery at 5, the count hits 4 on the fourth draw, 4 % 5 equals 4, and that draw
        /// qualifies, as do the ninth and fourteenth. Any BeamEvery below 2 is raised to 2. A
        /// qualifying draw becomes a beam only if LegendWaking.Opens allows it for role 3.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static void CountTheDraw(Humanoid __instance, bool __result, bool secondaryAttack)
        {
            if (!__result || secondaryAttack || Drawn.Count == 0 || __instance == null)
            {
                return;
            }
            ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
            ItemDrop.ItemData.SharedData shared = weapon?.m_shared;
            if (shared == null || !Drawn.TryGetValue(shared, out Legend legend))
            {
                return;
            }
            // Takes a snapshot of the weapon's damage, scaled by Rain.Spread, into a static field
            // that LegendRainfall reads. The value is refreshed on every counted draw.
            if (legend.Rain != null)
            {
                HitData.DamageTypes bite = weapon.GetDamage();
                if (legend.Rain.Spread > 0f)
                {
                    bite.Modify(legend.Rain.Spread);
                }
                LegendRainfall.Bite = bite;
            }
            Loosed.TryGetValue(shared, out int count);
            count++;
            Loosed[shared] = count;
            int every = Mathf.Max(2, legend.BeamEvery);
            bool beam = count % every == every - 1 && LegendWaking.Opens(weapon, 3);
            Load(shared, legend, beam);
            if (beam)
            {
                Player player = __instance as Player;
                if (player != null && player == Player.m_localPlayer)
                {
                    // A per-legend message key is used if English has it. Otherwise the generic
                    // beam-ready line is shown, and only the local player sees it.
                    string key = "legend_" + legend.Id + "_beam_ready";
                    player.Message(MessageHud.MessageType.TopLeft, Loc.T(Loc.Has("English", key) ? key : "legend_beam_ready"), 0, null, false);
                }
            }
        }

        /// <summary>
        /// Applies the same remainder test CountTheDraw uses right after counting, but to the
        /// stored count without adding one. The Opens gate is checked only when the local player
        /// currently holds this exact shared data.
        /// </summary>
        internal static bool BeamNext(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null || !Drawn.TryGetValue(shared, out Legend legend) || legend == null || legend.Beam == null)
            {
                return false;
            }
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData weapon = player != null ? player.GetCurrentWeapon() : null;
            if (weapon != null && weapon.m_shared == shared && !LegendWaking.Opens(weapon, 3))
            {
                return false;
            }
            Loosed.TryGetValue(shared, out int count);
            int every = Mathf.Max(2, legend.BeamEvery);
            return count % every == every - 1;
        }

        /// <summary>
        /// Returns a legend only for shared data registered in Drawn, which means its beam was
        /// built. Anything else gives null.
        /// </summary>
        internal static Legend StormOf(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null || Drawn.Count == 0)
            {
                return null;
            }
            if (!Drawn.TryGetValue(shared, out Legend legend))
            {
                return null;
            }
            return legend;
        }

        /// <summary>
        /// The target point is StormAhead metres along the eye's facing from the player's feet.
        /// When a ZoneSystem exists, the point is raised to ground height if it sits below the
        /// ground. Shaft count and spread come from the Rain settings through the storm
        /// multipliers.
        /// </summary>
        internal static bool CallTheStorm(Player player, Legend legend)
        {
            if (player == null || legend == null || legend.Rain == null || legend.Rain.Made == null)
            {
                return false;
            }
            Transform eye = player.m_eye != null ? player.m_eye : player.transform;
            Vector3 at = player.transform.position + eye.forward * StormAhead;
            if (ZoneSystem.instance != null)
            {
                at.y = Mathf.Max(at.y, ZoneSystem.instance.GetGroundHeight(at));
            }
            int many = legend.Rain.Shafts * StormTimes;
            if (!Rainfall(player, legend, at, many, legend.Rain.Radius * StormWide))
            {
                return false;
            }
            Plugin.Detail("Supporter legendaries: " + legend.Prefab + " called the storm at " + at.ToString("F0") + ", " + many.ToString() + " shaft(s) over " + Mathf.RoundToInt(legend.Rain.Radius * StormWide).ToString() + " m.");
            return true;
        }

        /// <summary>
        /// The rainfall template is stored inactive, so the clone starts inactive. That lets Call
        /// configure it before it is switched on. The ZNetView force-disable flag is set around the
        /// clone so it registers no network object. The finally block restores the earlier value on
        /// every return path.
        /// </summary>
        internal static bool Rainfall(Player player, Legend legend, Vector3 at, int many, float wide)
        {
            if (legend == null || legend.Rain == null || legend.Rain.Made == null)
            {
                return false;
            }
            bool wasDisabled = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try
            {
                GameObject fall = Object.Instantiate(legend.Rain.Made, at, Quaternion.identity);
                if (fall == null)
                {
                    return false;
                }
                LegendRainfall rainfall = fall.GetComponent<LegendRainfall>();
                if (rainfall == null)
                {
                    // A clone without the component is destroyed at once so it does not linger
                    // inactive.
                    Object.Destroy(fall);
                    Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab + " called the storm but the rainfall carried no LegendRainfall, so nothing fell.");
                    return false;
                }
                ItemDrop.ItemData weapon = player == null ? null : player.GetCurrentWeapon();
                rainfall.Call(many, wide, player, Bite(player, legend), LegendGrowth.Loud(weapon));
                if (!fall.activeSelf)
                {
                    fall.SetActive(true);
                }
                return true;
            }
            finally
            {
                ZNetView.m_forceDisableInit = wasDisabled;
            }
        }

        /// <summary>
        /// Produces a log line about a prefab's look. For each renderer it lists the type, name,
        /// mesh if any and world scale, then gives the number of particle systems. With no
        /// renderers it reads "no renderer". A null object gives "nothing".
        /// </summary>
        private static string Describe(GameObject thing)
        {
            if (thing == null)
            {
                return "nothing";
            }
            StringBuilder text = new StringBuilder();
            Renderer[] renderers = thing.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (text.Length > 0)
                {
                    text.Append(", ");
                }
                text.Append(renderers[i].GetType().Name).Append(' ').Append(renderers[i].name);
                MeshFilter filter = renderers[i].GetComponent<MeshFilter>();
                if (filter != null && filter.sharedMesh != null)
                {
                    text.Append(" mesh ").Append(filter.sharedMesh.name);
                }
                text.Append(" scale ").Append(renderers[i].transform.lossyScale.ToString("F2"));
            }
            int particles = thing.GetComponentsInChildren<ParticleSystem>(true).Length;
            if (text.Length == 0)
            {
                text.Append("no renderer");
            }
            text.Append("; ").Append(particles).Append(" particle system(s)");
            return text.ToString();
        }

        /// <summary>
        /// Builds both the bow's own bolt and its beam, told apart by the tail. Unlike Bolt, it may
        /// hit mid-flight, falls by Drop, lives six seconds and uses fixed hit effects. Trail
        /// prefabs are attached at the projectile's origin, missing ones are skipped with a
        /// warning, and the count is logged.
        /// </summary>
        private static bool Quiver(Legend legend, LegendQuiver quiver, string tail)
        {
            bool borrowed = Borrowed(legend, tail, out string name);
            GameObject made = PrefabManager.Instance.GetPrefab(name);
            if (made == null && borrowed)
            {
                return false;
            }
            if (made == null)
            {
                GameObject source = PrefabManager.Instance.GetPrefab(quiver.Source);
                if (source == null || source.GetComponent<Projectile>() == null)
                {
                    Plugin.Log.LogWarning("Supporter legendaries: the game has no " + quiver.Source + " to make " + legend.Prefab + "'s bolt from, so it still wants arrows. Everything else is unaffected.");
                    return false;
                }
                made = PrefabManager.Instance.CreateClonedPrefab(name, source);
                if (made == null)
                {
                    return false;
                }
                Projectile projectile = made.GetComponent<Projectile>();
                projectile.m_damage = default(HitData.DamageTypes);
                projectile.m_aoe = quiver.Radius;
                projectile.m_aoeSkipWearNTear = true;
                projectile.m_hitMidFlight = true;
                projectile.m_gravity = quiver.Drop;
                projectile.m_drag = 0f;
                projectile.m_rayRadius = QuiverRay;
                projectile.m_hitOwner = false;
                projectile.m_ttl = QuiverLife;
                projectile.m_canHitWater = false;
                projectile.m_respawnItemOnHit = false;
                projectile.m_spawnOnHit = null;
                projectile.m_hitEffects = Effects(QuiverHits);
                int pieces = 0;
                for (int i = 0; i < quiver.Trails.Length; i++)
                {
                    GameObject trail = PrefabManager.Instance.GetPrefab(quiver.Trails[i]);
                    if (trail == null)
                    {
                        Plugin.Log.LogWarning("Supporter legendaries: the game has no " + quiver.Trails[i] + " to hang on " + legend.Prefab + "'s bolt, so it flies without that piece.");
                    }
                    else
                    {
                        GameObject piece = Object.Instantiate(trail, made.transform);
                        piece.name = quiver.Trails[i] + "_trail";
                        piece.transform.localPosition = Vector3.zero;
                        piece.transform.localRotation = Quaternion.identity;
                        pieces++;
                    }
                }
                Stain(made, quiver);
                // When Long is positive, the first mesh renderer is stretched to Thin by Thin by
                // Long and moved back by half its length. With Long at 4, its pivot sits 2 m
                // behind the projectile's origin.
                if (quiver.Long > 0f)
                {
                    MeshRenderer body = made.GetComponentInChildren<MeshRenderer>(true);
                    if (body != null)
                    {
                        body.transform.localScale = new Vector3(quiver.Thin, quiver.Thin, quiver.Long);
                        body.transform.localPosition = new Vector3(0f, 0f, -quiver.Long * 0.5f);
                        body.transform.localRotation = Quaternion.identity;
                    }
                    else
                    {
                        Plugin.Log.LogWarning("Supporter legendaries: " + name + " has no mesh to draw out into a beam, so it flies as its source shape.");
                    }
                }
                PrefabManager.Instance.AddPrefab(new CustomPrefab(made, false));
                Plugin.Detail("Supporter legendaries: " + name + " flies with " + pieces.ToString() + " piece(s) of its own.");
                Plugin.Detail("Supporter legendaries: " + name + " is built on " + quiver.Source + ", which looks like " + Describe(source) + ".");
            }
            quiver.Made = made;
            return true;
        }

        /// <summary>
        /// Does nothing when Tint has zero alpha. Otherwise it paints the whole prefab. Only a Body
        /// colour with alpha above zero goes on to dye the materials of mesh and skinned-mesh
        /// renderers, counting each non-null material.
        /// </summary>
        private static void Stain(GameObject made, LegendQuiver quiver)
        {
            if (made == null || quiver.Tint.a <= 0f)
            {
                return;
            }
            LegendKit.Paint(made, quiver.Tint, quiver.Glow, 0f);
            if (quiver.Body.a <= 0f)
            {
                return;
            }
            int dyed = 0;
            foreach (Renderer renderer in made.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                {
                    foreach (Material material in renderer.sharedMaterials)
                    {
                        if (material != null)
                        {
                            LegendKit.Tint(material, quiver.Body, 1f);
                            dyed++;
                        }
                    }
                }
            }
            Plugin.Detail("Supporter legendaries: " + made.name + " is stained, " + dyed.ToString() + " solid material(s) dyed to its body colour.");
        }

        /// <summary>
        /// Falls back to "Standard" only when none of the listed particle or unlit shaders is
        /// found. A render queue of 3100 places the material inside Unity's transparent range,
        /// which starts at 3000.
        /// </summary>
        private static Material Energy(Color tone, out string used)
        {
            Shader shader = null;
            used = "nothing";
            for (int i = 0; i < Shaders.Length && shader == null; i++)
            {
                shader = Shader.Find(Shaders[i]);
                if (shader != null)
                {
                    used = Shaders[i];
                }
            }
            if (shader == null)
            {
                shader = Shader.Find("Standard");
                used = "Standard";
            }
            Material material = new Material(shader);
            material.name = "MP_LegendEnergy";
            for (int i = 0; i < Tints.Length; i++)
            {
                if (material.HasProperty(Tints[i]))
                {
                    material.SetColor(Tints[i], tone);
                }
            }
            material.EnableKeyword("_EMISSION");
            material.renderQueue = 3100;
            return material;
        }

        /// <summary>
        /// Adds a child carrying the shared crescent mesh. The 90-degree turn about X moves the
        /// arc's centre from local up to local forward, so the crescent flies bulge-first and flat.
        /// With grow set to 1.3, the scale is 2.21 on each axis.
        /// </summary>
        private static void Cut(Transform under, string called, float grow, Material skin)
        {
            GameObject cut = new GameObject(called);
            cut.transform.SetParent(under, false);
            cut.transform.localPosition = Vector3.zero;
            cut.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            cut.transform.localScale = new Vector3(1.7f * grow, 1.7f * grow, 1.7f * grow);
            cut.AddComponent<MeshFilter>().sharedMesh = Crescent();
            MeshRenderer renderer = cut.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = skin;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        /// <summary>
        /// Builds 27 outer and inner vertex pairs along an arc spanning plus or minus 1.175
        /// radians. Outer points lie at radius 1. The inner radius falls from about 0.96 near the
        /// tips to 0.66 at the middle, so the band is thickest in the centre. UV x runs along the
        /// arc and y runs from inner to outer.
        /// </summary>
        private static Mesh Crescent()
        {
            if (_crescent != null)
            {
                return _crescent;
            }
            Vector3[] vertices = new Vector3[54];
            Vector2[] uv = new Vector2[vertices.Length];
            for (int i = 0; i <= 26; i++)
            {
                float along = i / 26f;
                float angle = (along - 0.5f) * 2.35f;
                float swell = Mathf.Sin(Mathf.PI * Mathf.Clamp01(0.04f + along * 0.92f));
                float inner = 0.66f + 0.33999997f * (1f - swell);
                vertices[i * 2] = new Vector3(Mathf.Sin(angle) * 1f, Mathf.Cos(angle) * 1f, 0f);
                vertices[i * 2 + 1] = new Vector3(Mathf.Sin(angle) * inner, Mathf.Cos(angle) * inner, 0f);
                uv[i * 2] = new Vector2(along, 1f);
                uv[i * 2 + 1] = new Vector2(along, 0f);
            }
            // There are 26 segments, each giving two triangles in both windings, for 26 times 4
            // times 3, or 312 indices. That makes the flat crescent visible from either side.
            int[] triangles = new int[312];
            int next = 0;
            for (int i = 0; i < 26; i++)
            {
                int outerHere = i * 2;
                int innerHere = i * 2 + 1;
                int outerThere = (i + 1) * 2;
                int innerThere = (i + 1) * 2 + 1;
                triangles[next++] = outerHere;
                triangles[next++] = outerThere;
                triangles[next++] = innerHere;
                triangles[next++] = innerHere;
                triangles[next++] = outerThere;
                triangles[next++] = innerThere;
                triangles[next++] = outerHere;
                triangles[next++] = innerHere;
                triangles[next++] = outerThere;
                triangles[next++] = innerHere;
                triangles[next++] = innerThere;
                triangles[next++] = outerThere;
            }
            Mesh mesh = new Mesh { name = "MP_LegendCrescent", vertices = vertices, uv = uv, triangles = triangles };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            _crescent = mesh;
            return mesh;
        }

        /// <summary>
        /// Follows Bolt's reuse-or-clone steps for a crescent projectile. Unlike the bolt and
        /// quiver, its blast is not told to skip building pieces. LegendReach carries the slash's
        /// arm, blast radius and odds. The source's renderers and particles are removed right away,
        /// so the crescent is drawn only by the two Cut layers, the trails and an added light.
        /// </summary>
        internal static bool Slash(Legend legend, LegendSlash slash, string tail)
        {
            bool borrowed = Borrowed(legend, tail, out string name);
            GameObject made = PrefabManager.Instance.GetPrefab(name);
            if (made == null && borrowed)
            {
                return false;
            }
            if (made == null)
            {
                GameObject source = PrefabManager.Instance.GetPrefab(slash.Source);
                if (source == null || source.GetComponent<Projectile>() == null)
                {
                    Plugin.Log.LogWarning("Supporter legendaries: the game has no " + slash.Source + " to cut " + legend.Prefab + "'s crescent from, so it throws nothing.");
                    return false;
                }
                made = PrefabManager.Instance.CreateClonedPrefab(name, source);
                if (made == null)
                {
                    return false;
                }
                Projectile projectile = made.GetComponent<Projectile>();
                projectile.m_damage = default(HitData.DamageTypes);
                projectile.m_aoe = slash.Radius;
                projectile.m_aoeSkipWearNTear = false;
                projectile.m_hitMidFlight = true;
                projectile.m_gravity = 0f;
                projectile.m_drag = 0f;
                projectile.m_rayRadius = 0.35f;
                LegendReach reach = made.AddComponent<LegendReach>();
                reach.Arm = slash.Arm;
                reach.Blast = slash.Radius;
                reach.Chance = slash.Odds;
                projectile.m_hitOwner = false;
                projectile.m_ttl = slash.Life;
                projectile.m_canHitWater = false;
                projectile.m_respawnItemOnHit = false;
                projectile.m_spawnOnHit = null;
                projectile.m_hitEffects = Effects(slash.Boom.Length != 0 ? slash.Boom : QuiverHits);
                projectile.m_hitWaterEffects = new EffectList();
                projectile.m_spawnOnHitEffects = new EffectList();
                // Without Fracture, all spawn-on-hit output is cleared. With it, the source's
                // random spawn list is kept and the spawn chance is forced to 1.
                if (!slash.Fracture)
                {
                    projectile.m_spawnOnHit = null;
                    projectile.m_spawnItem = null;
                    projectile.m_randomSpawnOnHit.Clear();
                }
                else
                {
                    projectile.m_spawnItem = null;
                    projectile.m_spawnOnHitChance = 1f;
                }
                foreach (Renderer renderer in made.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer != null)
                    {
                        // DestroyImmediate removes these objects at once, so the particle search
                        // below and the later layout work on the stripped prefab.
                        Object.DestroyImmediate(renderer.gameObject);
                    }
                }
                foreach (ParticleSystem particles in made.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (particles != null)
                    {
                        Object.DestroyImmediate(particles.gameObject);
                    }
                }
                Material core = Energy(EnergyCore, out string coreShader);
                Material night = Energy(NightSkin, out string nightShader);
                Cut(made.transform, "MP_CrescentNight", 1.3f, night);
                Cut(made.transform, "MP_CrescentCore", 1f, core);
                Plugin.Detail("Supporter legendaries: " + name + " is drawn on " + coreShader + " and " + nightShader + ".");
                int pieces = 0;
                for (int i = 0; i < slash.Trails.Length; i++)
                {
                    GameObject trail = PrefabManager.Instance.GetPrefab(slash.Trails[i]);
                    if (trail == null)
                    {
                        Plugin.Log.LogWarning("Supporter legendaries: the game has no " + slash.Trails[i] + " to hang on " + legend.Prefab + "'s crescent, so it flies without that piece.");
                    }
                    else
                    {
                        GameObject piece = Object.Instantiate(trail, made.transform);
                        piece.name = slash.Trails[i] + "_trail";
                        piece.transform.localPosition = Vector3.zero;
                        piece.transform.localRotation = Quaternion.identity;
                        piece.transform.localScale = new Vector3(2.2f, 2.2f, 1.2f);
                        pieces++;
                    }
                }
                Light light = made.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(0.88f, 0.05f, 0.42f);
                // Light grows with the blast radius: a 4 m radius gives 8.8 m of range and an
                // intensity of 3.0.
                light.range = slash.Radius * 2.2f;
                light.intensity = 1.8f + slash.Radius * 0.3f;
                light.shadows = LightShadows.None;
                PrefabManager.Instance.AddPrefab(new CustomPrefab(made, false));
                Plugin.Detail("Supporter legendaries: " + name + " is cut from " + slash.Source + " with " + pieces.ToString() + " piece(s) of its own.");
            }
            slash.Made = made;
            return true;
        }

        /// <summary>
        /// The rainfall prefab is an empty, inactive object with a non-persistent ZNetView and a
        /// LegendRainfall. DontDestroyOnLoad keeps the template alive across scene loads. The shaft
        /// settings go into LegendRainfall's static fields, so each Rain call overwrites them. The
        /// quiver projectile's spawn-on-hit is cleared.
        /// </summary>
        private static bool Rain(Legend legend)
        {
            LegendRain rain = legend.Rain;
            if (legend.Quiver.Made == null)
            {
                return false;
            }
            bool borrowed = Borrowed(legend, RainTail, out string name);
            GameObject made = PrefabManager.Instance.GetPrefab(name);
            if (made == null && borrowed)
            {
                return false;
            }
            if (made == null)
            {
                made = new GameObject(name);
                made.SetActive(false);
                Object.DontDestroyOnLoad(made);
                made.AddComponent<ZNetView>().m_persistent = false;
                made.AddComponent<LegendRainfall>();
                PrefabManager.Instance.AddPrefab(new CustomPrefab(made, false));
            }
            LegendRainfall.Shaft = legend.Quiver.Made;
            LegendRainfall.Chance = rain.Chance;
            LegendRainfall.Shafts = rain.Shafts;
            LegendRainfall.Radius = rain.Radius;
            LegendRainfall.Height = rain.Height;
            rain.Made = made;
            Projectile projectile = legend.Quiver.Made.GetComponent<Projectile>();
            if (projectile != null)
            {
                projectile.m_spawnOnHit = null;
            }
            return true;
        }

        /// <summary>
        /// Returns at once if the effect was already built. A cached SE_Stats has its name,
        /// tooltip, icon, speed and single damage modifier refreshed and is reused without being
        /// registered again. A new one is cached, added to ObjectDB's list when that list exists
        /// and lacks it, and registered with Jotunn.
        /// </summary>
        private static bool Passive(Legend legend)
        {
            LegendPassive passive = legend.Passive;
            if (passive.Made != null)
            {
                return true;
            }
            string name = legend.Prefab + StormTail;
            bool known = Storms.TryGetValue(name, out SE_Stats stats) && stats != null;
            if (!known)
            {
                stats = ScriptableObject.CreateInstance<SE_Stats>();
                stats.name = name;
            }
            stats.m_name = Loc.Token("legend_" + legend.Id + "_se_name");
            stats.m_tooltip = Loc.Token("legend_" + legend.Id + "_se_tooltip");
            stats.m_icon = SupporterLegendaries.SpriteOf(legend.IconBundle, passive.Icon);
            stats.m_speedModifier = passive.Speed;
            stats.m_mods = new List<HitData.DamageModPair>
            {
                new HitData.DamageModPair { m_type = passive.Resist, m_modifier = passive.Modifier }
            };
            if (known)
            {
                passive.Made = stats;
                return true;
            }
            // The effect is cached before Jotunn registration, so when registration fails a later
            // call finds it here and takes the known path.
            Storms[name] = stats;
            if (ObjectDB.instance != null && ObjectDB.instance.m_StatusEffects != null && !ObjectDB.instance.m_StatusEffects.Contains(stats))
            {
                ObjectDB.instance.m_StatusEffects.Add(stats);
            }
            if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(stats, false)))
            {
                Plugin.Log.LogWarning("Supporter legendaries: " + stats.name + " could not be added, so " + legend.Prefab + " gives nothing while held. It still strikes the same.");
                return false;
            }
            passive.Made = stats;
            return true;
        }

        /// <summary>
        /// Turns prefab names into an effect list, dropping names the game lacks. Variant -1 makes
        /// each entry play whatever variant is requested. If no names resolve, the list is empty.
        /// </summary>
        private static EffectList Effects(string[] names)
        {
            List<EffectList.EffectData> effects = new List<EffectList.EffectData>();
            foreach (string name in names)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(name);
                if (prefab != null)
                {
                    effects.Add(new EffectList.EffectData { m_prefab = prefab, m_enabled = true, m_variant = -1 });
                }
            }
            return new EffectList { m_effectPrefabs = effects.ToArray() };
        }

        /// <summary>
        /// Built once. It holds the flash and, when one exists, the first sound found.
        /// </summary>
        private static EffectList Flash()
        {
            if (_flash == null)
            {
                GameObject sound = null;
                foreach (string name in BoltSounds)
                {
                    sound = PrefabManager.Instance.GetPrefab(name);
                    if (sound != null)
                    {
                        break;
                    }
                }
                _flash = Effects(sound != null ? new[] { BoltFlash, sound.name } : new[] { BoltFlash });
            }
            return _flash;
        }

        /// <summary>
        /// Adds the eight combat damage types of the item's current damage. For example, 40 slash
        /// plus 20 lightning gives 60.
        /// </summary>
        private static float Total(ItemDrop.ItemData item)
        {
            HitData.DamageTypes damage = item.GetDamage();
            return damage.m_blunt + damage.m_slash + damage.m_pierce + damage.m_fire + damage.m_frost + damage.m_lightning + damage.m_poison + damage.m_spirit;
        }

        /// <summary>
        /// Puts the whole share into one element, scaled by the owner's random skill factor for the
        /// weapon's skill. Elements other than fire, frost, poison and spirit become lightning. A
        /// total of 100 with share 0.4 and factor 0.9 gives 36.
        /// </summary>
        private static HitData.DamageTypes Share(Character owner, ItemDrop.ItemData item, HitData.DamageType element, float share)
        {
            float amount = Total(item) * share * owner.GetRandomSkillFactor(item.m_shared.m_skillType);
            HitData.DamageTypes damage = default(HitData.DamageTypes);
            switch (element)
            {
                case HitData.DamageType.Fire:
                    damage.m_fire = amount;
                    break;
                case HitData.DamageType.Frost:
                    damage.m_frost = amount;
                    break;
                case HitData.DamageType.Poison:
                    damage.m_poison = amount;
                    break;
                case HitData.DamageType.Spirit:
                    damage.m_spirit = amount;
                    break;
                default:
                    damage.m_lightning = amount;
                    break;
            }
            return damage;
        }

        /// <summary>
        /// The owner, players and tamed creatures are never targets. With no owner, any other
        /// character counts. Otherwise a target counts when BaseAI says the two are enemies, or
        /// when the target's AI can be aggravated and the owner is a player.
        /// </summary>
        internal static bool Foe(Character owner, Character target)
        {
            if (target == null || target == owner || target.IsPlayer() || target.IsTamed())
            {
                return false;
            }
            if (owner == null)
            {
                return true;
            }
            if (BaseAI.IsEnemy(owner, target))
            {
                return true;
            }
            BaseAI ai = target.GetBaseAI();
            return ai != null && ai.IsAggravatable() && owner.IsPlayer();
        }

        internal static string Describe(ItemDrop.ItemData item, Legend legend)
        {
            return Describe(item, legend, out int _);
        }

        /// <summary>
        /// Numbers come from the item's total damage times each power's share. Each line passes
        /// through LegendWaking.Mark with a role number: 1 for the bolt, and 5 for the wave when
        /// the legend has a form, otherwise 2. Library lines that are gated go first, and gates
        /// receives their count.
        /// </summary>
        internal static string Describe(ItemDrop.ItemData item, Legend legend, out int gates)
        {
            gates = 0;
            if (item == null || item.m_shared == null)
            {
                return string.Empty;
            }
            float total = Total(item);
            StringBuilder text = new StringBuilder();
            if (legend.Bolt != null && legend.Bolt.Made != null)
            {
                text.Append(LegendWaking.Mark(Loc.T("legend_power_bolt", Mathf.RoundToInt(total * legend.Bolt.Share), Element(legend.Bolt.Element), Mathf.RoundToInt(legend.Bolt.Range)), item, 1));
            }
            if (legend.Wave != null && legend.Wave.Made != null)
            {
                if (text.Length > 0)
                {
                    text.Append('\n');
                }
                text.Append(LegendWaking.Mark(Loc.T(LegendCharge.Key(legend, "_power_wave", "legend_power_wave"), Mathf.RoundToInt(total * legend.Wave.Share), Element(legend.Wave.Element), Mathf.RoundToInt(legend.Wave.Radius)), item, legend.Form != null ? 5 : 2));
            }
            if (legend.Form != null)
            {
                if (text.Length > 0)
                {
                    text.Append('\n');
                }
                text.Append(Loc.T("legend_power_form"));
            }
            LegendThrow.Describe(item, legend, text, total);
            if (legend.Quiver == null && LegendEnergy.IsBow(item.m_shared) && string.IsNullOrEmpty(item.m_shared.m_ammoType))
            {
                if (text.Length > 0)
                {
                    text.Append('\n');
                }
                text.Append(Loc.T("legend_power_energy_arrows"));
            }
            foreach (LegendCast cast in legend.Casts)
            {
                if (!string.IsNullOrEmpty(cast.TextKey))
                {
                    if (text.Length > 0)
                    {
                        text.Append('\n');
                    }
                    float might = LegendCasts.Might(item);
                    // A cast with a positive Flat shows that value. Otherwise it shows the item's
                    // might times the cast's damage.
                    text.Append(LegendWaking.Mark(Loc.T(cast.TextKey, Mathf.RoundToInt(cast.Flat > 0f ? cast.Flat : might * cast.Damage), Mathf.RoundToInt(cast.Radius), cast.Count, legend.Bar != null ? legend.Bar.Full : 0), item, LegendWaking.RoleOfCast(cast.Trigger)));
                }
            }
            string library = LegendLibrary.Describe(item, legend, out string gated);
            if (library.Length > 0)
            {
                if (text.Length > 0)
                {
                    text.Append('\n');
                }
                text.Append(library);
            }
            if (gated.Length == 0)
            {
                return text.ToString();
            }
            gates = Counted(gated);
            if (text.Length <= 0)
            {
                return gated;
            }
            return gated + "\n" + text.ToString();
        }

        /// <summary>
        /// Counts the non-empty lines, so "a\n\nb" gives 2.
        /// </summary>
        private static int Counted(string block)
        {
            int count = 0;
            foreach (string line in block.Split('\n'))
            {
                if (line.Length > 0)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Shows the game's localized name for the element, lowercased, such as "$inventory_fire".
        /// Before Localization exists, it shows the enum name instead.
        /// </summary>
        private static string Element(HitData.DamageType element)
        {
            string key = "$inventory_" + element.ToString().ToLowerInvariant();
            return (Localization.instance != null ? Localization.instance.Localize(key) : element.ToString()).ToLowerInvariant();
        }

        private static bool Ours(Component what)
        {
            return what != null && LegendFx.NameOf(what.gameObject).StartsWith(Prefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Only the owner of a valid network object writes the new position to its ZDO, so the
        /// networked record follows the transform moved during Setup.
        /// </summary>
        private static void Settle(Component what, Vector3 where)
        {
            ZNetView view = what.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.IsOwner())
            {
                view.GetZDO().SetPosition(where);
            }
        }

        /// <summary>
        /// Applies only when a player wields the weapon. The object must then be one of this
        /// class's prefabs, or the item must be a legend.
        /// </summary>
        internal static bool Wielded(Component what, Character owner, ItemDrop.ItemData item)
        {
            if (what == null || !(owner is Player))
            {
                return false;
            }
            return Ours(what) || (item != null && SupporterLegendaries.Of(item) != null);
        }

        /// <summary>
        /// Running last among postfixes means the owner exclusion holds over anything Setup or
        /// earlier postfixes set.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(Projectile), "Setup")]
        private static void SpareTheHand(Projectile __instance, Character owner, ItemDrop.ItemData item)
        {
            if (Wielded(__instance, owner, item))
            {
                __instance.m_hitOwner = false;
            }
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(Aoe), "Setup")]
        private static void SpareTheHolder(Aoe __instance, Character owner, ItemDrop.ItemData item)
        {
            if (Wielded(__instance, owner, item))
            {
                __instance.m_hitOwner = false;
            }
        }

        /// <summary>
        /// The prefix runs before Setup and replaces the velocity argument, so Setup launches along
        /// the new aim. It acts only on this class's projectiles fired from a legend whose bolt was
        /// built. An aim shorter than 0.1 falls back to the owner's facing. Lifetime, blast and
        /// damage are set from the bolt each launch.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Projectile), "Setup")]
        private static void Launch(Projectile __instance, Character owner, ref Vector3 velocity, ItemDrop.ItemData item)
        {
            if (owner == null || item == null || !Ours(__instance))
            {
                return;
            }
            LegendBolt bolt = SupporterLegendaries.Of(item)?.Bolt;
            if (bolt == null || bolt.Made == null)
            {
                return;
            }
            Vector3 from = owner.GetCenterPoint() + Vector3.up * BoltLift;
            Humanoid humanoid = owner as Humanoid;
            Vector3 aim = humanoid != null ? humanoid.GetAimDir(from) : owner.transform.forward;
            if (aim.sqrMagnitude < 0.01f)
            {
                aim = owner.transform.forward;
            }
            aim.Normalize();
            Vector3 start = from + aim * BoltAhead;
            Quaternion facing = Quaternion.LookRotation(aim);
            __instance.transform.SetPositionAndRotation(start, facing);
            Settle(__instance, start);
            velocity = aim * bolt.Speed;
            __instance.m_ttl = bolt.Range / bolt.Speed;
            __instance.m_aoe = bolt.Radius;
            __instance.m_damage = Share(owner, item, bolt.Element, bolt.Share);
            __instance.m_skill = item.m_shared.m_skillType;
            __instance.m_raiseSkillAmount = BoltRaise;
            // The launch flash plays only when LegendFx allows effects.
            if (LegendFx.Allow())
            {
                LegendSound.Tune(Flash().Create(start, facing, null, 1f, -1, default(ZDOID)));
            }
        }

        /// <summary>
        /// Only narrows an approval already given, and only for characters hit by this class's
        /// projectiles. Other destructibles keep the game's answer.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Projectile), "IsValidTarget")]
        private static void Spare(Projectile __instance, IDestructible destr, ref bool __result)
        {
            if (!__result || !(destr is Character target) || !Ours(__instance))
            {
                return;
            }
            __result = Foe(BoltOwner != null ? BoltOwner(__instance) : null, target);
        }

        /// <summary>
        /// Centres this class's shockwaves on the owner's feet and fills in damage from the weapon.
        /// The radius is scaled by the item's reach: 6 m at a reach of 1.5 becomes 9 m. The visual
        /// scale is multiplied by the item's loudness and a factor LegendFx gives between 0.5 and
        /// 1.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Aoe), "Setup")]
        private static void Quake(Aoe __instance, Character owner, ItemDrop.ItemData item)
        {
            if (owner == null || item == null || !Ours(__instance))
            {
                return;
            }
            LegendWave wave = SupporterLegendaries.Of(item)?.Wave;
            if (wave == null || wave.Made == null)
            {
                return;
            }
            Vector3 at = owner.transform.position;
            __instance.transform.position = at;
            Settle(__instance, at);
            __instance.m_damage = Share(owner, item, wave.Element, wave.Share);
            float reach = LegendGrowth.Reach(item);
            __instance.m_radius = wave.Radius * reach;
            __instance.transform.localScale = __instance.transform.localScale * LegendGrowth.Loud(item) * LegendFx.Big(0.5f, 1f);
            LegendFx.Dim(__instance.gameObject);
        }
    }
}
