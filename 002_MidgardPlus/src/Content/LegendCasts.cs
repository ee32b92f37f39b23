/*
 * Fires extra attacks from a legendary item when the local player swings or blocks, and lets
 * add-ons fire such attacks through Free. Two Harmony patches on Humanoid, one on StartAttack and
 * a prefix/postfix pair on BlockAttack, turn game events into trigger names and hand them to Fire.
 * Fire filters each matching cast by waking, every-nth count, chance and cooldown. Cast then works
 * out damage (Bite), a spot and a direction, and hands off to Shoot, Area or Show by the mode
 * Resolve found for the prefab name. Resolved prefabs are cached in Known until Allow clears them,
 * and the two bursts share the Near buffer and Struck set, which each clears before and after use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Content
{
  // A legendary's casts: a shot, an area or an effect of its element, let off
  // on a swing, a block, a parry, a full bar or every nth swing. Add-ons may
  // also fire a cast of their own through Free.
  [HarmonyPatch]
  internal static class LegendCasts
  {
    // Tries.
    internal const string Swing     = "swing";
    /// <summary>
    /// Each name is matched exactly against a cast's Trigger and is also passed to
    /// PowerApi.RaiseTriggered. A secondary attack fires only Secondary, never Swing or EveryNth.
    /// </summary>
    internal const string Secondary = "secondary";
    internal const string Parry     = "parry";
    internal const string Block     = "block";
    /// <summary>
    /// Fired from AfterBlock only when LegendCharge.ReleaseOnBlock reports a release, and then in
    /// place of the block and parry casts.
    /// </summary>
    internal const string FullBar   = "full_bar";
    /// <summary>
    /// Counted on every primary swing; Fire's counter decides which swing lets the cast off.
    /// </summary>
    internal const string EveryNth  = "every_nth";
    internal const string Hit       = "hit";
    internal const string Kill      = "kill";

    // A swing has to land before the blade does.
    private const float SwingDelay = 0.35f;
    // A timed block only counts if it comes before this.
    private const float ParryWindow = 0.25f;
    // Living much longer than a volley just piles clutter up.
    private const float ShowLife = 10f;

    // The most shots an add-on's cast may loose at once.
    private const int FreeMost = 24;
    // How far off the aim a seeking shot still picks its prey, and how fast it turns.
    private const float SeekCone = 0.5f;
    /// <summary>
    /// Handed to each LegendSeeker as its Turn. SeekCone is a dot product of the unit direction to
    /// a candidate with the aim, so 0.5 keeps candidates within about 60 degrees of it.
    /// </summary>
    private const float SeekTurn = 4f;
    /// <summary>
    /// Set the first time the log says shots cannot be steered, so FreeShoot says it only once
    /// while the game runs.
    /// </summary>
    private static bool _seekTold;

    // What a cast's burst may strike.
    private static int Mask
    {
      // Built on first read rather than when the class loads, and cached in _mask, where -1 stands
      // for not yet built.
      get
      {
        if (_mask == -1)
          _mask = LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox", "character_noenv");

        return _mask;
      }
    }

    // What a cast is built out of, worked out once for each prefab the
    // legendaries ask for.
    private sealed class Found
    {
      /// <summary>
      /// The object actually conjured. For a weapon this is its attack's projectile or
      /// spawn-on-trigger object rather than the item, and it is null when nothing usable was
      /// found.
      /// </summary>
      internal GameObject Prefab;
      /// <summary>
      /// Stays None when the prefab is none of the three kinds.
      /// </summary>
      internal Mode       Mode;
    }

    /// <summary>
    /// Shot has an IProjectile, Area has an Aoe, and Show is anything else that cannot be struck.
    /// Resolve checks them in that order.
    /// </summary>
    private enum Mode { None, Shot, Area, Show }

    /// <summary>
    /// Resolved prefabs keyed by exact name. Filled only once ZNetScene exists and emptied by
    /// Allow, so a lookup made before the world loads is tried again.
    /// </summary>
    private static readonly Dictionary<string, Found> Known = new Dictionary<string, Found>(StringComparer.Ordinal);
    /// <summary>
    /// Names already warned about, so a missing prefab is logged once however often it is asked
    /// for.
    /// </summary>
    private static readonly HashSet<string> Warned = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Used by both bursts so a character is struck once even when several of its colliders fall
    /// inside the sphere.
    /// </summary>
    private static readonly HashSet<Character> Struck = new HashSet<Character>();
    /// <summary>
    /// Shared buffer for OverlapSphereNonAlloc, which fills at most 128 colliders per query.
    /// </summary>
    private static readonly Collider[] Near = new Collider[128];
    private static int _mask = -1;

    // Looks up every prefab the legendaries' casts ask for afresh.
    internal static void Allow(List<Legend> all)
    {
      // Clearing first makes every name be looked up again against the current prefab lists.
      Known.Clear();

      int casts = 0;

      foreach (Legend legend in all)
      {
        foreach (LegendCast cast in legend.Casts)
        {
          casts += 1;
          // Looked up loudly, so a name that is not a usable kind is warned about now if the world
          // is loaded.
          Resolve(cast.Prefab);
        }
      }

      // The prefab count is the cache size, so a name used by several casts counts once, and names
      // looked up before the world loads count zero.
      if (casts > 0)
        Plugin.Detail("Supporter legendaries: " + casts + " cast(s) across the legendaries, " + Known.Count + " prefab(s) looked up.");
    }

    // The shield a player is holding left-handed - Humanoid.LeftItem is not
    // public, so ask it once.
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem =
      SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_leftItem");

    /// <summary>
    /// Returns null for a null humanoid or when the field reference could not be made, so the block
    /// patches fall back to the current weapon.
    /// </summary>
    internal static ItemDrop.ItemData Left(Humanoid who)
    {
      if (who == null || LeftItem == null)
        return null;

      return LeftItem(who);
    }

    // How long the block has been held, to tell a parry from a plain block.
    private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer =
      SafeAccess.FieldRef<Humanoid, float>("m_blockTimer");

    /// <summary>
    /// Gives the left-hand item only when it is a shield; a torch or any other left-hand item gives
    /// null.
    /// </summary>
    internal static ItemDrop.ItemData Shield(Humanoid who)
    {
      ItemDrop.ItemData left = Left(who);

      if (left == null || left.m_shared == null || left.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield)
        return null;

      return left;
    }

    // Whether one of a legendary's casts goes off on one of these tries.
    internal static bool Has(Legend legend, string trigger)
    {
      if (legend == null)
        return false;

      foreach (LegendCast cast in legend.Casts)
      {
        // The match is exact and case-sensitive, and the first cast with the trigger is enough.
        if (cast.Trigger == trigger)
          return true;
      }

      return false;
    }

    private static Found Resolve(string name)
    {
      // The loud lookup, which warns about an unusable name once the world is loaded.
      return Resolve(name, false);
    }

    // Whether a cast will be conjured at all.
    internal static bool Usable(string name)
    {
      // Quiet, so asking never warns. True only when a prefab of one of the three modes was found.
      Found found = Resolve(name, true);

      return found != null && found.Prefab != null;
    }

    // Whether a prefab is conjured as itself rather than being shot.
    internal static bool Looks(string name)
    {
      Found found = Resolve(name, true);

      // True for an area or effect that resolves to the prefab of that very name. A weapon
      // standing in for its projectile gives false, and so does any shot.
      return found != null && found.Prefab != null && found.Mode != Mode.Shot && found.Prefab.name == name;
    }

    private static Found Resolve(string name, bool quiet)
    {
      // An empty name is never looked up or cached.
      if (String.IsNullOrEmpty(name))
        return null;

      Found cached;
      // A cached entry is returned even when it holds no prefab, so a known failure is not looked
      // up again until Allow clears the cache.
      if (Known.TryGetValue(name, out cached))
        return cached;

      // The game's own prefab list is tried first and Jotunn's registered prefabs only after, so a
      // game prefab of the same name wins.
      GameObject made = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;

      if (made == null)
        made = PrefabManager.Instance.GetPrefab(name);

      Found found = new Found();

      if (made != null)
      {
        // A weapon stands for what it fires, not for the item itself.
        ItemDrop item = made.GetComponent<ItemDrop>();

        if (item != null && item.m_itemData != null && item.m_itemData.m_shared != null)
        {
          Attack attack = item.m_itemData.m_shared.m_attack;

          // A weapon gives its attack projectile, else its spawn-on-trigger object. An item with
          // no attack becomes null and so gets no mode.
          made = attack != null ? (attack.m_attackProjectile != null ? attack.m_attackProjectile : attack.m_spawnOnTrigger) : null;
        }
      }

      if (made != null)
      {
        // Order matters: a prefab with both a projectile and an area counts as a shot.
        if (made.GetComponent<IProjectile>() != null)
          found.Mode = Mode.Shot;
        else if (made.GetComponent<Aoe>() != null)
          found.Mode = Mode.Area;
        // Not a character, a building, a container, loot or anything else
        // that can be struck - so it is an effect, conjured in its own right.
        else if (made.GetComponent<Character>() == null &&
                 made.GetComponent<Piece>() == null && made.GetComponent<Container>() == null &&
                 made.GetComponent<ItemDrop>() == null && made.GetComponent<WearNTear>() == null &&
                 made.GetComponent<Pickable>()   == null)
          found.Mode = Mode.Show;

        // A prefab of none of the kinds is dropped, leaving Prefab null.
        found.Prefab = found.Mode == Mode.None ? null : made;
      }

      // A quiet lookup that failed returns without warning or caching, so a later loud lookup of
      // the same name can still warn and cache.
      if (quiet && found.Prefab == null)
        return found;

      // Warned.Add is false for a repeated name, so each name is warned about once, and nothing is
      // warned before ZNetScene exists.
      if (found.Prefab == null && ZNetScene.instance != null && Warned.Add(name))
        Plugin.Log.LogWarning("Supporter legendaries: a power asks for " + name +
          ", which is not a projectile, area or effect in this game, so that power does nothing.");

      // Only once there is a prefab list to look the name up in, so a lookup
      // made before the world is loaded is tried again later.
      if (ZNetScene.instance != null)
        Known[name] = found;

      return found;
    }

    // Goes off the casts that answer a try with what has just happened.
    internal static void Fire(Player player, ItemDrop.ItemData item, Legend legend, string trigger, Character target, Vector3 point)
    {
      // Each cast whose trigger matches is tried in turn, so one call may let off several casts.
      if (player == null || item == null || legend == null || legend.Casts.Count == 0)
        return;

      // Only the player whose own hand delivered the blow conjures it.
      if (player != Player.m_localPlayer)
        return;

      foreach (LegendCast cast in legend.Casts)
      {
        if (cast.Trigger != trigger)
          continue;

        // A cast is skipped while the item's waking has not opened the role this trigger belongs
        // to.
        if (!LegendWaking.Opens(item, LegendWaking.RoleOfCast(trigger)))
          continue;

        if (trigger == EveryNth)
        {
          // The counter rises before chance and cooldown are checked, so a swing that fails those
          // still counts. With Every 3, counts 3, 6 and 9 go off; an Every below 2 is taken as 2,
          // giving every second swing.
          cast.Counter += 1;

          if (cast.Counter % Mathf.Max(2, cast.Every) != 0)
            continue;
        }

        // A Chance of 1 or more always passes. At 0.25, a roll above 0.25 skips, so about one call
        // in four goes on. The roll comes before the cooldown, so a failed roll does not start it.
        if (cast.Chance < 1f && UnityEngine.Random.value > cast.Chance)
          continue;

        if (cast.Cooldown > 0f)
        {
          // The cooldown starts when the cast passes, before any delay, so a delayed cast dropped
          // later has still spent it.
          if (Time.time < cast.ReadyAt)
            continue;

          cast.ReadyAt = Time.time + cast.Cooldown;
        }

        // A Delay of 0 or more is used as given. A negative Delay means 0.35 seconds for swing,
        // secondary and every-nth casts, and no wait for the rest.
        float delay = cast.Delay >= 0f ? cast.Delay : (trigger == Swing || trigger == Secondary || trigger == EveryNth) ? SwingDelay : 0f;

        if (delay > 0f)
          Supporters.Run(Later(delay, player, item, legend, cast, target, point));
        else
          Cast(player, item, legend, cast, target, point);
      }
    }

    // A swing is not felt until the blade has travelled, so the cast waits for
    // the strike.
    private static IEnumerator Later(float delay, Player player, ItemDrop.ItemData item, Legend legend, LegendCast cast, Character target, Vector3 point)
    {
      yield return new WaitForSeconds(delay);

      // The player may have died or stopped being the local player during the wait, and then the
      // cast is dropped. The item, target and point are the ones captured when it was let off.
      if (player == null || player.IsDead() || player != Player.m_localPlayer)
        yield break;

      Cast(player, item, legend, cast, target, point);
    }

    // What the item hits with - a shield's block rating, a weapon's total.
    internal static float Might(ItemDrop.ItemData item)
    {
      if (item == null || item.m_shared == null)
        return 0f;

      // A shield gives its base block power at its own quality.
      if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
        return item.GetBaseBlockPower(item.m_quality);

      HitData.DamageTypes damage = item.GetDamage();

      // Anything else sums eight damage types, so a sword of 30 slash and 10 fire gives 40.
      return damage.m_blunt + damage.m_slash + damage.m_pierce + damage.m_fire + damage.m_frost + damage.m_lightning + damage.m_poison + damage.m_spirit;
    }

    // What a cast lands. A "weapon" cast is a share of the weapon's own
    // damage; any other lands one element, either a flat amount grown with
    // the legendary or a share of what the item hits with.
    private static HitData.DamageTypes Bite(Player player, ItemDrop.ItemData item, Legend legend, LegendCast cast)
    {
      // Starts with every damage type at zero, so only one type is set below.
      HitData.DamageTypes bite = default(HitData.DamageTypes);

      // A random factor from the player's skill in the item's skill type, times PowerApi's scale
      // for casts. It applies to every branch below.
      float factor = player.GetRandomSkillFactor(item.m_shared.m_skillType) * PowerApi.PartScale(player, item, "cast");

      // A weapon cast with no flat amount copies all the weapon's damage types and scales them. A
      // 40-slash sword with Damage 0.5 and a factor of 1 bites for 20 slash.
      if (cast.Element == "weapon" && cast.Flat <= 0f)
      {
        bite = item.GetDamage();
        bite.Modify(cast.Damage * factor);

        return bite;
      }

      // Flat 10 with a growth share of 1.5 and might 2 gives 30 before the skill factor. With no
      // Flat, an item of 40 Might and Damage 0.25 gives 10.
      float amount = cast.Flat > 0f ? cast.Flat * LegendGrowth.Share(legend, LegendGrowth.Fed(item)) * LegendGrowth.Might() : Might(item) * cast.Damage;
      amount *= factor;

      // LegendDefinitions.Bite picks the element from the cast's and the legend's. Any type not
      // listed lands as lightning.
      switch (LegendDefinitions.Bite(cast.Element, legend.Element))
      {
        case HitData.DamageType.Fire:
          bite.m_fire = amount;
          break;

        case HitData.DamageType.Frost:
          bite.m_frost = amount;
          break;

        case HitData.DamageType.Poison:
          bite.m_poison = amount;
          break;

        case HitData.DamageType.Spirit:
          bite.m_spirit = amount;
          break;

        case HitData.DamageType.Blunt:
          bite.m_blunt = amount;
          break;

        case HitData.DamageType.Slash:
          bite.m_slash = amount;
          break;

        case HitData.DamageType.Pierce:
          bite.m_pierce = amount;
          break;

        default:
          bite.m_lightning = amount;
          break;
      }

      return bite;
    }

    // A blow of the cast's own.
    private static HitData Blow(Player player, ItemDrop.ItemData item, HitData.DamageTypes bite, LegendCast cast)
    {
      // Each call builds a fresh HitData, so a burst can set point and direction per victim. The
      // player is set as the attacker.
      HitData hit = new HitData();
      hit.m_damage       = bite;
      hit.m_pushForce    = cast.Push;
      hit.m_staggerMultiplier = cast.Stagger;
      hit.m_skill        = item.m_shared.m_skillType;
      hit.m_dodgeable    = true;
      hit.m_blockable    = true;
      hit.SetAttacker(player);

      return hit;
    }

    private static void Cast(Player player, ItemDrop.ItemData item, Legend legend, LegendCast cast, Character target, Vector3 point)
    {
      // A loud lookup, so a cast whose prefab is unusable warns once and then does nothing.
      Found found = Resolve(cast.Prefab);

      if (found == null || found.Prefab == null)
        return;

      // An exception is only logged, so one failing cast does not stop the other casts let off by
      // the same swing or block.
      try
      {
        HitData.DamageTypes bite = Bite(player, item, legend, cast);

        // Without a Grow setting, both size and reach stay at 1.
        float grown = legend.Grow != null ? LegendGrowth.Loud(legend, LegendGrowth.Fed(item)) : 1f;
        float reach = legend.Grow != null ? LegendGrowth.Reach(legend, LegendGrowth.Fed(item)) : 1f;

        Vector3 from = player.GetCenterPoint();
        Transform eye = player.m_eye != null ? player.m_eye : player.transform;
        Vector3 look = player.GetAimDir(from);

        // A near-zero aim falls back to the eye's forward, so the vector is never zero when
        // normalised.
        if (look.sqrMagnitude < 0.01f)
          look = eye.forward;

        look.Normalize();

        // Where a cast lands, and which way it is aimed. Ahead of the wielder
        // along the aim unless the cast asks otherwise.
        Vector3 at = from + look * cast.Ahead;
        Vector3 way = look;

        // Aim strings are matched exactly. Any other value keeps the spot Ahead metres along the
        // aim.
        switch (cast.Aim)
        {
          case "attacker":
            // Used only when there is a target; a swing passes none, so there the default spot
            // stays.
            if (target != null)
            {
              way = (target.GetCenterPoint() - from).normalized;
              at  = from + way * cast.Ahead + Vector3.up * 0.2f;
            }
            break;

          case "self":
            at  = player.transform.position;
            way = player.transform.forward;
            break;

          case "target":
            // The target's centre, else the struck point, else at least 2 metres ahead.
            // Vector3.zero stands for no struck point.
            at = target != null ? target.GetCenterPoint() :
                 (point != Vector3.zero ? point : from + look * Mathf.Max(2f, cast.Range));
            way = look;
            break;

          // A shot comes down from above the target, the struck point or a
          // spot ahead of the wielder; anything else is laid at that spot.
          case "sky":
            // With Height 12, a shot starts 12 metres above the target's feet and flies straight
            // down.
            Vector3 sky = target != null ? target.transform.position :
                          (point != Vector3.zero ? point : player.transform.position + look * Mathf.Max(6f, cast.Range));

            at  = found.Mode == Mode.Shot ? sky + Vector3.up * cast.Height : sky;
            way = found.Mode == Mode.Shot ? Vector3.down : look;
            break;
        }

        // Mode None never reaches here, since its Prefab is null and Cast has already returned.
        switch (found.Mode)
        {
          case Mode.Shot:
            Shoot(player, item, found.Prefab, cast, bite, at, way, grown);
            break;

          case Mode.Area:
            Area(player, item, found.Prefab, cast, bite, at, way, grown, reach);
            break;

          case Mode.Show:
            Show(player, item, found.Prefab, cast, bite, at, way, grown, reach);
            break;
        }
      }
      catch(Exception ex)
      {
        Plugin.Detail("Supporter legendaries: " + legend.Prefab + " could not cast " + cast.Prefab + ": " + ex.Message);
      }
    }

    // A volley of shots, fanned out over the cast's spread.
    private static void Shoot(Player player, ItemDrop.ItemData item, GameObject prefab, LegendCast cast, HitData.DamageTypes bite, Vector3 from, Vector3 toward, float grown)
    {
      // A Count of 0 or less still looses one shot.
      int count = Mathf.Max(1, cast.Count);

      for (int i = 0; i < count; i += 1)
      {
        // Shots are fanned evenly about the up axis across Spread degrees. Three shots with Spread
        // 30 turn by -15, 0 and 15, and a single shot is not turned.
        Vector3 way = Quaternion.AngleAxis(count > 1 ? Mathf.Lerp(-cast.Spread * 0.5f, cast.Spread * 0.5f, (float)i / (float)(count - 1)) : 0f, Vector3.up) * toward;

        // Each fanned shot is then tilted about its own sideways axis by a random angle of up to
        // 12% of the spread either way, so the fan is not flat.
        if (cast.Spread > 0f && count > 1)
          way = Quaternion.AngleAxis(UnityEngine.Random.Range(-cast.Spread * 0.12f, cast.Spread * 0.12f), Vector3.Cross(way, Vector3.up).normalized) * way;

        way.Normalize();

        GameObject made = UnityEngine.Object.Instantiate(prefab, from, Quaternion.LookRotation(way));

        // The cast's Scale is multiplied by growth, and a size of about 1 leaves the prefab's own
        // scale alone.
        float size = cast.Scale * grown;
        if (!Mathf.Approximately(size, 1f))
          made.transform.localScale = made.transform.localScale * size;

        IProjectile shot = made.GetComponent<IProjectile>();

        if (shot != null)
        {
          // The velocity is the direction times Speed, and the shot carries the cast's own blow
          // and the item.
          shot.Setup(player, way * cast.Speed, -1f, Blow(player, item, bite, cast), item, null);

          // With no area kept and no reach, every Aoe inside the shot is stripped, so only the
          // blow and the projectile's aoe strike.
          Tame(made, null, player, item, bite, cast, 0f);

          Projectile body = made.GetComponent<Projectile>();

          if (body != null)
          {
            // A cast drops no item and never turns on the wielder's friends.
            body.m_respawnItemOnHit = false;
            body.m_spawnItem = null;
            body.m_hitFriendly = false;

            // The lifetime is range over speed. Range 30 at Speed 20 lives 1.5 seconds, and speeds
            // under 1 are taken as 1.
            if (cast.Range > 0f)
              body.m_ttl = cast.Range / Mathf.Max(1f, cast.Speed);

            if (cast.Radius > 0f)
              body.m_aoe = cast.Radius;
          }

          // Stain runs after the lifetime is set, because it reads it.
          Stain(made, body, cast, grown);
        }
      }
    }

    // Colours a shot with the cast's tint, and keeps only the hit effects
    // that are to be heard.
    private static void Stain(GameObject made, Projectile body, LegendCast cast, float grown)
    {
      // A fully transparent tint means no stain at all, so the shot keeps its own colours and hit
      // effects.
      if (made == null || cast.Tint.a <= 0f)
        return;

      LegendKit.Drench(made, cast.Tint, 1.6f);

      if (body == null)
        return;

      // Hit effects are replaced with new lists holding only those LegendFx counts as heard.
      body.m_hitEffects = Heard(body.m_hitEffects);
      body.m_hitWaterEffects = Heard(body.m_hitWaterEffects);

      LegendStain stain = made.AddComponent<LegendStain>();
      stain.Tone  = cast.Tint;
      stain.Size  = Mathf.Max(0.4f, cast.Scale * grown);
      // The stain ends just before the shot does. A ttl of 1.5 ends it 1.45 seconds from now, and
      // a ttl under 0.1 counts as 0.1.
      stain.Until = Time.time + Mathf.Max(0.1f, body.m_ttl) - 0.05f;
    }

    private static EffectList Heard(EffectList from)
    {
      EffectList kept = new EffectList();

      // A missing list gives an empty list rather than null.
      if (from == null || from.m_effectPrefabs == null)
        return kept;

      List<EffectList.EffectData> heard = new List<EffectList.EffectData>();

      foreach (EffectList.EffectData effect in from.m_effectPrefabs)
      {
        if (effect != null && effect.m_prefab != null && LegendFx.Heard(effect.m_prefab.name))
          heard.Add(effect);
      }

      kept.m_effectPrefabs = heard.ToArray();

      return kept;
    }

    // An area laid on the ground, striking with the cast's blow.
    private static void Area(Player player, ItemDrop.ItemData item, GameObject prefab, LegendCast cast, HitData.DamageTypes bite, Vector3 from, Vector3 toward, float grown, float reach)
    {
      // Ground keeps the area at ground height but never more than 1.5 below the cast spot.
      Vector3 on = Ground(from);

      GameObject made = UnityEngine.Object.Instantiate(prefab, on, Quaternion.LookRotation(Flat(toward)));

      float size = cast.Scale * grown;
      if (!Mathf.Approximately(size, 1f))
        made.transform.localScale = made.transform.localScale * size;

      LegendFx.Dim(made);

      if (cast.Tint.a > 0f)
        LegendKit.Drench(made, cast.Tint, 1.6f);

      Aoe burst = made.GetComponent<Aoe>();

      // The root Aoe is passed as the one kept, so every other Aoe inside is stripped and the root
      // alone strikes.
      Tame(made, burst, player, item, bite, cast, 0f);

      if (burst == null)
        return;

      HitData hit = Blow(player, item, bite, cast);

      // Setup gets the blow, and damage and force are also set on the area itself.
      burst.Setup(player, Vector3.zero, -1f, hit, item, null);
      burst.m_damage       = bite;
      burst.m_attackForce  = cast.Push;
      burst.m_hitOwner     = false;
      burst.m_hitFriendly  = false;

      // Radius 4 with reach 1.5 gives 6. With no Radius, the prefab's own radius is kept.
      if (cast.Radius > 0f)
        burst.m_radius = cast.Radius * reach;
    }

    // An effect conjured in its own right. With a radius it is only looks,
    // and the blow is dealt around it directly.
    private static void Show(Player player, ItemDrop.ItemData item, GameObject prefab, LegendCast cast, HitData.DamageTypes bite, Vector3 from, Vector3 toward, float grown, float reach)
    {
      // With Aim self, the effect stands at the player's feet.
      Vector3 at = cast.Aim == "self" ? player.transform.position : from;
      float size = cast.Scale * grown;

      // With a radius, Burst deals the blow. Without one, an area inside the effect, if any, is
      // set up to strike instead.
      if (cast.Radius > 0f)
      {
        GameObject shown = LegendFx.Show(prefab, at, Quaternion.LookRotation(Flat(toward)), size, ShowLife, FxNear.Push);

        if (shown != null && cast.Tint.a > 0f)
          LegendKit.Drench(shown, cast.Tint, 1.6f);

        // No reach is passed, so every area the shown copy holds is stripped and the burst is the
        // only damage.
        Tame(shown, null, player, item, bite, cast, 0f);
        Burst(player, item, cast, bite, at, cast.Radius * reach);

        return;
      }

      GameObject made = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(Flat(toward)));
      LegendFx.Keep(made, ShowLife);

      if (!Mathf.Approximately(size, 1f))
        made.transform.localScale = made.transform.localScale * size;

      if (cast.Tint.a > 0f)
        LegendKit.Drench(made, cast.Tint, 1.6f);

      // With a reach, the first inner Aoe found is turned into the cast's blow and every later one
      // removed. A reach of 0 removes them all.
      Tame(made, null, player, item, bite, cast, reach);
    }

    // Every area inside a conjured thing but the one kept is removed - unless
    // a reach is given and none is kept, when the first one found is set up
    // to strike with the cast's blow and kept.
    private static void Tame(GameObject made, Aoe keep, Player player, ItemDrop.ItemData item, HitData.DamageTypes bite, LegendCast cast, float reach)
    {
      if (made == null)
        return;

      // Inactive children are searched too.
      foreach (Aoe inner in made.GetComponentsInChildren<Aoe>(true))
      {
        if (inner == null || inner == keep)
          continue;

        // Once an area is kept, keep is no longer null, so every later area is removed.
        if (reach <= 0f || keep != null)
        {
          // Disabled as well as destroyed, because Destroy takes effect only at the end of the
          // frame.
          inner.enabled = false;
          UnityEngine.Object.Destroy(inner);
        }
        else
        {
          inner.Setup(player, Vector3.zero, -1f, Blow(player, item, bite, cast), item, null);
          inner.m_damage      = bite;
          inner.m_attackForce = cast.Push;
          inner.m_hitOwner    = false;
          inner.m_hitFriendly = false;
          // The area's own radius is scaled, so 3 with reach 1.5 becomes 4.5.
          inner.m_radius     *= reach;
          keep = inner;
        }
      }
    }

    // Strikes every foe within the radius once; returns how many were struck.
    internal static int Burst(Player player, ItemDrop.ItemData item, LegendCast cast, HitData.DamageTypes bite, Vector3 at, float radius)
    {
      Struck.Clear();

      // Trigger colliders are included, so trigger hitboxes are found.
      int found = Physics.OverlapSphereNonAlloc(at, radius, Near, Mask, QueryTriggerInteraction.Collide);
      int hits = 0;

      for (int i = 0; i < found; i += 1)
      {
        Collider near = Near[i];
        Character victim = near != null ? near.GetComponentInParent<Character>() : null;

        // Skips dead characters, repeats and anyone LegendPowers.Foe refuses. Struck.Add fails for
        // the second collider of the same character.
        if (victim == null || victim.IsDead() || !Struck.Add(victim) || !LegendPowers.Foe(player, victim))
          continue;

        Vector3 centre = victim.GetCenterPoint();
        Vector3 away = centre - at;
        away.y = 0f;

        // A victim at the very centre is pushed the way the player faces.
        if (away.sqrMagnitude < 0.01f)
          away = player.transform.forward;

        HitData hit = Blow(player, item, bite, cast);
        hit.m_point = centre;
        // The flat outward vector is lifted by 0.35, so (1, 0, 0) becomes about (0.94, 0.33, 0)
        // once normalised.
        hit.m_dir = (away.normalized + Vector3.up * SwingDelay).normalized;
        hit.m_hitCollider = near;

        victim.Damage(hit);
        hits += 1;
      }

      // Cleared again so no character is held between bursts.
      Struck.Clear();

      return hits;
    }

    // A cast an add-on asks for, with no legendary behind it.
    internal static CastResult Free(Player player, CastSpec spec, Character target, Vector3 point)
    {
      CastResult result = new CastResult();

      // With a delay, the result only says the cast was sent; hits and problems from the later
      // cast are not reported back.
      if (spec.Delay > 0f)
      {
        Supporters.Run(FreeLater(player, spec, target, point));
        result.Fired = true;

        return result;
      }

      FreeNow(player, spec, target, point, result);

      return result;
    }

    private static IEnumerator FreeLater(Player player, CastSpec spec, Character target, Vector3 point)
    {
      yield return new WaitForSeconds(spec.Delay);

      // Dropped if the player died or is no longer the local player when the wait ends.
      if (player == null || player.IsDead() || player != Player.m_localPlayer)
        yield break;

      FreeNow(player, spec, target, point, new CastResult());
    }

    private static void FreeNow(Player player, CastSpec spec, Character target, Vector3 point, CastResult result)
    {
      try
      {
        // Skill None means no roll, so the damage is exactly spec.Damage. JarlPowers.Of turns the
        // element and amount into damage types.
        float factor = spec.Skill == Skills.SkillType.None ? 1f : player.GetRandomSkillFactor(spec.Skill);
        HitData.DamageTypes bite = JarlPowers.Of(spec.Element, spec.Damage * factor);

        Vector3 from = player.GetCenterPoint();
        Transform eye = player.m_eye != null ? player.m_eye : player.transform;
        Vector3 look = player.GetAimDir(from);

        if (look.sqrMagnitude < 0.01f)
          look = eye.forward;

        look.Normalize();

        bool shot = spec.Kind == CastKind.Shot;
        Vector3 at = from + look * spec.Ahead;
        Vector3 way = look;

        switch (spec.Aim)
        {
          // A shot stays at the aim start. Anything else goes to the struck point, else along the
          // aim by Ahead or Range, whichever is larger.
          case CastAim.Aim:
            if (!shot)
              at = point != Vector3.zero ? point : from + look * Mathf.Max(spec.Ahead, spec.Range);
            break;

          case CastAim.Attacker:
            if (target != null)
            {
              way = (target.GetCenterPoint() - from).normalized;
              at  = from + way * spec.Ahead + Vector3.up * 0.2f;
            }
            break;

          case CastAim.Self:
            // A shot leaves from the player's centre, and anything else is laid at the feet.
            at  = shot ? from : player.transform.position;
            way = player.transform.forward;
            break;

          case CastAim.Target:
            at = target != null ? target.GetCenterPoint() :
                 (point != Vector3.zero ? point : from + look * Mathf.Max(2f, spec.Range));
            way = look;
            break;

          case CastAim.Sky:
          {
            Vector3 sky = target != null ? target.transform.position :
                          (point != Vector3.zero ? point : player.transform.position + look * Mathf.Max(6f, spec.Range));

            // A shot starts Height above the spot and flies straight down; anything else is laid
            // at the spot, aimed along the look.
            at  = shot ? sky + Vector3.up * spec.Height : sky;
            way = shot ? Vector3.down : look;
            break;
          }
        }

        // Quiet, so a missing prefab gives no warning. The kind asked for, not the prefab's mode,
        // decides what happens next.
        Found found = Resolve(spec.Prefab, true);
        GameObject prefab = found != null ? found.Prefab : null;
        Mode mode = prefab != null ? found.Mode : Mode.None;
        // A Scale of 0 or less means 1, and any value is kept between 0.1 and 5, so 8 becomes 5.
        float size = Mathf.Clamp(spec.Scale > 0f ? spec.Scale : 1f, 0.1f, 5f);

        switch (spec.Kind)
        {
          case CastKind.Shot:
            // A prefab that cannot be shot is swapped for ApiShapes' default shot of the element.
            if (mode != Mode.Shot)
            {
              found = Resolve(ApiShapes.Default(CastKind.Shot, spec.Element), true);
              prefab = found != null && found.Mode == Mode.Shot ? found.Prefab : null;
            }

            if (prefab == null)
            {
              result.Problem = "no projectile to loose";
              return;
            }

            // The Look effect is shown at the launch spot, then the shots are loosed.
            FreeLook(spec.Look, at, way, size);
            FreeShoot(player, spec, prefab, bite, at, way, target, size);
            break;

          case CastKind.Area:
            // A real area prefab strikes by itself. Otherwise the prefab is shown for looks and
            // FreeBurst deals the blow around the spot.
            if (mode == Mode.Area)
            {
              FreeLook(spec.Look, at, way, size);
              FreeArea(player, spec, prefab, bite, at, way, size);
            }
            else
            {
              FreeDress(spec, prefab, at, way, size);
              result.Hits = FreeBurst(player, spec, bite, at, spec.Radius);
            }
            break;

          case CastKind.Show:
            FreeDress(spec, prefab, at, way, size);

            // A show strikes only when it has both a radius and damage.
            if (spec.Radius > 0f && spec.Damage > 0f)
              result.Hits = FreeBurst(player, spec, bite, at, spec.Radius);
            break;

          default:
            // Any other kind acts like an area without an area prefab.
            FreeDress(spec, prefab, at, way, size);
            result.Hits = FreeBurst(player, spec, bite, at, spec.Radius);
            break;
        }

        // Set only once everything above succeeded; an exception leaves it false and records the
        // message.
        result.Fired = true;
      }
      catch(Exception ex)
      {
        result.Problem = ex.Message;
        Plugin.Detail("Add-on API: the cast " + spec.Id + " could not go: " + ex.Message);
      }
    }

    // An add-on cast's blow - it raises no skill.
    private static HitData FreeBlow(Player player, CastSpec spec, HitData.DamageTypes bite)
    {
      HitData hit = new HitData();
      hit.m_damage            = bite;
      hit.m_pushForce         = spec.Push;
      hit.m_staggerMultiplier = spec.Stagger;
      hit.m_skill             = spec.Skill;
      // A skill raise of 0 means no skill grows from an add-on cast.
      hit.m_skillRaiseAmount  = 0f;
      hit.m_dodgeable         = true;
      hit.m_blockable         = true;
      hit.m_ranged            = spec.Kind == CastKind.Shot;
      hit.m_hitType           = HitData.HitType.PlayerHit;

      // The status effect is named by the stable hash of its name, the same hash FreeMark stores.
      if (!String.IsNullOrEmpty(spec.StatusOnHit))
        hit.m_statusEffectHash = StringExtensionMethods.GetStableHashCode(spec.StatusOnHit);

      hit.SetAttacker(player);

      return hit;
    }

    private static void FreeMark(GameObject made, Player player, CastSpec spec)
    {
      // Carries the caster, whether players may be hit, the skill, the stagger and the status hash
      // on the conjured object, with 0 for no status.
      ApiMark mark = made.AddComponent<ApiMark>();
      mark.Caster     = player;
      mark.HitPlayers = spec.HitPlayers;
      mark.Skill      = spec.Skill;
      mark.Stagger    = spec.Stagger;
      mark.Status     = String.IsNullOrEmpty(spec.StatusOnHit) ? 0 : StringExtensionMethods.GetStableHashCode(spec.StatusOnHit);
    }

    // An effect shown only for its looks.
    private static void FreeLook(string name, Vector3 at, Vector3 toward, float size)
    {
      Found found = Resolve(name, true);

      // A missing prefab or a shot is not shown, so a Look that names a projectile shows nothing.
      if (found == null || found.Prefab == null || found.Mode == Mode.Shot)
        return;

      ApiShapes.Strip(LegendFx.Show(found.Prefab, at, Quaternion.LookRotation(Flat(toward)), size, ShowLife, FxNear.Push));
    }

    private static void FreeDress(CastSpec spec, GameObject prefab, Vector3 at, Vector3 toward, float size)
    {
      // A projectile prefab is not shown, and a null prefab shows only the Look.
      if (prefab != null && prefab.GetComponent<IProjectile>() == null)
        ApiShapes.Strip(LegendFx.Show(prefab, at, Quaternion.LookRotation(Flat(toward)), size, ShowLife, FxNear.Push));

      FreeLook(spec.Look, at, toward, size);
    }

    private static void FreeShoot(Player player, CastSpec spec, GameObject prefab, HitData.DamageTypes bite, Vector3 from, Vector3 toward, Character target, float size)
    {
      int count = Mathf.Clamp(spec.Count, 1, FreeMost);
      bool rain = spec.Aim == CastAim.Sky;
      float speed = Mathf.Max(1f, spec.Speed);
      // The prey is chosen once for the whole volley, so every seeking shot chases the same
      // character.
      Character prey = spec.Seeking ? Prey(player, spec, from, toward, target) : null;

      for (int i = 0; i < count; i += 1)
      {
        // A sky volley is not fanned, so every shot of a rain points straight along the given way.
        Vector3 way = Quaternion.AngleAxis(count > 1 && !rain ? Mathf.Lerp(-spec.Spread * 0.5f, spec.Spread * 0.5f, (float)i / (float)(count - 1)) : 0f, Vector3.up) * toward;

        if (spec.Spread > 0f && count > 1 && !rain)
          way = Quaternion.AngleAxis(UnityEngine.Random.Range(-spec.Spread * 0.12f, spec.Spread * 0.12f), Vector3.Cross(way, Vector3.up).normalized) * way;

        way.Normalize();

        // A rain of several shots is scattered over the radius.
        Vector3 start = from;

        // Offsets are taken flat, inside a circle of Radius around the start.
        if (rain && count > 1 && spec.Radius > 0f)
        {
          Vector2 off = UnityEngine.Random.insideUnitCircle * spec.Radius;
          start += new Vector3(off.x, 0f, off.y);
        }

        GameObject made = UnityEngine.Object.Instantiate(prefab, start, Quaternion.LookRotation(way));

        if (!Mathf.Approximately(size, 1f))
          made.transform.localScale = made.transform.localScale * size;

        IProjectile shot = made.GetComponent<IProjectile>();

        // A prefab without an IProjectile is destroyed and skipped.
        if (shot == null)
        {
          UnityEngine.Object.Destroy(made);
          continue;
        }

        // No item is passed, so the blow's skill comes from the spec alone.
        shot.Setup(player, way * speed, -1f, FreeBlow(player, spec, bite), null, null);

        ApiShapes.Strip(made);
        LegendFx.Dim(made);
        FreeMark(made, player, spec);

        Projectile body = made.GetComponent<Projectile>();

        if (body == null)
          continue;

        body.m_respawnItemOnHit = false;
        body.m_spawnItem = null;
        body.m_hitFriendly = false;
        // The shot's own aoe skips buildings and raises no skill.
        body.m_aoeSkipWearNTear = true;
        body.m_raiseSkillAmount = 0f;

        // A spawn-on-hit object holding an Aoe anywhere inside is dropped, so the shot strikes
        // only with its blow and its own aoe.
        if (body.m_spawnOnHit != null && body.m_spawnOnHit.GetComponentInChildren<Aoe>(true) != null)
          body.m_spawnOnHit = null;

        // Range 30 at speed 15 lives 2 seconds; speed is already at least 1 here.
        if (spec.Range > 0f)
          body.m_ttl = spec.Range / speed;

        // A scattered rain gets no splash. A single shot or an aimed volley splashes over Radius.
        if (spec.Radius > 0f && (!rain || count <= 1))
          body.m_aoe = spec.Radius;

        // Seeking needs LegendKit.Velocity; without it the shot flies straight.
        if (prey != null && LegendKit.Velocity != null)
        {
          LegendSeeker seeker = made.AddComponent<LegendSeeker>();
          seeker.Prey  = prey;
          seeker.Speed = speed;
          seeker.Turn  = SeekTurn;
        }
      }

      if (spec.Seeking && LegendKit.Velocity == null && !_seekTold)
      {
        _seekTold = true;
        Plugin.Log.LogInfo("Add-on API: this game build does not let a shot be steered, so seeking shots fly straight.");
      }
    }

    // Who a seeking shot chases: the target if it may be hit, else the
    // nearest one in range ahead of the aim.
    private static Character Prey(Player player, CastSpec spec, Vector3 from, Vector3 toward, Character target)
    {
      // A given target is taken whenever it is alive and may be hit, however far off or wherever
      // it stands.
      if (target != null && !target.IsDead() && PowerApi.CanHit(player, target, spec.HitPlayers))
        return target;

      // No Range means 30 metres.
      float range = spec.Range > 0f ? spec.Range : 30f;
      Character best = null;
      float nearest = float.MaxValue;

      foreach (Character one in Character.GetAllCharacters())
      {
        if (one == null || one.IsDead() || !PowerApi.CanHit(player, one, spec.HitPlayers))
          continue;

        Vector3 to = one.GetCenterPoint() - from;
        float distance = to.magnitude;

        // Skips anyone beyond range, closer than 0.5 metres, or with a dot below 0.5 against the
        // aim. The way passed in is of unit length, so that dot is the cosine of the angle.
        if (distance > range || distance < 0.5f || Vector3.Dot(to / distance, toward) < SeekCone)
          continue;

        if (distance < nearest)
        {
          nearest = distance;
          best = one;
        }
      }

      return best;
    }

    private static void FreeArea(Player player, CastSpec spec, GameObject prefab, HitData.DamageTypes bite, Vector3 from, Vector3 toward, float size)
    {
      Vector3 on = Ground(from);

      GameObject made = UnityEngine.Object.Instantiate(prefab, on, Quaternion.LookRotation(Flat(toward)));

      if (!Mathf.Approximately(size, 1f))
        made.transform.localScale = made.transform.localScale * size;

      LegendFx.Dim(made);

      Aoe burst = made.GetComponent<Aoe>();

      // Every Aoe inside other than the root is removed here directly, keeping the root as the
      // only area that strikes.
      foreach (Aoe inner in made.GetComponentsInChildren<Aoe>(true))
      {
        if (inner != null && inner != burst)
        {
          inner.enabled = false;
          UnityEngine.Object.Destroy(inner);
        }
      }

      if (burst == null)
        return;

      // Marked only when there is an area to strike with.
      FreeMark(made, player, spec);

      burst.Setup(player, Vector3.zero, -1f, FreeBlow(player, spec, bite), null, null);
      burst.m_damage         = bite;
      burst.m_attackForce    = spec.Push;
      // The area raises no skill and hurts neither its owner nor props.
      burst.m_skill          = Skills.SkillType.None;
      burst.m_canRaiseSkill  = false;
      burst.m_damageSelf     = 0f;
      burst.m_ignorePVP      = false;
      burst.m_hitOwner       = false;
      burst.m_hitProps       = false;
      // Whether it may hit characters of the same kind and friendly ones follows HitPlayers.
      burst.m_hitSame        = spec.HitPlayers;
      burst.m_hitFriendly    = spec.HitPlayers;

      // Without a Radius, the prefab's own radius is kept.
      if (spec.Radius > 0f)
        burst.m_radius = spec.Radius;
    }

    // Strikes everyone the add-on's cast may hit within the radius once.
    private static int FreeBurst(Player player, CastSpec spec, HitData.DamageTypes bite, Vector3 at, float radius)
    {
      // A radius of 0 strikes nothing, so an area or default kind without a Radius deals no blow.
      if (radius <= 0f)
        return 0;

      Struck.Clear();

      int found = Physics.OverlapSphereNonAlloc(at, radius, Near, Mask, QueryTriggerInteraction.Collide);
      // Victims are gathered first and struck afterwards, so the shared buffer and set are
      // finished with before any Damage runs.
      List<KeyValuePair<Character, Collider>> victims = new List<KeyValuePair<Character, Collider>>();

      for (int i = 0; i < found; i += 1)
      {
        Collider near = Near[i];
        Character victim = near != null ? near.GetComponentInParent<Character>() : null;

        if (victim != null && !victim.IsDead() && Struck.Add(victim) && PowerApi.CanHit(player, victim, spec.HitPlayers))
          victims.Add(new KeyValuePair<Character, Collider>(victim, near));
      }

      Struck.Clear();

      int hits = 0;

      foreach (KeyValuePair<Character, Collider> pair in victims)
      {
        Character victim = pair.Key;

        // A character destroyed between gathering and striking is skipped.
        if (victim == null)
          continue;

        Vector3 centre = victim.GetCenterPoint();
        Vector3 away = centre - at;
        away.y = 0f;

        if (away.sqrMagnitude < 0.01f)
          away = player.transform.forward;

        HitData hit = FreeBlow(player, spec, bite);
        hit.m_point = centre;
        // Lifted by 0.35 as in Burst, so a flat (0, 0, 1) becomes about (0, 0.33, 0.94).
        hit.m_dir = (away.normalized + Vector3.up * SwingDelay).normalized;
        hit.m_hitCollider = pair.Value;

        victim.Damage(hit);
        hits += 1;
      }

      return hits;
    }

    // An area is laid on the ground under it, but never sunk more than a
    // little below where it was cast.
    private static Vector3 Ground(Vector3 at)
    {
      // Cast at height 10 over ground at 5, the area lands at 8.5; over ground at 9, it lands at
      // 9. With no ZoneSystem, the height is left as it is.
      if (ZoneSystem.instance != null)
        at.y = Mathf.Max(at.y - 1.5f, ZoneSystem.instance.GetGroundHeight(at));

      return at;
    }

    private static Vector3 Flat(Vector3 way)
    {
      way.y = 0f;

      // An aim straight up or down has no flat direction and falls back to world forward, so
      // LookRotation never gets a zero vector.
      return way.sqrMagnitude < 0.001f ? Vector3.forward : way.normalized;
    }

    // A swing the local player has started.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    private static void Swung(Humanoid __instance, bool __result, bool secondaryAttack)
    {
      // Only attacks the game actually started.
      if (!__result)
        return;

      Player player = __instance as Player;

      if (player == null || player != Player.m_localPlayer)
        return;

      ItemDrop.ItemData item = player.GetCurrentWeapon();

      // Add-ons hear every started swing, even with an item that is not a legendary.
      if (MidgardApi.Active)
        PowerApi.RaiseTriggered(player, item, secondaryAttack ? Secondary : Swing, null, Vector3.zero);

      Legend legend = SupporterLegendaries.Of(item);

      if (legend == null || legend.Casts.Count == 0)
        return;

      // A secondary attack fires only secondary casts and does not advance the every-nth count.
      if (secondaryAttack)
      {
        Fire(player, item, legend, Secondary, null, Vector3.zero);
        return;
      }

      Fire(player, item, legend, Swing, null, Vector3.zero);
      // Swing casts are tried before every-nth ones, both from the same primary swing.
      Fire(player, item, legend, EveryNth, null, Vector3.zero);
    }

    // Whether the block about to be tested is a timed one.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Humanoid), "BlockAttack", new Type[] { typeof(HitData), typeof(Character) })]
    private static void BeforeBlock(Humanoid __instance, out bool __state)
    {
      // False by default, so the postfix sees no parry whenever this returns early.
      __state = false;

      Player player = __instance as Player;

      if (player == null || player != Player.m_localPlayer || BlockTimer == null)
        return;

      // The left-hand item is tried first, so a held shield carries the block; without one the
      // current weapon does.
      ItemDrop.ItemData item = Left(player) ?? player.GetCurrentWeapon();

      // The timer is read only when a legendary or an add-on is listening.
      if (item == null || item.m_shared == null || (SupporterLegendaries.Of(item) == null && !MidgardApi.Active))
        return;

      float held = BlockTimer(player);

      // A parry needs an item whose timed-block bonus exceeds 1, a timer that is not -1, and a
      // hold under 0.25 seconds. The timer is read before BlockAttack runs.
      __state = item.m_shared.m_timedBlockBonus > 1f && held != -1f && held < ParryWindow;
    }

    // A block that held: a full bar is let off, or the block and parry casts.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Humanoid), "BlockAttack", new Type[] { typeof(HitData), typeof(Character) })]
    private static void AfterBlock(Humanoid __instance, Character attacker, bool __result, bool __state)
    {
      // Only a block that held.
      if (!__result)
        return;

      Player player = __instance as Player;

      if (player == null || player != Player.m_localPlayer)
        return;

      ItemDrop.ItemData item = Left(player) ?? player.GetCurrentWeapon();

      // Add-ons hear the block and any parry before the full-bar check.
      if (MidgardApi.Active)
      {
        Vector3 where = attacker != null ? attacker.GetCenterPoint() : Vector3.zero;

        PowerApi.RaiseTriggered(player, item, Block, attacker, where);

        if (__state)
          PowerApi.RaiseTriggered(player, item, Parry, attacker, where);
      }

      Legend legend = SupporterLegendaries.Of(item);

      if (legend == null)
        return;

      try
      {
        Vector3 point = attacker != null ? attacker.GetCenterPoint() : Vector3.zero;

        // A released full bar replaces the block and parry casts, and this block adds no charge.
        if (LegendCharge.ReleaseOnBlock(player, item, legend))
        {
          if (MidgardApi.Active)
            PowerApi.RaiseTriggered(player, item, FullBar, attacker, point);

          Fire(player, item, legend, FullBar, attacker, point);
          return;
        }

        Fire(player, item, legend, Block, attacker, point);

        if (__state)
          Fire(player, item, legend, Parry, attacker, point);

        // The charge fills only after the casts, and is told whether the block was a parry.
        LegendCharge.FillOnBlock(player, legend, __state);
      }
      catch(Exception ex)
      {
        // A failure is only logged, and the block itself still stands.
        Plugin.Detail("Supporter legendaries: a block with " + legend.Prefab + " could not answer: " + ex.Message);
      }
    }
  }
}
