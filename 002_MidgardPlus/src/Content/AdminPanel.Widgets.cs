using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace MidgardPlus.Content
{
    // The admin panel's missing parts, declared with the shapes its files call them by: the panel's widget
    // makers, fonts and sprites, its open/close state, its builders for the tabs and its tick. They are
    // completed with the admin panel's own work; here they hold their values and build nothing.
    internal static partial class AdminPanel
    {
        public static bool AdminAvailable;
        public static float BoardCellWidth = 120f;
        public static Font BodyFont;
        public static Font HeadFont;
        public static Sprite Hairline;
        public static Sprite RingSprite;
        public static Sprite Round;
        public static float ModsWidth = 260f;
        public static bool Narrow;

        private static bool _open;

        public static bool IsOpen() => _open;

        public static void Open(Tab tab)
        {
            _open = true;
            _tab = tab;
        }

        public static void Close() => _open = false;

        /// <summary>The panel's per-frame work, run from the plugin's tick list.</summary>
        public static void Tick()
        {
        }

        public static void LoadoutTick() { }
        public static bool Allowed() => AdminAvailable;
        public static bool Typing() => false;
        public static bool Filtering() => false;
        public static bool InView(SettingRow row) => true;
        public static void Hold() { }
        public static void MoreButton() { }
        public static void FillCommandList() { }
        public static void FillLoadout() { }
        public static void ShowEverything() { }
        public static void Expanding(bool cutDown, string label) { }
        public static void PlayersArrived(string notice, bool loud) { }
        public static void RememberVanilla(ObjectDB db) { }
        public static void RememberVanillaPrefabs(ZNetScene scene) { }
        public static void RunOurs(string text) { }
        public static void PickLegend(RectTransform parent, string run) { }
        public static void Sections(List<SettingRow> rows, bool connected, bool admin) { }
        public static void ViewChips(List<SettingRow> rows) { }
        public static void KnowOurRows(List<ModConfig> mods, Dictionary<ModConfig, List<SettingRow>> rows) { }
        public static void NoteBuilt(SettingRow row, RectTransform card) { }
        public static void PushDetail(AboutText about) { }
        public static bool SwitchedOn(SettingRow row) => false;
        public static bool Same(string shown, string fallback) => string.Equals(shown, fallback, StringComparison.Ordinal);
        public static string VanillaOf(SettingRow row) => null;
        public static string LinkDescription(SettingRow row, string text, string heading, List<AboutLink> links) => text;
        public static AboutText Wrap(string text, List<AboutLink> links) => null;
        public static List<string> OverriddenNow() => new List<string>(ConfigSync.OverriddenKeys);
        public static string OverrideAbout(string id) => null;
        public static string FilterName(string filter) => filter;
        public static List<ItemInfo> Items() => new List<ItemInfo>();
        public static Sprite TrophyIcon(GameObject prefab) => null;
        public static RectTransform FullScroll() => null;

        public static int ParseInt(string text, int fallback) =>
            int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int n) ? n : fallback;

        public static RectTransform Row(RectTransform parent, float height) => null;
        public static RectTransform CardRow(RectTransform parent, float height) => null;
        public static RectTransform MakeScroll(RectTransform parent, out ScrollRect scroll) { scroll = null; return null; }
        public static Button MakeButton(Transform parent, string label, bool lit, UnityAction onClick = null, bool wide = false) => null;
        public static Button Chip(RectTransform parent, string label, bool lit, float width) => null;
        public static Button IconRow(RectTransform parent, string label, string prefab, Sprite icon, bool lit, UnityAction onClick, float height) => null;
        public static InputField CreateInputField(RectTransform parent, string placeholder, InputField.ContentType type, string text, Action onChanged = null) => null;
        public static Slider MakeSlider(RectTransform parent, float minimum, float maximum, bool whole, float start) => null;
        public static void Note(RectTransform parent, string text) { }
        public static void Header(RectTransform parent, string text) { }
        public static void Spacer(RectTransform parent) { }
        public static void GuideCard(Transform parent, string title, string body) { }
        public static void FitLabel(RectTransform bar, string text, float width) { }
        public static void Clear(RectTransform parent) { }
        public static void Squeeze(Button button, float width) { }
        public static void SetText(Button button, string text) { }
        public static void SetActive(Button button, bool lit) { }

        private sealed partial class DigDrag
        {
            public void KeepOnScreen(RectTransform target) => PanelScale.KeepOnScreen(target);
        }

        private sealed partial class Resize
        {
            public void Grow(RectTransform target, Vector2 by) { }
            public void ResetSize() { }
            public void Settle() { }
        }

        private sealed partial class DescribeBox
        {
            public void Later(Action action) { }
            public string Visible(string text) => text;
        }
    }
}
