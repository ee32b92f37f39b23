/*
 * Gives supporter legendary bows a projectile of their own so they stop asking for arrows, and
 * rolls supporter legendary drops from creature kills and world chests. LegendEnergy.Arm rewrites
 * a bow's shared data to loose a quiver-made bolt, a registered energy arrow, or one it builds by
 * cloning the game's bow projectile for the legend's element. LegendFinds follows the game's
 * drop-list and chest-fill methods: the peer that sees a kill passes it to the killer's peer,
 * which asks the server, while a chest fill is asked for directly. The server rolls against the
 * index Rebuild made, skips kills it has already rolled, and sends any winner back to the asker,
 * who puts it in the chest or on the ground. The three routed calls are registered at Game.Start,
 * and legendaries a player owns are kept in their custom data under HadKey to cut later odds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content;

/// <summary>
/// Gives a supporter legendary bow an energy arrow of its own, so it draws without asking for
/// arrows from a quiver.
/// </summary>
internal static class LegendEnergy
{
    /// <summary>
    /// Appended to a prefab name to name its energy arrow; IsEnergy looks for it anywhere after the
    /// first character, so a name that begins with the tail does not count.
    /// </summary>
    internal const string Tail = "_EnergyArrow";
    /// <summary>
    /// The arrow prefab whose flight numbers and draw curve are added to a bow's in Arm.
    /// </summary>
    private const string Arrow = "ArrowCarapace";
    /// <summary>
    /// Glow and Lamp are passed straight to LegendKit.Clone when an arrow is built.
    /// </summary>
    private const float Glow = 3.2f;
    private const float Lamp = 3.5f;
    /// <summary>
    /// Floor on an armed bow's top projectile speed; a summed speed of 30 is raised to 38.
    /// </summary>
    private const float Slowest = 38f;

    /// <summary>
    /// Whether a supporter legendary is a bow: a bow by its item type, or one that draws like one.
    /// </summary>
    internal static bool IsBow(ItemDrop.ItemData.SharedData shared)
    {
        // A missing attack counts as not a bow even when the item type says Bow.
        return shared != null && shared.m_attack != null
            && (shared.m_itemType == ItemDrop.ItemData.ItemType.Bow || shared.m_attack.m_bowDraw);
    }

    /// <summary>
    /// Whether a projectile is one of these energy arrows, found by the name of the thing flung.
    /// </summary>
    internal static bool IsEnergy(Projectile shot)
    {
        // An ordinal search rather than an ends-with test, so a name with more text after the tail
        // still matches.
        return shot != null && shot.gameObject.name.IndexOf(Tail, StringComparison.Ordinal) > 0;
    }

    private static string Source(HitData.DamageType element)
    {
        // Frost, fire and poison map to their own projectiles; every other element, physical ones
        // included, falls back to carapace.
        switch (element)
        {
            case HitData.DamageType.Frost: return "bow_projectile_frost";
            case HitData.DamageType.Fire: return "bow_projectile_fire";
            case HitData.DamageType.Poison: return "bow_projectile_poison";
            default: return "bow_projectile_carapace";
        }
    }

    /// <summary>
    /// Points a supporter legendary bow at an energy arrow.
    /// Returns the wording for the item's description, or nothing when the bow kept its arrows.
    /// </summary>
    internal static string Arm(ItemDrop.ItemData.SharedData shared, Legend legend)
    {
        // Non-bows and missing legends leave the shared data untouched.
        if (!IsBow(shared) || legend == null)
        {
            return "";
        }

        // A quiver that has built its bolt wins over every energy arrow; only the ammo type is
        // cleared and the attack itself is not replaced.
        if (legend.Quiver != null && legend.Quiver.Made != null)
        {
            /*
             * Every draw looses a bolt the quiver built, so the bow asks for no arrow.
             */
            shared.m_ammoType = "";
            return ", every draw its own bolt with no arrow asked";
        }

        // Slotted legends all share one arrow name; others get their own, so a prefab "X" looks
        // for "X_EnergyArrow".
        string name = (legend.Slot > 0 ? "MP_Legend_ZeroBow" : legend.Prefab) + Tail;
        GameObject prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);
        // Only unslotted legends build an arrow when none is registered; a slotted one falls back
        // to the talon shaft below instead.
        if (prefab == null && legend.Slot <= 0)
        {
            prefab = Build(name, legend);
        }

        if (prefab == null && legend.Slot > 0)
        {
            prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab("MP_Legend_DramevelTalon_Shaft");
        }

        // Reached before any field is written, so on failure the bow keeps its ammo type and
        // attack as they were.
        if (prefab == null)
        {
            Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab
                + " found no energy arrow to loose, so it still wants arrows. Everything else is unaffected.");
            return "";
        }

        // The ammo type is cleared and the attack replaced only once an arrow prefab is certain.
        shared.m_ammoType = "";
        shared.m_attack = shared.m_attack.Clone();
        Attack attack = shared.m_attack;

        /*
         * An arrow is faster than the bow that flings it, and a lone bolt needs to arrive.
         */
        float speed = attack.m_projectileVel, speedMin = attack.m_projectileVelMin;
        float spread = attack.m_projectileAccuracy, spreadMin = attack.m_projectileAccuracyMin;
        // The carapace arrow's numbers are added to the bow's, as an arrow would add them: a bow
        // speed of 20 with an arrow speed of 50 flies at 70.
        GameObject arrowGo = Jotunn.Managers.PrefabManager.Instance.GetPrefab(Arrow);
        ItemDrop arrowDrop = arrowGo != null ? arrowGo.GetComponent<ItemDrop>() : null;
        // A missing link anywhere in the chain leaves arrowAttack null, and the bow's own numbers
        // are used unchanged.
        Attack arrowAttack = arrowDrop != null && arrowDrop.m_itemData != null && arrowDrop.m_itemData.m_shared != null
            ? arrowDrop.m_itemData.m_shared.m_attack : null;
        if (arrowAttack != null)
        {
            speed += arrowAttack.m_projectileVel;
            speedMin += arrowAttack.m_projectileVelMin;
            spread += arrowAttack.m_projectileAccuracy;
            spreadMin += arrowAttack.m_projectileAccuracyMin;
            // The draw curve is taken from the arrow only when it has keys, so an empty curve
            // never replaces the bow's.
            if (arrowAttack.m_drawVelocityCurve != null && arrowAttack.m_drawVelocityCurve.length > 0)
            {
                attack.m_drawVelocityCurve = arrowAttack.m_drawVelocityCurve;
            }
        }

        attack.m_attackProjectile = prefab;
        attack.m_projectileVel = Mathf.Max(Slowest, speed);
        // The minimum speed is held between 2 and the top speed: a summed minimum of 50 under a
        // top of 38 becomes 38, and 0 becomes 2.
        attack.m_projectileVelMin = Mathf.Clamp(speedMin, 2f, attack.m_projectileVel);
        // Accuracy is summed but not clamped.
        attack.m_projectileAccuracy = spread;
        attack.m_projectileAccuracyMin = spreadMin;

        // The wording reports the final top speed rounded, so 38.4 reads as 38.
        return ", every draw an arrow of light at " + Mathf.RoundToInt(attack.m_projectileVel)
            .ToString(CultureInfo.InvariantCulture) + " m a second with no arrow asked";
    }

    /// <summary>
    /// An arrow of light for a bow that has not got one of its own: the game's bow projectile for
    /// the legend's element in the legend's colour, leaving nothing behind where it hits.
    /// </summary>
    private static GameObject Build(string name, Legend legend)
    {
        // A lit colour with some alpha pulls the halo colour 35% of the way toward it; a fully
        // transparent one leaves the halo colour alone.
        Color light = legend.Lit.a > 0f ? Color.Lerp(legend.HaloColour, legend.Lit, 0.35f) : legend.HaloColour;
        GameObject go = LegendKit.Clone(name, Source(legend.Element), light, Glow, Lamp);
        // A failed clone returns null, and Arm then tries the fallback or warns.
        if (go == null)
        {
            return null;
        }

        Projectile projectile = go.GetComponent<Projectile>();
        // These settings stop the arrow from dropping an item, sticking where it lands, dealing
        // area damage or striking water.
        projectile.m_respawnItemOnHit = false;
        projectile.m_spawnItem = null;
        projectile.m_stayAfterHitStatic = false;
        projectile.m_stayAfterHitDynamic = false;
        projectile.m_aoe = 0f;
        projectile.m_canHitWater = false;

        Plugin.Detail("Supporter legendaries: " + name + " is an arrow of light in " + legend.Prefab
            + "'s own colour.");
        return go;
    }
}

