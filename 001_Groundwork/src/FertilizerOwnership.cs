/*
 * Transfers ownership of a plant or pickable's ZDO to a player who wants to fertilize it. Request
 * sends a package holding the requester's uid, its player and plant ids, the ownership revision it
 * saw, a nonce and an expiry; a client sends it to the server, which forwards it to the current
 * owner. Receive, on the owner, rechecks the sender, the distance, the prefab and ward access,
 * then writes the nonce into the ZDO and hands ownership over. The requester's Await coroutine
 * polls each frame until it owns the ZDO at the next revision with its own nonce, and then applies
 * the fertilizer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Groundwork;

// Fertilizing needs ownership of the plant's ZDO. The client asks, through the
// server, for the current owner to hand over the exact Plant or vanilla Pickable;
// the owner grants it with the request's nonce, which the client waits for
// before applying the fertilizer.
internal static class FertilizerOwnership
{
  /// <summary>
  /// Exchange names the RPC, and GrantKey is the ZDO field that carries the granted nonce.
  /// </summary>
  private const string Exchange = "Groundwork.Fertilizer.Handoff.1", GrantKey = "Groundwork_FertilizerGrant";
  /// <summary>
  /// Timeout is in seconds and bounds both the package's network-time expiry and the requester's
  /// real-time wait.
  /// </summary>
  private const float Timeout = 5f;
  /// <summary>
  /// Add returning false keeps a peer from having its handler registered twice.
  /// </summary>
  private static readonly HashSet<ZNetPeer> Connections = new HashSet<ZNetPeer>();
  /// <summary>
  /// These reflected accessors expose the ward list and checks that AllowsPlayer needs.
  /// </summary>
  private static readonly AccessTools.FieldRef<List<PrivateArea>> Wards = AccessTools.StaticFieldRefAccess<List<PrivateArea>>(
    AccessTools.Field(typeof(PrivateArea), "m_allAreas"));
  private static readonly Func<PrivateArea, bool> IsEnabled = AccessTools.MethodDelegate<Func<PrivateArea, bool>>(
    AccessTools.DeclaredMethod(typeof(PrivateArea), "IsEnabled", Type.EmptyTypes));
  private static readonly Func<PrivateArea, Vector3, float, bool> IsInside =
    AccessTools.MethodDelegate<Func<PrivateArea, Vector3, float, bool>>(
      AccessTools.DeclaredMethod(typeof(PrivateArea), "IsInside",
        new[] { typeof(Vector3), typeof(float) }));
  private static readonly Func<PrivateArea, long, bool> IsPermitted =
    AccessTools.MethodDelegate<Func<PrivateArea, long, bool>>(
      AccessTools.DeclaredMethod(typeof(PrivateArea), "IsPermitted", new[] { typeof(long) }));
  private static Coroutine pending;

  internal static bool Waiting => pending != null;

  internal static void Connect(ZNetPeer peer)
  {
    // The depletion exchange is hooked to the same peer lifecycle.
    if (!Connections.Add(peer)) return;
    peer.m_rpc.Register<ZPackage>(Exchange, (ZRpc _, ZPackage pkg) => Receive(peer, pkg));
    SoilDepletion.Connect(peer);
  }

  internal static void Disconnect(ZNetPeer peer)
  {
    Connections.Remove(peer);
    peer.m_rpc.Unregister(Exchange);
    SoilDepletion.Disconnect(peer);
    // Losing the server peer stops the current wait.
    if (peer.m_server) Cancel();
  }

  internal static void Shutdown()
  {
    Cancel();
    foreach (ZNetPeer peer in Connections)
    {
      peer.m_rpc.Unregister(Exchange);
      SoilDepletion.Disconnect(peer);
    }
    Connections.Clear();
  }

  private static void Cancel()
  {
    if (pending != null && GroundworkPlugin.Instance) GroundworkPlugin.Instance.StopCoroutine(pending);
    pending = null;
  }

  internal static void Request(Player player, Component target, ZNetView view,
    ItemDrop.ItemData item, int index)
  {
    ZNet network = ZNet.instance;
    ZDO zdo = view.GetZDO();
    // A revision of ushort.MaxValue is refused because the grant check looks for generation + 1,
    // and 65536 can never equal a ushort.
    if (!network || !GroundworkPlugin.Instance || !zdo.HasOwner() || zdo.OwnerRevision == ushort.MaxValue ||
      !FertilizerSystem.TryGetSeconds(item, out int seconds))
    {
      FertilizerSystem.Unavailable(player, false);
      return;
    }
    long nonce = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0);
    // Zero is excluded because GetLong returns 0 when no grant has been written.
    if (nonce == 0) nonce = 1;
    ushort generation = zdo.OwnerRevision;
    // Picked time is captured so that any pick or reset before the grant aborts the apply.
    long cycle = zdo.GetLong(ZDOVars.s_pickedTime, 0L);
    ZPackage pkg = new ZPackage();
    pkg.Write(ZNet.GetUID());
    pkg.Write(player.GetZDOID());
    pkg.Write(zdo.m_uid);
    pkg.Write(generation);
    pkg.Write(nonce);
    pkg.Write(network.GetTimeSeconds() + Timeout);
    // The server sends straight to the owner; a client always goes through the server.
    ZNetPeer peer = network.IsServer() ? network.GetPeer(zdo.GetOwner()) : network.GetServerPeer();
    if (peer == null || !peer.IsReady()) { FertilizerSystem.Unavailable(player, false); return; }
    peer.m_rpc.Invoke(Exchange, pkg);
    pending = GroundworkPlugin.Instance.StartCoroutine(Await());

    IEnumerator Await()
    {
      // This wait uses the real-time clock, independent of the network time written in the
      // package.
      float deadline = Time.realtimeSinceStartup + Timeout;
      // The first check happens one frame after sending.
      yield return null;
      try
      {
        // The wait ends if the player dies or changes, the target or view goes away, or the hotbar
        // cell (index is one-based) no longer holds the item.
        while (Time.realtimeSinceStartup < deadline && FertilizerSystem.Enabled &&
          player && player == Player.m_localPlayer && !player.IsDead() && target && view &&
          view.IsValid() && view.GetZDO() == zdo && player.GetInventory().GetItemAt(index - 1, 0) == item)
        {
          // A requester that saw revision 7 accepts only ownership at revision 8 carrying its own
          // nonce.
          if (zdo.IsOwner() && zdo.OwnerRevision == generation + 1 &&
            zdo.GetLong(GrantKey, 0L) == nonce)
          {
            // The hovered target, picked time and fertilizer duration must all still match at the
            // moment of applying.
            if (FertilizerSystem.HoverTarget(player) != target ||
              zdo.GetLong(ZDOVars.s_pickedTime, 0L) != cycle ||
              !FertilizerSystem.TryGetSeconds(item, out int currentSeconds) ||
              seconds != currentSeconds) break;
            FertilizerSystem.Apply(player, target, view, item, index);
            yield break;
          }
          // Once the revision has moved past the one seen and someone else holds the ZDO, no grant
          // will come.
          if (zdo.OwnerRevision > generation && !zdo.IsOwner()) break;
          yield return null;
        }
        // A timeout or any break reports the fertilizer as unavailable.
        if (player && player == Player.m_localPlayer) FertilizerSystem.Unavailable(player, false);
      }
      finally { pending = null; }
    }
  }

  private static void Receive(ZNetPeer peer, ZPackage pkg)
  {
    // 50 bytes is one long (8), two ZDOIDs (12 each), a ushort (2), a long (8) and a double (8).
    if (!FertilizerSystem.Enabled || !peer.IsReady() || pkg.Size() != 50 || !ZNet.instance || !ZNetScene.instance)
      return;
    ZNet network = ZNet.instance;
    // A client accepts requests only from its server.
    if (!network.IsServer() && peer != network.GetServerPeer()) return;
    long uid = pkg.ReadLong(); ZDOID playerId = pkg.ReadZDOID(), plantId = pkg.ReadZDOID();
    ushort generation = pkg.ReadUShort(); long nonce = pkg.ReadLong();
    double remaining = pkg.ReadDouble() - network.GetTimeSeconds();
    // With a Timeout of 5, the expiry must fall between 0 and 7 seconds from now.
    if (remaining <= 0d || remaining > Timeout + 2d || nonce == 0 || generation == ushort.MaxValue) return;
    // The server checks that the sender is the player the package names.
    if (network.IsServer() && (uid != peer.m_uid || playerId != peer.m_characterID)) return;

    ZDO playerZdo = ZDOMan.instance.GetZDO(playerId), plantZdo = ZDOMan.instance.GetZDO(plantId);
    if (playerZdo == null || plantZdo == null || playerZdo.GetOwner() != uid || !Game.instance ||
      !Game.instance.m_playerPrefab ||
      playerZdo.GetPrefab() != Game.instance.m_playerPrefab.name.GetStableHashCode() ||
      playerZdo.GetBool(ZDOVars.s_dead, false) ||
      plantZdo.OwnerRevision != generation || plantZdo.GetOwner() == uid || !plantZdo.HasOwner())
      return;
    long playerNetworkId = playerZdo.GetLong(ZDOVars.s_playerID, 0L);
    Player playerPrefab = Game.instance.m_playerPrefab.GetComponent<Player>();
    // The player must be within the prefab's interact distance of the plant.
    if (playerNetworkId == 0 || (network.IsServer() && peer.m_playerID != 0 &&
      playerNetworkId != peer.m_playerID) ||
      !playerPrefab || Vector3.Distance(playerZdo.GetPosition(), plantZdo.GetPosition()) >
      playerPrefab.m_maxInteractDistance)
      return;
    GameObject prefab = ZNetScene.instance.GetPrefab(plantZdo.GetPrefab());
    if (!prefab || (!prefab.GetComponent<Plant>() && !prefab.GetComponent<Pickable>())) return;

    // A server that does not own the plant forwards the unchanged package to the owner.
    if (network.IsServer() && !plantZdo.IsOwner())
    {
      ZNetPeer owner = network.GetPeer(plantZdo.GetOwner());
      if (owner != null && owner.IsReady()) owner.m_rpc.Invoke(Exchange, pkg);
      return;
    }
    GameObject instance = ZNetScene.instance.FindInstance(plantId);
    if (!plantZdo.IsOwner() || !instance || !AllowsPlayer(instance.transform.position, playerNetworkId)) return;
    ZNetView view = instance.GetComponent<ZNetView>();
    if (!view || !view.IsValid() || view.GetZDO() != plantZdo) return;
    Plant plant = instance.GetComponent<Plant>();
    Pickable pickable = instance.GetComponent<Pickable>();
    // A Pickable qualifies only if it is a foraging target, already picked, enabled and has no
    // spawn check.
    if (!plant && (!FarmingSkillSystem.IsForagingTarget(pickable) || !pickable.GetPicked() ||
      pickable.GetEnabled != 1 || pickable.m_spawnCheck != null))
      return;

    // The nonce is set before ownership changes, so the forced send carries both to the requester
    // together.
    plantZdo.Set(GrantKey, nonce);
    plantZdo.SetOwner(uid);
    ZDOMan.instance.ForceSendZDO(uid, plantId);
  }

  /// <summary>
  /// Returns true when no enabled ward covers the point. Otherwise some covering ward must have
  /// been built by the player or list them as permitted.
  /// </summary>
  private static bool AllowsPlayer(Vector3 point, long playerId)
  {
    bool covered = false;
    foreach (PrivateArea area in Wards.Invoke())
    {
      if (!area || !IsEnabled.Invoke(area) || !IsInside.Invoke(area, point, 0f)) continue;
      covered = true;
      if (area.GetComponent<Piece>()?.GetCreator() == playerId || IsPermitted.Invoke(area, playerId))
        return true;
    }
    return !covered;
  }
}

// Registers the handoff RPC on every routed peer and drops it again when the peer leaves.
[HarmonyPatch(typeof(ZRoutedRpc), nameof(ZRoutedRpc.AddPeer))]
internal static class FertilizerConnectPatch
{
  /// <summary>
  /// This is a postfix, so the peer's RPC is in place before the handler is registered.
  /// </summary>
  private static void Postfix(ZNetPeer peer) => FertilizerOwnership.Connect(peer);
}

[HarmonyPatch(typeof(ZRoutedRpc), nameof(ZRoutedRpc.RemovePeer))]
internal static class FertilizerDisconnectPatch
{
  /// <summary>
  /// This is a prefix, so the handler is unregistered while the peer's RPC still exists.
  /// </summary>
  private static void Prefix(ZNetPeer peer) => FertilizerOwnership.Disconnect(peer);
}
