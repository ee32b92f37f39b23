/*
 * Removes the cultivated paint from terrain under farmed plants and replanted forage once they
 * finish growing, so the ground has to be cultivated again. Harmony patches on Plant.Grow and
 * Pickable.UpdateRespawn report a matured crop from the object's owner. Report then handles it
 * locally when this instance owns the overlapping terrain, or sends a checked RPC to whoever does,
 * relayed through the server. Grown plants wait in Removals until their ZDO is destroyed, while
 * ripened forage goes straight into Positions. Flush later turns queued positions into
 * per-heightmap cell sets, drops occupied cells and repaints the rest on the owned TerrainComp.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Groundwork
{
/// <summary>Returns spent cultivated ground to its untilled condition when forage matures.</summary>
internal static class SoilDepletion
{
/// <summary>
/// RPC name registered per peer by Connect and used for both the direct notice and the server
/// relay.
/// </summary>
private const string Notice = "Groundwork.SoilMatured.1";

/// <summary>
/// Grown plants waiting for their ZDO to be destroyed, keyed by ZDO id, with the owner at report
/// time, a real-time deadline 10 seconds out, and the footprint radius.
/// </summary>
private static readonly Dictionary<ZDOID, (long owner, float deadline, int radius)> Removals = new();

/// <summary>
/// Remembers, per live Pickable, the last picked-time cycle already queued, so one respawn is
/// painted only once even when several heightmaps or RPCs report it.
/// </summary>
private static ConditionalWeakTable<Pickable, LastCycle> ForageCycles = new();

/// <summary>
/// World positions waiting for Flush, each with the radius in effect when it was accepted.
/// </summary>
private static readonly List<(Vector3 position, int radius)> Positions = new();
/// <summary>
/// Per heightmap, the vertex cells to repaint; the bool is true only for the cell that holds the
/// crop itself.
/// </summary>
private static readonly Dictionary<Heightmap, Dictionary<Vector2i, bool>> Pending = new();
private static readonly List<Heightmap> Maps = new();
private static readonly HashSet<Vector2s> Sectors = new();
private static readonly HashSet<Vector2i> SpecialCells = new();
private static readonly List<ZDO> Objects = new();
private static readonly List<ZDOID> Expired = new();
private static float nextExpiryCheck;
private static float nextWarning;

private static void Warn(Exception error)
{
// Throttles warnings to one per 60 seconds of real time so a repeating failure cannot flood the
// log.
if (Time.realtimeSinceStartup < nextWarning) return;

nextWarning = Time.realtimeSinceStartup + 60f;
GroundworkPlugin.ModLogger.LogWarning("Could not deplete cultivated soil. " + error.GetBaseException().Message);
}

private sealed class LastCycle
{
public long Cycle;
}

/// <summary>
/// Footprint radius in heightmap cells: 0 repaints only the crop's cell, 1 a 3x3 block, and -1
/// disables the feature, which also happens when the compat check refuses soil protection.
/// </summary>
private static int Radius =>
!ValheimCuisineCompat.CanProtectSoil ? -1 :
GroundworkPlugin.Settings.Farming.DepleteSoilOnMaturity?.Value switch
{
GroundworkPlugin.SoilDepletionMode.On => 0,
GroundworkPlugin.SoilDepletionMode.ThreeByThree => 1,
_ => -1
};

private static bool Enabled => Radius >= 0;

internal static bool NeedsCultivation(Pickable forage)
{
// True only for a picked forage whose regrowth needs soil and that now stands where there is no
// heightmap or the ground is no longer cultivated.
if (!Enabled || !forage.GetPicked() || !CultivationSystem.RequiresSoilForRegrowth(forage)) return false;

Vector3 position = forage.transform.position;
Heightmap map = Heightmap.FindHeightmap(position);
return !map || !map.IsCultivated(position);
}

internal static void Connect(ZNetPeer peer)
{
// The handler swallows exceptions into the throttled warning so a malformed notice cannot break
// the peer's RPC dispatch.
peer.m_rpc.Register<ZPackage>(Notice, (_, packet) =>
{
try { Receive(peer, packet); }
catch (Exception error) { Warn(error); }
});
}

internal static void Disconnect(ZNetPeer peer)
{
peer.m_rpc.Unregister(Notice);
}

private static class TerrainData
{
/// <summary>
/// Private TerrainComp members reached by reflection; Paint reads the paint arrays through these
/// refs and writes them in place.
/// </summary>
internal static readonly AccessTools.FieldRef<TerrainComp, bool[]> Modified =
AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_modifiedPaint");

internal static readonly AccessTools.FieldRef<TerrainComp, Color[]> Mask =
AccessTools.FieldRefAccess<TerrainComp, Color[]>("m_paintMask");

private static readonly FieldInfo SnowSettledField = AccessTools.DeclaredField(typeof(TerrainComp), "m_snowSettled");

/// <summary>
/// Null when the running game has no m_snowSettled field, and Paint then skips the snow array
/// entirely.
/// </summary>
internal static readonly AccessTools.FieldRef<TerrainComp, bool[]> SnowSettled =
SnowSettledField != null ? AccessTools.FieldRefAccess<TerrainComp, bool[]>(SnowSettledField) : null;

internal static readonly AccessTools.FieldRef<TerrainComp, int> Operations =
AccessTools.FieldRefAccess<TerrainComp, int>("m_operations");

internal static readonly AccessTools.FieldRef<TerrainComp, Vector3> LastPoint =
AccessTools.FieldRefAccess<TerrainComp, Vector3>("m_lastOpPoint");

internal static readonly AccessTools.FieldRef<TerrainComp, float> LastRadius =
AccessTools.FieldRefAccess<TerrainComp, float>("m_lastOpRadius");

internal static readonly Action<TerrainComp> CheckLoad =
AccessTools.MethodDelegate<Action<TerrainComp>>(AccessTools.DeclaredMethod(typeof(TerrainComp), "CheckLoad", Type.EmptyTypes));

internal static readonly Action<TerrainComp, bool> Save =
AccessTools.MethodDelegate<Action<TerrainComp, bool>>(AccessTools.DeclaredMethod(typeof(TerrainComp), "Save", new[] { typeof(bool) }));
}

[HarmonyPatch(typeof(Plant), "Grow")]
private static class PlantMatured
{
/// <summary>
/// Captures the ZDO before Grow runs, and only on the owner, because Grow replaces the plant and
/// its view may no longer be valid afterwards.
/// </summary>
private static void Prefix(Plant __instance, out ZDO __state)
{
__state = null;
if (!Enabled || !__instance.m_needCultivatedGround) return;

ZNetView view = GameAccess.PlantView(__instance);
if (view && view.IsValid() && view.IsOwner()) __state = view.GetZDO();
}

private static void Postfix(GameObject __result, ZDO __state, bool __runOriginal)
{
// Cycle 0 marks a grown plant; Accept defers it until the old plant's ZDO is destroyed.
if (__runOriginal && __result && __state != null) Report(__state, 0L);
}
}

[HarmonyPatch(typeof(Pickable), "UpdateRespawn")]
private static class ForageRipened
{
private static void Prefix(Pickable __instance, out ZDO __state)
{
__state = null;
// Only a picked, enabled forage can be about to respawn, so anything else is ignored before the
// soil rule is checked.
if (!Enabled || !__instance.GetPicked() || __instance.GetEnabled != 1) return;

ZNetView view = GameAccess.PickableView(__instance);
if (view && view.IsValid() && view.IsOwner() && CultivationSystem.RequiresSoilForRegrowth(__instance)) __state = view.GetZDO();
}

private static void Postfix(Pickable __instance, ZDO __state, bool __runOriginal)
{
// A respawn happened only if the forage was picked before the original ran and is unpicked after
// it, and this instance still owns the ZDO.
if (!__runOriginal || __state == null || !__state.IsOwner() || __instance.GetPicked()) return;

// The picked time serves as the cycle id; a value of 0 would collide with the grown-plant marker,
// so it is not reported.
long cycle = __state.GetLong(ZDOVars.s_pickedTime, 0L);
if (cycle > 0L) Report(__state, cycle);
}
}

/// <summary>Defer until the removal completes.</summary>
[HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
private static class CropRemoved
{
/// <summary>
/// Consumes the pending removal whatever the outcome, then keeps it only if the ZDO still has the
/// reported owner and the 10 second deadline has not passed.
/// </summary>
private static void Prefix(ZDOMan __instance, ZDOID uid, out (Vector3 position, int radius)? __state)
{
__state = null;
if (!Removals.TryGetValue(uid, out (long owner, float deadline, int radius) pending)) return;

Removals.Remove(uid);
ZDO zdo = __instance.GetZDO(uid);
if (!Enabled || zdo == null || zdo.GetOwner() != pending.owner || Time.realtimeSinceStartup > pending.deadline) return;

__state = (zdo.GetPosition(), pending.radius);
}

private static void Postfix(ZDOMan __instance, ZDOID uid, (Vector3 position, int radius)? __state)
{
// Queues the position only if the original actually removed the ZDO; a removal that left it in
// place paints nothing.
if (!__state.HasValue || __instance.GetZDO(uid) != null) return;

Positions.Add(__state.Value);
}
}

private static void Report(ZDO source, long cycle)
{
try
{
Vector3 position = source.GetPosition();
Heightmap map = Heightmap.FindHeightmap(position);
int radius = Radius;
// Reports nothing unless the crop's own position is still cultivated ground.
if (radius < 0 || !map || !map.IsCultivated(position)) return;

// Searches heightmaps within scale times (radius + 0.5), so a footprint reaching across a zone
// edge also reaches the neighbouring heightmap.
FindMaps(position, map.m_scale, radius);
foreach (Heightmap candidate in Maps)
{
if (!OverlapsFootprint(candidate, position, radius, out _, out _)) continue;

ZNetView owner = candidate.GetAndCreateTerrainCompiler().GetComponent<ZNetView>();
if (!owner || !owner.IsValid() || !owner.HasOwner()) continue;

if (owner.IsOwner())
{
Accept(source, cycle, radius);
continue;
}

ZNet net = ZNet.instance;
ZDO controller = owner.GetZDO();
// A server sends straight to the terrain owner's peer, while a client always sends to the server,
// which checks and forwards the notice.
ZNetPeer peer = net.IsServer() ? net.GetPeer(controller.GetOwner()) : net.GetServerPeer();
if (peer == null || !peer.IsReady()) continue;

ZPackage message = new ZPackage();
message.Write(source.m_uid);
message.Write(controller.m_uid);
message.Write(source.GetOwner());
message.Write(source.OwnerRevision);
message.Write(cycle);
// Expiry stamped in network time 8 seconds ahead; Receive rejects notices whose remaining life is
// not within (0, 10] seconds.
message.Write(net.GetTimeSeconds() + 8.0);
peer.m_rpc.Invoke(Notice, message);
}
}
catch (Exception error) { Warn(error); }
finally { Maps.Clear(); }
}

private static void Receive(ZNetPeer peer, ZPackage packet)
{
int radius = Radius;
// The packet must be exactly the 50 bytes Report writes, and the feature must still be enabled
// here.
if (radius < 0 || !peer.IsReady() || packet.Size() != 50 || !ZNet.instance ||
!ZNetScene.instance || !ZoneSystem.instance || ZDOMan.instance == null) return;

ZNet net = ZNet.instance;
// A client accepts notices only from the server; the server accepts them from any ready peer.
if (!net.IsServer() && peer != net.GetServerPeer()) return;

ZDO source = ZDOMan.instance.GetZDO(packet.ReadZDOID());
ZDO terrain = ZDOMan.instance.GetZDO(packet.ReadZDOID());
long owner = packet.ReadLong();
ushort revision = packet.ReadUShort();
long cycle = packet.ReadLong();
double age = packet.ReadDouble() - net.GetTimeSeconds();
// On the server the claimed owner must be the sending peer, and the source ZDO's owner and owner
// revision must still match what the sender saw.
if (age <= 0.0 || age > 10.0 || source == null || terrain == null || !terrain.HasOwner() || (net.IsServer() && owner != peer.m_uid) ||
source.GetOwner() != owner || source.OwnerRevision != revision) return;

GameObject forage = ZNetScene.instance.GetPrefab(source.GetPrefab());
if (!forage) return;

if (cycle == 0L)
{
// For a grown plant the prefab must be a Plant that needs cultivated ground.
if (!forage.TryGetComponent(out Plant plant) || !plant.m_needCultivatedGround) return;
}
else
{
// For forage the ZDO must still carry the same picked time, so a notice about an earlier cycle is
// dropped.
if (cycle < 0L || !source.GetBool(CultivationSystem.PlantedKey) ||
source.GetLong(ZDOVars.s_pickedTime) != cycle || !CultivationSystem.RequiresSoilForSpecies(forage.name)) return;
}

GameObject zonePrefab = ZNetScene.instance.GetPrefab(terrain.GetPrefab());
if (!zonePrefab || !zonePrefab.TryGetComponent(out TerrainComp _)) return;

Heightmap prefabMap = ZoneSystem.instance.m_zonePrefab.GetComponentInChildren<Heightmap>(true);
Vector3 displacement = terrain.GetPosition() - source.GetPosition();
// Limits how far the terrain may be from the crop: half a zone plus the footprint. For width 64,
// scale 1 and radius 1 that is 65 * 0.5 + 1 = 33.5 units on each axis.
float margin = (prefabMap.m_width + 1) * 0.5f * prefabMap.m_scale + radius * prefabMap.m_scale;
if (Mathf.Abs(displacement.x) > margin || Mathf.Abs(displacement.z) > margin) return;

if (terrain.IsOwner()) { Accept(source, cycle, radius); return; }
// The server relays the original packet to the terrain owner unless that owner is the sender,
// which would otherwise be sent its own notice back.
if (net.IsServer() && terrain.GetOwner() != owner)
{
ZNetPeer controller = net.GetPeer(terrain.GetOwner());
if (controller != null && controller.IsReady()) controller.m_rpc.Invoke(Notice, packet);
}
}

private static void Accept(ZDO source, long cycle, int radius)
{
if (cycle == 0L)
{
// A repeated report for the same plant overwrites the entry and pushes its deadline back.
Removals[source.m_uid] = (source.GetOwner(), Time.realtimeSinceStartup + 10f, radius);
return;
}

GameObject instance = ZNetScene.instance.FindInstance(source.m_uid);
// The forage must be loaded here and already regrown; a picked or disabled instance is not
// painted.
if (!instance || !instance.TryGetComponent(out Pickable forage) || forage.GetPicked() ||
forage.GetEnabled != 1) return;

LastCycle latest = ForageCycles.GetValue(forage, _ => new LastCycle());
if (latest.Cycle == cycle) return;
latest.Cycle = cycle;
Positions.Add((source.GetPosition(), radius));
}

private static void FindMaps(Vector3 position, float scale, int radius)
{
Maps.Clear();
Heightmap.FindHeightmap(position, scale * (radius + 0.5f), Maps);
}

private static bool OverlapsFootprint(Heightmap map, Vector3 position, int radius, out int x, out int z)
{
map.WorldToVertexMask(position, out x, out z);
// The footprint overlaps when the crop's vertex lies within radius cells outside the heightmap's
// 0..m_width range on either axis.
return x >= -radius && x <= map.m_width + radius && z >= -radius && z <= map.m_width + radius;
}

private static void Queue(Vector3 position, int radius)
{
Heightmap reference = Heightmap.FindHeightmap(position);
// With no heightmap loaded at the position, the zone prefab's heightmap supplies the scale.
if (!reference && ZoneSystem.instance) reference = ZoneSystem.instance.m_zonePrefab.GetComponentInChildren<Heightmap>(true);
if (!reference) return;

FindMaps(position, reference.m_scale, radius);
foreach (Heightmap map in Maps)
{
if (!OverlapsFootprint(map, position, radius, out int x, out int z)) continue;
TerrainComp compiler = TerrainComp.FindTerrainCompiler(map.transform.position);
if (compiler && compiler.IsOwner())
{
if (!Pending.TryGetValue(map, out Dictionary<Vector2i, bool> cells)) Pending.Add(map, cells = new());
// Visits the (2 * radius + 1) square around the crop, clipped to the vertex grid; radius 1 at x =
// 0 covers columns 0 and 1 only.
for (int yy = Math.Max(0, z - radius); yy <= Math.Min(map.m_width, z + radius); ++yy)
for (int xx = Math.Max(0, x - radius); xx <= Math.Min(map.m_width, x + radius); ++xx)
{
Vector2i cell = new(xx, yy);
bool center = xx == x && yy == z;
// A cell marked as a center stays a center, even if a later footprint also covers it as a
// neighbour.
if (center || !cells.ContainsKey(cell)) cells[cell] = center;
}
}
}
Maps.Clear();
}

internal static void Flush()
{
// Every 10 seconds, removals whose ZDO was never destroyed before the deadline are dropped.
if (Removals.Count > 0 && Time.realtimeSinceStartup >= nextExpiryCheck)
{
nextExpiryCheck = Time.realtimeSinceStartup + 10f;
foreach (KeyValuePair<ZDOID, (long owner, float deadline, int radius)> pending in Removals)
if (pending.Value.deadline < Time.realtimeSinceStartup) Expired.Add(pending.Key);
foreach (ZDOID uid in Expired) Removals.Remove(uid);
Expired.Clear();
}
if (Positions.Count == 0) return;

try
{
int radius = Radius;
if (radius < 0 || ZDOMan.instance == null || !ZNetScene.instance) return;

// Uses the smaller of the current and the recorded radius, so lowering the setting shrinks
// footprints already queued.
foreach ((Vector3 position, int pendingRadius) in Positions) Queue(position, Math.Min(radius, pendingRadius));

foreach (KeyValuePair<Heightmap, Dictionary<Vector2i, bool>> batch in Pending)
{
Heightmap map = batch.Key;
if (!map) continue;

TerrainComp compiler = TerrainComp.FindTerrainCompiler(map.transform.position);
// Terrain ownership is checked again because it can change between queueing and painting.
if (!compiler || !compiler.IsOwner()) continue;
SpecialCells.Clear();
ExcludeOccupiedCells(map, batch.Value);
if (batch.Value.Count == 0) continue;
Paint(compiler, map, batch.Value.Keys);
}
}
catch (Exception error) { Warn(error); }
finally { Positions.Clear(); Maps.Clear(); Pending.Clear(); Sectors.Clear(); Objects.Clear(); SpecialCells.Clear(); }
}

private static void ExcludeOccupiedCells(Heightmap map, Dictionary<Vector2i, bool> cells)
{
Sectors.Clear();
// When CuisineCells is active its own per-cell data replaces the marker search, so the search
// margin becomes 0.
float markerSearch = CuisineCells.Active ? 0f : ValheimCuisineCompat.MarkerSearchRadius;
if (CuisineCells.Active)
{
byte[] own = CuisineCells.CellsFor(map);
if (own != null)
{
// The cell data is indexed row by row with m_width + 1 entries per row, matching the heightmap
// vertex grid.
foreach (Vector2i key in cells.Keys) if (own[key.y * (map.m_width + 1) + key.x] != 0) SpecialCells.Add(key);
if (!ValheimCuisineCompat.CanDepleteCuisine)
foreach (Vector2i key in SpecialCells) cells.Remove(key);
}
}
foreach (Vector2i key in cells.Keys)
{
Vector3 world = map.VertexMaskToWorld(key.x, key.y);
Vector2s min = ZoneSystem.GetZone(world - new Vector3(markerSearch, 0f, markerSearch));
// Collects every zone sector touched by each cell's square, widened by the marker search radius,
// so objects just across a zone border are found.
Vector2s max = ZoneSystem.GetZone(world + new Vector3(map.m_scale + markerSearch, 0f, map.m_scale + markerSearch));
for (int z = min.y; z <= max.y; ++z)
for (int x = min.x; x <= max.x; ++x)
Sectors.Add(new Vector2s((short)x, (short)z));
}
Objects.Clear();
foreach (Vector2s sector in Sectors)
ZDOMan.instance.FindSectorObjects(sector, default, Objects);
foreach (ZDO zdo in Objects)
{
if (markerSearch > 0f && zdo.GetPrefab() == ValheimCuisineCompat.MarkerHash)
{
Vector3 center = zdo.GetPosition();
// Marker radius defaults to 3 when the ZDO stores none.
float radius = zdo.GetFloat(ValheimCuisineCompat.RadiusKey, 3f);
map.WorldToVertexMask(center - new Vector3(radius, 0f, radius), out int minX, out int minZ);
map.WorldToVertexMask(center + new Vector3(radius, 0f, radius), out int maxX, out int maxZ);
for (int z = Math.Max(0, minZ - 1); z <= Math.Min(map.m_width, maxZ + 1); ++z)
for (int x = Math.Max(0, minX - 1); x <= Math.Min(map.m_width, maxX + 1); ++x)
{
Vector2i key = new(x, z);
if (!cells.ContainsKey(key)) continue;
Vector3 cell = map.VertexMaskToWorld(x, z);
// Distance from the marker center to the nearest point of the cell's square; the cell counts when
// that square meets the marker's circle.
float nearestX = center.x - Mathf.Clamp(center.x, cell.x, cell.x + map.m_scale);
float nearestZ = center.z - Mathf.Clamp(center.z, cell.z, cell.z + map.m_scale);
if (nearestX * nearestX + nearestZ * nearestZ > radius * radius) continue;
// Covered cells are either kept and painted with the cuisine color, or left untouched when cuisine
// soil may not be depleted.
if (ValheimCuisineCompat.CanDepleteCuisine) SpecialCells.Add(key);
else cells.Remove(key);
}
continue;
}

map.WorldToVertexMask(zdo.GetPosition(), out int cellX, out int cellZ);
Vector2i cellKey = new(cellX, cellZ);
if (!cells.TryGetValue(cellKey, out bool atCenter)) continue;

GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
if (!prefab) continue;
// Neighbour cells stay cultivated under any plant or cultivated forage; the center cell stays only
// under a plant that needs cultivated ground, so the crop being reported does not protect its own
// cell.
if ((prefab.TryGetComponent(out Plant plant) && (!atCenter || plant.m_needCultivatedGround)) ||
(!atCenter && (zdo.GetBool(CultivationSystem.PlantedKey) || ScytheHarvestSystem.IsCultivatedPickablePrefab(prefab))))
cells.Remove(cellKey);
}
}

private static void Paint(TerrainComp compiler, Heightmap map, Dictionary<Vector2i, bool>.KeyCollection cells)
{
// Loads the saved terrain data first so the arrays below reflect the stored modifications.
TerrainData.CheckLoad(compiler);
bool[] modified = TerrainData.Modified(compiler);
Color[] texture = TerrainData.Mask(compiler);
bool[] snow = TerrainData.SnowSettled?.Invoke(compiler);
int size = map.m_width + 1;
// Skips the whole heightmap if any array is missing or not exactly (m_width + 1) squared entries
// long.
if (modified == null || texture == null || modified.Length != size * size ||
texture.Length != modified.Length || TerrainData.SnowSettled != null && snow?.Length != modified.Length) return;

Bounds bounds = default;
int painted = 0;
CuisineCells.Stroke cuisine = CuisineCells.Active && SpecialCells.Count > 0 ? CuisineCells.Stroke.Begin(compiler, false) : null;
foreach (Vector2i cell in cells)
{
int index = cell.y * size + cell.x;
// Unmodified cells fall back to the heightmap's base paint so the cultivated check sees the real
// current color.
Color old = modified[index] ? texture[index] : map.GetPaintMask(cell.x, cell.y);
// A cell with green at or below 0.5 is treated as not cultivated and left alone.
if (old.g <= 0.5f) continue;
// The new color keeps the old alpha and is written either as the cuisine spent color or as a fixed
// replacement color.
texture[index] = SpecialCells.Contains(cell)
? ValheimCuisineCompat.SpentCuisineColor(old.a)
: new Color(0.6f, 0.498039216f, 0f, old.a);
modified[index] = true;
if (snow != null) snow[index] = false;
if (SpecialCells.Contains(cell)) cuisine?.Spend(cell.x, cell.y);
// Bounds are built from cell centers, half a cell in from each vertex.
Vector3 world = map.VertexMaskToWorld(cell.x, cell.y) + new Vector3(0.5f, 0f, 0.5f) * map.m_scale;
if (painted++ == 0) bounds.center = world;
else bounds.Encapsulate(world);
}
if (painted == 0) return;

ref int operations = ref TerrainData.Operations(compiler);
++operations;
TerrainData.LastPoint(compiler) = bounds.center;
// The last-operation radius covers the painted bounds plus one cell, and grass is reset over that
// same area.
TerrainData.LastRadius(compiler) = bounds.extents.magnitude + map.m_scale;
// Bumping the operation count and recording the last point come before Save so the save reflects
// this edit.
TerrainData.Save(compiler, false);
cuisine?.Commit();
map.Poke(1, true);
if (ClutterSystem.instance) ClutterSystem.instance.ResetGrass(bounds.center, TerrainData.LastRadius(compiler));
}

internal static void Clear()
{
Removals.Clear();
Positions.Clear();
// Replaced with a new table rather than emptied, so no earlier cycle record survives into the next
// world.
ForageCycles = new();
Pending.Clear();
SpecialCells.Clear();
Maps.Clear();
Objects.Clear();
Sectors.Clear();
Expired.Clear();
nextExpiryCheck = nextWarning = 0f;
}

[HarmonyPatch(typeof(ZNetScene), "Shutdown")]
private static class WorldShutdown
{
/// <summary>
/// Flushes before clearing so queued positions are still painted while the scene exists.
/// </summary>
private static void Prefix() { Flush(); Clear(); CuisineCells.EndWorld(); ValheimCuisineCompat.EndWorld(); }
}
}
}