/// <summary>
/// Supporter legendaries dropped by creatures and found in chests. The server rolls once per
/// kill or chest and sends the winner back to the player who asked; a legendary the player
/// already owns rolls at a quarter of its chance.
/// </summary>
[HarmonyPatch]
internal static class LegendFinds
{
    /// <summary>
    /// Maps "k|source" or "c|source" to every legend that may drop there; written by Rebuild and
    /// read by the game-method postfixes and Roll.
    /// </summary>
    private static readonly Dictionary<string, List<Entry>> Index = new Dictionary<string, List<Entry>>(StringComparer.Ordinal);
    /// <summary>
    /// Kill and chest ZDOIDs the server has already rolled; wiped at MostAsked entries and when the
    /// network shuts down.
    /// </summary>
    private static readonly HashSet<ZDOID> Asked = new HashSet<ZDOID>();
    /// <summary>
    /// Fitting and Seen are scratch sets reused by each Roll and cleared at its start.
    /// </summary>
    private static readonly List<Legend> Fitting = new List<Legend>(4);
    private static readonly HashSet<string> Seen = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Legend and source pairs already warned about, never cleared, so each barred pair warns once
    /// however often Rebuild runs.
    /// </summary>
    private static readonly HashSet<string> Barred = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Reads Character.m_lastHit; Killer copes with this being null.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, HitData> LastHit =
        SafeAccess.FieldRef<Character, HitData>("m_lastHit");

