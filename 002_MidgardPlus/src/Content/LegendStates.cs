namespace MidgardPlus.Content;

using System.Linq;
using UnityEngine;

/// <summary>When a state's look is destroyed before its time is up, it leaves a stain: a
/// tinted hit effect at the same spot, so the look does not simply vanish.</summary>
internal sealed class LegendStain : MonoBehaviour
{
    internal Color Tone;
    internal float Until;

    /// <summary>How large to leave it.</summary>
    internal float Size = 1f;

    internal const string Look = "fx_lightningweapon_hit";

    private void OnDestroy()
    {
        // Nothing is left when there is no tint (alpha zero), when the time is already up, or when
        // no scene is running to spawn into.
        if (Tone.a <= 0f || Time.time >= Until || ZNetScene.instance == null)
        {
            return;
        }

        // A destroy that comes from unloading the scene is not an early end, so it leaves nothing
        // behind.
        if (!gameObject.scene.isLoaded)
        {
            return;
        }

        // The stain is sized from Size, so Size 2 gives a hit effect scaled between 1.2 and 1.8.
        GameObject stain = LegendFx.Show(Look, transform.position, Quaternion.identity, LegendFx.Big(0.6f * this.Size, 0.9f * this.Size), 2f, FxNear.Push);
        if (stain != null)
        {
            LegendKit.Drench(stain, Tone, 1.6f);
        }
    }
}

/// <summary>Charge the bar and call it. The bar is charged by hitting with the legendary
/// wielded (or blocking, for a bar that says so), and holding the weapon at full draw for
/// a beat once it is full calls the legendary's power. The words over the bar say how.</summary>
[HarmonyLib.HarmonyPatch]
internal static class LegendCharge
{
    /// <summary>
    /// The bar size used when a legendary has no bar of its own, and the default for
    /// LegendBar.Full.
    /// </summary>
    internal const int Full = 12;

    private const string TestTail = "_test";

    /// <summary>How long a full draw has to be held before it calls.</summary>
    private const float HoldFor = 1.1f;

    private const float BarWide = 190f;
    private const float BarTall = 12f;
    private static int _held;
    private static float _drawn;
    private static bool _called;
    private static GameObject _root;
    private static RectTransform _rect;
    private static UnityEngine.UI.Image _fill;
    private static UnityEngine.UI.Text _word;
    private static Legend _painted;
    private static int _paintedHeld = -1;
    private static string _paintedLanguage;
    private static int _paintedStage = -1;
    /// <summary>
    /// The fraction of a point that Bump has not paid out yet, carried from one fill to the next.
    /// It is shared by every legendary, so a change of weapon brings the remainder along.
    /// </summary>
    private static float _owed;

    /// <summary>The rectangle the bar is drawn in, or null while it has not been built.</summary>
    internal static RectTransform LayoutRect
    {
        get
        {
            return _root != null ? _rect : null;
        }
    }

    /// <summary>How many points the bar holds right now.</summary>
    internal static int Held
    {
        get
        {
            return _held;
        }
    }

    /// <summary>True while the bar is full and the charged weapon has earned its finisher.</summary>
    internal static bool Ready
    {
        get
        {
            // Being full is not enough: the weapon must also have earned its finisher, so a full
            // bar can still be waiting.
            return Filled && LegendGrowth.FinisherEarned(Charged(Player.m_localPlayer));
        }
    }

    /// <summary>Whichever legendary the local player is charging right now, or null while
    /// nothing is held that draws a bar.</summary>
    internal static Legend Charging
    {
        get
        {
            ItemDrop.ItemData _;
            return Carrying(Player.m_localPlayer, out _);
        }
    }

    /// <summary>The weapon whose bar is being charged, which is not always the one wielded.</summary>
    internal static ItemDrop.ItemData Charged(Player player)
    {
        ItemDrop.ItemData item;
        Carrying(player, out item);
        // A weapon with no legendary still counts as being charged, so this returns the wielded
        // item even while nothing draws a bar.
        return item ?? Wielded(player);
    }

