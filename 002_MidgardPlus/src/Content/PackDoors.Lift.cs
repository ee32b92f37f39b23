using System;
using System.Globalization;
using System.Linq;
using Jotunn.Configs;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class PackDoors
    {
        internal const string LiftName = "MP_Lift";
        /// <summary>The lift's settings, as the text its owner wrote: "height 4, speed 1".</summary>
        internal const string LiftKey = "MP_Lift";
        private const string LiftFrom = "MP_LiftFrom", LiftTo = "MP_LiftTo", LiftStart = "MP_LiftStart";
        /// <summary>Half the width of the lift's floor and platform (m), and how tall someone standing under it is.</summary>
        private const float LiftHalf = 1f, Tall = 1.8f;
        private static readonly int PlayerBody = "Player".GetStableHashCode();

        /// <summary>The lift in the hammer while "Lifts" is on: a 2 by 2 metre floor for 10 wood at a workbench.</summary>
        private static void RegisterLift()
        {
            GameObject prefab = Features.AddBlank(LiftName, new Vector3(2f * LiftHalf, 0.2f, 2f * LiftHalf), WearNTear.MaterialType.Wood, "lift",
                PieceCategories.Misc, CraftingStations.Workbench, () => On(Lifts), ("Wood", 10));
            if (prefab != null) prefab.AddComponent<Lift>();
        }

        /// <summary>Each frame every lift glides where its ZDO says.</summary>
        private static void GlideLifts()
        {
            if (!On(Lifts)) return;
            foreach (Lift lift in UnityEngine.Object.FindObjectsOfType<Lift>()) lift.Glide();
        }

        /// <summary>A plate newly stepped on calls the lifts beside it (within its reach, across the ground) to its floor.</summary>
        private static void CallLifts(Vector3 plate, Character who, PlateSettings s, Func<Character, Vector3, PlateSettings, bool> mayUse)
        {
            if (!On(Lifts) || who == null) return;
            foreach (Lift lift in UnityEngine.Object.FindObjectsOfType<Lift>())
                if (Utils.DistanceXZ(lift.transform.position, plate) <= s.Reach && mayUse(who, lift.transform.position, s)) lift.Call(plate.y);
        }

        /// <summary>A lift's height (m) and speed (m/s).</summary>
        internal sealed class LiftSettings
        {
            public float Height = 4f, Speed = 1f;

            internal static LiftSettings Parse(string text)
            {
                LiftSettings s = new LiftSettings();
                foreach (string entry in (text ?? "").Split(','))
                {
                    string[] words = entry.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length != 2 || !float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float number)) continue;
                    if (words[0] == "height") s.Height = Mathf.Max(0f, number);
                    else if (words[0] == "speed") s.Speed = Mathf.Max(0f, number);
                }
                return s;
            }

            public override string ToString() => string.Format(CultureInfo.InvariantCulture, "height {0}, speed {1}", Height, Speed);
        }

        /// <summary>
        /// A lift: a floor whose platform rides straight up to its height and back down. Where it is going and since
        /// when sits on its ZDO, so every machine shows the same glide from the world's clock; only the machine the
        /// game gave it to changes that, at the use key, a plate's call or new settings from anyone, and it halts the
        /// platform rather than bring it down onto someone under it. Each machine carries the characters it moves
        /// itself that stand on the platform. Use and the settings are for players the ward lets in.
        /// </summary>
        internal sealed class Lift : MonoBehaviour, Interactable, Hoverable, TextReceiver
        {
            private Transform _platform;
            private float _shown;
            private bool _placed;
            private ZNetView _registered;

            private ZNetView View => GetComponent<ZNetView>() is ZNetView view && view.IsValid() ? view : null;

            private LiftSettings Settings => LiftSettings.Parse(View?.GetZDO().GetString(LiftKey, "") ?? "");

            private void Awake()
            {
                _platform = transform.Find("platform");
                if (_platform != null) return;
                GameObject platform = new GameObject("platform") { layer = gameObject.layer };
                platform.transform.SetParent(transform, false);
                BoxCollider box = platform.AddComponent<BoxCollider>();
                box.size = new Vector3(2f * LiftHalf, 0.2f, 2f * LiftHalf);
                box.center = Vector3.down * 0.1f;
                _platform = platform.transform;
            }

            /// <summary>The platform's height over the floor at that time.</summary>
            private float HeightAt(DateTime now)
            {
                ZDO zdo = View.GetZDO();
                float from = zdo.GetFloat(LiftFrom, 0f), to = zdo.GetFloat(LiftTo, 0f);
                float went = Settings.Speed * (float)(now - new DateTime(zdo.GetLong(LiftStart, now.Ticks))).TotalSeconds;
                return from + Mathf.Sign(to - from) * Mathf.Min(Mathf.Abs(to - from), Mathf.Max(0f, went));
            }

            private void Register()
            {
                if (_registered == View) return;
                _registered = View;
                View.Register<float>("MP_LiftGo", (sender, to) => Go(to));
                View.Register<string>("MP_LiftSet", (sender, text) => { if (View.IsOwner()) View.GetZDO().Set(LiftKey, LiftSettings.Parse(text).ToString()); });
            }

            /// <summary>The owner sends the platform from where it is now to that height.</summary>
            private void Go(float to)
            {
                if (View == null || !View.IsOwner()) return;
                DateTime now = ZNet.instance.GetTime();
                float at = HeightAt(now);
                ZDO zdo = View.GetZDO();
                zdo.Set(LiftFrom, at);
                zdo.Set(LiftTo, Mathf.Clamp(to, 0f, Settings.Height));
                zdo.Set(LiftStart, now.Ticks);
            }

            /// <summary>Asks whoever has the lift to send it there.</summary>
            private void Send(float to)
            {
                Register();
                View.InvokeRPC("MP_LiftGo", to);
            }

            /// <summary>A call from a floor at that height: to the top or the bottom, whichever is nearer.</summary>
            internal void Call(float floor)
            {
                if (View != null) Send(floor - transform.position.y >= Settings.Height / 2f ? Settings.Height : 0f);
            }

            /// <summary>Someone under the platform whom it would come down onto at that height: a character here, or a player's body wherever it is played.</summary>
            private bool Beneath(float height) => Character.s_characters.Where(c => c != null && !c.IsDead()).Select(c => c.transform.position)
                .Concat(ZDOMan.instance.AllZDOs().Where(z => z.GetPrefab() == PlayerBody).Select(z => z.GetPosition()))
                .Any(p => transform.InverseTransformPoint(p) is Vector3 at && Mathf.Abs(at.x) <= LiftHalf && Mathf.Abs(at.z) <= LiftHalf
                    && at.y > -0.5f && at.y < _shown - 0.3f && at.y + Tall > height);

            /// <summary>Whether this machine moves the character: its own player, or a creature it has.</summary>
            private static bool Moves(Character c) => c == Player.m_localPlayer || !c.IsPlayer() && c.GetComponent<ZNetView>() is ZNetView view && view.IsValid() && view.IsOwner();

            internal void Glide()
            {
                if (View == null || ZNet.instance == null) return;
                Register();
                float height = HeightAt(ZNet.instance.GetTime());
                if (!_placed) _shown = height;
                _placed = true;
                if (height < _shown && View.IsOwner() && Beneath(height))
                {
                    Go(_shown);
                    height = _shown;
                }
                float rise = height - _shown;
                if (rise != 0f)
                    foreach (Character c in Character.s_characters.Where(c => c != null && Moves(c)).ToList())
                    {
                        Vector3 at = transform.InverseTransformPoint(c.transform.position);
                        if (Mathf.Abs(at.x) <= LiftHalf && Mathf.Abs(at.z) <= LiftHalf && Mathf.Abs(at.y - _shown) <= 0.3f) c.transform.position += Vector3.up * rise;
                    }
                _shown = height;
                _platform.localPosition = Vector3.up * height;
            }

            public bool Interact(Humanoid user, bool hold, bool alt)
            {
                if (hold || View == null || !On(Lifts) || !PrivateArea.CheckAccess(transform.position)) return false;
                if (alt)
                {
                    if (TextInput.instance == null) return false;
                    TextInput.instance.RequestText(this, Loc.T("lift_topic"), 100);
                    return true;
                }
                Send(View.GetZDO().GetFloat(LiftTo, 0f) >= Settings.Height ? 0f : Settings.Height);
                return true;
            }

            public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

            public string GetText() => Settings.ToString();

            public void SetText(string text)
            {
                if (View == null) return;
                Register();
                View.InvokeRPC("MP_LiftSet", text);
            }

            public string GetHoverText()
            {
                string text = GetComponent<Piece>()?.m_name + "\n" + Loc.T("lift_hover");
                return Localization.instance != null ? Localization.instance.Localize(text) : text;
            }
        }
    }
}
