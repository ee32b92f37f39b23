/*
 * Shows a tame's five skills, progress, bonuses, traits, lineage and status in a static Unity
 * panel. A Harmony postfix on Player.Update calls Pressed every frame. Pressed first runs Tick,
 * which closes the window when its tame is no longer fit to show and otherwise refills it every
 * half second. It then toggles the window on the shortcut key. Open clears any earlier window,
 * records the tame and calls Build. Build creates the widgets and keeps references to them in
 * static fields and arrays, which Fill rewrites. Close destroys all of it and lifts the input
 * block. A prefix on Menu.Update swallows Escape while the window is up.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The window a player opens to see a tame plainly: its five skills, how far each has come,
    /// what it gives, and its traits.
    ///
    /// It is opened on the one the player is pointing at, or on the saddled one under the
    /// player. It closes when the tame is gone, dead or no longer eligible, or when the player
    /// is further than fifteen metres from it and not riding it.
    /// </summary>
    internal static class TameWindow
    {
        /// <summary>
        /// Panel size in UI units, also given to PanelScale as the base size.
        /// </summary>
        private const float Width = 860f;
        private const float Height = 600f;
        /// <summary>
        /// Metres past which the window closes on a tame the player is not riding; the trait effect
        /// text prints it too, rounded to 15.
        /// </summary>
        private const float Reach = 15f;
        /// <summary>
        /// Seconds between refills, so the texts are rewritten twice a second rather than every
        /// frame.
        /// </summary>
        private const float Reread = 0.5f;

        /// <summary>
        /// The toggle shortcut; a MainKey of KeyCode.None counts as no key at all.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> Key;

        /// <summary>
        /// When on, Fill looks up the "_long" form of each effect string.
        /// </summary>
        internal static ConfigEntry<bool> LongText;

        /// <summary>
        /// Non-null exactly while the window is open; every widget below is its child and goes with
        /// it in Close.
        /// </summary>
        private static GameObject _panel;
        /// <summary>
        /// Set by Open before Build, and read by Tick and Fill on every refresh.
        /// </summary>
        private static Character _tame;
        /// <summary>
        /// Draws the tame into the RawImage in the preview frame; made at the end of Build and
        /// dropped in Close.
        /// </summary>
        private static TamePreview _preview;
        /// <summary>
        /// Compared with unscaled time, so refills keep coming when the game's time scale is zero.
        /// </summary>
        private static float _rereadAt;
        /// <summary>
        /// These point at widgets made by Build, so Fill can rewrite them without searching the
        /// hierarchy; Close nulls them.
        /// </summary>
        private static Text _title;
        private static Text _status;
        private static Text _lineage;
        private static RectTransform _traitRow;

        /// <summary>Whether it is open at all.</summary>
        internal static bool IsOpen
        {
            get { return _panel != null; }
        }

        /// <summary>Whether a key has been given.</summary>
        internal static bool KeySet
        {
            // KeyCode.None is taken to mean no key has been given.
            get { return Key != null && Key.Value.MainKey != KeyCode.None; }
        }

        /// <summary>Whether the long text option is switched on.</summary>
        internal static bool Long
        {
            get { return LongText != null && LongText.Value; }
        }

        internal static string KeyName
        {
            // Empty when there is no key, which is why Short picks the no-key string instead of
            // printing it.
            get { return KeySet ? Key.Value.ToString() : ""; }
        }

        /// <summary>Whether the player is riding the given character.</summary>
        internal static bool Riding(Character character)
        {
            // False while riding some other tame, since the saddle's character must be this exact
            // one.
            Player player = Player.m_localPlayer;
            if (player == null || character == null || !player.IsRiding()) { return false; }
            Sadle sadle = player.GetDoodadController() as Sadle;
            return sadle != null && sadle.GetCharacter() == character;
        }

        /// <summary>The character under the player, if there is one.</summary>
        internal static Character Ridden()
        {
            Player player = Player.m_localPlayer;
            // Null when not riding, or when the controller held is not a saddle.
            if (player == null || !player.IsRiding()) { return null; }
            Sadle sadle = player.GetDoodadController() as Sadle;
            return sadle != null ? sadle.GetCharacter() : null;
        }

        /// <summary>Every point the tame has earned across the five skills.</summary>
        internal static int Total(TameSkills.Sheet sheet)
        {
            // Reads exactly five slots, so every sheet must hold at least five skills; the sum is
            // unclamped, unlike the per-skill values Fill shows.
            int total = 0;
            for (int i = 0; i < 5; i++) { total += TameSkillsMath.Points(sheet.Skill[i]); }
            return total;
        }

        /// <summary>
        /// The line that says a tame can be looked at. The key is only printed when there is one.
        /// </summary>
        internal static string Short(TameSkills.Sheet sheet)
        {
            // Both strings get the same total, and only the keyed one adds the key name.
            string text = KeySet
                ? Loc.T("tamewin_short", Total(sheet), KeyName)
                : Loc.T("tamewin_short_nokey", Total(sheet));
            // Rich text colour, so the line stands out in a hover text.
            return "<color=#c8b27a>" + text + "</color>";
        }

        /// <summary>
        /// The window is for a tame the player can touch - a saddled one under them, or an
        /// eligible one they are looking at.
        /// </summary>
        private static Character Pick(Player player)
        {
            // A ridden tame wins over the one being pointed at and skips the eligibility test
            // here; Tick still closes the window if it is not eligible.
            Character ridden = Ridden();
            if (ridden != null) { return ridden; }
            GameObject under = player.GetHoverObject();
            // GetComponentInParent lets a hit on a child collider resolve to the character that
            // owns it.
            Character hover = under != null ? under.GetComponentInParent<Character>() : null;
            return hover != null && TameSkills.Eligible(hover) ? hover : null;
        }

        internal static void Open(Character tame)
        {
            // Nothing is built on a headless server or when there is no front GUI canvas to parent
            // to.
            if (tame == null || GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null) { return; }
            // Clears any earlier window first, so its panel and preview are not left behind when a
            // new tame is opened.
            Close();
            _tame = tame;
            Build();
        }

        internal static void Close()
        {
            // The preview is released before the panel it draws into is destroyed.
            if (_preview != null) { _preview.Drop(); _preview = null; }
            if (_panel != null)
            {
                UnityEngine.Object.Destroy(_panel);
                _panel = null;
                // Paired with the BlockInput(true) in Build, and only reached when a panel
                // existed, so an extra Close does not unblock input twice.
                GUIManager.BlockInput(false);
            }
            _tame = null;
            // Reset to -1 so the next Fill always rebuilds the badges: a tame with traits 0
            // differs from -1 and gets its "no traits" line.
            _traitsShown = -1;
            _title = _status = _lineage = null;
            _traitRow = null;
        }

        // ------------------------------------------------------------------ lifetime

        /// <summary>
        /// Refreshes it while it is open, twice a second, and closes it when there is no
        /// longer anything for it to be about.
        /// </summary>
        private static void Tick(Player player)
        {
            if (_panel == null) { return; }
            // Every close condition is checked each frame before any refresh, so Fill never runs
            // on a dead, missing or ineligible tame. The distance test is skipped while riding it.
            if (player == null || player.IsDead() || !TameSkills.On
                || _tame == null || _tame.IsDead() || !TameSkills.Eligible(_tame)
                || (!Riding(_tame) && Vector3.Distance(player.transform.position, _tame.transform.position) > Reach))
            {
                Close();
                return;
            }
            // The preview is ticked every frame, while the texts wait for the half-second timer.
            if (_preview != null) { _preview.Tick(); }
            if (Time.unscaledTime < _rereadAt) { return; }
            _rereadAt = Time.unscaledTime + Reread;
            Fill();
        }

        private static void Build()
        {
            // Every widget is anchored at the panel's top centre, so x is measured from the middle
            // and y runs downward as a negative number.
            GUIManager gui = GUIManager.Instance;
            Vector2 centre = new Vector2(0.5f, 0.5f);
            _panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, centre, centre, Vector2.zero, Width, Height, false);
            PanelScale.Attach((RectTransform)_panel.transform, new Vector2(Width, Height), 0.3f, null);
            PanelScale.KeepOnScreen((RectTransform)_panel.transform, null);
            // Held until Close lifts it.
            GUIManager.BlockInput(true);
            _title = Write("", new Vector2(0, -40), 820, 34, 30, gui.NorseBold, gui.ValheimOrange, TextAnchor.MiddleCenter);
            // Left column frame for the tame preview.
            RectTransform frame = Box("PreviewFrame", new Vector2(-250, -290), new Vector2(300, 380), new Color(0.2f, 0.15f, 0.11f, 0.97f));
            GameObject canvas = new GameObject("View", new Type[] { typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage) })
            {
                layer = _panel.layer
            };
            RectTransform canvasRect = (RectTransform)canvas.transform;
            canvasRect.SetParent(frame, false);
            canvasRect.anchorMin = Vector2.zero;
            canvasRect.anchorMax = Vector2.one;
            // The image fills the frame, inset six units on each side.
            canvasRect.offsetMin = new Vector2(6, 6);
            canvasRect.offsetMax = new Vector2(-6, -6);
            RawImage image = canvas.GetComponent<RawImage>();
            image.color = Color.white;
            // The image is a raycast target, unlike every other widget made here, and starts
            // disabled; TamePreview is given it below.
            image.raycastTarget = true;
            image.enabled = false;
            Write(Loc.T("tamewin_drag"), new Vector2(-250, -490), 300, 22, 14, gui.AveriaSerif, Color.gray, TextAnchor.MiddleCenter);
            Write(Loc.T("tamewin_skills"), new Vector2(170, -84), 480, 28, 20, gui.NorseBold, gui.ValheimOrange, TextAnchor.MiddleLeft);
            for (int i = 0; i < 5; i++)
            {
                // Rows are 46 units apart: row 0 sits at -118 and row 4 at -302.
                float y = -118 - i * 46;
                Write(TameSkills.SkillName(i), new Vector2(-10, y), 120, 24, 17, gui.AveriaSerif, gui.ValheimBeige, TextAnchor.MiddleLeft);
                Levels[i] = Write("", new Vector2(70, y), 40, 24, 18, gui.AveriaSerif, gui.ValheimOrange, TextAnchor.MiddleRight);
                // A 180-wide dark track at the bar's position, with the fill laid inside it.
                RectTransform track = Box("Bar", new Vector2(200, y + 4), new Vector2(180, 12), new Color(0, 0, 0, 0.55f));
                GameObject fill = new GameObject("Fill", new Type[] { typeof(RectTransform), typeof(CanvasRenderer), typeof(Image) })
                {
                    layer = _panel.layer
                };
                RectTransform fillRect = (RectTransform)fill.transform;
                fillRect.SetParent(track, false);
                // Anchored to the track's left edge with a left pivot, so the width Fill sets
                // grows rightward. The offsets inset it one unit top and bottom and start it at
                // zero width.
                fillRect.anchorMin = new Vector2(0, 0);
                fillRect.anchorMax = new Vector2(0, 1);
                fillRect.pivot = new Vector2(0, 0.5f);
                fillRect.offsetMin = new Vector2(1, 1);
                fillRect.offsetMax = new Vector2(1, -1);
                Image bar = fill.GetComponent<Image>();
                bar.color = new Color(0.86f, 0.62f, 0.25f, 1.0f);
                bar.raycastTarget = false;
                Fills[i] = fillRect;
                // The progress line sits 13 units under the bar; the bonus text sits at the right
                // end of the row.
                Nexts[i] = Write("", new Vector2(200, y - 13), 180, 18, 13, gui.AveriaSerif, Color.gray, TextAnchor.MiddleCenter);
                Gives[i] = Write("", new Vector2(352, y), 116, 36, 14, gui.AveriaSerif, new Color(0.63f, 0.88f, 0.44f, 1.0f), TextAnchor.MiddleRight);
            }
            Write(Loc.T("tamewin_traits"), new Vector2(170, -350), 480, 28, 20, gui.NorseBold, gui.ValheimOrange, TextAnchor.MiddleLeft);
            // A bare container for the trait badges, 480 by 50; Badges replaces its children.
            _traitRow = (RectTransform)new GameObject("Traits", new Type[] { typeof(RectTransform) })
            {
                layer = _panel.layer
            }.transform;
            _traitRow.SetParent(_panel.transform, false);
            _traitRow.anchorMin = new Vector2(0.5f, 1);
            _traitRow.anchorMax = new Vector2(0.5f, 1);
            _traitRow.pivot = new Vector2(0.5f, 0.5f);
            _traitRow.anchoredPosition = new Vector2(170, -394);
            _traitRow.sizeDelta = new Vector2(480, 50);
            Write(Loc.T("tamewin_lineage"), new Vector2(170, -436), 480, 28, 20, gui.NorseBold, gui.ValheimOrange, TextAnchor.MiddleLeft);
            _lineage = Write("", new Vector2(170, -464), 480, 24, 16, gui.AveriaSerif, gui.ValheimBeige, TextAnchor.MiddleLeft);
            _status = Write("", new Vector2(170, -496), 480, 40, 16, gui.AveriaSerif, gui.ValheimBeige, TextAnchor.UpperLeft);
            Press(Loc.T("tamewin_close"), new Vector2(0, -556), 200, Close);
            // The preview is made before the first Fill, because Fill hands it the traits only
            // when it exists and the trait value has changed.
            _preview = new TamePreview(image);
            Fill();
        }

        private static void Fill()
        {
            // Returns quietly when the tame has no sheet or the window is closed.
            TameSkills.Sheet sheet = TameSkills.Of(_tame);
            if (sheet == null || _panel == null) { return; }
            // Level 1 shows no stars; level 3 shows 2.
            int stars = Mathf.Max(0, _tame.GetLevel() - 1);
            _title.text = TameSkills.NameOf(_tame) + (stars > 0 ? "  " + Loc.T("tamewin_stars", stars) : "");
            for (int i = 0; i < 5; i++)
            {
                // Clamped to 0 to 100 so the bar and the level text stay in range.
                float value = TameSkillsMath.Clamp(sheet.Skill[i], 0f, 100f);
                int points = TameSkillsMath.Points(value);
                Levels[i].text = points.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Progress is the part past the whole level, times 100 and floored: a value of
                // 37.25 with 37 points shows 25 toward 38. At 100 points it says max instead.
                Nexts[i].text = points >= 100f ? Loc.T("tamewin_max") : Loc.T("tamewin_next", Mathf.FloorToInt((value - points) * 100f), points + 1);
                // With "Long tame skill text" each line says in full what the skill gives.
                Gives[i].text = Loc.T(Long ? Effects[i] + "_long" : Effects[i], TameSkillsMath.Percent(TameSkills.Factor(sheet, i)));
                // 178 is the track's 180 less the one-unit inset each side: a value of 50 gives a
                // width of 89.
                Fills[i].sizeDelta = new Vector2(Mathf.Max(0f, 178f * value / 100f), Fills[i].sizeDelta.y);
            }
            // Badges and the preview are rebuilt only when the trait value changes, since Badges
            // destroys and recreates objects.
            if (_traitsShown != sheet.Traits)
            {
                _traitsShown = sheet.Traits;
                Badges(sheet.Traits);
                if (_preview != null) { _preview.Show(_tame, sheet.Traits); }
            }
            // A generation of 0 is shown as wild; the bloodline shows the unclamped total out of
            // 500.
            string lineage = sheet.Generation > 0 ? Loc.T("tameskills_generation", sheet.Generation) : Loc.T("tamewin_wild");
            _lineage.text = lineage + ", " + Loc.T("tamewin_bloodline", Total(sheet), 500);
            Tameable tameable = _tame.GetComponent<Tameable>();
            string health = Loc.T("tamewin_health", Mathf.CeilToInt(_tame.GetHealth()), Mathf.CeilToInt(_tame.GetMaxHealth()));
            // A tame without a Tameable component counts as fed.
            string eaten = tameable != null && tameable.IsHungry()
                ? "<color=#ffa040>" + Loc.T("tamewin_hungry") + "</color>"
                : "<color=#a0e070>" + Loc.T("tamewin_fed") + "</color>";
            string breeding = "";
            // Any exception from the breeding lookup leaves that text empty, so health and food
            // still show.
            try
            {
                ZDO zdo = TameSkills.Zdo(_tame);
                if (zdo != null) { breeding = AnimalLabels.BreedingReason(_tame, tameable, zdo); }
            }
            catch (Exception) { breeding = ""; }
            // Breeding goes on a second line only when there is something to say.
            _status.text = health + ", " + eaten + (string.IsNullOrEmpty(breeding) ? "" : "\n" + breeding);
        }

        private static void Badges(int traits)
        {
            // Old badges are destroyed first. Each new badge is positioned by its own index, so
            // old ones still counted as children until the end of the frame do not shift them.
            for (int i = _traitRow.childCount - 1; i >= 0; i--) { UnityEngine.Object.Destroy(_traitRow.GetChild(i).gameObject); }
            GUIManager gui = GUIManager.Instance;
            int shown = 0;
            // Counts the set trait bits, only to decide between badges and the "no traits" line.
            for (int i = 0; i < TameSkillsMath.TraitList.Length; i++)
            {
                if ((traits & TameSkillsMath.TraitList[i]) != 0) { shown++; }
            }
            if (shown == 0)
            {
                GameObject none = gui.CreateText(Loc.T("tamewin_traits_none"), _traitRow, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(240, 0), gui.AveriaSerif, 15, Color.gray, true, Color.black, 480, 44, false);
                Text text = none != null ? none.GetComponent<Text>() : null;
                if (text != null) { text.alignment = TextAnchor.MiddleLeft; text.horizontalOverflow = HorizontalWrapMode.Wrap; }
                return;
            }
            // Badges run left to right 120 units apart at 0, 120, 240 and 360, so four fit in the
            // 480-wide row. Index i must also be valid in TraitColours, TraitWords and TraitSkill.
            float width = 116f;
            int index = 0;
            for (int i = 0; i < TameSkillsMath.TraitList.Length; i++)
            {
                if ((traits & TameSkillsMath.TraitList[i]) == 0) { continue; }
                Color colour = TamePreview.TraitColours[i];
                GameObject badge = new GameObject("Badge", new Type[] { typeof(RectTransform), typeof(CanvasRenderer), typeof(Image) })
                {
                    layer = _panel.layer
                };
                RectTransform rect = (RectTransform)badge.transform;
                rect.SetParent(_traitRow, false);
                rect.anchorMin = new Vector2(0f, 0.5f);
                rect.anchorMax = new Vector2(0f, 0.5f);
                rect.pivot = new Vector2(0f, 0.5f);
                rect.anchoredPosition = new Vector2(index * (width + 4f), 0);
                rect.sizeDelta = new Vector2(width, 46);
                Image frame = badge.GetComponent<Image>();
                frame.color = new Color(1f, 0.83f, 0.42f, 0.9f);
                frame.raycastTarget = false;
                GameObject inner = new GameObject("Fill", new Type[] { typeof(RectTransform), typeof(CanvasRenderer), typeof(Image) })
                {
                    layer = _panel.layer
                };
                RectTransform innerRect = (RectTransform)inner.transform;
                innerRect.SetParent(rect, false);
                innerRect.anchorMin = Vector2.zero;
                innerRect.anchorMax = Vector2.one;
                innerRect.offsetMin = new Vector2(2, 2);
                innerRect.offsetMax = new Vector2(-2, -2);
                Image face = inner.GetComponent<Image>();
                // The inner face is the trait colour at 30 percent brightness, with the trait name
                // in full colour on top.
                face.color = new Color(colour.r * 0.3f, colour.g * 0.3f, colour.b * 0.3f, 0.95f);
                face.raycastTarget = false;
                string label = "<color=#" + ColorUtility.ToHtmlStringRGB(colour) + ">" + Loc.T("tameskills_trait_" + TraitWords[i]) + "</color>  <color=#ffd36b>" + Loc.T("tamewin_rare") + "</color>";
                // The effect names the skill the trait is tied to, with the reach distance
                // rounded.
                string effect = Loc.T("tamewin_trait_effect", Mathf.RoundToInt(Reach), TameSkills.SkillName(TraitSkill[i]));
                GameObject text = gui.CreateText(label + "\n" + effect, rect, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, gui.AveriaSerif, 13, gui.ValheimBeige, true, Color.black, width - 6, 44, false);
                Text words = text != null ? text.GetComponent<Text>() : null;
                if (words != null)
                {
                    words.alignment = TextAnchor.MiddleCenter;
                    words.supportRichText = true;
                    words.raycastTarget = false;
                }
                index++;
            }
        }

        // ------------------------------------------------------------------ widgets

        private static RectTransform Box(string name, Vector2 position, Vector2 size, Color colour)
        {
            // Made with an Image so it can be coloured; it takes no raycasts and is anchored like
            // the text widgets.
            GameObject go = new GameObject(name, new Type[] { typeof(RectTransform), typeof(CanvasRenderer), typeof(Image) });
            go.layer = _panel.layer;
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(_panel.transform, false);
            rect.anchorMin = new Vector2(0.5f, 1);
            rect.anchorMax = new Vector2(0.5f, 1);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            Image image = go.GetComponent<Image>();
            image.color = colour;
            image.raycastTarget = false;
            return rect;
        }

        private static Text Write(string text, Vector2 position, float width, float height, int size, Font font, Color colour, TextAnchor anchor)
        {
            GUIManager gui = GUIManager.Instance;
            Vector2 top = new Vector2(0.5f, 1);
            // CreateText may give null, in which case the method returns null.
            GameObject go = gui.CreateText(text, _panel.transform, top, top, position, font, size, colour, true, Color.black, width, height, false);
            Text words = go != null ? go.GetComponent<Text>() : null;
            if (words != null)
            {
                words.alignment = anchor;
                words.supportRichText = true;
                words.raycastTarget = false;
                // Wraps across and spills downward, so long strings run below their box rather
                // than being cut.
                words.horizontalOverflow = HorizontalWrapMode.Wrap;
                words.verticalOverflow = VerticalWrapMode.Overflow;
            }
            return words;
        }

        private static void Press(string text, Vector2 position, float width, Action click)
        {
            GUIManager gui = GUIManager.Instance;
            Vector2 top = new Vector2(0.5f, 1);
            // Buttons are a fixed 38 units high.
            GameObject go = gui.CreateButton(text, _panel.transform, top, top, position, width, 38);
            Button button = go != null ? go.GetComponent<Button>() : null;
            if (button != null) { button.onClick.AddListener(() => click()); }
        }

        // ------------------------------------------------------------------ input

        internal static void Pressed(Player player)
        {
            // Player.Update runs for every Player instance, so only the local one goes on.
            if (player != Player.m_localPlayer) { return; }
            try
            {
                // Ticks before the key check, so the window refreshes and closes even when no key
                // is pressed.
                Tick(player);
                if (!KeySet || !Shortcuts.Down(Key.Value)) { return; }
                // A second press closes the window before the busy checks, so it can always be
                // shut.
                if (IsOpen) { Close(); return; }
                // A chat box or a text request in front of it is using the keyboard.
                if (Ui.Busy() || TextInput.instance != null && TextInput.IsVisible()) { return; }
                if (!TameSkills.On)
                {
                    player.Message(MessageHud.MessageType.Center, Loc.T("tameskills_admin_off"));
                    return;
                }
                Character tame = Pick(player);
                if (tame == null) { player.Message(MessageHud.MessageType.Center, Loc.T("tamewin_none")); return; }
                // A tame with no sheet yet gets a message naming it instead of an empty window.
                if (TameSkills.Of(tame) == null) { player.Message(MessageHud.MessageType.Center, Loc.T("tameskills_admin_unrolled", TameSkills.NameOf(tame))); return; }
                Open(tame);
            }
            catch (Exception ex)
            {
                // Any failure closes the window, and the "panel" entry in Warned means the error
                // is logged once per run.
                Close();
                if (Warned.Add("panel")) { Plugin.Log.LogError("The tame window tripped up and closed. The game carries on, and this is only logged once. " + ex); }
            }
        }

        /// <summary>
        /// Localisation keys in skill order 0 to 4; Fill appends "_long" when long text is on.
        /// </summary>
        private static readonly string[] Effects = { "tamewin_eff_vitality", "tamewin_eff_strength", "tamewin_eff_swiftness", "tamewin_eff_endurance", "tamewin_eff_toughness" };
        /// <summary>
        /// Trait key suffixes in TraitList order.
        /// </summary>
        private static readonly string[] TraitWords = { "swift", "tough", "tireless", "mighty" };
        /// <summary>
        /// The skill index each trait is tied to, in TraitList order: swift is skill 2, mighty
        /// skill 1.
        /// </summary>
        private static readonly int[] TraitSkill = { 2, 4, 3, 1 };
        /// <summary>
        /// Warning keys already logged, so each is logged once per run.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>();
        /// <summary>
        /// The trait value the badges were last built for; -1 is taken as nothing shown yet.
        /// </summary>
        private static int _traitsShown = -1;
        /// <summary>
        /// One entry per skill row, overwritten by each Build and only read by Fill while a panel
        /// exists.
        /// </summary>
        private static readonly Text[] Levels = new Text[5];
        private static readonly Text[] Nexts = new Text[5];
        private static readonly Text[] Gives = new Text[5];
        private static readonly RectTransform[] Fills = new RectTransform[5];
    }

    /// <summary>Opens the window on the key, and Escape shuts it in place of the pause menu.</summary>
    [HarmonyLib.HarmonyPatch]
    internal static class TameWindowPatches
    {
        /// <summary>
        /// Runs after every Player's Update; Pressed filters to the local player.
        /// </summary>
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(Player), "Update")]
        private static void KeyPressed(Player __instance)
        {
            TameWindow.Pressed(__instance);
        }

        /// <summary>
        /// Escape goes to the window while it is open instead of going through to the pause
        /// menu behind it. Only while it is up, so the pause menu opens normally the moment
        /// it is gone.
        /// </summary>
        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(Menu), "Update")]
        private static bool EscapeCloses()
        {
            // While closed, Menu.Update runs as usual.
            if (!TameWindow.IsOpen) { return true; }
            // Escape or the controller's B button closes the window.
            if (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB")) { TameWindow.Close(); }
            // Skips Menu.Update for every frame the window is open, so the pause menu never sees
            // the Escape.
            return false;
        }
    }
}