    internal static bool Filled
    {
        get
        {
            ItemDrop.ItemData _;
            return _held >= FullOf(Carrying(Player.m_localPlayer, out _));
        }
    }

    /// <summary>Where the full charge is for what is being charged now.</summary>
    internal static int FullNow
    {
        get
        {
            ItemDrop.ItemData _;
            return FullOf(Carrying(Player.m_localPlayer, out _));
        }
    }

    /// <summary>Fills the bar of whatever legendary the local player is charging, for the
    /// console command, and returns the line to print.</summary>
    internal static string FillHeld()
    {
        Player p = Player.m_localPlayer;
        if (p == null)
        {
            return Loc.T("legend_fill_none");
        }

        ItemDrop.ItemData weapon;
        Legend carry = Carrying(p, out weapon);
        if (carry == null)
        {
            return Loc.T("legend_fill_none");
        }

        int full = FullOf(carry);
        // This sets the bar straight to full, so it skips Raise and its single ready message. That
        // is why the message is sent here.
        _held = full;
        Plugin.Detail($"Supporter legendaries: the console filled the bar of {carry.Prefab} to {full}.");
        p.Message(MessageHud.MessageType.Center, Loc.T(ReadyWord(carry)));
        return Loc.T("legend_fill_done", SupporterLegendaries.NameOf(carry), full);
    }

    /// <summary>Empty the bar, for spending it.</summary>
    internal static void Spend()
    {
        _held = 0;
        _drawn = 0f;
    }

    private static int FullOf(Legend legend)
    {
        // With no legendary, or one that has no bar, the size falls back to Full, 12.
        return legend == null || legend.Bar == null ? Full : legend.Bar.Full;
    }

    /// <summary>The legendary being charged: the wielded weapon when it has a bar, a storm,
    /// a form or a throw; else a thrown legendary still out; else a shield with a bar.</summary>
    private static Legend Carrying(Player player, out ItemDrop.ItemData item)
    {
        item = Wielded(player);
        Legend legend = SupporterLegendaries.Of(item?.m_shared);
        // The wielded weapon goes first, but only when it has one of these four parts. A legendary
        // without any of them falls through to a thrown one or the shield.
        if (legend != null && (legend.Rain != null || legend.Form != null || legend.Bar != null || legend.Throw != null))
        {
            return legend;
        }

        Legend thrown = LegendThrow.Holding(player);
        if (thrown != null)
        {
            // The item becomes the throw in flight where there is one, so its growth and finisher
            // are the ones checked. Otherwise it stays the wielded item.
            item = ReturningThrow.Flying(player) ?? item;
            return thrown;
        }

        ItemDrop.ItemData shield = LegendCasts.Shield(player);
        Legend guard = SupporterLegendaries.Of(shield?.m_shared);
        if (guard != null && guard.Bar != null)
        {
            item = shield;
            return guard;
        }

        // The out item is cleared, so a caller never holds a weapon without a legendary.
        item = null;
        return null;
    }

    /// <summary>Adds points to the bar of the given legendary.</summary>
    internal static void Fill(Player player, Legend legend, int by)
    {
        if (player == null || legend == null || by <= 0)
        {
            return;
        }

        Bump(player, legend, by);
    }

    /// <summary>The item being wielded, or null with no player.</summary>
    private static ItemDrop.ItemData Wielded(Player player)
    {
        return player != null ? player.GetCurrentWeapon() : null;
    }

    /// <summary>The legendary's own key for one of its words, when the English table has
    /// one; a test copy falls back on the key of the legendary it copies. Null otherwise.</summary>
    internal static string Own(Legend legend, string tail)
    {
        string key = "legend_" + legend.Id + tail;
        if (Loc.Has("English", key))
        {
            return key;
        }

        if (legend.Id.EndsWith(TestTail, System.StringComparison.Ordinal))
        {
            // Example: for Id "axe_test" this looks up "legend_axe" plus the tail.
            key = "legend_" + legend.Id.Substring(0, legend.Id.Length - TestTail.Length) + tail;
            return Loc.Has("English", key) ? key : null;
        }

        return null;
    }