    internal static Synced<float> OutsidePercent;
    internal const string KillCall = "MP_LegendKill";
    internal const string AskCall = "MP_LegendAsk";
    internal const string GiveCall = "MP_LegendGive";
    internal const string HadKey = "MP_legend_had";
    /// <summary>
    /// Multiplier on the chance of a legendary the asker already owns.
    /// </summary>
    internal const float Again = 0.25f;

    /// <summary>
    /// How many kills and chests are remembered as asked for before the memory is cleared.
    /// </summary>
    private const int MostAsked = 512;
    /// <summary>
    /// Radius in metres for the nearest-player fallback when no player landed the last hit.
    /// </summary>
    private const float NearKill = 48f;
    /// <summary>
    /// Set by the first failure and never reset, so only that one message reaches the log.
    /// </summary>
    private static bool _warned;

    /// <summary>How much of a chance is left outside a legend's home. Synced.</summary>
    internal static float Outside
    {
        // The synced percent is clamped to 1..100 and scaled: 40 gives 0.4, 0 gives 0.01, 150
        // gives 1; with no setting the full chance is kept.
        get { return OutsidePercent != null ? Mathf.Clamp(OutsidePercent.Value, 1f, 100f) / 100f : 1f; }
    }

    private static string Key(string source, bool chest)
    {
        // The prefix keeps a creature and a chest of the same prefab name apart: "Troll" keys as
        // "k|Troll" or "c|Troll".
        return (chest ? "c|" : "k|") + source;
    }

