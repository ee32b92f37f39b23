using System;
using System.Collections.Generic;
using Jotunn.Managers;
using MidgardPlus.Patches;
using UnityEngine;
using UnityEngine.UI;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Draws a small progress label above tameable creatures around the player. A wild creature
    /// shows its taming progress: how long until it is tame, and whether it is frightened, hungry
    /// or fed. A tame one shows its breeding status: what it is waiting for, or when it is next
    /// due to give birth.
    ///
    /// Only creatures with a Tameable within reach of the player ever get a label. At most
    /// <see cref="MaxLooks"/> of the nearest are looked at, and at most <see cref="MaxLabels"/>
    /// labels are shown; the labels are kept in a pool and reused.
    ///
    /// This is drawn for the local player only. Times are formatted through
    /// <see cref="FarmPatches.Spell"/>.
    /// </summary>
    internal static class AnimalLabels
    {
        private const float Reach = 40f;               // metres from the player
        private const int MaxLabels = 24;              // labels kept at once, the rest reuse them
        private const int MaxLooks = 48;               // nearest creatures looked at each refresh
        private const float RefreshEvery = 0.5f;       // seconds between re-picking which to draw
        private static float _nextRefresh;

        private static readonly List<Shown> Pool = new List<Shown>();
        private static readonly List<Character> Near = new List<Character>();

        // Warm amber for something wrong, muted green for something ready — the eye finds the
        // needle among the labels without the numbers being unreadable.
        private const string Warn = "<color=#ffa040>";
        private const string Good = "<color=#a0e070>";

        private sealed class Shown
        {
            internal Character Animal;
            internal GameObject Label;
            internal Text Text;
        }

        private static bool ShowTaming
        {
            get { return Plugin.ShowTamingProgress != null && Plugin.ShowTamingProgress.Value; }
        }

        private static bool ShowBreeding
        {
            get { return Plugin.ShowBreedingStatus != null && Plugin.ShowBreedingStatus.Value; }
        }

        // ---- per-frame ----------------------------------------------------------------------------

        /// <summary>
        /// Called every frame. Refreshing which creatures are labelled is throttled; moving the
        /// labels that already exist is not, because a label left behind for a full refresh
        /// period is worse than an extra transform write per creature.
        /// </summary>
        internal static void Tick()
        {
            bool taming = ShowTaming;
            bool breeding = ShowBreeding;
            Player player = Player.m_localPlayer;
            Camera camera = Utils.GetMainCamera();
            if (!taming && !breeding || player == null || camera == null || Hud.instance == null || Hud.IsUserHidden()
                || ZNet.instance == null || ZNetScene.instance == null || GUIManager.IsHeadless())
            {
                HideAll();
                return;
            }

            // The refresh time is set before Refresh runs, so a refresh that returns early is
            // still not retried until the next half second.
            if (Time.time >= _nextRefresh)
            {
                _nextRefresh = Time.time + RefreshEvery;
                Refresh(player.transform.position, taming, breeding);
            }

            foreach (Shown shown in Pool)
            {
                // Labels switched off by Refresh or HideAll are skipped, so only slots dressed in
                // the last refresh are moved.
                if (shown.Label == null || !shown.Label.activeSelf)
                {
                    continue;
                }
                Character animal = shown.Animal;
                // Unity's null check also catches a creature destroyed since the last refresh; its
                // label goes dark until the next refresh hands the slot on.
                if (animal == null)
                {
                    shown.Label.SetActive(false);
                    continue;
                }
                // Slightly above the creature's own head, and off while it is behind the camera.
                Vector3 point = Utils.WorldToScreenPointScaled(camera, animal.GetTopPoint() + Vector3.up * 0.5f);
                // A z at or below zero means the point lies behind the camera, where the projected
                // x and y are mirrored and meaningless.
                if (point.z <= 0f)
                {
                    // Only the Text is disabled, not the GameObject, so the slot stays active and
                    // is shown again as soon as the creature comes back into view.
                    shown.Text.enabled = false;
                    continue;
                }
                shown.Text.enabled = true;
                shown.Label.transform.position = point;
            }
        }

        // ---- which creatures get a label, and what each says ---------------------------------------

        /// <summary>
        /// Gathers the loaded, living, non-player creatures with a Tameable within reach of
        /// <paramref name="from"/>, nearest first, and dresses the labels for them.
        /// </summary>
        private static void Refresh(Vector3 from, bool taming, bool breeding)
        {
            Near.Clear();
            // Distances are compared squared to avoid a square root per creature; 40 metres gives
            // 1600.
            const float radiusSq = Reach * Reach;
            foreach (Character character in Character.GetAllCharacters())
            {
                // A ridden creature gets no label, presumably because the rider's own view already
                // covers it.
                if (character == null || character.IsPlayer() || character.IsDead() || TameWindow.Riding(character))
                {
                    continue;
                }
                // The distance test runs before GetComponent, so far creatures never pay for the
                // component lookup.
                if ((character.transform.position - from).sqrMagnitude <= radiusSq
                    && character.GetComponent<Tameable>() != null)
                {
                    Near.Add(character);
                }
            }
            // Nearest first; only the first MaxLooks are described, and at most MaxLabels of
            // those are dressed.
            Near.Sort((Character a, Character b) =>
            {
                Vector3 offA = a.transform.position - from; float distA = offA.sqrMagnitude;
                Vector3 offB = b.transform.position - from; return distA.CompareTo(offB.sqrMagnitude);
            });

            int shown = 0;
            // Two limits apply: at most 48 creatures are described even when fewer than 24 produce
            // text, which bounds the cost of Describe on a crowded farm.
            for (int candidate = 0, limit = Mathf.Min(Near.Count, MaxLooks); candidate < limit && shown < MaxLabels; candidate++)
            {
                string text = Describe(Near[candidate], taming, breeding);
                if (string.IsNullOrEmpty(text))
                {
                    continue;
                }
                // Slots are filled in order 0, 1, 2 and so on, so the pool only grows to the
                // largest number of labels ever shown at once.
                Shown slot = Slot(shown);
                if (slot == null)
                {
                    // Returning here leaves later slots with their old creatures; the next refresh
                    // starts over from slot 0.
                    return; // canvas gone; HUD teardown will clean up next UI build
                }
                slot.Animal = Near[candidate];
                // Text is only assigned when it changed, which spares a UI rebuild of an unchanged
                // label every refresh.
                if (slot.Text.text != text)
                {
                    slot.Text.text = text;
                }
                // A label switched off by HideAll is brought back here once it is dressed again.
                if (!slot.Label.activeSelf)
                {
                    slot.Label.SetActive(true);
                }
                shown++;
            }
            // Every slot past the last one used is released and hidden, so a creature that walked
            // out of reach loses its label.
            for (int index = shown; index < Pool.Count; index++)
            {
                Pool[index].Animal = null;
                if (Pool[index].Label != null && Pool[index].Label.activeSelf)
                {
                    Pool[index].Label.SetActive(false);
                }
            }
        }

        private static Shown Slot(int index)
        {
            // A destroyed label in a slot about to be used means the HUD canvas was rebuilt; every
            // pooled entry is dropped, not just this one, because they all lived on that canvas.
            if (index < Pool.Count && Pool[index].Label == null)
            {
                Pool.Clear(); // the canvas is gone (teardown); forget the corpses, build fresh
            }
            // New labels start inactive; Refresh switches them on once they hold text.
            while (Pool.Count <= index)
            {
                GUIManager manager = GUIManager.Instance;
                if (manager == null || Hud.instance.m_rootObject == null)
                {
                    return null;
                }
                Vector2 centre = new Vector2(0.5f, 0.5f);
                GameObject root = manager.CreateText("", Hud.instance.m_rootObject.transform, centre, centre, Vector2.zero,
                    manager.AveriaSerif, 16, manager.ValheimBeige, true, Color.black, 320f, 80f, false);
                Text label = root != null ? root.GetComponent<Text>() : null;
                if (label == null)
                {
                    return null;
                }
                label.alignment = TextAnchor.LowerCenter;
                // Labels must not catch raycasts, or they would block clicks meant for the HUD
                // beneath them.
                label.raycastTarget = false;
                label.supportRichText = true;
                // With overflow on both axes the text is never cut or wrapped by the 320 by 80
                // box, whatever the label's length.
                label.horizontalOverflow = HorizontalWrapMode.Overflow;
                label.verticalOverflow = VerticalWrapMode.Overflow;
                RectTransform rect = root.GetComponent<RectTransform>();
                if (rect != null)
                {
                    rect.pivot = new Vector2(0.5f, 0f); // anchored at its bottom, sitting over the head
                }
                root.SetActive(false);
                Pool.Add(new Shown { Label = root, Text = label });
            }
            return Pool[index];
        }

        private static void HideAll()
        {
            foreach (Shown shown in Pool)
            {
                shown.Animal = null;
                if (shown.Label != null && shown.Label.activeSelf)
                {
                    shown.Label.SetActive(false);
                }
            }
        }

        /// <summary>
        /// One creature's label, or empty when there is nothing worth saying: a wild creature when
        /// taming is off, or a tame one with no skill line when breeding is off.
        /// </summary>
        private static string Describe(Character character, bool taming, bool breeding)
        {
            Tameable tameable = character.GetComponent<Tameable>();
            ZDO zdo = Zdo(character);
            if (tameable == null || zdo == null)
            {
                return "";
            }
            string body;
            if (character.IsTamed())
            {
                body = breeding ? BreedingReason(character, tameable, zdo) : "";
            }
            else
            {
                body = taming ? TamingStatus(character, tameable, zdo) : "";
            }
            // Skill lines go above the creature's state.
            string skills = breeding && character.IsTamed() ? TameSkills.Label(character) : "";
            if (!string.IsNullOrEmpty(skills))
            {
                body = string.IsNullOrEmpty(body) ? skills : skills + "\n" + body;
            }
            if (string.IsNullOrEmpty(body))
            {
                return "";
            }
            return Name(character, tameable) + TameSkills.TraitTag(character) + "\n" + body;
        }

        internal static ZDO Zdo(Component component)
        {
            ZNetView view = component != null ? component.GetComponent<ZNetView>() : null;
            return view == null || !view.IsValid() ? null : view.GetZDO();
        }

        /// <summary>
        /// The display name, as Tameable shows it in its own hover text
        /// (<c>Tameable.GetHoverName</c>); if that fails, m_name localised when a localisation
        /// is loaded, else m_name as it is.
        /// </summary>
        private static string Name(Character character, Tameable tameable)
        {
            // If GetHoverName throws, the label falls back to the plain name instead of losing the
            // whole label.
            try
            {
                return tameable.GetHoverName();
            }
            catch (Exception)
            {
                return Localization.instance != null ? Localization.instance.Localize(character.m_name) : character.m_name;
            }
        }

        private static bool Alerted(Character character)
        {
            BaseAI ai = character.GetComponent<BaseAI>();
            return ai != null && ai.IsAlerted();
        }

        private static double Since(ZDO zdo, int key)
        {
            long ticks = zdo.GetLong(key, 0L);
            // A stored zero means the event never happened, and double.MaxValue reads as an
            // endless wait; ticks are DateTime ticks compared with server time.
            return ticks == 0L ? double.MaxValue : (ZNet.instance.GetTime() - new DateTime(ticks)).TotalSeconds;
        }

        internal static float TamingPace(Tameable tameable)
        {
            float multiplier = Plugin.TamingTimeMultiplier?.Value ?? 1f;
            // A zero or negative setting is treated as 1, leaving timing unchanged, rather than
            // stopping or reversing it.
            if (multiplier <= 0f)
            {
                multiplier = 1f;
            }
            multiplier *= GrowthPatches.AnimalMultiplier(Plugin.TamingTimes, "Taming times", tameable.gameObject);
            // A floor of 0.01 keeps the pace positive, so a remaining time is never scaled to zero
            // or below.
            return Mathf.Max(0.01f, multiplier);
        }

        internal static int BreedingLimit(Procreation procreation)
        {
            float multiplier = Plugin.BreedingLimitMultiplier?.Value ?? 1f;
            int extra = RanchingSkill.BreedingExtra(procreation.transform.position);
            // At exactly 1 the vanilla cap is kept as is; otherwise it is scaled and rounded with
            // a floor of 1, so a multiplier of 0.5 on a cap of 5 gives 3 (2.5 rounded to even is
            // 2, so 2) plus the skill bonus.
            if (multiplier <= 0f || Mathf.Approximately(multiplier, 1f))
            {
                return procreation.m_maxCreatures + extra;
            }
            return Mathf.Max(1, Mathf.RoundToInt(procreation.m_maxCreatures * multiplier)) + extra;
        }

        internal static string TamingStatus(Character character, Tameable tameable, ZDO zdo)
        {
            if (character == null || tameable == null || zdo == null || ZNet.instance == null || character.IsTamed())
            {
                return "";
            }
            // The floor of 1 second keeps the division below away from zero when a prefab has no
            // taming time.
            float total = Mathf.Max(1f, tameable.m_tamingTime);
            float left = zdo.GetFloat(ZDOVars.s_tameTimeLeft, total);
            bool hungry = tameable.IsHungry();
            // A full timer and an empty stomach together mean taming has not begun.
            if (left >= total && hungry)
            {
                return ""; // freshly spawned: nothing is happening yet, the label would just be noise
            }
            // Progress is how much of the timer is used: 150 left of 600 gives 75 percent,
            // truncated toward zero.
            int percent = (int)((1f - Mathf.Clamp01(left / total)) * 100f);
            // The shown time scales the remaining seconds by the taming pace, so a 0.5 multiplier
            // shows half the time.
            string progress = Loc.T("animals_tame_progress", percent, FarmPatches.Spell(left * TamingPace(tameable)));
            string state;
            if (Alerted(character))
            {
                state = Warn + Loc.T("animals_tame_frightened") + "</color>";
            }
            else if (hungry)
            {
                state = Warn + Loc.T("animals_tame_hungry") + "</color>";
            }
            else
            {
                // Since returns a huge value for a never-fed creature, but this branch only runs
                // when it is not hungry.
                state = Good + Loc.T("animals_tame_fed", FarmPatches.Spell(tameable.m_fedDuration - Since(zdo, ZDOVars.s_tameLastFeeding))) + "</color>";
            }
            return progress + "\n" + state;
        }

        internal static string BreedingReason(Character character, Tameable tameable, ZDO zdo)
        {
            if (character == null || zdo == null || ZNet.instance == null || ZNetScene.instance == null)
            {
                return "";
            }
            Procreation breeder = character.GetComponent<Procreation>();
            if (breeder == null) // a non-breeding creature, or a still-growing young one
            {
                Growup growUp = character.GetComponent<Growup>();
                BaseAI ai = character.GetComponent<BaseAI>();
                if (growUp == null || ai == null)
                {
                    return "";
                }
                // The grow time is scaled the same way growth itself is, so the countdown matches
                // when the young actually grows up.
                double left = growUp.m_growTime * GrowthPatches.AnimalMultiplier(Plugin.AnimalGrowUpTimes, "Animal grow up times", growUp.gameObject, growUp.m_grownPrefab) - ai.GetTimeSinceSpawned().TotalSeconds;
                return left > 0d
                    ? Loc.T("animals_breed_young", FarmPatches.Spell(left))
                    : Loc.T("animals_breed_young_soon");
            }
            if (tameable == null || !tameable.IsTamed())
            {
                return Warn + Loc.T("animals_breed_wild") + "</color>";
            }
            // A pregnant creature reports its due time ahead of the other blockers, because
            // nothing else matters until it gives birth.
            if (zdo.GetLong(ZDOVars.s_pregnant, 0L) != 0L)
            {
                double left = breeder.m_pregnancyDuration * GrowthPatches.AnimalMultiplier(Plugin.BreedingTimes, "Breeding times", breeder.gameObject) - Since(zdo, ZDOVars.s_pregnant);
                return Good + (left > 0d ? Loc.T("animals_breed_pregnant", FarmPatches.Spell(left)) : Loc.T("animals_breed_due")) + "</color>";
            }
            if (tameable.IsHungry())
            {
                return Warn + Loc.T("animals_breed_hungry") + "</color>";
            }
            if (Alerted(character))
            {
                return Warn + Loc.T("animals_breed_frightened") + "</color>";
            }

            // The population and partner checks, counted around the breeder.
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            if (prefab == null)
            {
                return "";
            }
            GameObject offspringPrefab = breeder.m_offspring != null
                ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(breeder.m_offspring)) : null;
            Vector3 position = breeder.transform.position;
            // Adults and their offspring count together toward the population cap, both within the
            // total check range.
            int population = SpawnSystem.GetNrOfInstances(prefab, position, breeder.m_totalCheckRange, false, false);
            if (offspringPrefab != null)
            {
                population += SpawnSystem.GetNrOfInstances(offspringPrefab, position, breeder.m_totalCheckRange, false, false);
            }
            int maximum = BreedingLimit(breeder);
            if (population >= maximum)
            {
                return Warn + Loc.T("animals_breed_crowded", population, maximum, Mathf.RoundToInt(breeder.m_totalCheckRange)) + "</color>";
            }

            bool separatePartners = breeder.m_seperatePartner != null;
            int partners = SpawnSystem.GetNrOfInstances(separatePartners ? breeder.m_seperatePartner : prefab, position, breeder.m_partnerCheckRange, false, true);
            // With no separate partner prefab, the count includes the breeder itself, so a partner
            // means at least two; a creature that breeds without a partner always counts as having
            // one.
            bool hasPartner = breeder.m_noPartnerOffspring != null || (separatePartners ? partners >= 1 : partners >= 2);
            if (!hasPartner)
            {
                return Warn + Loc.T("animals_breed_no_partner", Mathf.RoundToInt(breeder.m_partnerCheckRange)) + "</color>";
            }
            return Good + Loc.T("animals_breed_ready", zdo.GetInt(ZDOVars.s_lovePoints, 0), breeder.m_requiredLovePoints, population, maximum) + "</color>";
        }
    }
}