    /// <summary>Which key a Legend's word answers to, its own where it has one.</summary>
    internal static string Key(Legend legend, string tail, string shared)
    {
        return (legend != null ? Own(legend, tail) : null) ?? shared;
    }

    /// <summary>The word shown when the bar becomes full: the legendary's own where it has
    /// one, otherwise the shared word for how it is let off.</summary>
    private static string ReadyWord(Legend legend)
    {
        string own = Own(legend, "_bar_ready");
        if (own != null)
        {
            return own;
        }

        if (legend.Throw != null)
        {
            return Key(legend, "_throw_ready", "legend_throw_ready");
        }

        if (legend.Bar != null && legend.Bar.Release == LegendBar.NextBlock)
        {
            return "legend_bar_ready_block";
        }

        // A form, or a bar released by key, gets the key word. Anything else is called by the
        // draw.
        return legend.Form != null || (legend.Bar != null && legend.Bar.Release == LegendBar.HoldKey)
            ? "legend_storm_ready_key"
            : "legend_storm_ready";
    }

    /// <summary>Fill whatever legendary is being charged. Only the local player's fills count,
    /// since the bar is the local one.</summary>
    internal static void FillAny(Player player, int by)
    {
        // Fills coming from other players are dropped, because the bar belongs only to the local
        // player.
        if (player == null || player != Player.m_localPlayer || by <= 0)
        {
            return;
        }

        ItemDrop.ItemData _;
        Legend legend = Carrying(player, out _);
        if (legend != null)
        {
            // This goes straight to Raise, so the "bar" part scale and any carried fraction do not
            // apply to these fills.
            Raise(player, legend, by);
        }
    }

    /// <summary>Points scaled by the wielded weapon's "bar" part scale, with the fraction
    /// carried over to the next fill.</summary>
    private static void Bump(Player player, Legend legend, int by)
    {
        float star = MidgardPlus.Api.PowerApi.PartScale(player, Wielded(player), "bar");
        // At a scale of exactly 1 the points pass through unchanged and the carried fraction is
        // left as it is.
        if (!Mathf.Approximately(star, 1f))
        {
            // Example: a scale of 0.4 with one point per hit pays 0, 0, 1 over three hits, because
            // the fraction carries from hit to hit.
            float owed = by * star + _owed;
            by = Mathf.FloorToInt(owed);
            _owed = owed - by;
            if (by <= 0)
            {
                return;
            }
        }

        Raise(player, legend, by);
    }

    /// <summary>Raises the bar up to full, and says it is ready once, when it becomes full.</summary>
    private static void Raise(Player player, Legend legend, int by)
    {
        int full = FullOf(legend);
        // A bar that is already full takes nothing more, so the ready message cannot repeat until
        // the bar is spent.
        if (_held >= full)
        {
            return;
        }

        _held = Mathf.Min(full, _held + by);
        // The ready message shows only while the finisher is earned. If the bar fills before that,
        // no message is ever sent for this fill.
        if (_held == full && LegendGrowth.FinisherEarned(Charged(player)))
        {
            player.Message(MessageHud.MessageType.Center, Loc.T(ReadyWord(legend)));
        }
    }