    /// <summary>Indexes the drop sources of every legendary not held, leaving out those easier than its tier.</summary>
    internal static void Rebuild(List<Legend> all)
    {
        // The index is rebuilt whole on each call, so a legend marked held since the last build
        // loses its sources.
        Index.Clear();
        int found = 0;
        foreach (Legend legend in all)
        {
            if (legend == null || legend.Held || legend.Drops == null)
            {
                continue;
            }

            foreach (LegendDrop drop in legend.Drops)
            {
                if (drop == null || string.IsNullOrEmpty(drop.Source))
                {
                    continue;
                }

                if (!LegendRumours.Allowed(legend, drop))
                {
                    if (Barred.Add(legend.Id + "|" + drop.Source))
                    {
                        Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab + " would drop from " + drop.Source
                            + ", which is easier than its tier, so that source is left out.");
                    }

                    continue;
                }

                // A legend may be listed twice under one key; Roll lets it roll once.
                string key = Key(drop.Source, drop.Chest);
                List<Entry> entries;
                if (!Index.TryGetValue(key, out entries))
                {
                    entries = new List<Entry>(4);
                    Index[key] = entries;
                }

                entries.Add(new Entry { Legend = legend, Drop = drop });
                found++;
            }
        }

        Plugin.Detail("Supporter legendaries: " + found + " drop source(s) across " + Index.Count + " creature and chest kind(s).");
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Game), "Start")]
    private static void RegisterRpc()
    {
        if (ZRoutedRpc.instance == null)
        {
            return;
        }

        try
        {
            // Every peer registers all three, because the same peer can be killer, server and
            // receiver.
            ZRoutedRpc.instance.Register<ZPackage>(KillCall, Killed);
            ZRoutedRpc.instance.Register<ZPackage>(AskCall, Asking);
            ZRoutedRpc.instance.Register<ZPackage>(GiveCall, Given);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Supporter legendaries: the loot calls could not be set up, so no legendary drops this session: "
                + e.Message);
        }
    }

    /// <summary>
    /// A world is closing, so the kills and chests asked for in it are forgotten.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(ZNet), "Shutdown")]
    private static void Reset()
    {
        // Only the asked memory is cleared; the index survives into the next world.
        Asked.Clear();
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    private static void FromCreatures(CharacterDrop __instance)
    {
        if (!SupporterLegendaries.Loot || __instance == null || Index.Count == 0)
        {
            return;
        }

        string source = Utils.GetPrefabName(__instance.gameObject);
        // A cheap lookup before any components are fetched.
        if (!Index.ContainsKey(Key(source, false)))
        {
            return;
        }

        try
        {
            Character body = __instance.GetComponent<Character>();
            ZNetView nview = __instance.GetComponent<ZNetView>();
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            ZDOID kill = zdo != null ? zdo.m_uid : ZDOID.None;
            // Stars are level less one, floored at 0, so a level 3 creature counts as 2 stars.
            int stars = body != null ? Mathf.Max(0, body.GetLevel() - 1) : 0;
            Vector3 at = __instance.transform.position;

            /*
             * The player whose hit landed last, or else the player nearest the body.
             */
            Player killer = Killer(body, at);
            if (killer == null)
            {
                return;
            }

            // A local killer asks the server itself; anyone else is told through the peer that
            // owns their ZDO, whose Killed handler asks in turn.
            if (killer == Player.m_localPlayer)
            {
                Ask(source, false, stars, at, kill);
                return;
            }

            ZNetView view = killer.GetComponent<ZNetView>();
            ZDO owner = view != null && view.IsValid() ? view.GetZDO() : null;
            if (owner == null || ZRoutedRpc.instance == null)
            {
                return;
            }

            // Written as source, stars, position, kill, the order Killed reads them back.
            ZPackage package = new ZPackage();
            package.Write(source);
            package.Write(stars);
            package.Write(at);
            package.Write(kill);
            ZRoutedRpc.instance.InvokeRoutedRPC(owner.GetOwner(), KillCall, package);
        }
        catch (Exception e)
        {
            Warn(e);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Container), "AddDefaultItems")]
    private static void FromChests(Container __instance)
    {
        // A chest needs a local player, since the ask carries that player's owned list.
        if (!SupporterLegendaries.Loot || __instance == null || Index.Count == 0 || Player.m_localPlayer == null)
        {
            return;
        }

        string source = Utils.GetPrefabName(__instance.gameObject);
        if (!Index.ContainsKey(Key(source, true)))
        {
            return;
        }

        Piece piece = __instance.GetComponentInParent<Piece>();
        // Chests a player built never roll.
        if (piece != null && piece.IsPlacedByPlayer())
        {
            return;
        }

        try
        {
            ZNetView nview = __instance.GetComponent<ZNetView>();
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            // A chest rolls at 0 stars, so any drop needing stars is skipped for it.
            Ask(source, true, 0, __instance.transform.position, zdo != null ? zdo.m_uid : ZDOID.None);
        }
        catch (Exception e)
        {
            Warn(e);
        }
    }

    private static Player Killer(Character body, Vector3 at)
    {
        // The attacker of the last hit wins when it is a Player; a creature's or missing hit falls
        // back to the nearest player within NearKill.
        HitData hit = body != null && LastHit != null ? LastHit(body) : null;
        Player named = hit != null ? hit.GetAttacker() as Player : null;
        if (named != null)
        {
            return named;
        }

        return Player.GetClosestPlayer(at, NearKill);
    }

    private static void Killed(long sender, ZPackage package)
    {
        try
        {
            string source = package.ReadString();
            int stars = package.ReadInt();
            Vector3 at = package.ReadVector3();
            ZDOID kill = package.ReadZDOID();
            // Peers with no local player or with loot turned off drop the kill.
            if (Player.m_localPlayer != null && SupporterLegendaries.Loot)
            {
                Ask(source, false, stars, at, kill);
            }
        }
        catch (Exception e)
        {
            Warn(e);
        }
    }

    /// <summary>
    /// Asks the server to roll; a server asking itself answers in place.
    /// </summary>
    private static void Ask(string source, bool chest, int stars, Vector3 at, ZDOID kill)
    {
        if (ZRoutedRpc.instance == null)
        {
            return;
        }

        // Written as source, chest, stars, position, kill, owned list, the order Asking reads them
        // back.
        ZPackage package = new ZPackage();
        package.Write(source);
        package.Write(chest);
        package.Write(stars);
        package.Write(at);
        package.Write(kill);
        package.Write(Had(Player.m_localPlayer));
        Send(ServerUid(), AskCall, package, Asking);
    }

    private static long ServerUid()
    {
        // Zero means no server to reach, and Send treats it as nowhere to go.
        if (ZNet.instance == null)
        {
            return 0L;
        }

        if (ZNet.instance.IsServer())
        {
            return ZNet.GetUID();
        }

        ZNetPeer peer = ZNet.instance.GetServerPeer();
        return peer != null ? peer.m_uid : 0L;
    }

    private static void Send(long target, string call, ZPackage package, Action<long, ZPackage> here)
    {
        if (target == 0L || ZRoutedRpc.instance == null)
        {
            return;
        }

        // A host or single player is its own server: the package is rewound so the handler reads
        // from the start, then called in place rather than routed.
        if (target == ZNet.GetUID())
        {
            package.SetPos(0);
            here(target, package);
            return;
        }

        ZRoutedRpc.instance.InvokeRoutedRPC(target, call, package);
    }

    /// <summary>
    /// Rolls on the server, which every peer asks when a body dies or a chest fills, so the
    /// random draw happens in one place.
    ///
    /// The first ask for a kill or chest is rolled; every later ask for the same one is dropped.
    /// </summary>
    private static void Asking(long sender, ZPackage package)
    {
        // Only the server rolls, and only with loot on.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || !SupporterLegendaries.Loot)
        {
            return;
        }

        try
        {
            string source = package.ReadString();
            bool chest = package.ReadBool();
            int stars = package.ReadInt();
            Vector3 at = package.ReadVector3();
            ZDOID kill = package.ReadZDOID();
            string had = package.ReadString();

            // An ask with no ZDOID is never remembered, so each such ask rolls afresh.
            if (!kill.IsNone())
            {
                // The memory is wiped rather than trimmed, so after a wipe a repeated ask for an
                // earlier kill is rolled again.
                if (Asked.Count >= MostAsked)
                {
                    Asked.Clear();
                }

                if (!Asked.Add(kill))
                {
                    return;
                }
            }

            Legend won = Roll(source, chest, stars, at, had);
            if (won == null)
            {
                return;
            }

            ZPackage give = new ZPackage();
            give.Write(won.Prefab);
            give.Write(won.Id);
            give.Write(chest);
            give.Write(at);
            give.Write(kill);
            // The winner goes back to whoever asked, which on the server itself goes straight to
            // Given.
            Send(sender, GiveCall, give, Given);
        }
        catch (Exception e)
        {
            Warn(e);
        }
    }

    private static Legend Roll(string source, bool chest, int stars, Vector3 at, string had)
    {
        List<Entry> entries;
        // An unknown or empty source rolls nothing.
        if (string.IsNullOrEmpty(source) || !Index.TryGetValue(Key(source, chest), out entries))
        {
            return null;
        }

        Fitting.Clear();
        Seen.Clear();
        foreach (Entry e in entries)
        {
            Legend legend = e.Legend;
            // Held legends and drops needing more stars than the body has are passed over: a
            // 2-star drop is skipped for a 1-star creature.
            if (legend == null || legend.Held || stars < e.Drop.Stars)
            {
                continue;
            }

            /*
             * A legendary named by more than one drop of the same source rolls once.
             */
            if (!Seen.Add(legend.Id))
            {
                continue;
            }

            // The chance is the written percent times LegendRumours.Pull for the spot; an owned
            // legend then keeps a quarter, so 8 with a pull of 1 becomes 2.
            float percent = e.Drop.Percent * LegendRumours.Pull(legend, e.Drop, at);
            if (Owned(had, legend.Id))
            {
                percent *= Again;
            }

            // Each fitting legend rolls on its own, so several can pass at once.
            if (UnityEngine.Random.Range(0f, 100f) < percent)
            {
                Fitting.Add(legend);
            }
        }

        if (Fitting.Count == 0)
        {
            return null;
        }

        // One winner is drawn evenly from those that passed, the integer Range excluding its top
        // bound.
        Legend won = Fitting[UnityEngine.Random.Range(0, Fitting.Count)];
        Fitting.Clear();
        SupporterLegendaries.Tell("won:" + source + ":" + won.Prefab,
            source + " rolled " + won.Prefab + " for " + won.Supporter
            + (LegendRumours.Inside(won, at) ? " inside its stretch" : " outside its stretch"));
        return won;
    }

    private static bool Owned(string had, string id)
    {
        if (string.IsNullOrEmpty(had) || string.IsNullOrEmpty(id))
        {
            return false;
        }

        // Each comma-split entry must match the id exactly, so "ab" does not count as owning "a".
        foreach (string owned in had.Split(','))
        {
            if (string.Equals(owned, id, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private static void Given(long sender, ZPackage package)
    {
        // Replies from any peer but the server are ignored; on a host that is its own UID.
        if (sender != ServerUid())
        {
            return;
        }

        try
        {
            string prefab = package.ReadString();
            string id = package.ReadString();
            bool chest = package.ReadBool();
            Vector3 at = package.ReadVector3();
            ZDOID kill = package.ReadZDOID();

            // A prefab this peer cannot find gives nothing and is not remembered.
            GameObject prefabObject = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (prefabObject == null)
            {
                return;
            }

            // The id is remembered before the item is placed, so later asks carry it even if
            // placing fails.
            Remember(Player.m_localPlayer, id);

            // A chest win that will not fit falls back to the ground below.
            if (chest && Into(kill, prefab))
            {
                SupporterLegendaries.Tell("chest:" + prefab, "a chest was filled with " + prefab);
                return;
            }

            /*
             * What did not go into a chest is set down where it was won.
             */
            Vector2 jitter = UnityEngine.Random.insideUnitCircle * 0.5f;
            // Set down half a metre or less from where it was won, lifted 0.6, facing a random
            // way.
            GameObject dropped = UnityEngine.Object.Instantiate(prefabObject,
                at + new Vector3(jitter.x, 0.6f, jitter.y),
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            ItemDrop drop = dropped != null ? dropped.GetComponent<ItemDrop>() : null;
            if (drop != null)
            {
                ItemDrop.OnCreateNew(drop, false);
            }

            SupporterLegendaries.Tell("drop:" + prefab, prefab + " fell where it was won");
        }
        catch (Exception e)
        {
            Warn(e);
        }
    }

    private static bool Into(ZDOID kill, string prefabName)
    {
        if (kill.IsNone() || ZNetScene.instance == null)
        {
            return false;
        }

        // For a chest the kill ID is the chest's own; only the peer that owns a valid chest with
        // an empty slot adds to it.
        GameObject chest = ZNetScene.instance.FindInstance(kill);
        Container container = chest != null ? chest.GetComponent<Container>() : null;
        ZNetView view = container != null ? container.GetComponent<ZNetView>() : null;
        Inventory inventory = container != null ? container.GetInventory() : null;
        if (view == null || !view.IsValid() || !view.IsOwner() || inventory == null || !inventory.HaveEmptySlot())
        {
            return false;
        }

        // A null result from AddItem counts as not placed, and Given drops the item instead.
        return inventory.AddItem(prefabName, 1, 1, 0, 0L, "", false, false) != null;
    }

    private static string Had(Player player)
    {
        if (player == null)
        {
            return "";
        }

        // Joins the ids remembered in custom data with those of legendaries now in the inventory.
        HashSet<string> owned = new HashSet<string>(StringComparer.Ordinal);
        string remembered;
        if (player.m_customData.TryGetValue(HadKey, out remembered) && !string.IsNullOrEmpty(remembered))
        {
            foreach (string got in remembered.Split(','))
            {
                if (got.Length > 0)
                {
                    owned.Add(got);
                }
            }
        }

        /*
         * The legendaries carried now are added to those remembered.
         */
        int kept = owned.Count;
        Inventory inventory = player.GetInventory();
        if (inventory != null)
        {
            foreach (ItemDrop.ItemData piece in inventory.GetAllItems())
            {
                Legend legend = SupporterLegendaries.Of(piece);
                if (legend != null && !string.IsNullOrEmpty(legend.Id))
                {
                    owned.Add(legend.Id);
                }
            }
        }

        string list = string.Join(",", owned);
        // Written back only when the inventory added an id; the joined order follows the set's own
        // enumeration.
        if (owned.Count != kept)
        {
            /*
             * Written back when the inventory held one not yet remembered.
             */
            player.m_customData[HadKey] = list;
        }

        return list;
    }

    private static void Remember(Player player, string id)
    {
        if (player == null || string.IsNullOrEmpty(id))
        {
            return;
        }

        string kept;
        string had = player.m_customData.TryGetValue(HadKey, out kept) ? kept : "";
        // An id already listed leaves the custom data as it was; otherwise it is appended after a
        // comma.
        if (!Owned(had, id))
        {
            player.m_customData[HadKey] = had.Length > 0 ? had + "," + id : id;
        }
    }

    private static void Warn(Exception ex)
    {
        if (!_warned)
        {
            _warned = true;
            Plugin.Log.LogWarning("Supporter legendaries: a loot roll could not finish, so nothing dropped that time. "
                + "Everything else carries on. " + ex.Message);
        }
    }

    private static string Number(float value)
    {
        // Values of 1 or more keep two decimals and smaller ones three, so 3 reads "3" and 0.004
        // reads "0.004".
        return value.ToString(value >= 1f ? "0.##" : "0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>What the where command answers with: the drops, the tier, the chances and the home.</summary>
    internal static string Where(string wanted)
    {
        List<Legend> matches = SupporterLegendaries.Find(wanted);
        if (matches.Count == 0)
        {
            return Loc.T("legend_where_missing", wanted);
        }

        System.Text.StringBuilder body = new System.Text.StringBuilder();
        float outside = Outside;
        foreach (Legend legend in matches)
        {
            if (body.Length > 0)
            {
                body.Append('\n');
            }

            int tier = LegendRumours.TierOf(legend);
            body.Append(Loc.T("legend_where_head", SupporterLegendaries.NameOf(legend), legend.Id,
                tier.ToString(CultureInfo.InvariantCulture)));
            if (!string.IsNullOrEmpty(legend.Set))
            {
                body.Append('\n').Append(Loc.T("legend_where_set", legend.Set));
            }

            foreach (LegendDrop drop in legend.Drops ?? new LegendDrop[0])
            {
                string kind = LegendRumours.KindOf(drop.Source);
                string land = LegendRumours.LandOf(drop.Source).ToString();
                bool fixedAt = LegendRumours.Fixed(drop.Source);

                /*
                 * Each chance is shown as written, inside a home and outside of it; a fixed
                 * source keeps its chance everywhere.
                 */
                float inside = fixedAt ? drop.Percent : Mathf.Min(100f, drop.Percent * LegendRumours.InsideFavour);
                // Fixed sources show one chance everywhere; otherwise a written 10 with outside at
                // 0.4 shows 4 outside, and inside is capped at 100.
                float past = fixedAt || outside >= 1f ? drop.Percent : drop.Percent * outside;
                string line = Loc.T("legend_where_drop", drop.Source,
                    drop.Chest ? Loc.T("legend_where_chest") : Loc.T("legend_where_creature"),
                    land, kind.Length > 0 ? kind : "?", drop.Stars.ToString(CultureInfo.InvariantCulture),
                    Number(drop.Percent), Number(inside), Number(past));
                // Barred drops are still listed, tagged, so the reader sees why they never fall.
                if (!LegendRumours.Allowed(legend, drop))
                {
                    line += " " + Loc.T("legend_where_barred");
                }

                body.Append('\n').Append(line);
            }

            LegendHome home = LegendRumours.Home(legend);
            body.Append('\n');
            if (home == null)
            {
                body.Append(Loc.T("legend_where_nohome"));
            }
            else
            {
                body.Append(Loc.T("legend_where_home", Mathf.RoundToInt(home.Reach).ToString(CultureInfo.InvariantCulture),
                    Mathf.RoundToInt(home.At.x).ToString(CultureInfo.InvariantCulture),
                    Mathf.RoundToInt(home.At.z).ToString(CultureInfo.InvariantCulture),
                    LegendRumours.Where(home), LegendRumours.Place(home), home.Source));
            }
        }

        // The outside share is shown as a percent, so 0.4 reads "40".
        body.Append('\n').Append(Loc.T("legend_where_rule", Number(outside * 100f), Number(LegendRumours.InsideFavour),
            Number(25f)));
        return body.ToString();
    }

    /// <summary>
    /// Pairs a legend with the drop that named it, so Roll can read that drop's stars and percent.
    /// </summary>
    private sealed class Entry
    {
        internal Legend Legend;
        internal LegendDrop Drop;
    }
}
