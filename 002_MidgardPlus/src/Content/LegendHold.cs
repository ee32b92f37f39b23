using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The hold: while the form key is held, the weapon gathers its charged
    /// special. When the key goes down on a full bar, the secondary attack on
    /// the same button is held back for as long as the key stays down. A
    /// short tap hands that attack back one frame late.
    /// </summary>
[HarmonyPatch]
internal static class LegendHold
{
    internal const float TapFor = 0.30f;

    private static bool _claimed;
    private static bool _sawSecond;
    private static bool _owed;
    private static float _downAt;
    private static string _told;
    private static bool _keyWas;

    internal static bool Key()
    {
        // The key reads as released while a menu, the console or the chat has focus, so typing
        // never holds the secondary attack back.
        if (LegendForms.TurnKey == null || Ui.Busy() || Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus())) return false;
        KeyboardShortcut key = LegendForms.TurnKey.Value;
        return key.MainKey != KeyCode.None && Shortcuts.Held(key);
    }

    private static bool Wants(Player player)
    {
        ItemDrop.ItemData item = Carried(player);
        Legend legend = item == null ? null : SupporterLegendaries.Of(item.m_shared);
        return legend != null && legend.Bar != null && legend.Bar.Release == "hold_key"
            && LegendCharge.Ready && LegendGrowth.FinisherEarned(item);
    }

    private static ItemDrop.ItemData Carried(Player player)
    {
        return player != null ? LegendCharge.Charged(player) : null;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Claim(Player __instance, ref bool secondaryAttack, ref bool secondaryAttackHold)
    {
        // Only the local player's input is touched; SetControls also runs for other players.
        if (__instance == null || __instance != Player.m_localPlayer) return;
        if (_owed)
        {
            // The previous frame was a plain tap: hand back what was
            // held for it, once, and the game runs the attack as always.
            _owed = false;
            secondaryAttack = true;
            Plugin.Detail("Supporter legendaries: the form key was only tapped, so the secondary attack it held back goes through.");
            return;
        }
        // Key release: the claim ends here, and a tap may leave the secondary attack owed for the
        // next frame.
        if (!Key())
        {
            // A short tap is a secondary attack again, one frame late.
            if (_claimed && _sawSecond && Time.time - _downAt < TapFor && LegendCharge.Ready) _owed = true;
            _claimed = false;
            _sawSecond = false;
            return;
        }
        if (!_claimed)
        {
            // The claim is taken only as the key goes down on a full bar with an earned finisher;
            // otherwise the secondary passes untouched.
            if (!Wants(__instance)) return;
            _claimed = true;
            _sawSecond = false;
            _downAt = Time.time;
            Plugin.Detail("Supporter legendaries: the form key went down on a full bar, so the secondary attack on the same button waits while it is held.");
        }
        // The press is remembered before it is cleared, so a tap can give it back.
        if (secondaryAttack || secondaryAttackHold) _sawSecond = true;
        secondaryAttack = false;
        secondaryAttackHold = false;
    }

    /// <summary>
    /// The act's own gate: it lets the act go only when every other condition
    /// holds, so holding the key with a busy weapon gathers nothing. Each
    /// time the reason changes, it says why in the log.
    /// </summary>
    internal static bool Gate(Player player, string name, bool free, bool ready, string need = null)
    {
        if (!Key())
        {
            // The release is logged only once, and only after a hold that logged a reason.
            if (_keyWas && _told != null)
                Plugin.Detail("Supporter legendaries: " + name + " saw the form key let go (" + Bar() + ").");
            _keyWas = false;
            _told = null;
            return false;
        }
        _keyWas = true;
        bool have = LegendCharge.Filled;
        ItemDrop.ItemData carried = Carried(player);
        // A piece that has not grown into its special yet holds the act back
        // the way a busy weapon does, and tells the player why.
        string why;
        if (!have)
            why = "the bar is not full";
        else if (!LegendGrowth.FinisherEarned(carried))
        {
            why = "the weapon has not grown into its charged special yet, " + LegendGrowth.FinisherLeft(carried) + " kills";
            // The center message appears only when the reason changes, not on every frame.
            if (_told != why && player != null)
                player.Message(MessageHud.MessageType.Center, LegendWaking.FinisherWhy(carried), 0, null);
        }
        else if (!ready)
            why = "the special is still resting or already running";
        else if (!free)
            why = Busy(player, need);
        else
            why = null;
        string tell = why ?? "gathering";
        // Logs only on a change of reason, so holding the key does not repeat the line each frame.
        if (_told != tell)
        {
            _told = tell;
            Plugin.Detail("Supporter legendaries: " + name + " feels the form key held, " + Bar() + ", " + (why == null
                ? "so it gathers its charged special."
                : "but holds back: " + why + "."));
        }
        return why == null;
    }

    /// <summary>
    /// Every act's end logs what came of the hold, released or run out with
    /// the bar kept. Anyone listening through the API hears it too.
    /// </summary>
    internal static void Loosed(string name, bool done)
    {
        Plugin.Detail("Supporter legendaries: " + name + (done ? " loosed its charged special and the bar was spent."
            : " reached the end of the hold but the special would not go, so the bar was kept."));
        if (MidgardPlus.Api.MidgardApi.Active) MidgardPlus.Api.PowerApi.RaiseLoosed(name, done);
    }

    private static string Busy(Player player, string need)
    {
        if (player == null) return "there is no player";
        if (player.InAttack()) return "an attack is still playing out";
        if (player.IsStaggering()) return "staggered";
        if (player.IsSwimming()) return "swimming";
        if (player.IsTeleporting()) return "teleporting";
        if (LegendKit.Busy(player)) return "a menu, the console or the chat is open";
        return need ?? "the weapon is busy with something of its own";
    }

    internal static string Bar()
    {
        return "bar " + LegendCharge.Held.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + " of " + LegendCharge.FullNow.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
}
