/*
 * Gives a held legendary bow three powers for the local player and draws their effects on each
 * client that listens. Tick runs every frame. It keeps the bow's ammo type set for blood shafts
 * and keeps a summoned, rooted wolf turning and burning foes in a cone until it is let go. It also
 * turns a held form key into either raising that wolf (standing) or writing a name in fire
 * (crouching). Hits on foes fill the shared Marks table, which steers the wolf's head and raises
 * its damage. Visible fire travels as one packet from Send to Heard, which draws flames, puffs or
 * letters, and draws nothing for breath or names until BuildBreath and BuildEmber have made their
 * templates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace MidgardPlus.Content
{
    [HarmonyPatch]
    internal static class TrajansHrodvitnir
    {
        /// <summary>
        /// Name of the routed call: Send invokes it and Listen registers Heard under it, so both
        /// sides depend on this one string.
        /// </summary>
        private const string Call = "MP_Hrodvitnir_Fire";
        private const string BreathName = "MP_Hrodvitnir_Breath";
        private const string EmberName = "MP_Hrodvitnir_Ember";
        /// <summary>
        /// Packet kinds that Heard's switch chooses its drawing by; a kind it does not know is read
        /// and then ignored.
        /// </summary>
        private const int KindBreath = 1;
        private const int KindName = 2;
        private const int KindPuff = 3;
        /// <summary>
        /// Distance in metres between player and wolf beyond which Breathe lets the wolf go.
        /// </summary>
        private const float LeftBehind = 40f;
        /// <summary>
        /// Cap handed to FireLetters.Shapes for both the iron and the rim, and the most four-sided
        /// pieces that get an ember.
        /// </summary>
        private const int MostShapes = 240;
        private const int MostEmbers = 40;
        /// <summary>
        /// In glyph units, later multiplied by unit: RimWidth goes to FireLetters.Shapes for the
        /// rim outline, RimBack pushes the rim slab further along the name's depth axis, and
        /// CoreDepth is the full thickness of both slabs.
        /// </summary>
        private const float RimWidth = 0.32f;
        private const float RimBack = 0.12f;
        private const float CoreDepth = 0.5f;
        /// <summary>
        /// Render queues: the coal rim at 2995 is drawn before the iron at 3001, so the iron face
        /// is drawn over the rim where they overlap.
        /// </summary>
        private const int RimQueue = 2_995;
        private const int IronQueue = 3_001;
        /// <summary>
        /// Particle cap for the ember template, and the top value Particles returns.
        /// </summary>
        private const int EmberParticles = 6;
        private static readonly Color IronColour = new Color(0.075f, 0.055f, 0.055f, 1f);

        /// <summary>
        /// Templates reused by every later effect: _breathLook by Flames, _ember by Write.
        /// _nameLook holds the latest name rule for the light colour, coal tint and sound, and
        /// _coal and _iron are made on the first write.
        /// </summary>
        private static GameObject _breathLook;
        private static GameObject _ember;
        private static FireName _nameLook;
        private static Material _coal;
        private static Material _iron;
        /// <summary>
        /// Set after the first missing-wolf warning so the log shows it only once per session.
        /// </summary>
        private static bool _warned;

        /// <summary>
        /// State of the one risen wolf. _body doubles as the flag that a wolf is out: Loose fills
        /// these, Breathe reads them and Stop clears them. _until is the expiry time, _tickAt the
        /// next burn, _caught counts burns for the log, and _jetTick alternates so jets show on
        /// every other burn.
        /// </summary>
        private static FenrirBreath _rule;
        private static Character _body;
        private static ItemDrop.ItemData _item;
        private static Legend _legend;
        private static Vector3 _facing;
        private static float _until;
        private static float _tickAt;
        private static int _caught;
        private static bool _jetTick;

        /// <summary>
        /// Hold timers for the form key, one pair for the wolf and one for the name. Each press
        /// fires at most once and is re-armed only when the key is let go. _signReady is the time
        /// the name may be written again.
        /// </summary>
        private static float _pressed;
        private static bool _tried;
        private static float _signPressed;
        private static bool _signTried;
        private static float _signReady;

        /// <summary>
        /// The shared data whose ammo type Arm last set to the arrow ammo, remembered so it can be
        /// written back to empty when the bow leaves the hand or the player goes.
        /// </summary>
        private static ItemDrop.ItemData.SharedData _armed;
        /// <summary>
        /// Marked foes with their expiry. Gone and Near are scratch lists reused between calls, and
        /// Alongs are the fractions of the reach at which Jets places its three jets.
        /// </summary>
        private static readonly Dictionary<Character, Scent> Marks = new Dictionary<Character, Scent>();
        private static readonly List<Character> Gone = new List<Character>(8);
        private static readonly List<Character> Near = new List<Character>(32);
        private static readonly float[] Alongs = { 0.3f, 0.6f, 0.9f };

        /// <summary>
        /// True while a wolf is out; it reads the body that Loose sets and Stop clears.
        /// </summary>
        internal static bool Breathing { get { return _body != null; } }

        /// <summary>
        /// Drops every mark at once; a risen wolf, if any, is left as it is.
        /// </summary>
        internal static void Forget()
        {
            Marks.Clear();
        }

        /// <summary>
        /// Checks the expiry as well as presence, because stale entries are only removed when Tick
        /// prunes or Mark needs room. A null character counts as unmarked.
        /// </summary>
        internal static bool Marked(Character who)
        {
            Scent scent;
            return who != null && Marks.TryGetValue(who, out scent) && Time.time < scent.Until;
        }

        /// <summary>
        /// Callers pass the legend unchecked, even when it is null, and treat a null result as the
        /// bow not having that power.
        /// </summary>
        private static T Power<T>(Legend legend, string name) where T : class
        {
            return LegendLibrary.StateOf<T>(legend, name);
        }

        /// <summary>
        /// The current weapon goes out through held. With no player or no weapon, both held and the
        /// returned legend are null.
        /// </summary>
        private static Legend Held(Player player, out ItemDrop.ItemData held)
        {
            held = player != null ? player.GetCurrentWeapon() : null;
            return held != null ? SupporterLegendaries.Of(held) : null;
        }

        // -------------------------------------------------------------------- the wolf ---

        // Built once per legendary from the game's own wolf prefab, scaled to the rule's
        // size and stripped of everything that would let it be looted, bred, tamed or walk.
        internal static GameObject BuildWolf(Legend legend, FenrirBreath rule)
        {
            // The clone is registered under this name, so a later call for the same legend returns
            // the prefab made the first time instead of cloning again.
            string prefab = legend.Prefab + "_Wolf";
            GameObject made = PrefabManager.Instance.GetPrefab(prefab);
            if (made != null)
            {
                return made;
            }

            // A source that is missing or has no Character cannot be shaped into a wolf, so
            // callers get null and the breath cannot be raised.
            GameObject source = LegendKit.Prefab(rule.Wolf);
            if (source == null || source.GetComponent<Character>() == null)
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("Supporter legendaries: the game has no " + rule.Wolf +
                        " to shape " + prefab + " from, so the fire breath stays bound. " +
                        "Everything else is unaffected.");
                }

                return null;
            }

            made = PrefabManager.Instance.CreateClonedPrefab(prefab, source);
            if (made == null)
            {
                return null;
            }

            // No loot, no breeding, no taming.
            Strip<CharacterDrop>(made);
            Strip<Procreation>(made);
            Strip<Tameable>(made);

            // Size multiplies the source's own scale: with a source at 1 and Size 1.6, the wolf
            // stands at 1.6 of the frame. Flames later reads this scale back to keep its fire at a
            // fixed size.
            made.transform.localScale = source.transform.localScale * rule.Size;

            Character character = made.GetComponent<Character>();
            if (character != null)
            {
                character.m_name = Loc.Token("legend_trajans_hrodvitnir_wolf_name");
                // The prefab gets rule.Health here, and Loose hands the same value to Gelgja.Rise
                // again when raising it.
                character.m_health = rule.Health;
                character.m_faction = Character.Faction.Players;
                // Every speed, turning included, is zero, so the wolf is rooted and its facing
                // comes only from Breathe writing its rotation directly.
                character.m_speed = 0f;
                character.m_walkSpeed = 0f;
                character.m_runSpeed = 0f;
                character.m_turnSpeed = 0f;
                character.m_runTurnSpeed = 0f;

                // It blows fire, so it must not catch any.
                character.m_tolerateFire = true;
            }

            MonsterAI ai = made.GetComponent<MonsterAI>();
            if (ai != null)
            {
                // Zero alert, view and hearing ranges and no fleeing leave the AI nothing to chase
                // or run from.
                ai.m_alertRange = 0f;
                ai.m_viewRange = 0f;
                ai.m_hearRange = 0f;
                ai.m_fleeIfLowHealth = 0f;
                ai.m_fleeIfHurtWhenTargetCantBeReached = false;

                // Nothing to eat.
                ai.m_consumeItems = new List<ItemDrop>();
            }

            // Both work on the clone before it is registered with the prefab manager, so every
            // instance carries the dye and light.
            Dye(made, rule);
            Lantern(made, rule);

            PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(made, false));
            Plugin.Log.LogInfo("Supporter legendaries: " + prefab + " is shaped from " + rule.Wolf +
                " at " + rule.Size.ToString("0.00", CultureInfo.InvariantCulture) +
                " of its frame, rooted to breathe fire and untamable.");
            return made;
        }

        /// <summary>
        /// The eyes get their glow first through LegendKit.Paint. Then only mesh and skinned mesh
        /// renderers, inactive ones included, are tinted to the fur colour, so other renderer kinds
        /// keep their looks. The count feeds the log only.
        /// </summary>
        private static void Dye(GameObject made, FenrirBreath rule)
        {
            LegendKit.Paint(made, rule.Eyes, rule.Glow, 3.5f);

            int tinted = 0;
            foreach (Renderer renderer in made.GetComponentsInChildren<Renderer>(true))
            {
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer))
                {
                    continue;
                }

                foreach (Material material in renderer.sharedMaterials)
                {
                    if (material == null)
                    {
                        continue;
                    }

                    LegendKit.Tint(material, rule.Fur, 1f);
                    // Only materials with an emission colour get the red glow, and the keyword is
                    // enabled so it shows. Emission is Eyes × Glow × 0.6: a pure red eye colour
                    // with Glow 2 gives a red of 1.2.
                    if (material.HasProperty("_EmissionColor"))
                    {
                        material.EnableKeyword("_EMISSION");
                        material.SetColor("_EmissionColor", rule.Eyes * rule.Glow * 0.6f);
                    }

                    tinted++;
                }
            }

            Plugin.Detail("Supporter legendaries: " + made.name + " is dyed, " + tinted +
                " fur material(s) darkened with a red glow.");
        }

        private static void Lantern(GameObject made, FenrirBreath rule)
        {
            // A Lamp of zero or less means no light. Otherwise a shadowless point light in the eye
            // colour sits 0.8 up and 0.3 ahead in the wolf's local space, with Lamp as its range.
            if (rule.Lamp <= 0f)
            {
                return;
            }

            GameObject lamp = new GameObject("MP_Hrodvitnir_Glow");
            lamp.transform.SetParent(made.transform, false);
            lamp.transform.localPosition = new Vector3(0f, 0.8f, 0.3f);

            Light light = lamp.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = rule.Eyes;
            light.range = rule.Lamp;
            light.intensity = 3f;
            light.shadows = LightShadows.None;
        }

        // --------------------------------------------------------------- the fire look ---

        // The breath: a quiet copy of the rule's fire look, repainted in its flame colour.
        internal static void BuildBreath(FenrirBreath rule)
        {
            // Built once; a later rule does not replace the template. The particle cap of 0 keeps
            // every particle, sound and light of the source.
            if (_breathLook != null)
            {
                return;
            }

            _breathLook = Quiet(BreathName, rule.Look, rule.Flame, rule.Glow, 0);
        }

        // The embers set into the written name, each with only a handful of particles.
        internal static void BuildEmber(FireName rule)
        {
            // The rule is stored on every call, even when the ember already exists. Write's light
            // and sound therefore follow the latest name rule, while the ember template itself is
            // made only once.
            _nameLook = rule;
            if (_ember != null)
            {
                return;
            }

            _ember = Quiet(EmberName, rule.Look, rule.Tint, rule.Glow, EmberParticles);
        }

        // A look that cannot hurt: every damage area, projectile, sync, collider and timed
        // destruction is stripped. With a particle cap, sound and lights go too, and the cap
        // is only ever written downward.
        private static GameObject Quiet(string name, string source, Color tone, float glow, int most)
        {
            // Logs and returns null when the source prefab is missing or cannot be cloned. The
            // caller's template then stays null, and Flames or Write draws nothing.
            GameObject prefab = LegendKit.Prefab(source);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Supporter legendaries: the game has no " + source +
                    " to make " + name + " from, so that fire is not shown. " +
                    "Everything else is unaffected.");
                return null;
            }

            GameObject made = PrefabManager.Instance.CreateClonedPrefab(name, prefab);
            if (made == null)
            {
                return null;
            }

            // Removed from the clone and every child, inactive ones too, before any copy is made,
            // so copies carry no damage area, projectile, network view, collider or timer.
            Strip<Aoe>(made);
            Strip<Projectile>(made);
            Strip<ZSyncTransform>(made);
            Strip<ZNetView>(made);
            Strip<Collider>(made);
            Strip<TimedDestruction>(made);

            if (most > 0)
            {
                Strip<ZSFX>(made);
                Strip<AudioSource>(made);
                // Flicker and level-of-detail helpers on a light's object are destroyed together
                // with the light itself.
                foreach (Light light in made.GetComponentsInChildren<Light>(true))
                {
                    foreach (LightLod lod in light.GetComponents<LightLod>())
                    {
                        UnityEngine.Object.DestroyImmediate(lod);
                    }

                    foreach (LightFlicker flicker in light.GetComponents<LightFlicker>())
                    {
                        UnityEngine.Object.DestroyImmediate(flicker);
                    }

                    UnityEngine.Object.DestroyImmediate(light);
                }

                foreach (ParticleSystem system in made.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = system.main;
                    // Min keeps any lower existing cap: a source system capped at 3 stays at 3,
                    // while one at 50 drops to the cap of 6.
                    main.maxParticles = Mathf.Min(main.maxParticles, most);
                }
            }

            LegendKit.Paint(made, tone, glow, 0f);
            Plugin.Detail("Supporter legendaries: " + name + " is made from " + source +
                " as a quiet look with nothing that can hit.");
            return made;
        }

        private static void Strip<T>(GameObject made) where T : Component
        {
            // DestroyImmediate takes the parts out at once, so the steps that follow, such as the
            // next Strip or the particle caps, see the stripped object.
            foreach (T part in made.GetComponentsInChildren<T>(true))
            {
                UnityEngine.Object.DestroyImmediate(part);
            }
        }

        // ----------------------------------------------------------------- the breath ---

        // Every frame for the local player: prunes the marks, arms the bow's ammunition,
        // keeps a risen wolf breathing, and reads the form key: held while crouching it
        // writes the name, held standing it raises the wolf.
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            try
            {
                // A dead player loses the wolf and every mark at once, and nothing else runs this
                // frame.
                if (player.IsDead())
                {
                    Stop(null, false);
                    Marks.Clear();
                    return;
                }

                if (Marks.Count > 0)
                {
                    Prune();
                }

                ItemDrop.ItemData held;
                // Arm and Breathe run before the powers are checked, so a risen wolf keeps burning
                // even after the held item loses these powers. Breathe itself lets it go once the
                // held item changes.
                Legend legend = Held(player, out held);
                Arm(player, legend, held);

                if (_body != null)
                {
                    Breathe(player, held);
                }

                FenrirBreath breath = Power<FenrirBreath>(legend, "fenrir_breath");
                FireName name = Power<FireName>(legend, "fire_name");
                // With neither power on the held item, both hold timers start from zero next time;
                // the tried flags stay until the key is let go.
                if (breath == null && name == null)
                {
                    _pressed = 0f;
                    _signPressed = 0f;
                    return;
                }

                // Key up or player busy resets both timers and both tried flags. This is the only
                // place a finished press is re-armed, so each use needs the key released first.
                if (!LegendHold.Key() || LegendKit.Busy(player))
                {
                    _pressed = 0f;
                    _tried = false;
                    _signPressed = 0f;
                    _signTried = false;
                    return;
                }

                // Crouching zeroes the wolf timer and counts toward the name, while standing
                // zeroes the sign timer. Switching posture mid-hold therefore restarts the other
                // count.
                if (player.IsCrouching())
                {
                    _pressed = 0f;
                    if (name != null)
                    {
                        Show(player, name);
                    }

                    return;
                }

                _signPressed = 0f;
                // No second wolf is gathered while one is out.
                if (breath != null && _body == null)
                {
                    Gather(player, held, legend, breath);
                }
            }
            catch (Exception error)
            {
                LegendKit.Warn("Hrodvitnir could not keep up", error);
            }
        }

        // Decided while the player is not attacking: with arrows carried the bow draws on
        // them, otherwise it looses its own blood shaft.
        private static void Arm(Player player, Legend legend, ItemDrop.ItemData held)
        {
            // shared is null unless the held item has blood_draw, so switching to any other item
            // writes the last armed bow's ammo type back to empty.
            BloodDraw blood = Power<BloodDraw>(legend, "blood_draw");
            ItemDrop.ItemData.SharedData shared = blood != null && held != null ? held.m_shared : null;

            if (_armed != null && _armed != shared)
            {
                _armed.m_ammoType = "";
                _armed = null;
            }

            // The choice is frozen during an attack or while the string is drawn, so the ammo type
            // never changes under a shot already begun.
            if (shared == null || player.InAttack() || player.GetAttackDrawPercentage() > 0f)
            {
                return;
            }

            // With blood draw on, no beam next and arrows carried, the ammo type becomes
            // blood.Ammo; otherwise it is empty, which Bled treats as the blood shaft that costs
            // health. Only an actual change is written and logged.
            bool carried = BloodDraw.On && !LegendPowers.BeamNext(shared) && blood.Carrying(player);
            string wanted = carried ? blood.Ammo : "";
            if (shared.m_ammoType != wanted)
            {
                shared.m_ammoType = wanted;
                Plugin.Detail("Supporter legendaries: " + legend.Prefab +
                    (carried ? " now draws on the arrows in the bag." : " now looses its own blood shaft."));
            }

            // Only a bow drawing on arrows is remembered; one with an empty ammo type has nothing
            // to restore.
            _armed = carried ? shared : null;
        }

        private static void Gather(Player player, ItemDrop.ItemData held, Legend legend, FenrirBreath rule)
        {
            // Adds frame time until rule.Hold is reached, then tries once for this press: a Hold
            // of 0.8 s at 60 frames a second takes about 48 frames. A missing charge still uses up
            // the press, and a charge is spent only when Loose reports success.
            if (_tried)
            {
                return;
            }

            _pressed += Time.deltaTime;
            if (_pressed < rule.Hold)
            {
                return;
            }

            _tried = true;
            if (!LegendCharge.Ready)
            {
                Plugin.Detail("Supporter legendaries: Hrodvitnir felt the form key held to the end, but " +
                    LegendHold.Bar() + ", so the wolf stays in the dark.");
                return;
            }

            bool loosed = Loose(player, held, legend, rule);
            LegendHold.Loosed("TrajansHrodvitnir", loosed);
            if (loosed)
            {
                LegendCharge.Spend();
            }
        }

        // The prey for the fire: the nearest living marked foe within reach.
        private static Character Prey(Player player, Vector3 from, float reach)
        {
            // Distances are compared squared against reach squared. With reach 10 the bar is 100,
            // so a mark at 9 m (81) beats one at 9.5 m (90.25), and one at 11 m (121) is never
            // picked. Expired, dead, destroyed and non-foe marks are skipped but left in the
            // table.
            Character prey = null;
            float best = reach * reach;

            foreach (KeyValuePair<Character, Scent> pair in Marks)
            {
                Character character = pair.Key;
                if (character == null || character.IsDead() || Time.time >= pair.Value.Until ||
                    !LegendPowers.Foe(player, character))
                {
                    continue;
                }

                float distance = (character.transform.position - from).sqrMagnitude;
                if (distance < best)
                {
                    prey = character;
                    best = distance;
                }
            }

            return prey;
        }

        // Raises the wolf beside the player, facing the marked prey or ahead, shows its fire
        // to everyone and looses one rising blast. Returns true only when the wolf was risen,
        // so a charge is never spent on a rule that could not be used.
        private static bool Loose(Player player, ItemDrop.ItemData held, Legend legend, FenrirBreath rule)
        {
            // rule.Made is the wolf prefab. Without it the player is told, nothing is raised and
            // no charge is spent.
            if (rule.Made == null)
            {
                LegendKit.Say(player, "legend_trajans_hrodvitnir_wolf_gone");
                return false;
            }

            // The aim is flattened onto the ground plane, falling back to the body's forward. side
            // is the right-hand perpendicular: looking along +z, up × forward gives +x. The wolf
            // stands Reach metres to that side and 0.8 m ahead, set onto the ground.
            Vector3 look = JarlPowers.Flat(player.GetAimDir(player.GetCenterPoint()), player.transform.forward);
            Vector3 side = Vector3.Cross(Vector3.up, look).normalized;
            Vector3 at = LegendKit.Ground(player.transform.position + side * rule.Reach + look * 0.8f);

            // The wolf faces the nearest marked foe within Seek of where it stands; with none, it
            // faces along the player's aim.
            Character prey = Prey(player, at, rule.Seek);
            Vector3 facing = prey != null ? JarlPowers.Flat(prey.transform.position - at, look) : look;

            Character body = Gelgja.Rise(rule.Made, player, at, facing, rule.Health);
            if (body == null)
            {
                LegendKit.Say(player, "legend_trajans_hrodvitnir_wolf_gone");
                return false;
            }

            // This state is filled only after a body exists, so Breathing stays false on any
            // failure above. The first burn waits 0.35 s after rising.
            _rule = rule;
            _body = body;
            _item = held;
            _legend = legend;
            _facing = facing;
            _until = Time.time + rule.Lasts;
            _tickAt = Time.time + 0.35f;
            _caught = 0;

            // The puff carries rule.Rise as its look name and no body. The breath packet carries
            // the body's network id so each client can find the wolf and parent the flames to it.
            // Without a valid view the id is none, and Flames then draws nothing.
            Send(KindPuff, ZDOID.None, at, facing, LegendFx.Big(0.9f, 1.4f), 5f, rule.Rise);
            OdinsTwinBlades.Show(rule.Howl, at);

            ZNetView view = body.GetComponent<ZNetView>();
            ZDOID id = view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None;

            // The blast that follows lands at the mouth plus 55% of the range: with a range of 12,
            // that is 6.6 m ahead of the muzzle.
            float size = rule.LookOf(held);
            Send(KindBreath, id, at, facing, size, rule.Lasts, rule.Start);

            // And one rising blast ahead of the wolf's mouth.
            Erupt(player, held, Mouth(body, facing, rule) + facing * (rule.RangeOf(held) * 0.55f), facing, rule);
            // Watch only writes a log line about the wolf half a second later.
            Supporters.Run(Watch(body, player));

            LegendKit.Shout(player, "legend_trajans_hrodvitnir_breath_loosed");
            Plugin.Detail("Supporter legendaries: Hrodvitnir rose " + (prey != null ?
                "facing the marked " + prey.m_name : "facing ahead") + " to breathe fire for " +
                rule.Lasts.ToString("0.#", CultureInfo.InvariantCulture) + " s over " +
                Mathf.RoundToInt(rule.RangeOf(held)) + " m, grown " +
                Mathf.RoundToInt(rule.Growth(held) * 100f) + "%.");
            return true;
        }

        // Half a second after rising, reports what state the wolf is in and how much of it
        // is switched on and on screen.
        private static IEnumerator Watch(Character body, Player player)
        {
            yield return new WaitForSeconds(0.5f);

            if (body == null)
            {
                Plugin.Detail("Supporter legendaries: half a second after rising, " +
                    "the Hrodvitnir wolf is already gone.");
                yield break;
            }

            int active = 0;
            int seen = 0;
            foreach (Renderer renderer in body.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer.enabled && renderer.gameObject.activeInHierarchy)
                {
                    active++;
                }

                if (renderer.isVisible)
                {
                    seen++;
                }
            }

            float away = player != null
                ? Vector3.Distance(player.transform.position, body.transform.position)
                : -1f;

            Plugin.Detail("Supporter legendaries: half a second after rising, the Hrodvitnir wolf is " +
                (body.gameObject.activeInHierarchy ? "active" : "inactive") + ", " +
                (!body.IsDead() ? "at " + Mathf.RoundToInt(body.GetHealth()) + " health" : "dead") + ", " +
                away.ToString("0.0", CultureInfo.InvariantCulture) + " m away, scale " +
                body.transform.lossyScale.x.ToString("0.00", CultureInfo.InvariantCulture) + ", " +
                active + " part(s) switched on and " + seen + " on screen, still held " +
                (_body == body) + ".");
        }

        // The one rising blast: its look recoloured in the flame colour, and fire damage
        // with a burn on everyone caught in its radius.
        private static void Erupt(Player player, ItemDrop.ItemData held, Vector3 at, Vector3 facing, FenrirBreath rule)
        {
            // drawn scales the look against the rule's base radius, which is floored at 0.5. A
            // blast of 6 over a BlastRadius of 4 draws at 1.5 times; a BlastRadius of 0 divides by
            // 0.5 instead.
            Vector3 ground = LegendKit.Ground(at);
            float blast = rule.BlastOf(held);
            float drawn = blast / Mathf.Max(0.5f, rule.BlastRadius);

            GameObject shown = LegendFx.Show(rule.Blast, ground, Quaternion.LookRotation(facing),
                LegendFx.Big(0.8f, 1.2f) * drawn, 4f, FxNear.Ground);
            if (shown != null)
            {
                LegendKit.Repaint(shown, rule.Flame, rule.Glow);
            }

            GameObject jet = LegendFx.Show(rule.Jet, ground + Vector3.up, Quaternion.LookRotation(facing),
                LegendFx.Big(0.8f, 1.3f) * drawn, 3f, FxNear.Ground);

            // Near is read after this call and cleared after the loop, so the scratch list shared
            // with Breathe starts empty for the next user.
            OdinsTwinBlades.Around(player, ground + Vector3.up, blast, Near);
            int hit = 0;
            foreach (Character character in Near)
            {
                // The caster and dead or destroyed entries are skipped. Unlike Breathe, this blast
                // has no cone and no marked bonus, and it uses BlastShare with twice the breath's
                // push.
                if (character == null || character == player || character.IsDead())
                {
                    continue;
                }

                HitData.DamageTypes damage = JarlPowers.Of(HitData.DamageType.Fire, LegendKit.Roll(player, held, rule.BlastShare));
                JarlPowers.Strike(player, held, character, damage, rule.Push * 2f, 0.8f, character.GetCenterPoint() - ground);
                OdinsTwinBlades.Ail(character, rule.Burn);
                hit++;
            }
            Near.Clear();
            Plugin.Detail("Supporter legendaries: Hrodvitnir's rising blast struck " + hit +
                " foe(s) over " + blast.ToString("0.0", CultureInfo.InvariantCulture) + " m.");
        }

        // A few jets of fire straight forward off the wolf's mouth, spread along its reach.
        private static void Jets(Character body, Vector3 facing, FenrirBreath rule, ItemDrop.ItemData held)
        {
            // Three jets at 30%, 60% and 90% of the reach, each larger farther out: the along term
            // gives 0.85, 1.0 and 1.15 times the base size. The base itself runs from 0.55 to 1.3
            // as Growth goes from 0 to 1.
            Vector3 mouth = Mouth(body, facing, rule);
            float reach = rule.RangeOf(held);
            float drawn = Mathf.Lerp(0.55f, 1.3f, rule.Growth(held)) * LegendFx.Big(0.7f, 1f);
            Quaternion look = Quaternion.LookRotation(facing);

            foreach (float along in Alongs)
            {
                GameObject jet = LegendFx.Show(rule.Jet, mouth + facing * (reach * along), look,
                    drawn * (0.7f + along * 0.5f), 1.5f, FxNear.Push);
                if (jet != null)
                {
                    LegendKit.Repaint(jet, rule.Flame, rule.Glow);
                }
            }
        }

        // The front of the wolf's muzzle, scaled with its size.
        private static Vector3 Mouth(Character body, Vector3 facing, FenrirBreath rule)
        {
            // With Size 1.5 the point is 0.675 m up and 0.825 m ahead of the body's origin. Flames
            // uses the same 0.45 and 0.55 as local offsets inside the scaled body, so both meet
            // when the source wolf's own scale is 1.
            return body.transform.position + Vector3.up * (0.45f * rule.Size) +
                facing * (0.55f * rule.Size);
        }

        // One frame's facing and fire while the wolf holds; it is let go the instant it
        // dies, the bow leaves the hand, its time runs out or it is left behind.
        private static void Breathe(Player player, ItemDrop.ItemData held)
        {
            FenrirBreath rule = _rule;
            Character body = _body;
            // The reasons are checked in this order, and the log names the first one that holds.
            if (rule == null || body == null || body.IsDead() || held != _item ||
                Time.time >= _until || Vector3.Distance(player.transform.position, body.transform.position) > LeftBehind)
            {
                Plugin.Detail("Supporter legendaries: the Hrodvitnir wolf goes because " +
                    (rule == null ? "it has no rule" : body == null ? "its body is gone" :
                    body.IsDead() ? "it died" : held != _item ? "the bow left the hand" :
                    Time.time >= _until ? "its time ran out" : "it was left behind") + ".");
                // The flag passed to Stop is true only when the wolf is alive, the same item is in
                // hand and its time has run out.
                Stop(player, rule != null && body != null && !body.IsDead() && held == _item && Time.time >= _until);
                return;
            }

            // Its head turns to the marked prey while there is one; without one it holds the
            // way it was loosed.
            float seek = rule.RangeOf(_item);
            // Turning looks 20% beyond the damage reach. The blend is deltaTime × 4, clamped to 1:
            // at 60 frames a second each frame closes about 7% of the remaining angle.
            Character prey = Prey(player, body.transform.position, seek * 1.2f);
            if (prey != null)
            {
                _facing = Vector3.Slerp(_facing, JarlPowers.Flat(prey.transform.position - body.transform.position,
                    _facing), Mathf.Clamp01(Time.deltaTime * 4f)).normalized;
            }

            // The rotation is written every frame, because the rooted AI does not turn the body.
            body.transform.rotation = Quaternion.LookRotation(_facing);

            // Burns come every rule.Every seconds after the first, and jets show only on every
            // second burn.
            if (Time.time < _tickAt)
            {
                return;
            }
            _tickAt = Time.time + rule.Every;

            _jetTick = !_jetTick;
            if (_jetTick)
            {
                Jets(body, _facing, rule, _item);
            }

            // Fire damage to everyone in the cone ahead of the mouth.
            Vector3 mouth = Mouth(body, _facing, rule);
            // AngleOf is the full cone width, so half is compared: 60 becomes 30 degrees either
            // side of the facing. It is measured on the flattened direction, so height does not
            // count.
            float angle = rule.AngleOf(_item) * 0.5f;
            MarkedPrey mark = Power<MarkedPrey>(_legend, "marked_prey");

            OdinsTwinBlades.Around(player, mouth, seek, Near);
            int struck = 0;
            foreach (Character character in Near)
            {
                if (character == body || character == player)
                {
                    continue;
                }

                Vector3 to = character.GetCenterPoint() - mouth;
                if (Vector3.Angle(_facing, JarlPowers.Flat(to, _facing)) > angle)
                {
                    continue;
                }

                // Marked foes take Share × (1 + Bonus): a Share of 0.2 with a Bonus of 0.5 rolls
                // at 0.3.
                float share = rule.Share * (mark != null && Marked(character) ? 1f + mark.Bonus : 1f);
                HitData.DamageTypes damage = JarlPowers.Of(HitData.DamageType.Fire, LegendKit.Roll(player, held, share));
                JarlPowers.Strike(player, held, character, damage, rule.Push, 0.4f, to);
                OdinsTwinBlades.Ail(character, rule.Burn);
                struck++;
            }
            Near.Clear();

            _caught += struck;
        }

        // Removes the wolf behind a puff, and says how often its breath burned. `player`
        // may be null.
        internal static void Stop(Player player, bool finished)
        {
            // State is cleared before anything else, so Breathing is false at once and later calls
            // find no wolf. The captured locals still drive the puff and the removal.
            Character body = _body;
            FenrirBreath rule = _rule;
            Vector3 facing = _facing;

            _body = null;
            _rule = null;
            _item = null;
            _legend = null;
            _until = 0f;

            if (body == null)
            {
                return;
            }

            Vector3 at = body.transform.position;
            if (rule != null)
            {
                // The vanish puff and end sound need the rule. Ownership of the body's network
                // view is claimed before ZNetScene destroys the object.
                Send(KindPuff, ZDOID.None, at, facing, LegendFx.Big(0.8f, 1.2f), 4f, rule.Vanish);
                OdinsTwinBlades.Show(rule.End, at);
            }

            ZNetView view = body.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && ZNetScene.instance != null)
            {
                if (!view.IsOwner())
                {
                    view.ClaimOwnership();
                }

                ZNetScene.instance.Destroy(body.gameObject);
            }

            Plugin.Detail("Supporter legendaries: Hrodvitnir's breath burned " + _caught +
                " time(s) before the wolf went.");
            _caught = 0;
        }

        // ------------------------------------------------------------- the fire writing ---

        // Held while crouching: writes the name in fire ahead of the player, rested between
        // uses.
        private static void Show(Player player, FireName sign)
        {
            // Uses the same hold pattern as Gather, with its own timer and flag. A press that
            // finishes during the rest tells the player the seconds left, rounded up (2.1 s shows
            // as 3), and still uses up the press. The cooldown restarts only when a name is
            // actually sent.
            if (_signTried)
            {
                return;
            }

            _signPressed += Time.deltaTime;
            if (_signPressed < sign.Hold)
            {
                return;
            }
            _signTried = true;

            if (Time.time < _signReady)
            {
                LegendKit.Say(player, "legend_trajans_hrodvitnir_sign_rest", Mathf.CeilToInt(_signReady - Time.time));
                return;
            }

            _signReady = Time.time + sign.Cooldown;

            // The flattened facing falls back to world forward. The centre is Ahead metres in
            // front and Lift metres up, and with Runes on, the text goes out as FireLetters.Runes
            // returns it.
            Vector3 look = JarlPowers.Flat(player.transform.forward, Vector3.forward);
            Vector3 center = player.transform.position + look * sign.Ahead + Vector3.up * sign.Lift;
            Send(KindName, ZDOID.None, center, look, sign.Scale, sign.Lasts,
                sign.Runes ? FireLetters.Runes(sign.Text) : sign.Text);

            LegendKit.Say(player, "legend_trajans_hrodvitnir_sign_loosed");
            Plugin.Detail("Supporter legendaries: Hrodvitnir wrote " + sign.Text + " in fire for " +
                sign.Lasts.ToString("0.#", CultureInfo.InvariantCulture) + " s.");
        }

        // Everyone hears it through the routed call; without one, or when it fails, only
        // this client does.
        private static void Send(int kind, ZDOID id, Vector3 at, Vector3 dir, float a, float b, string text)
        {
            // The fields are written in the same order Heard reads them, so both must change
            // together. A null text goes out as empty.
            ZPackage package = new ZPackage();
            package.Write(kind);
            package.Write(id);
            package.Write(at);
            package.Write(dir);
            package.Write(a);
            package.Write(b);
            package.Write(text ?? "");

            if (ZRoutedRpc.instance != null)
            {
                try
                {
                    // Target 0 addresses every peer; the early return relies on the routed call
                    // also reaching this client.
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, Call, package);
                    return;
                }
                catch (Exception error)
                {
                    LegendKit.Warn("the fire did not reach everyone", error);
                }
            }

            package.SetPos(0);
            // Writing left the read position at the end. Rewinding first lets Heard read the
            // packet from its first field when it is drawn only here.
            Heard(0L, package);
        }

        private static void Heard(long sender, ZPackage pkg)
        {
            // Nothing is drawn while LegendFx.Blind is set. Values off the wire are bounded: scale
            // to 0.01–5 and duration to 0.1–20 s, so a 30 s packet lasts 20. text is a look or
            // sound name for breath and puff, and the letters for a name.
            if (pkg == null || LegendFx.Blind)
            {
                return;
            }

            try
            {
                int kind = pkg.ReadInt();
                Plugin.Detail("Supporter legendaries: Hrodvitnir heard fire of kind " + kind + ".");

                ZDOID id = pkg.ReadZDOID();
                Vector3 at = pkg.ReadVector3();
                Vector3 facing = pkg.ReadVector3();
                float scale = Mathf.Clamp(pkg.ReadSingle(), 0.01f, 5f);
                float lasts = Mathf.Clamp(pkg.ReadSingle(), 0.1f, 20f);
                string text = pkg.ReadString();

                if (facing.sqrMagnitude < 0.0001f)
                {
                    facing = Vector3.forward;
                }
                facing.Normalize();

                // Unknown kinds fall through without drawing. A puff is recoloured a fixed dark
                // red at a glow of 1.2.
                switch (kind)
                {
                    case KindBreath:
                        Supporters.Run(Flames(id, scale, lasts, text));
                        break;

                    case KindName:
                        Write(text, at, facing, scale, lasts);
                        break;

                    case KindPuff:
                        GameObject puff = LegendFx.Show(text, at, Quaternion.LookRotation(facing),
                            scale, lasts, FxNear.Ground);
                        if (puff != null)
                        {
                            LegendKit.Repaint(puff, new Color(0.55f, 0.02f, 0.03f, 1f), 1.2f);
                        }
                        break;
                }
            }
            catch (Exception error)
            {
                LegendKit.Warn("the fire could not be read", error);
            }
        }

        // The wolf's mouth throwing fire out ahead of it. The clone is parented to the
        // summoned body so it moves with it.
        private static IEnumerator Flames(ZDOID id, float scale, float lasts, string sound)
        {
            // Polls once a frame for up to 2 s, because on a receiving client the wolf's object
            // may not exist yet when the packet arrives. After that it gives up with a log line.
            if (_breathLook == null || id.IsNone())
            {
                yield break;
            }

            GameObject found = null;
            float give = Time.time + 2f;
            while (found == null && Time.time < give)
            {
                found = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                if (found == null)
                {
                    yield return null;
                }
            }

            if (found == null)
            {
                Plugin.Detail("Supporter legendaries: the Hrodvitnir breath found no wolf to come out of.");
                yield break;
            }

            Transform body = found.transform;
            // With a scale of 1.2 and the wolf at a lossy scale of 1.5, the local scale is 0.8,
            // which is 1.2 in the world. The 0.01 floor keeps a zero scale from dividing by zero.
            float undo = Mathf.Max(0.01f, body.lossyScale.x);
            GameObject flames = UnityEngine.Object.Instantiate(_breathLook, body);

            // The template is switched off; a clone has to be switched on by hand.
            if (!flames.activeSelf)
            {
                flames.SetActive(true);
            }

            // Just above and in front of the head, undoing the wolf's own scale so the flame
            // reads against a fixed size of fire.
            flames.transform.localPosition = new Vector3(0f, 0.45f, 0.55f);
            flames.transform.localRotation = Quaternion.identity;
            flames.transform.localScale = Vector3.one * (scale / undo);
            Kindle(flames);

            Plugin.Detail("Supporter legendaries: the Hrodvitnir breath is lit at scale " +
                scale.ToString("0.00", CultureInfo.InvariantCulture) + " with " +
                flames.GetComponentsInChildren<ParticleSystem>().Length + " fire system(s).");

            // The sound plays at the body. The flames go 0.5 s after the breath's duration, or
            // sooner along with the body if it is destroyed first.
            OdinsTwinBlades.Show(sound, body.position);
            UnityEngine.Object.Destroy(flames, lasts + 0.5f);
        }

        // The cloned prefab's systems keep whatever state the template was saved in, so each
        // one is switched on and set to emit; a system that only emits over distance is given
        // a rate over time.
        private static void Kindle(GameObject made)
        {
            // Inactive children are included and switched on. Play(false) starts each system
            // alone, since every one is visited in this loop anyway.
            foreach (ParticleSystem particles in made.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (!particles.gameObject.activeSelf)
                {
                    particles.gameObject.SetActive(true);
                }

                ParticleSystem.EmissionModule emission = particles.emission;
                emission.enabled = true;
                // A rate over time below 1 paired with a distance rate becomes the larger of 8 and
                // that distance rate, so 3 becomes 8 and 12 stays 12. The rooted wolf and the
                // fixed letters cover no distance.
                if (emission.rateOverTimeMultiplier < 1f && emission.rateOverDistanceMultiplier > 0f)
                {
                    emission.rateOverTimeMultiplier = Mathf.Max(8f, emission.rateOverDistanceMultiplier);
                }

                particles.Play(false);
            }
        }

        private static int Particles()
        {
            // Maps the effects level to an ember particle cap: Light gives 2, Tame gives 4, and
            // any other level 6.
            switch (LegendFx.Level)
            {
                case FxLevel.Light: return 2;
                case FxLevel.Tame: return 4;
                default: return EmberParticles;
            }
        }

        // The letters themselves: the dark rim behind, the iron in front of it, and an
        // ember in the middle of each four-sided piece.
        private static void Write(string text, Vector3 center, Vector3 look, float scale, float lasts)
        {
            // Nothing is drawn without the ember template or text, or when FireLetters returns no
            // shapes.
            if (_ember == null || string.IsNullOrEmpty(text))
            {
                return;
            }

            List<Vector2[]> shapes = FireLetters.Shapes(text, 0f, MostShapes);
            if (shapes.Count == 0)
            {
                return;
            }

            List<Vector2[]> rim = FireLetters.Shapes(text, RimWidth, MostShapes);
            // The name's full glyph height maps to 9 × scale metres, centred on middle: a scale of
            // 0.5 gives letters 4.5 m tall. The root faces along look, so local +z points away
            // from the writer.
            float unit = scale * 9f / FireLetters.Height;
            Vector2 middle = new Vector2(FireLetters.Width(text), FireLetters.Height) * 0.5f;

            GameObject root = new GameObject("MP_Hrodvitnir_Name");
            root.transform.position = center;
            root.transform.rotation = Quaternion.LookRotation(look);

            // With CoreDepth 0.5 and RimBack 0.12, the iron spans −0.25 to 0.25 units and the rim
            // −0.13 to 0.37. The rim therefore reaches deeper and shows behind the iron as seen
            // from the writer.
            Part(root, "MP_Hrodvitnir_Coal", Solid(rim, middle, unit,
                -CoreDepth * 0.5f * unit + RimBack * unit, CoreDepth * 0.5f * unit + RimBack * unit), Coal());
            Part(root, "MP_Hrodvitnir_Iron", Solid(shapes, middle, unit, -CoreDepth * 0.5f * unit, CoreDepth * 0.5f * unit), Iron());

            int voices = Particles();
            int placed = 0;
            foreach (Vector2[] shape in shapes)
            {
                // Only four-sided pieces get an ember, placed at the average of their corners, up
                // to 40 in all; other pieces stay bare.
                if (shape.Length != 4 || placed >= MostEmbers)
                {
                    continue;
                }

                Vector2 piece = ((shape[0] + shape[1] + shape[2] + shape[3]) * 0.25f) - middle;

                GameObject ember = UnityEngine.Object.Instantiate(_ember, root.transform);
                ember.transform.localPosition = new Vector3(piece.x * unit, piece.y * unit, 0f);
                ember.transform.localRotation = Quaternion.identity;
                if (!ember.activeSelf)
                {
                    ember.SetActive(true);
                }

                // Ember size follows unit within bounds: a unit of 0.5 gives 1.2, and larger units
                // stop at 1.5.
                ember.transform.localScale = Vector3.one * Mathf.Clamp(unit * 2.4f, 0.1f, 1.5f);
                Kindle(ember);

                // The template is already capped at 6; lower effect levels cap each copy further.
                if (voices < EmberParticles)
                {
                    foreach (ParticleSystem particles in ember.GetComponentsInChildren<ParticleSystem>())
                    {
                        ParticleSystem.MainModule main = particles.main;
                        main.maxParticles = Mathf.Min(main.maxParticles, voices);
                    }
                }

                placed++;
            }

            float width = FireLetters.Width(text) * unit;
            Light light = root.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = _nameLook != null ? _nameLook.Tint : Color.red;
            // The light's range follows the name's width and is never under 4 m: a name 10 m wide
            // gets 8 m.
            light.range = Mathf.Max(4f, width * 0.8f);
            light.intensity = 2f;
            light.shadows = LightShadows.None;

            LegendFx.Dim(root);
            if (_nameLook != null)
            {
                OdinsTwinBlades.Show(_nameLook.Sound, center);
            }

            Plugin.Detail("Supporter legendaries: Hrodvitnir cut " + text + " in " + shapes.Count +
                " iron piece(s) with " + placed + " ember(s), " +
                Vector3.Distance(center, Player.m_localPlayer != null ?
                    Player.m_localPlayer.transform.position : center).ToString("0.0", CultureInfo.InvariantCulture) +
                " m from you.");

            // Fade removes the root after the duration.
            Supporters.Run(Fade(root, lasts));
        }

        private static void Part(GameObject root, string name, Mesh mesh, Material look)
        {
            // Each call gets its own mesh from Solid, while the materials are shared by every
            // written name; shadows are off both ways.
            GameObject part = new GameObject(name);
            part.transform.SetParent(root.transform, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;

            MeshRenderer renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = look;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        // A whole piece as prisms joined into one mesh: the outline at the front face and the
        // same outline again behind it, joined by side walls.
        private static Mesh Solid(List<Vector2[]> shapes, Vector2 middle, float unit, float front, float back)
        {
            // Each corner adds two vertices, front at even and back at odd offsets from first. A
            // four-sided piece makes 8 vertices, 2 triangles on each cap and 8 on the walls: 36
            // indices in all.
            List<Vector3> vertices = new List<Vector3>(shapes.Count * 16);
            List<int> triangles = new List<int>(shapes.Count * 60);

            foreach (Vector2[] shape in shapes)
            {
                int sides = shape.Length;
                int first = vertices.Count;

                for (int i = 0; i < sides; i++)
                {
                    Vector2 at = (shape[i] - middle) * unit;
                    vertices.Add(new Vector3(at.x, at.y, front));
                    vertices.Add(new Vector3(at.x, at.y, back));
                }

                // Caps: a fan is enough, because every shape handed here is convex.
                for (int i = 1; i < sides - 1; i++)
                {
                    // The front cap winds (first, i+1, i) and the back cap (first+1, i, i+1),
                    // opposite orders so the two caps face opposite ways.
                    triangles.Add(first);
                    triangles.Add(first + (i + 1) * 2);
                    triangles.Add(first + i * 2);

                    triangles.Add(first + 1);
                    triangles.Add(first + i * 2 + 1);
                    triangles.Add(first + (i + 1) * 2 + 1);
                }

                // Each edge from i to i+1 becomes a wall of two triangles between its front and
                // back vertices, with the modulo wrapping the last corner back to the first.
                for (int i = 0; i < sides; i++)
                {
                    int a = first + i * 2;
                    int b = first + ((i + 1) % sides) * 2;

                    triangles.Add(a);
                    triangles.Add(b);
                    triangles.Add(b + 1);

                    triangles.Add(a);
                    triangles.Add(b + 1);
                    triangles.Add(a + 1);
                }
            }

            Mesh mesh = new Mesh();
            mesh.name = "MP_Hrodvitnir_Letters";
            mesh.SetVertices(vertices);

            // White colours are set on every vertex.
            Color[] colours = new Color[vertices.Count];
            for (int i = 0; i < colours.Length; i++)
            {
                colours[i] = Color.white;
            }
            mesh.colors = colours;

            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Material Coal()
        {
            // The material is made once, with the name tint known at that moment or a default red,
            // so a later rule with another tint keeps the first colour. Culling is turned off
            // where the shader has that property, so both faces draw.
            if (_coal == null)
            {
                _coal = LegendKit.Energy(_nameLook != null ? _nameLook.Tint : new Color(1f, 0.1f, 0.04f, 1f));
                _coal.name = "MP_Hrodvitnir_Coal";
                _coal.renderQueue = RimQueue;
                if (_coal.HasProperty("_Cull"))
                {
                    _coal.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                }
            }
            return _coal;
        }

        private static Material Iron()
        {
            // Falls back to the internal coloured shader when Sprites/Default is not found.
            if (_iron == null)
            {
                // Drawn after the rim with the plain unlit colour shader.
                _iron = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored"));
                _iron.name = "MP_Hrodvitnir_Iron";
                _iron.color = IronColour;
                _iron.renderQueue = IronQueue;
            }
            return _iron;
        }

        /// <summary>
        /// After the duration, particles stop emitting while live ones finish. Each mesh belongs to
        /// this name alone, so it is hidden and destroyed at once. The light dims to 0.6 and the
        /// whole root goes 1.2 s later; a root already destroyed ends the coroutine.
        /// </summary>
        private static IEnumerator Fade(GameObject root, float lasts)
        {
            yield return new WaitForSeconds(lasts);

            if (root == null)
            {
                yield break;
            }

            foreach (ParticleSystem particles in root.GetComponentsInChildren<ParticleSystem>())
            {
                particles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }

            foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>())
            {
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                if (renderer != null)
                {
                    renderer.enabled = false;
                }

                if (filter.sharedMesh != null)
                {
                    UnityEngine.Object.Destroy(filter.sharedMesh);
                }
            }

            Light light = root.GetComponent<Light>();
            if (light != null)
            {
                light.intensity = 0.6f;
            }

            UnityEngine.Object.Destroy(root, 1.2f);
        }

        // ------------------------------------------------------------- marking the prey ---

        // Marks every foe the local player's own hits land on while the held bow has the
        // marked_prey power.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Damage")]
        private static void Struck(Character __instance, HitData hit)
        {
            // Runs after every character's Damage. Player characters are skipped, and the power
            // check comes before the checks on who landed the hit and whether the target is a foe.
            Player player = Player.m_localPlayer;
            if (__instance == null || hit == null || player == null || __instance.IsPlayer())
            {
                return;
            }

            MarkedPrey rule;
            ItemDrop.ItemData held;
            rule = Power<MarkedPrey>(Held(player, out held), "marked_prey");
            if (rule == null)
            {
                return;
            }

            try
            {
                if (!GameAccess.ByLocal(hit, player) || !LegendPowers.Foe(player, __instance))
                {
                    return;
                }

                Mark(__instance, rule);
            }
            catch (Exception error)
            {
                LegendKit.Warn("the prey went unmarked", error);
            }
        }

        /// <summary>
        /// Entries are collected first and removed afterwards, because a dictionary cannot change
        /// while it is enumerated. The tests match Prey's, without the foe check.
        /// </summary>
        private static void Prune()
        {
            Gone.Clear();
            foreach (KeyValuePair<Character, Scent> pair in Marks)
            {
                if (pair.Key == null || pair.Key.IsDead() || Time.time >= pair.Value.Until)
                {
                    Gone.Add(pair.Key);
                }
            }
            foreach (Character character in Gone)
            {
                Marks.Remove(character);
            }
            Gone.Clear();
        }

        /// <summary>
        /// A new foe arriving with the table full triggers a prune and, if it is still full, the
        /// eviction of the mark that expires soonest. An existing mark only has its expiry pushed
        /// out to now plus Lasts.
        /// </summary>
        private static void Mark(Character who, MarkedPrey rule)
        {
            Scent scent;
            if (!Marks.TryGetValue(who, out scent))
            {
                if (Marks.Count >= rule.Most)
                {
                    Prune();
                }

                if (Marks.Count >= rule.Most)
                {
                    Oldest();
                }

                scent = new Scent();
                Marks[who] = scent;
            }

            scent.Until = Time.time + rule.Lasts;

            // ShownAt starts at −10, so a first mark shows at once, while hits within 1.5 s of the
            // last show stay silent. Shown at 5 s, a hit at 6 s only refreshes, and one at 6.6 s
            // shows again.
            if (Time.time - scent.ShownAt < 1.5f)
            {
                return;
            }

            // Now and then only: a fresh mark shows its look and sound at the prey's centre.
            scent.ShownAt = Time.time;
            Vector3 centre = who.GetCenterPoint();
            OdinsTwinBlades.Show(rule.Look, centre);
            OdinsTwinBlades.Show(rule.Sound, centre);
        }

        private static void Oldest()
        {
            Character earliest = null;
            float first = float.MaxValue;

            foreach (KeyValuePair<Character, Scent> pair in Marks)
            {
                if (pair.Value.Until < first)
                {
                    first = pair.Value.Until;
                    earliest = pair.Key;
                }
            }

            // With an empty table first stays at MaxValue, and nothing is removed.
            if (first < float.MaxValue)
            {
                Marks.Remove(earliest);
            }
        }

        // ------------------------------------------------- blood, drawn from the caster ---

        // A shaft loosed with no arrows from the bag costs the wielder health, but never
        // takes them below one point.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static void Bled(Humanoid __instance, bool secondaryAttack, bool __result)
        {
            // Only a successful primary attack while blood draw is on costs health, and only for
            // the local player holding a blood_draw bow with an empty ammo type and no arrows
            // carried.
            if (!__result || secondaryAttack || !BloodDraw.On)
            {
                return;
            }

            Player player = __instance as Player;
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }

            ItemDrop.ItemData held;
            BloodDraw draw = Power<BloodDraw>(Held(player, out held), "blood_draw");

            if (draw == null || held == null || !string.IsNullOrEmpty(held.m_shared.m_ammoType) || draw.Carrying(player))
            {
                return;
            }

            float health = player.GetHealth();
            // The cost is capped at health minus one: at 30 health a cost of 8 leaves 22, at 5 it
            // takes 4 and leaves 1, and at 1 or less nothing is taken.
            float cost = Mathf.Min(draw.Cost, health - 1f);
            if (cost > 0f)
            {
                player.SetHealth(health - cost);
            }
        }

        // ------------------------------------------------------------------- tidying up ---

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnDeath", new Type[] { })]
        private static void Fallen(Player __instance)
        {
            // The same clean-up as Tick's dead check, done at the moment of death.
            if (__instance != null && __instance == Player.m_localPlayer)
            {
                Stop(null, false);
                Marks.Clear();
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static void Leaving(Player __instance)
        {
            // Also writes the armed bow's ammo type back to empty, because Arm will not run again
            // for this player to restore it.
            if (__instance != null && __instance == Player.m_localPlayer)
            {
                Stop(null, false);
                Marks.Clear();

                if (_armed != null)
                {
                    _armed.m_ammoType = "";
                    _armed = null;
                }
            }
        }

        // Registered once the game is up.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        private static void Listen()
        {
            // Without a routed call instance nothing is registered. A failure to register is
            // logged only at debug level.
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            try
            {
                ZRoutedRpc.instance.Register<ZPackage>(Call, Heard);
            }
            catch (Exception error)
            {
                Plugin.Log.LogDebug("Supporter legendaries: Hrodvitnir could not listen for its fire: " + error.Message);
            }
        }

        // --------------------------------------------------------------------- scent ---

        private sealed class Scent
        {
            /// <summary>
            /// Until is the expiry time every reader of Marks checks, and ShownAt is the last time
            /// the mark's look played.
            /// </summary>
            internal float Until;
            internal float ShownAt = -10f;
        }
    }
}