    /// <summary>On a hit by the local player: raise the API's triggers, let the wielded
    /// weapon and the shield grow and cast, roll the rainfall, and charge the bar.</summary>
    [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    [HarmonyLib.HarmonyPostfix]
    private static void FillOnHit(Character __instance, HitData hit)
    {
        Player player = Player.m_localPlayer;
        // Blows dealt by this mod's own strikes and quiet phases are skipped, so they neither
        // charge the bar nor trigger casts again. Hits on players are skipped as well.
        if (__instance == null || hit == null || __instance.IsPlayer() || player == null
            || ReturningThrow.Striking || ZeroBow.Quiet || Thrymludr.Quiet || StormgrinderPowers.Striking > 0)
        {
            return;
        }

        if (!GameAccess.ByLocal(hit, player))
        {
            return;
        }

        ItemDrop.ItemData weapon = Wielded(player);
        if (MidgardPlus.Api.MidgardApi.Active)
        {
            Vector3 at = __instance.GetCenterPoint();
            MidgardPlus.Api.PowerApi.RaiseTriggered(player, weapon, "hit", __instance, at);
            // Health is read after the damage has been applied, which is what lets a kill be seen
            // here.
            if (__instance.GetHealth() <= 0f)
            {
                MidgardPlus.Api.PowerApi.RaiseTriggered(player, weapon, "kill", __instance, at);
            }
        }

        Legend casts = SupporterLegendaries.Of(weapon?.m_shared);
        ItemDrop.ItemData shield = LegendCasts.Shield(player);
        Legend guard = SupporterLegendaries.Of(shield?.m_shared);
        if (casts == null && guard == null)
        {
            return;
        }

        bool killed = __instance.GetHealth() <= 0f;
        Vector3 point = __instance.GetCenterPoint();

        // A boss struck counts toward waking whatever legendary struck it.
        if (__instance.IsBoss())
        {
            LegendWaking.Struck(player, casts != null ? weapon : null, __instance);
            LegendWaking.Struck(player, guard != null ? shield : null, __instance);
        }

        // A kill feeds the growth before its own casts fire.
        if (killed)
        {
            if (casts != null)
            {
                LegendGrowth.Feed(player, weapon, __instance);
                LegendCasts.Fire(player, weapon, casts, "kill", __instance, point);
            }

            if (guard != null)
            {
                LegendGrowth.Feed(player, shield, __instance);
                LegendCasts.Fire(player, shield, guard, "kill", __instance, point);
            }
        }

        if (casts != null)
        {
            LegendCasts.Fire(player, weapon, casts, "hit", __instance, point);

            // The rainfall rolls its own chance on each hit, once waking opens it.
            if (casts.Rain != null && casts.Rain.Chance > 0f
                && Random.value < casts.Rain.Chance && LegendWaking.Opens(weapon, 4))
            {
                LegendPowers.Rainfall(player, casts, __instance.transform.position, casts.Rain.Shafts, casts.Rain.Radius);
            }
        }

        ItemDrop.ItemData carried;
        Legend carry = Carrying(player, out carried);
        // A bar only counts hits when it fills by hit. A melee-only bar ignores ranged hits. A
        // legendary without a bar, such as a storm or throw, takes every hit.
        if (carry == null || ChannelBeam.Busy || MagicGloves.Quiet || BokosVeinTearer.Quiet || WeltetiaWayfinder.Quiet || (carry.Bar != null && (carry.Bar.Fill != LegendBar.ByHit || (carry.Bar.Melee && hit.m_ranged))))
        {
            return;
        }

        // One point per hit, then scaled by the weapon's "bar" part scale.
        Bump(player, carry, 1);
    }

    /// <summary>A block answered with the legendary: one point for a bar that fills by
    /// block, two when it was a parry; one point for a bar that fills by parry, on a parry.</summary>
    internal static void FillOnBlock(Player player, Legend legend, bool parried)
    {
        if (player == null || legend == null || legend.Bar == null)
        {
            return;
        }

        if (legend.Bar.Fill == LegendBar.ByBlock)
        {
            Bump(player, legend, parried ? 2 : 1);
        }
        else if (legend.Bar.Fill == LegendBar.ByParry && parried)
        {
            Bump(player, legend, 1);
        }
    }

    /// <summary>A full "next_block" bar is spent on the next block. True when it was.</summary>
    internal static bool ReleaseOnBlock(Player player, ItemDrop.ItemData item, Legend legend)
    {
        // Only a full bar released on the next block is spent here. In every other case the block
        // goes through as normal.
        if (player == null || legend == null || legend.Bar == null || legend.Bar.Release != LegendBar.NextBlock
            || _held < FullOf(legend))
        {
            return false;
        }

        Spend();
        player.Message(MessageHud.MessageType.Center, Loc.T("legend_bar_loosed_block"));
        return true;
    }

    /// <summary>Every per-frame timer of the legendaries, then the bar itself.</summary>
    internal static void Tick()
    {
        // Each step stamps the row it ran under, so a slow frame says which of
        // the many steps below it instead of pointing at every one of them.
        long mark = Timing.Begin();
        LegendFx.Tick();
        mark = Lap(mark, "LegendCharge (effects that run out)");
        LegendThrow.Tick();
        mark = Lap(mark, "LegendCharge (the thrown legendaries)");
        ZeroTwinAxes.Tick();
        mark = Lap(mark, "LegendCharge (Ember and Rime)");
        OdinsRavenPair.Tick();
        mark = Lap(mark, "LegendCharge (the ravens)");
        ZeroBow.Tick();
        mark = Lap(mark, "LegendCharge (the Winter Yew)");
        Thrymludr.Tick();
        mark = Lap(mark, "LegendCharge (Thrymludr)");
        Tyrfing.Tick();
        mark = Lap(mark, "LegendCharge (Tyrfing)");
        Laevateinn.Tick();
        mark = Lap(mark, "LegendCharge (Laevateinn)");
        Vegtamr.Tick();
        mark = Lap(mark, "LegendCharge (Vegtamr)");
        Skofnung.Tick();
        mark = Lap(mark, "LegendCharge (Skofnung)");
        Hnikarr.Tick();
        mark = Lap(mark, "LegendCharge (Hnikarr)");
        Ridill.Tick();
        mark = Lap(mark, "LegendCharge (Ridill)");
        Naegling.Tick();
        mark = Lap(mark, "LegendCharge (Naegling)");
        LegendStates.Tick();
        mark = Lap(mark, "LegendCharge (the legend states)");
        Mistilteinn.Tick();
        mark = Lap(mark, "LegendCharge (Mistilteinn)");
        Dainsleif.Tick();
        mark = Lap(mark, "LegendCharge (Dainsleif)");
        Angurvadall.Tick();
        mark = Lap(mark, "LegendCharge (Angurvadall)");
        Biflindi.Tick();
        mark = Lap(mark, "LegendCharge (Biflindi)");
        Thrudhendr.Tick();
        mark = Lap(mark, "LegendCharge (Thrudhendr)");
        Hlautvid.Tick();
        mark = Lap(mark, "LegendCharge (Hlautvid)");
        Naudfjotrar.Tick();
        mark = Lap(mark, "LegendCharge (Naudfjotrar)");
        Nornahjol.Tick();
        mark = Lap(mark, "LegendCharge (the Norns' wheel)");
        TrajansHrodvitnir.Tick();
        mark = Lap(mark, "LegendCharge (Hrodvitnir)");
        IvanosValgaldr.Tick();
        mark = Lap(mark, "LegendCharge (Valgaldr)");
        BokosVeinTearer.Tick();
        mark = Lap(mark, "LegendCharge (Vein Tearer)");
        WeltetiaWayfinder.Tick();
        mark = Lap(mark, "LegendCharge (Wayfinder)");
        TrajansUlfhednar.Tick();
        mark = Lap(mark, "LegendCharge (the Ulfhednar set)");
        OdinsAlfodr.Tick();
        // These three share one timing row.
        OdinsGungnirName.Tick();
        OdinsGungnirGifts.Tick();
        mark = Lap(mark, "LegendCharge (the Alfodr set)");
        TordafensSkollHati.Tick();
        mark = Lap(mark, "LegendCharge (the Skoll and Hati set)");
        StormgrinderThor.Tick();
        mark = Lap(mark, "LegendCharge (Stormgrinder)");
        LegendWaking.Tick();
        mark = Lap(mark, "LegendCharge (awakening)");
        LegendTest.Tick();
        mark = Lap(mark, "LegendCharge (test copies)");
        LegendGlow.Tick();
        Lap(mark, "LegendCharge (the glow of growing legendaries)");

        Player player = Player.m_localPlayer;
        // When the player is dead or in the intro, the draw timer and the call latch are reset, so
        // the hold cannot carry over into the next life.
        if (player != null && (player.IsDead() || player.InIntro()))
        {
            _drawn = 0f;
            _called = false;
            Show(false);
            return;
        }

        // The wielded weapon itself, a thrown legendary still out, or a shield with a bar.
        Legend legend = Carrying(player, out ItemDrop.ItemData drawn);
        // The null check on player comes after Carrying, which accepts a null player and gives
        // back nothing.
        if (legend == null || player == null)
        {
            _drawn = 0f;
            _called = false;
            Show(false);
            return;
        }

        Show(true);
        Paint(legend);

        // Only a draw at essentially full strength counts. Letting go at any point restarts the
        // hold and allows another call.
        if (player.GetAttackDrawPercentage() >= 0.999f)
        {
            _drawn += Time.deltaTime;
        }
        else
        {
            _drawn = 0f;
            _called = false;
        }

        // Called on the draw once per hold, for a storm legendary or a bar released by drawing.
        bool called = legend.Rain != null || (legend.Bar != null && legend.Bar.Release == LegendBar.HoldDraw);
        // _called allows a single call per continuous hold, even once the bar has been spent and
        // filled again during it.
        if (!_called && _drawn >= HoldFor && _held >= FullOf(legend) && called
            && LegendGrowth.FinisherEarned(drawn))
        {
            _called = true;

            // The storm and the "full_bar" casts each fire if the legendary has them;
            // either one spends the bar.
            bool rained = legend.Rain != null && LegendPowers.CallTheStorm(player, legend);
            bool lit = LegendCasts.Has(legend, "full_bar");
            if (lit)
            {
                LegendCasts.Fire(player, drawn, legend, "full_bar", null, Vector3.zero);
            }

            // The bar is spent only when something actually fired. With neither part present it
            // stays full, and the latch stops any retry until the draw is released.
            if (rained || lit)
            {
                if (MidgardPlus.Api.MidgardApi.Active)
                {
                    MidgardPlus.Api.PowerApi.RaiseTriggered(player, drawn, "full_bar", null, Vector3.zero);
                }

                _held = 0;
                _drawn = 0f;
                player.Message(MessageHud.MessageType.Center, Loc.T("legend_storm_called"));
            }
        }
    }

    /// <summary>Stamps one row and opens the next under it, or nothing when profiling is off.</summary>
    private static long Lap(long at, string name)
    {
        // A zero mark means profiling is off. It carries down the whole chain so that no step
        // takes a timestamp.
        if (at == 0L)
        {
            return 0L;
        }

        Timing.Check(at, name);
        return System.Diagnostics.Stopwatch.GetTimestamp();
    }

    /// <summary>Shows or hides the bar, building it the first time there is a Hud to hang it on.</summary>
    private static void Show(bool want)
    {
        // The bar is hidden with no HUD, on a headless server, or when the player has hidden the
        // HUD. Each of these is checked every frame.
        if (!want || Hud.instance == null || Jotunn.Managers.GUIManager.IsHeadless() || Hud.IsUserHidden())
        {
            if (_root != null && _root.activeSelf)
            {
                _root.SetActive(false);
            }

            return;
        }

        // If Build returns early, _root stays null and the build is tried again on the next frame.
        if (_root == null)
        {
            Build();
        }

        if (_root != null && !_root.activeSelf)
        {
            _root.SetActive(true);
        }
    }

    /// <summary>Builds the bar once, like the stamina bar is built.</summary>
    private static void Build()
    {
        Jotunn.Managers.GUIManager gui = Jotunn.Managers.GUIManager.Instance;
        if (gui == null || Hud.instance.m_rootObject == null)
        {
            return;
        }

        // The paint cache is cleared so the new bar gets its first paint. The cached language and
        // stage are not cleared here.
        _painted = null;
        _paintedHeld = -1;

        _root = new GameObject("MP_LegendCharge", typeof(RectTransform));
        _root.transform.SetParent(Hud.instance.m_rootObject.transform, false);
        _rect = _root.GetComponent<RectTransform>();
        _rect.anchorMin = new Vector2(0.5f, 0f);
        _rect.anchorMax = new Vector2(0.5f, 0f);
        _rect.pivot = new Vector2(0.5f, 0f);
        _rect.anchoredPosition = new Vector2(0f, 176f);
        _rect.sizeDelta = new Vector2(BarWide, 28f);

        GameObject back = new("back", typeof(RectTransform), typeof(UnityEngine.UI.Image));
        back.transform.SetParent(_root.transform, false);
        RectTransform backRect = back.GetComponent<RectTransform>();
        backRect.anchorMin = new Vector2(0f, 0f);
        backRect.anchorMax = new Vector2(1f, 0f);
        backRect.pivot = new Vector2(0.5f, 0f);
        backRect.offsetMin = new Vector2(0f, 0f);
        backRect.offsetMax = new Vector2(0f, BarTall);
        back.GetComponent<UnityEngine.UI.Image>().color = new Color(0f, 0f, 0f, 0.55f);

        GameObject fill = new("fill", typeof(RectTransform), typeof(UnityEngine.UI.Image));
        fill.transform.SetParent(back.transform, false);
        RectTransform fillRect = fill.GetComponent<RectTransform>();
        fillRect.anchorMin = new Vector2(0f, 0f);
        fillRect.anchorMax = new Vector2(0f, 1f);
        fillRect.pivot = new Vector2(0f, 0.5f);
        fillRect.offsetMin = new Vector2(2f, 2f);
        // The fill has 2 pixels of inset on every side. Its width comes from sizeDelta in Paint,
        // up to BarWide minus 4, which is 186.
        fillRect.offsetMax = new Vector2(2f, -2f);
        _fill = fill.GetComponent<UnityEngine.UI.Image>();
        _fill.color = new Color(0.35f, 0.72f, 1f, 0.95f);

        GameObject word = gui.CreateText("", _root.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 14f), gui.AveriaSerifBold, 13, gui.ValheimBeige, true, Color.black, BarWide, 16f, false);
        _word = word.GetComponent<UnityEngine.UI.Text>();
    }

