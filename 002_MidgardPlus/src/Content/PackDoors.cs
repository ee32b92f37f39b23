using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class PackDoors
    {
        public static Synced<bool> Lifts;
        public static Synced<bool> Plates;
        public static Synced<bool> PlateStrangers;

        internal const string PlateName = "MP_PressurePlate";
        /// <summary>The plate's settings, as the text its owner wrote at the use key.</summary>
        internal const string SettingsKey = "MP_Plate";

        private static readonly System.Reflection.FieldInfo Wards = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
        private static readonly Func<PrivateArea, bool> WardOn = SafeAccess.Call<Func<PrivateArea, bool>>(typeof(PrivateArea), "IsEnabled");
        private static float _next;

        private static bool On(Synced<bool> setting) => setting != null && setting.Value;

        /// <summary>The pressure plate in the hammer while "Pressure plates" is on: a flat board for 2 wood at a workbench.</summary>
        public static void Register()
        {
            GameObject prefab = Features.AddBlank(PlateName, new Vector3(1f, 0.05f, 1f), WearNTear.MaterialType.Wood, "pressure_plate",
                PieceCategories.Misc, CraftingStations.Workbench, () => On(Plates), ("Wood", 2));
            if (prefab != null) prefab.AddComponent<Plate>();
            RegisterLift();
        }

        /// <summary>Each frame the lifts glide; five times a second, each plate this machine owns works its doors and calls lifts.</summary>
        public static void Tick()
        {
            GlideLifts();
            if (!On(Plates) || Time.time < _next) return;
            _next = Time.time + 0.2f;
            foreach (Plate plate in UnityEngine.Object.FindObjectsOfType<Plate>()) plate.Run(Time.time);
        }

        /// <summary>Whether the player may act at the point: no enabled ward over it, or one that lets the player in.</summary>
        private static bool WardLetsIn(Vector3 point, long playerId)
        {
            bool covered = false;
            foreach (PrivateArea ward in Wards?.GetValue(null) as List<PrivateArea> ?? new List<PrivateArea>())
            {
                if (ward == null || WardOn != null && !WardOn(ward) || Utils.DistanceXZ(ward.transform.position, point) >= ward.m_radius) continue;
                covered = true;
                if (ward.GetComponent<Piece>()?.GetCreator() == playerId || ward.IsPermitted(playerId)) return true;
            }
            return !covered;
        }

        /// <summary>
        /// A plate's settings: how close to step (m), how far it reaches (m), how long it holds once left (s), the delay
        /// before it opens (s), toggle mode, doors that start open, and who counts. Written as
        /// "step 1, reach 3, hold 1, delay 0, toggle off, open off, players on, companions off, tames off, strangers off".
        /// </summary>
        internal sealed class PlateSettings
        {
            public float Step = 1f, Reach = 3f, Hold = 1f, Delay;
            public bool Toggle, Open, Players = true, Companions, Tames, Strangers;

            internal static PlateSettings Parse(string text)
            {
                PlateSettings s = new PlateSettings();
                foreach (string entry in (text ?? "").Split(','))
                {
                    string[] words = entry.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length != 2) continue;
                    bool flag = words[1] == "on";
                    float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float number);
                    number = Mathf.Max(0f, number);
                    switch (words[0])
                    {
                        case "step": s.Step = number; break;
                        case "reach": s.Reach = number; break;
                        case "hold": s.Hold = number; break;
                        case "delay": s.Delay = number; break;
                        case "toggle": s.Toggle = flag; break;
                        case "open": s.Open = flag; break;
                        case "players": s.Players = flag; break;
                        case "companions": s.Companions = flag; break;
                        case "tames": s.Tames = flag; break;
                        case "strangers": s.Strangers = flag; break;
                    }
                }
                return s;
            }

            public override string ToString() => string.Format(CultureInfo.InvariantCulture,
                "step {0}, reach {1}, hold {2}, delay {3}, toggle {4}, open {5}, players {6}, companions {7}, tames {8}, strangers {9}",
                Step, Reach, Hold, Delay, Word(Toggle), Word(Open), Word(Players), Word(Companions), Word(Tames), Word(Strangers));

            private static string Word(bool on) => on ? "on" : "off";
        }

        /// <summary>
        /// A pressure plate. Someone who counts standing on it opens the doors within its reach (after its delay), and
        /// they close again once it has been left alone for its hold time; in toggle mode each step flips them; with
        /// doors that start open it is the other way round. It never opens a door that needs a key, nor one behind a
        /// ward the one who stepped could not open (a stranger can, where the builder allowed strangers and the server
        /// lets plates do so). It only closes the doors it opened, and a step calls the lifts beside it to its floor. Use
        /// opens its settings to players the ward lets in.
        /// </summary>
        internal sealed class Plate : MonoBehaviour, Interactable, Hoverable, TextReceiver
        {
            private float _lastSeen = float.MinValue, _stepAt;
            private bool _was, _pressed, _latched;
            private readonly HashSet<Door> _opened = new HashSet<Door>();

            private ZNetView View => GetComponent<ZNetView>() is ZNetView view && view.IsValid() ? view : null;

            private PlateSettings Settings => PlateSettings.Parse(View?.GetZDO().GetString(SettingsKey, "") ?? "");

            private long Builder => GetComponent<Piece>()?.GetCreator() ?? 0L;

            /// <summary>Who counts on the plate: a player, the builder's companion or a tame standing within its step; null for nobody.</summary>
            private Character StandsOn(PlateSettings s) => Character.s_characters.FirstOrDefault(c => c != null && !c.IsDead()
                && Vector3.Distance(c.transform.position, transform.position) <= s.Step
                && (c.IsPlayer() ? s.Players : CompanionFight.IsCompanion(c)
                    ? s.Companions && CompanionSense.OwnerId(c.GetComponent<ZNetView>()) == Builder
                    : s.Tames && c.IsTamed()));

            private bool MayOpen(Character who, Vector3 at, PlateSettings s)
            {
                if (who is Player && s.Strangers && On(PlateStrangers)) return true;
                return WardLetsIn(at, who is Player stepper ? stepper.GetPlayerID() : Builder);
            }

            internal void Run(float now)
            {
                if (View == null || !View.IsOwner()) return;
                PlateSettings s = Settings;
                Character who = StandsOn(s);
                if (who != null)
                {
                    if (!_was) _stepAt = now;
                    _lastSeen = now;
                }
                _was = who != null;
                bool pressed = who != null ? now - _stepAt >= s.Delay : _pressed && now - _lastSeen < s.Hold;
                if (s.Toggle && pressed && !_pressed) _latched = !_latched;
                if (pressed && !_pressed) CallLifts(transform.position, who, s, MayOpen);
                _pressed = pressed;
                bool open = (s.Toggle ? _latched : pressed) != s.Open;
                foreach (Door door in UnityEngine.Object.FindObjectsOfType<Door>())
                {
                    ZNetView view = door.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid() || Vector3.Distance(door.transform.position, transform.position) > s.Reach) continue;
                    int state = view.GetZDO().GetInt(ZDOVars.s_state, 0);
                    if (open && state == 0 && door.m_keyItem == null && !_opened.Contains(door) && MayOpen(who, door.transform.position, s))
                    {
                        // The door swings away from the plate.
                        view.InvokeRPC("UseDoor", Vector3.Dot(door.transform.forward, door.transform.position - transform.position) >= 0f);
                        _opened.Add(door);
                    }
                    else if (!open && state != 0 && _opened.Remove(door)) view.InvokeRPC("UseDoor", true);
                }
            }

            public bool Interact(Humanoid user, bool hold, bool alt)
            {
                if (hold || View == null || !On(Plates) || TextInput.instance == null || !PrivateArea.CheckAccess(transform.position)) return false;
                TextInput.instance.RequestText(this, Loc.T("plate_topic"), 200);
                return true;
            }

            public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

            public string GetText() => Settings.ToString();

            /// <summary>The settings typed in; Strangers only from the plate's builder.</summary>
            public void SetText(string text)
            {
                if (View == null) return;
                PlateSettings now = PlateSettings.Parse(text);
                if (Player.m_localPlayer == null || Player.m_localPlayer.GetPlayerID() != Builder) now.Strangers = Settings.Strangers;
                if (!View.IsOwner()) View.ClaimOwnership();
                View.GetZDO().Set(SettingsKey, now.ToString());
            }

            public string GetHoverText()
            {
                string text = GetComponent<Piece>()?.m_name + "\n" + Loc.T("plate_hover");
                return Localization.instance != null ? Localization.instance.Localize(text) : text;
            }
        }
    }
}
