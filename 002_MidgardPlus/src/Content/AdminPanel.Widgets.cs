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
        internal static bool AdminAvailable;
        internal static float BoardCellWidth = 120f;
        internal static Font BodyFont;
        internal static Font HeadFont;
        internal static Sprite Hairline;
        internal static Sprite RingSprite;
        internal static Sprite Round;
        internal static float ModsWidth = 260f;
        internal static bool Narrow;

        private static bool _open;

        internal static bool IsOpen() => _open;

        private static void Open(Tab tab)
        {
            _open = true;
            _tab = tab;
        }

        internal static void Close() => _open = false;

        /// <summary>The panel's per-frame work, run from the plugin's tick list.</summary>
        internal static void Tick()
        {
        }

        internal static void LoadoutTick() { }
        internal static bool Allowed() => AdminAvailable;
        internal static bool Typing() => false;
        internal static bool Filtering() => false;
        private static bool InView(SettingRow row) => true;
        internal static void Hold() { }
        internal static void MoreButton() { }
        internal static void FillCommandList() { }
        internal static void FillLoadout() { }
        internal static void ShowEverything() { }
        internal static void Expanding(bool cutDown, string label) { }
        internal static void PlayersArrived(string notice, bool loud) { }
        internal static void RememberVanilla(ObjectDB db) { }
        internal static void RememberVanillaPrefabs(ZNetScene scene) { }
        internal static void RunOurs(string text) { }
        internal static void PickLegend(RectTransform parent, string run) { }
        private static void Sections(List<SettingRow> rows, bool connected, bool admin) { }
        private static void ViewChips(List<SettingRow> rows) { }
        private static void KnowOurRows(List<ModConfig> mods, Dictionary<ModConfig, List<SettingRow>> rows) { }
        private static void NoteBuilt(SettingRow row, RectTransform card) { }
        private static void PushDetail(AboutText about) { }
        private static bool SwitchedOn(SettingRow row) => false;
        internal static bool Same(string shown, string fallback) => string.Equals(shown, fallback, StringComparison.Ordinal);
        private static string VanillaOf(SettingRow row) => null;
        private static string LinkDescription(SettingRow row, string text, string heading, List<AboutLink> links) => text;
        private static AboutText Wrap(string text, List<AboutLink> links) => null;
        internal static List<string> OverriddenNow() => new List<string>(ConfigSync.OverriddenKeys);
        internal static string OverrideAbout(string id) => null;
        internal static string FilterName(string filter) => filter;
        private static List<ItemInfo> Items() => new List<ItemInfo>();
        internal static Sprite TrophyIcon(GameObject prefab) => null;
        internal static RectTransform FullScroll() => null;

        internal static int ParseInt(string text, int fallback) =>
            int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int n) ? n : fallback;

        internal static RectTransform Row(Transform parent, float height) => null;
        internal static RectTransform CardRow(RectTransform parent, float height) => null;
        internal static RectTransform MakeScroll(RectTransform parent, out ScrollRect scroll) { scroll = null; return null; }
        internal static Button MakeButton(Transform parent, string label, bool lit, UnityAction onClick = null, bool wide = false) => null;
        internal static Button Chip(RectTransform parent, string label, bool lit, float width) => null;
        internal static Button IconRow(RectTransform parent, string label, string prefab, Sprite icon, bool lit, UnityAction onClick, float height) => null;
        internal static InputField CreateInputField(RectTransform parent, string placeholder, InputField.ContentType type, string text, Action onChanged = null) => null;
        internal static Slider MakeSlider(RectTransform parent, float minimum, float maximum, bool whole, float start) => null;
        internal static void Note(RectTransform parent, string text) { }
        internal static void Header(RectTransform parent, string text) { }
        internal static void Spacer(RectTransform parent) { }
        internal static void GuideCard(Transform parent, string title, string body) { }
        internal static void FitLabel(RectTransform bar, string text, float width) { }
        internal static void Clear(RectTransform parent) { }
        internal static void Squeeze(Component target, float width) { }
        internal static void SetText(Button button, string text) { }
        internal static void SetActive(Button button, bool lit) { }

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
            public string Visible(string text) => text;
        }

        internal static void Later(Action action) { }
        internal static void ShowTab() { }
        internal static void JumpToSetting(string guid, string key) { }
    }
}