    /// <summary>The bar's fill and its word, repainted on a change rather than every frame.</summary>
    private static void Paint(Legend legend)
    {
        if (_fill == null)
        {
            return;
        }

        // A language change repaints, and so does a change of waking stage.
        string language = Loc.Current();
        int stage = LegendWaking.Level(Charged(Player.m_localPlayer));
        if (legend == _painted && _held == _paintedHeld && language == _paintedLanguage && stage == _paintedStage)
        {
            return;
        }

        _painted = legend;
        _paintedHeld = _held;
        _paintedLanguage = language;
        _paintedStage = stage;

        int full = FullOf(legend);
        bool filled = _held >= full;
        // Example: 6 of 12 gives a fill 93 wide. The clamp keeps the fill inside the bar even when
        // the held count goes past a smaller full.
        float fraction = Mathf.Clamp01(_held / (float)full);
        RectTransform fillRect = _fill.rectTransform;
        fillRect.sizeDelta = new Vector2((BarWide - 4f) * fraction, fillRect.sizeDelta.y);

        // Brightens when full.
        _fill.color = filled
            ? new Color(1f, 0.92f, 0.55f, 1f)
            : new Color(0.35f, 0.72f, 1f, 0.95f);

        if (_word == null)
        {
            return;
        }

        // The legendary's own hold word, where it has one.
        string sign = filled ? Own(legend, "_bar_hold") : null;

        // No word while the bar is still charging.
        if (!filled)
        {
            _word.text = "";
            return;
        }

        ItemDrop.ItemData weapon = Charged(Player.m_localPlayer);
        if (!LegendGrowth.FinisherEarned(weapon))
        {
            // Full, but the finisher is not earned yet: say what it is waiting for.
            _word.text = LegendWaking.FinisherWhy(weapon);
            return;
        }

        if (sign != null)
        {
            _word.text = Loc.T(sign);
        }
        else if (legend.Bar != null && legend.Bar.Release == LegendBar.NextBlock)
        {
            _word.text = Loc.T("legend_bar_hold_block");
        }
        else
        {
            bool key = legend.Form != null || (legend.Bar != null && legend.Bar.Release == LegendBar.HoldKey);

            // A thrown legendary's own words first, then the shared storm words by key or draw.
            _word.text = Loc.T(legend.Throw != null
                ? Key(legend, "_throw_hold", "legend_throw_hold")
                : key ? "legend_storm_hold_key" : "legend_storm_hold");
        }
    }
}
