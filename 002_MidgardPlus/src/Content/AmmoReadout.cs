using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace MidgardPlus.Content
{
    /// <summary>
    /// A readout near the crosshair: ammo remaining, or attacks/swings left on eitr or stamina. The
    /// label rides Hud.m_rootObject. A config entry chooses where it sits: right of the crosshair,
    /// below it, or a custom spot. A key cycles through the ammo kinds the inventory holds.
    /// </summary>
    internal static class AmmoReadout
    {
        /// <summary>
        /// This opens a rich-text colour, and each use closes it with &lt;/color&gt;.
        /// </summary>
        private const string Warn = "<color=#ffa040>";
        private const float RefreshEvery = 0.3f;

        private static GameObject _label;
        private static RectTransform _rect;
        private static Text _text;
        private static string _shown = "";
        private static float _next;
        private static bool _shownBelow = true;
        private static Canvas _canvas;
        private static int _placedKey = int.MinValue;

        /// <summary>
        /// The label's own rectangle, for the layout editor. Nil until the label has been built, which
        /// happens the first time it is wanted rather than at Hud.Awake.
        /// </summary>
        internal static RectTransform LayoutRect { get { return _label != null ? _rect : null; } }

        /// <summary>Called from Hud.Update postfix.</summary>
        internal static void Tick()
        {
            HandleSwitchKey();
            // The switch key is handled before this check, so it works even while the label is
            // hidden.
            if (!Wanted()) { if (_label != null && _label.activeSelf) { _label.SetActive(false); } return; }
            if (_label == null || _text == null)
            {
                Create();
                // Creation fails while GUIManager or the HUD root is missing, and is tried again
                // on the next tick.
                if (_label == null || _text == null) { return; }
            }
            bool below = !IsRight();
            int key = PlaceKey(below);
            // The label is placed again only when the key changes.
            if (key != _placedKey) { _placedKey = key; _shownBelow = below; Place(); }
            if (!_label.activeSelf) { _label.SetActive(true); }
            // The text is rebuilt at most every 0.3 seconds, while visibility and placement are
            // checked every frame.
            if (Time.time < _next) { return; }
            _next = Time.time + RefreshEvery;
            string text = Describe(Player.m_localPlayer);
            if (text != _shown) { _shown = text; _text.text = text; }
        }

        private static bool Wanted()
        {
            if (Plugin.WeaponReadoutEnabled == null || !Plugin.WeaponReadoutEnabled.Value) { return false; }
            Player player = Player.m_localPlayer;
            if (player == null || Hud.instance == null || GUIManager.IsHeadless() || Hud.IsUserHidden()) { return false; }
            // With the layout editor open the label stays shown even while the UI is busy, so it
            // can be positioned.
            if (player.IsDead() || player.InPlaceMode() || (Ui.Busy() && !HudLayoutEditor.IsOpen)) { return false; }
            return true;
        }

        private static bool IsRight() { return Plugin.WeaponReadoutPosition != null && string.Equals(Plugin.WeaponReadoutPosition.Value, "Right of crosshair", StringComparison.OrdinalIgnoreCase); }

        private static void Create()
        {
            GUIManager gui = GUIManager.Instance; if (gui == null || Hud.instance.m_rootObject == null) { return; }
            Vector2 mid = new Vector2(0.5f, 0.5f);
            _label = gui.CreateText("", Hud.instance.m_rootObject.transform, mid, mid, Vector2.zero,
                gui.AveriaSerif, 16, gui.ValheimBeige, true, Color.black, 260f, 30f, false);
            _text = _label != null ? _label.GetComponent<Text>() : null;
            _rect = _label != null ? _label.GetComponent<RectTransform>() : null;
            if (_text != null) { _text.alignment = TextAnchor.MiddleCenter; _text.raycastTarget = false; _text.horizontalOverflow = HorizontalWrapMode.Overflow; _text.supportRichText = true; }
            // The resets make a new label get placed and filled on its next tick.
            _shown = ""; _next = 0f; _canvas = null; _placedKey = int.MinValue;
        }

        /// <summary>
        /// A key over everything Place reads, so the label is not placed again on a frame where none
        /// of it has changed.
        /// </summary>
        private static int PlaceKey(bool below)
        {
            bool custom = Plugin.WeaponReadoutPosition != null && string.Equals(Plugin.WeaponReadoutPosition.Value, "Custom", StringComparison.OrdinalIgnoreCase);
            float across = custom && Plugin.WeaponReadoutAcross != null ? Plugin.WeaponReadoutAcross.Value : 0f;
            float up = custom && Plugin.WeaponReadoutUp != null ? Plugin.WeaponReadoutUp.Value : 0f;
            // across and up are scaled by 10000, so a change of 0.0001 changes the key. The int
            // arithmetic wraps unchecked.
            return ((((below ? 1 : 0) | (custom ? 2 : 0)) * 31 + Screen.width) * 31 + Screen.height) * 31
                + Mathf.RoundToInt(across * 10000f) * 31
                + Mathf.RoundToInt(up * 10000f);
        }

        private static void Place()
        {
            if (_rect == null) { return; }
            Vector2 anchor = new Vector2(0.5f, 0.5f); _rect.anchorMin = anchor; _rect.anchorMax = anchor; _rect.pivot = anchor;
            // 'Right of crosshair' sits at a fixed offset from the centre; the others at a point on the screen.
            bool custom = Plugin.WeaponReadoutPosition != null && string.Equals(Plugin.WeaponReadoutPosition.Value, "Custom", StringComparison.OrdinalIgnoreCase);
            // Right of crosshair is a fixed 70 units right of the centre and 4 units down.
            if (!custom && !_shownBelow) { _rect.anchoredPosition = new Vector2(70f, -4f); return; }
            float across = custom && Plugin.WeaponReadoutAcross != null ? Mathf.Clamp01(Plugin.WeaponReadoutAcross.Value) : 0.5f;
            // Below defaults to the centre across and 15% up from the bottom of the screen.
            float up = custom && Plugin.WeaponReadoutUp != null ? Mathf.Clamp01(Plugin.WeaponReadoutUp.Value) : 0.15f;
            Vector2 wanted = new Vector2(Screen.width * across, Screen.height * up);
            // The screen point is converted through the parent and its root canvas's camera.
            RectTransform parent = _rect.parent as RectTransform;
            if (_canvas == null) { _canvas = _rect.GetComponentInParent<Canvas>(); }
            // A screen-space overlay canvas needs a null camera for the conversion.
            Camera camera = _canvas != null && _canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? _canvas.rootCanvas.worldCamera : null;
            Vector3 world;
            // If the conversion fails, the label keeps its previous position.
            if (parent != null && RectTransformUtility.ScreenPointToWorldPointInRectangle(parent, wanted, camera, out world))
            {
                _rect.position = world;
            }
        }

        private static string Describe(Player player)
        {
            if (player == null) { return ""; }
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (weapon == null || weapon.m_shared == null) { return ""; }
            // The ammo type is checked first, so a weapon that takes ammo shows its ammo even if
            // its attack also costs stamina.
            if (!string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) { return DescribeAmmo(player, weapon); }
            Attack attack = weapon.m_shared.m_attack;
            if (attack == null) { return ""; }
            // Magic weapons draw Eitr; melee draw stamina.
            if (attack.m_attackEitr > 0f) { return DescribeEitr(player, weapon, attack); }
            if (attack.m_attackStamina > 0f) { return DescribeStamina(player, weapon, attack); }
            return "";
        }

        /// <summary>
        /// The ammo the weapon will draw and how many are left; a warning when there is none.
        /// </summary>
        private static string DescribeAmmo(Player player, ItemDrop.ItemData weapon)
        {
            ItemDrop.ItemData ammo = ResolveAmmo(player, weapon);
            if (ammo == null || ammo.m_shared == null) { return Warn + Loc.T("rest_ammo_none") + "</color>"; }
            int count = ammo.m_stack;
            string text = (Localization.instance != null ? Localization.instance.Localize(ammo.m_shared.m_name) : ammo.m_shared.m_name) + " " + count.ToString(CultureInfo.InvariantCulture);
            return count > 0 ? text : Warn + text + "</color>";
        }

        /// <summary>
        /// Which ammo the equipped weapon will actually draw: the equipped ammo item when it is held and
        /// of the weapon's type, otherwise the stack the inventory picks for that type. Nil when nothing
        /// of that type is held at all.
        /// </summary>
        internal static ItemDrop.ItemData ResolveAmmo(Player player, ItemDrop.ItemData weapon)
        {
            Inventory inventory = player.GetInventory();
            if (inventory == null) { return null; }
            ItemDrop.ItemData result = player.GetAmmoItem();
            if (result != null && result.m_shared != null)
            {
                // Equipped ammo is ignored if it is no longer in the inventory or is of another
                // type.
                if (!inventory.ContainsItem(result) || result.m_shared.m_ammoType != weapon.m_shared.m_ammoType) { result = null; }
            }
            if (result == null) { result = inventory.GetAmmoItem(weapon.m_shared.m_ammoType, null); }
            return result;
        }

        private static string DescribeEitr(Player player, ItemDrop.ItemData weapon, Attack attack)
        {
            float cost = attack.GetAttackEitr(player, weapon);
            if (cost <= 0f) { return ""; }
            // With 50 eitr and a cost of 12 this shows 4 attacks.
            int count = Mathf.Max(0, Mathf.FloorToInt(player.GetEitr() / cost));
            string text = Loc.T("rest_ammo_attacks", count);
            return count > 0 ? text : Warn + text + "</color>";
        }

        private static string DescribeStamina(Player player, ItemDrop.ItemData weapon, Attack attack)
        {
            float cost = StaminaCost(player, weapon, attack);
            if (cost <= 0f) { return ""; }
            int count = Mathf.Max(0, Mathf.FloorToInt(player.GetStamina() / cost));
            string text = Loc.T("rest_ammo_swings", count);
            return count > 0 ? text : Warn + text + "</color>";
        }

        /// <summary>
        /// The stamina an attack costs this player, after equipment, status effects, skill and missing
        /// health. Used for the readout only.
        /// </summary>
        private static float StaminaCost(Player player, ItemDrop.ItemData weapon, Attack attack)
        {
            float cost = attack.m_attackStamina;
            if (cost <= 0f) { return 0f; }
            float skillFactor = player.GetSkillFactor(weapon.m_shared.m_skillType);
            // Home items use the home-item modifier instead of the attack-stamina one.
            cost = attack.m_isHomeItem ? cost * (1f + player.GetEquipmentHomeItemModifier()) : cost * (1f + player.GetEquipmentAttackStaminaModifier());
            // The status effects adjust cost in place through the ref argument.
            player.GetSEMan().ModifyAttackStaminaUsage(cost, ref cost, true);
            // With a skill factor of 0.5, a cost of 20 drops by 3.3 to 16.7.
            cost -= cost * 0.33f * skillFactor;
            // This can bring the cost to zero or below, and then DescribeStamina shows nothing.
            if (attack.m_staminaReturnPerMissingHP > 0f) { cost -= (player.GetMaxHealth() - player.GetHealth()) * attack.m_staminaReturnPerMissingHP; }
            return cost;
        }

        // ------------------------------------------------------------- switch key

        private static void HandleSwitchKey()
        {
            ConfigEntry<KeyboardShortcut> entry = Plugin.AmmoSwitchKey;
            if (entry == null) { return; }
            KeyboardShortcut shortcut = entry.Value;
            // An unbound key is ignored.
            if (shortcut.MainKey == KeyCode.None || !Shortcuts.Down(shortcut)) { return; }
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || Ui.Busy()) { return; }
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (weapon == null || weapon.m_shared == null || string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) { return; }
            SwitchAmmo(player, weapon);
        }

        /// <summary>
        /// To the next kind of matching ammo the inventory holds, each kind once, wrapping at the end.
        /// Kinds are told apart by item name; the order is the quiver's when it is on, otherwise by name.
        /// </summary>
        private static void SwitchAmmo(Player player, ItemDrop.ItemData weapon)
        {
            Inventory inventory = player.GetInventory();
            if (inventory == null) { return; }
            string wanted = weapon.m_shared.m_ammoType;
            List<ItemDrop.ItemData> stacks = new List<ItemDrop.ItemData>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null || item.m_shared == null || item.m_stack <= 0) { continue; }
                if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo || item.m_shared.m_ammoType != wanted) { continue; }
                // Only one stack per item name is kept, the first one found.
                if (seen.Add(item.m_shared.m_name)) { stacks.Add(item); }
            }
            if (stacks.Count == 0) { player.Message(MessageHud.MessageType.TopLeft, Loc.T("rest_ammo_none"), 0, null); return; }
            // When the quiver is on, its order replaces the gathered list entirely.
            if (Quiver.On) { stacks = new List<ItemDrop.ItemData>(Quiver.Kinds(player, weapon)); }
            else { stacks.Sort((a, b) => string.CompareOrdinal(a.m_shared.m_name, b.m_shared.m_name)); }
            ItemDrop.ItemData current = ResolveAmmo(player, weapon);
            // When nothing is equipped, at is -1, so the next line picks index 0.
            int at = current != null && current.m_shared != null ? stacks.FindIndex(c => c.m_shared.m_name == current.m_shared.m_name) : -1;
            // If the only kind held is already equipped, nothing changes.
            if (at >= 0 && stacks.Count == 1) { return; }
            Pick(player, stacks[(at + 1) % stacks.Count], current);
        }

        /// <summary>
        /// Equips a stack of ammo and says so. Used by the switch key and by other callers that pick ammo.
        /// </summary>
        internal static bool Pick(Player player, ItemDrop.ItemData next, ItemDrop.ItemData current = null)
        {
            if (player == null || next == null || next.m_shared == null) { return false; }
            // The ammo slot is swapped first, then the stack is equipped.
            EquipmentSlots.SwapIntoAmmoSlot(player, next, current ?? player.GetAmmoItem());
            // If equipping fails, no message is shown and false is returned.
            if (!player.EquipItem(next, true)) { return false; }
            string name = Localization.instance != null ? Localization.instance.Localize(next.m_shared.m_name) : next.m_shared.m_name;
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("rest_ammo_switched", name), 0, null);
            return true;
        }
    }
}
