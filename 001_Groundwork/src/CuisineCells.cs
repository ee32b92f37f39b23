/*
 * Keeps a grid of soil kinds for each terrain tile, one byte per heightmap vertex, stored
 * run-length encoded on each terrain compiler's ZDO and used instead of marker objects while cell
 * mode is active. Install checks by reflection and IL that the soil assembly's types, fields,
 * methods and existing patches match what this code expects, then hooks terrain load, destroy and
 * regenerate, world start and load, the soil lookup, new-plant recording and the marker methods; a
 * failure removes the hooks it made. SelectWorldMode decides for each world whether its terrain
 * layout allows cells, the server publishes that through a synced value, and ImportLegacy turns
 * old marker ZDOs into cells on the server. Loaded tiles feed At, which answers soil queries, and
 * a queue drained a few maps at a time by Flush refreshes overlays; Stroke edits one owned tile
 * copy-on-write and commits the re-encoded packet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using UnityEngine;

namespace Groundwork;

/// <summary>Optional cell registry for Cuisine's cultivated ground.</summary>
internal static class CuisineCells
{
	/// <summary>
	/// ZDO key under which each terrain compiler stores its encoded cell packet.
	/// </summary>
	private static readonly int TileKey = "Groundwork.CuisineCells.v1".GetStableHashCode();
	/// <summary>
	/// Boolean set on each legacy marker ZDO after import, so a later start skips that marker.
	/// </summary>
	private static readonly int ImportedMarkerKey = "Groundwork.CuisineMarkerImported.v1".GetStableHashCode();
	/// <summary>
	/// Decoded tiles per heightmap; a map without soil cells has no entry, which lets At return 0
	/// early when nothing is loaded.
	/// </summary>
	private static readonly Dictionary<Heightmap, Tile> Loaded = new Dictionary<Heightmap, Tile>();
	/// <summary>
	/// Dirty holds maps awaiting an overlay refresh and removes duplicates; Updates keeps their
	/// order, and nextUpdate is how far Flush has drained it.
	/// </summary>
	private static readonly HashSet<Heightmap> Dirty = new HashSet<Heightmap>();
	private static readonly List<Heightmap> Updates = new List<Heightmap>();
	private static int nextUpdate;
	/// <summary>
	/// Soil definition objects, display names and prefab-name hashes keyed by soil kind (1 to 127),
	/// filled by Install and emptied by ClearBinding.
	/// </summary>
	private static readonly Dictionary<int, object> Definitions = new Dictionary<int, object>();
	private static readonly Dictionary<int, int> PrefabKinds = new Dictionary<int, int>();
	private static readonly Dictionary<int, string> DisplayNames = new Dictionary<int, string>();
	/// <summary>
	/// Reflected handles into the soil assembly; all are null until Install binds them.
	/// </summary>
	private static FieldInfo? overlayMaterial;
	private static ConfigEntry<bool>? overlayOption;
	private static ConfigEntry<bool>? debugLogging;
	private static Action<string>? trace;
	private static Func<bool>? hasGraphics;
	/// <summary>
	/// ZDO key, read from the soil assembly, under which a plant, and a legacy marker, stores its
	/// soil kind.
	/// </summary>
	private static int plantSoilKey;

	/// <summary>
	/// One decoded tile: the ZDO it was read from, the exact packet array, and (width+1)² kinds in
	/// row-major z*pitch+x order.
	/// </summary>
	private sealed class Tile
	{
		internal readonly ZDOID Source;
		internal readonly byte[] Packet;
		internal readonly byte[] Cells;

		public Tile(ZDOID source, byte[] packet, byte[] cells)
		{
			Source = source;
			Packet = packet;
			Cells = cells;
		}
	}

	/// <summary>
	/// Null when the map has no loaded soil; the array returned is the live tile, not a copy.
	/// </summary>
	internal static byte[]? CellsFor(Heightmap map) => Loaded.TryGetValue(map, out Tile? tile) ? tile.Cells : null;

	/// <summary>
	/// Returns the usable soil kind at a world position, or 0 when no tile is loaded, the vertex is
	/// out of range, the cell is spent or the vertex is not cultivated.
	/// </summary>
	internal static int At(Vector3 at)
	{
		if (Loaded.Count == 0)
		{
			return 0;
		}

		Heightmap? map = Heightmap.FindHeightmap(at);
		if (map == null || !Loaded.TryGetValue(map, out Tile tile))
		{
			return 0;
		}

		map.WorldToVertexMask(at, out int x, out int z);
		// The vertex grid is m_width+1 wide, so x == m_width is still valid; the uint cast also
		// rejects negative indices.
		if ((uint)x > map.m_width || (uint)z > map.m_width)
		{
			return 0;
		}

		byte kind = tile.Cells[z * (map.m_width + 1) + x];
		// A spent cell has bit 128 set, so kind < Spent rules it out; the paint mask's green
		// channel at that vertex must also exceed 0.5.
		return kind != 0 && kind < Spent && map.GetPaintMask() != null && map.GetPaintMask(x, z).g > 0.5f ? kind : 0;
	}

	/// <summary>
	/// Packs cells as a two-byte little-endian pitch, then one 5-byte record per run of equal
	/// nonzero kinds: start (2 bytes), length (2 bytes), kind. A grid beginning 0,3,3,0,5 followed
	/// by zeros gives the header, then 01 00 02 00 03 and 04 00 01 00 05; an all-zero grid gives
	/// only the 2-byte header.
	/// </summary>
	private static byte[] Encode(byte[] cells, int pitch)
	{
		List<byte> packet = new List<byte> { (byte)pitch, (byte)(pitch >> 8) };
		for (int i = 0; i < cells.Length;)
		{
			byte kind = cells[i++];
			if (kind == 0)
			{
				continue;
			}

			int start = i - 1;
			// Runs stop at 65535 cells so the length fits in two bytes; starts fit because the
			// pitch is at most 256.
			while (i < cells.Length && cells[i] == kind && i - start < 65535)
			{
				++i;
			}

			int length = i - start;
			packet.Add((byte)start);
			packet.Add((byte)(start >> 8));
			packet.Add((byte)length);
			packet.Add((byte)(length >> 8));
			packet.Add(kind);
		}

		return packet.ToArray();
	}

	/// <summary>
	/// Reverses Encode for a pitch×pitch grid, returning null for any malformed packet rather than
	/// a partial grid.
	/// </summary>
	private static byte[]? Decode(byte[] packet, int pitch)
	{
		// Rejects a pitch above 256, a body that is not whole 5-byte records, or a header that
		// names another pitch.
		if (pitch > 256 || packet.Length < 2 || (packet.Length - 2) % 5 != 0 || (packet[0] | packet[1] << 8) != pitch)
		{
			return null;
		}

		byte[] cells = new byte[pitch * pitch];
		int end = 0;
		for (int i = 2; i < packet.Length; i += 5)
		{
			int start = packet[i] | packet[i + 1] << 8;
			int length = packet[i + 2] | packet[i + 3] << 8;
			// Runs must come in ascending order without overlap, be non-empty, lie inside the grid
			// and carry a nonzero kind; cells no run covers stay 0.
			if (start < end || length == 0 || length > cells.Length - start || packet[i + 4] == 0)
			{
				return null;
			}

			end = start + length;
			for (int j = start; j < end; ++j)
			{
				cells[j] = packet[i + 4];
			}
		}

		return cells;
	}

	/// <summary>
	/// Loads or drops the tile for a map from a compiler ZDO and queues an overlay refresh when the
	/// cells change.
	/// </summary>
	private static void ReadTile(Heightmap map, ZDO state)
	{
		Loaded.TryGetValue(map, out Tile? previous);
		// If the map's tile came from a different ZDO and another valid compiler still covers this
		// position, this state is not the current one and is ignored.
		if (previous != null && previous.Source != state.m_uid && TerrainComp.FindTerrainCompiler(map.transform.position) is { } owner &&
			owner.TryGetComponent(out ZNetView nview) && nview.IsValid() && nview.GetZDO() != state)
		{
			return;
		}
		// A missing packet or a bare header means no soil, so any loaded tile and its overlay are
		// dropped.
		if (state.GetByteArray(TileKey) is not { } packet || packet.Length == 2)
		{
			if (Loaded.Remove(map))
			{
				CuisineCellRenderer.Clear(map);
			}

			return;
		}
		// The same payload can be read again; it needs no rebuild.
		if (previous != null && packet == previous.Packet)
		{
			return;
		}
		// The pitch is the heightmap width plus one, one cell per vertex.
		byte[]? cells = Decode(packet, map.m_width + 1);
		if (cells == null)
		{
			if (Loaded.Remove(map))
			{
				CuisineCellRenderer.Clear(map);
			}

			GroundworkPlugin.ModLogger.LogWarning($"Invalid Cuisine cell data on terrain {state.m_uid}.");
			return;
		}

		Loaded[map] = new Tile(state.m_uid, packet, cells);
		QueueMap(map);
	}

	/// <summary>
	/// Postfix on the compiler's Load and Awake; Harmony fills the three-underscore parameters from
	/// the compiler's private heightmap and view fields.
	/// </summary>
	private static void OnLoad(Heightmap ___m_hmap, ZNetView ___m_nview)
	{
		if (Active && ___m_hmap && ___m_nview && ___m_nview.IsValid())
		{
			ReadTile(___m_hmap, ___m_nview.GetZDO());
		}
	}

	/// <summary>
	/// Postfix on compiler OnDestroy: when another compiler still covers the map its data is
	/// re-read, otherwise the tile is forgotten.
	/// </summary>
	private static void CompilerRemoved(Heightmap ___m_hmap)
	{
		if (!Active || !___m_hmap || !Loaded.ContainsKey(___m_hmap))
		{
			return;
		}

		if (TerrainComp.FindTerrainCompiler(___m_hmap.transform.position) is { } compiler &&
			compiler.TryGetComponent(out ZNetView nview) && nview.IsValid())
		{
			ReadTile(___m_hmap, nview.GetZDO());
		}
		else
		{
			ForgetTerrain(___m_hmap);
		}
	}

	/// <summary>
	/// Refreshes are queued only when graphics exist; Dirty.Add keeps a map from entering Updates
	/// twice before Flush reaches it.
	/// </summary>
	private static void QueueMap(Heightmap map)
	{
		if (HasGraphics && Dirty.Add(map))
		{
			Updates.Add(map);
		}
	}

	/// <summary>
	/// Postfix on Heightmap.Regenerate: a changed mesh needs its soil overlay and tessellated soil
	/// data rebuilt.
	/// </summary>
	private static void TerrainChanged(Heightmap __instance)
	{
		if (Active && Loaded.ContainsKey(__instance))
		{
			CuisineTessellatedSoil.InvalidateTerrainData();
			QueueMap(__instance);
		}
	}

	/// <summary>
	/// Also a postfix on Heightmap.OnDestroy; it drops the tile, any pending refresh and the
	/// overlay.
	/// </summary>
	private static void ForgetTerrain(Heightmap __instance)
	{
		Loaded.Remove(__instance);
		Dirty.Remove(__instance);
		CuisineCellRenderer.Clear(__instance);
	}

	/// <summary>
	/// Drains the refresh queue at most four maps per call, so a burst of loaded tiles is spread
	/// across several calls.
	/// </summary>
	internal static void Flush()
	{
		// A pending global refresh from the renderer queues every loaded map again.
		if (Loaded.Count > 0 && CuisineCellRenderer.TakeGlobalRefresh())
		{
			foreach (Heightmap map in Loaded.Keys)
			{
				QueueMap(map);
			}
		}

		for (int i = 0; i < 4 && nextUpdate < Updates.Count; ++i)
		{
			Heightmap map = Updates[nextUpdate++];
			// A map already refreshed or forgotten is no longer in Dirty, and a destroyed map
			// fails the Unity check, so both are skipped.
			if (Dirty.Remove(map) && map)
			{
				// A failure on one map is logged and does not stop the rest of the batch.
				try { CuisineCellRenderer.Refresh(map, CellsFor(map)); }
				catch (Exception error) { GroundworkPlugin.ModLogger.LogWarning($"Cuisine cell overlay: {error.GetBaseException().Message}"); }
			}
		}

		// The list is cleared only once fully drained, so entries added while draining are still
		// reached by later calls.
		if (nextUpdate == Updates.Count)
		{
			Updates.Clear();
			nextUpdate = 0;
		}
	}

	/// <summary>
	/// Drops all loaded tiles and pending refreshes but keeps the binding and the world mode.
	/// </summary>
	internal static void ResetWorld()
	{
		Dirty.Clear();
		Updates.Clear();
		Loaded.Clear();
		nextUpdate = 0;
		CuisineCellRenderer.Clear();
	}

	/// <summary>
	/// Also clears worldSupportsCells, so SelectWorldMode judges the next world afresh.
	/// </summary>
	internal static void EndWorld()
	{
		worldSupportsCells = false;
		ResetWorld();
	}

	/// <summary>
	/// Cells are in use only when Install succeeded, this world passed SelectWorldMode and the
	/// synced mode is on; a null cellMode counts as off.
	/// </summary>
	internal static bool Active
	{
		get
		{
			return bound && worldSupportsCells && (cellMode?.Value ?? false);
		}
	}

	/// <summary>
	/// High bit of a cell byte, marking soil that has been used up; soil kinds must stay below it.
	/// </summary>
	internal const byte Spent = 128;

	private static CustomSyncedValue<bool>? cellMode;
	private static bool bound;
	private static bool worldSupportsCells;
	private static Type? markerType;
	private static MethodInfo? markerStart;
	private static MethodInfo? destroyOverlay;

	/// <summary>
	/// Creates the synced mode value, default off, and reacts when it changes.
	/// </summary>
	internal static void InitializeModeSync()
	{
		cellMode = new CustomSyncedValue<bool>(GroundworkPlugin.ConfigSync, "groundwork_cuisine_cell_soils", false);
		cellMode.ValueChanged += ModeReceived;
	}

	internal static bool HasGraphics => hasGraphics?.Invoke() == true;
	internal static bool ShowOverlay => overlayOption?.Value == true;

	/// <summary>
	/// Reads the overlay material from the reflected definition for a kind, or null for an unknown
	/// kind.
	/// </summary>
	internal static Material? MaterialFor(int kind) => Definitions.TryGetValue(kind, out object definition) ? overlayMaterial?.GetValue(definition) as Material : null;
	internal static int KindForPrefab(int hash) => PrefabKinds.TryGetValue(hash, out int kind) ? kind : 0;

	/// <summary>
	/// Forgets everything Install bound; with bound false, Active stays false until Install
	/// succeeds again.
	/// </summary>
	internal static void ClearBinding()
	{
		bound = worldSupportsCells = false;
		markerType = null;
		destroyOverlay = null;
		markerStart = null;
		Definitions.Clear();
		PrefabKinds.Clear();
		overlayMaterial = null;
		overlayOption = null;
		debugLogging = null;
		trace = null;
		DisplayNames.Clear();
		hasGraphics = null;
	}

	/// <summary>
	/// Resets world state and binding and detaches the mode listener before dropping the synced
	/// value.
	/// </summary>
	internal static void Shutdown()
	{
		ResetWorld();
		ClearBinding();
		if (cellMode != null)
		{
			cellMode.ValueChanged -= ModeReceived;
		}

		cellMode = null;
	}

	/// <summary>
	/// On clients, switches live between marker soils and cell soils when the server's mode
	/// arrives; the server sets the value itself and returns early.
	/// </summary>
	private static void ModeReceived()
	{
		if (!bound || !worldSupportsCells || !ZNet.instance || ZNet.instance.IsServer())
		{
			return;
		}

		// Switching off discards the cell tiles before the markers resume.
		if (!Active)
		{
			ResetWorld();
		}
		// Each marker's pending CheckStillCultivated invoke is cancelled; with cells on, its
		// overlay is destroyed, otherwise Start runs again, which the UseNativeMarker prefix now
		// lets through.
		foreach (MonoBehaviour marker in UnityEngine.Object.FindObjectsByType(markerType!, FindObjectsSortMode.None))
		{
			if (marker.TryGetComponent(out ZNetView nview) && nview.IsValid())
			{
				marker.CancelInvoke("CheckStillCultivated");
				if (Active)
				{
					destroyOverlay!.Invoke(marker, null);
				}
				else
				{
					markerStart!.Invoke(marker, null);
				}
			}
		}
		if (!Active)
		{
			return;
		}

		// With cells on, every existing compiler's ZDO is read, so tiles appear without waiting
		// for a reload.
		foreach (TerrainComp compiler in UnityEngine.Object.FindObjectsByType<TerrainComp>(FindObjectsSortMode.None))
		{
			Heightmap? map = Heightmap.FindHeightmap(compiler.transform.position);
			if (map && compiler.TryGetComponent(out ZNetView nview) && nview.IsValid())
			{
				ReadTile(map, nview.GetZDO());
			}
		}
	}

	/// <summary>
	/// Binds to the soil assembly in three stages: reflect its types, fields and delegates, verify
	/// through IL and existing patch info that its lookup, marker and plant hooks behave as
	/// expected, then install this class's patches. Any exception clears the binding and removes
	/// the installed patches in reverse order, leaving the marker system in charge.
	/// </summary>
	internal static void Install(Harmony harmony, Assembly assembly)
	{
		List<(MethodInfo Original, MethodInfo Callback)> installed = new List<(MethodInfo Original, MethodInfo Callback)>();
		// Field accepts only a declared field of the exact type and static-ness, and throws
		// otherwise, so a changed layout aborts the bind.
		FieldInfo Field(Type type, string name, Type expected, bool isStatic)
			=> AccessTools.DeclaredField(type, name) is { } field && field.FieldType == expected && field.IsStatic == isStatic
				? field
				: throw new MissingFieldException(type.FullName, name);
		MethodInfo Method(Type type, string name, params Type[] args)
			=> AccessTools.DeclaredMethod(type, name, args) ?? throw new MissingMethodException(type.FullName, name);
		MethodInfo Callback(string name)
			=> AccessTools.DeclaredMethod(typeof(CuisineCells), name);
		// True when the method's original IL contains a call to the target.
		bool Calls(MethodInfo method, MethodInfo target)
			=> PatchProcessor.GetOriginalInstructions(method).Any(i => i.Calls(target));
		// Each patch is recorded before it is applied, so a failure can roll it back.
		void Patch(MethodInfo original, MethodInfo callback, HarmonyPatchType kind)
		{
			HarmonyMethod replacement = new HarmonyMethod(callback);
			installed.Add((original, callback));
			switch (kind)
			{
				case HarmonyPatchType.Prefix: harmony.Patch(original, replacement); break;
				case HarmonyPatchType.Postfix: harmony.Patch(original, null, replacement); break;
				case HarmonyPatchType.Transpiler: harmony.Patch(original, null, null, replacement); break;
				case HarmonyPatchType.Finalizer: harmony.Patch(original, null, null, null, replacement); break;
				default: throw new ArgumentOutOfRangeException(nameof(kind));
			}
		}
		try
		{
			Type controller = assembly.GetType("ValheimCuisine.CultivatorSoils", true)!;
			Type definitionType = assembly.GetType("ValheimCuisine.SoilDefinition", true)!;
			Type markerType = assembly.GetType("ValheimCuisine.SoilMarker", true)!;
			Array all = (Array)Field(controller, "All", definitionType.MakeArrayType(), true).GetValue(null)!;
			FieldInfo index = Field(definitionType, "Index", typeof(int), false);
			FieldInfo prefab = Field(definitionType, "PrefabName", typeof(string), false);
			FieldInfo displayName = Field(definitionType, "DisplayName", typeof(string), false);
			debugLogging = (ConfigEntry<bool>?)Field(controller, "DebugLogging", typeof(ConfigEntry<bool>), true).GetValue(null);
			trace = (Action<string>)Method(controller, "Trace", typeof(string)).CreateDelegate(typeof(Action<string>));
			overlayMaterial = Field(definitionType, "OverlayMaterial", typeof(Material), false);
			overlayOption = (ConfigEntry<bool>?)Field(controller, "ShowOverlay", typeof(ConfigEntry<bool>), true).GetValue(null);
			if (overlayOption == null)
			{
				throw new InvalidOperationException("Cuisine soil config is not bound");
			}
			hasGraphics = (Func<bool>)Method(controller, "get_HasGraphics").CreateDelegate(typeof(Func<bool>));
			FieldInfo soilKey = Field(controller, "KeySoilIndex", typeof(int), true);
			plantSoilKey = (int)soilKey.GetValue(null);
			// Kinds must be 1 to 127: 0 means no soil and the Spent bit must stay free; a
			// duplicate kind or prefab makes Add throw and aborts the bind.
			foreach (object definition in all)
			{
				int kind = (int)index.GetValue(definition);
				if (kind is < 1 or >= Spent)
				{
					throw new InvalidOperationException("Unsupported soil index " + kind);
				}
				Definitions.Add(kind, definition);
				DisplayNames.Add(kind, (string)displayName.GetValue(definition));
				PrefabKinds.Add(((string)prefab.GetValue(definition)).GetStableHashCode(), kind);
			}
			if (Definitions.Count == 0)
			{
				throw new MissingMemberException("Cuisine soil definitions");
			}

			MethodInfo placed = Method(markerType, "FindAt", typeof(Vector3));
			MethodInfo lookup = Method(controller, "SoilAt", typeof(Vector3));
			MethodInfo create = Method(markerType, "Create", definitionType, typeof(Vector3), typeof(float));
			MethodInfo covered = Method(markerType, "RemoveCovered", typeof(Vector3), typeof(float));
			MethodInfo start = Method(markerType, "Start");
			MethodInfo rebuild = Method(markerType, "RebuildOverlay");
			destroyOverlay = Method(markerType, "DestroyOverlay");
			CuisineCells.markerType = markerType;
			markerStart = start;
			Type plantPatch = assembly.GetType("ValheimCuisine.CultivatorSoils_Plant_Awake_Patch", true)!;
			MethodInfo before = Method(plantPatch, "Prefix", typeof(Plant), typeof(bool).MakeByRefType());
			MethodInfo after = Method(plantPatch, "Postfix", typeof(Plant), typeof(bool));
			Patches awake = Harmony.GetPatchInfo(Method(typeof(Plant), "Awake"));
			MethodInfo buildPlace = Method(typeof(Player), "PlacePiece", typeof(Piece), typeof(Vector3), typeof(Quaternion), typeof(bool), typeof(bool));
			bool accepted = false;
			// The contract: SoilAt returns a definition and calls FindAt and GetByIndex, Start
			// calls Load, Plant.Awake carries the assembly's prefix and postfix, the prefix calls
			// IsOwner and loads ZDOVars.s_plantTime, the postfix calls FindAt and ZDO.Set and
			// loads the soil key, Create calls RemoveCovered, and RemoveCovered calls Remove.
			if (lookup.ReturnType == definitionType && placed.ReturnType == markerType && Calls(lookup, placed) &&
				Calls(lookup, Method(controller, "GetByIndex", typeof(int))) && Calls(start, Method(markerType, "Load")) &&
				awake != null && awake.Prefixes.Any(p => p.PatchMethod == before) &&
				!awake.Postfixes.All(p => p.PatchMethod != after) &&
				Calls(before, Method(typeof(ZNetView), "IsOwner")) &&
				PatchProcessor.GetOriginalInstructions(before).Any(i => i.LoadsField(AccessTools.DeclaredField(typeof(ZDOVars), "s_plantTime"))) &&
				Calls(after, placed) && Calls(after, Method(typeof(ZDO), "Set", typeof(int), typeof(int), typeof(bool))) &&
				PatchProcessor.GetOriginalInstructions(after).Any(i => i.LoadsField(soilKey)) &&
				Calls(create, covered) && Calls(covered, Method(markerType, "Remove")))
			{
				// Placing a piece must also carry a postfix from the same assembly that calls both
				// Create and RemoveCovered.
				Patches buildOwnership = Harmony.GetPatchInfo(buildPlace);
				accepted = buildOwnership != null && buildOwnership.Postfixes.Any(p =>
					p.PatchMethod.DeclaringType?.Assembly == assembly && Calls(p.PatchMethod, create) &&
					Calls(p.PatchMethod, covered));
			}
			if (!accepted)
			{
				throw new MissingMethodException("Cuisine soil placement, lookup or new-plant ownership contract");
			}

			BindStorage(Patch);
			CuisineCellPaint.ValidateAndPatch(Patch);
			CuisineCellRenderer.ValidateAndPatch(assembly, Patch);
			// The lookup prefix is generic, so its ref result has the definition's own type.
			Patch(lookup, Callback("ResolveDefinition").MakeGenericMethod(definitionType), HarmonyPatchType.Prefix);
			// The assembly's plant postfix gets a prefix that records the soil from cells instead.
			Patch(after, Callback("RecordNewPlant"), HarmonyPatchType.Prefix);
			// Marker creation, removal, start, overlay rebuild and cultivation checks are skipped
			// while cells are active.
			foreach (MethodInfo method in new[] { create, covered, start, rebuild, Method(markerType, "CheckStillCultivated") })
			{
				Patch(method, Callback("UseNativeMarker"), HarmonyPatchType.Prefix);
			}

			// Set last, so a half-finished bind never counts as bound.
			bound = true;
		}
		catch (Exception error)
		{
			ClearBinding();
			for (int i = installed.Count - 1; i >= 0; --i)
			{
				(MethodInfo original, MethodInfo patch) = installed[i];
				try { harmony.Unpatch(original, patch); }
				catch (Exception cleanupError) { GroundworkPlugin.ModLogger.LogWarning($"Could not remove Cuisine hook {patch.Name} from {original.Name}: {cleanupError.GetBaseException().Message}"); }
			}
			GroundworkPlugin.ModLogger.LogWarning("Keeping Cuisine marker soils: " + error.GetBaseException().Message);
		}
	}

	/// <summary>
	/// A false return makes Harmony skip the marker method, so markers run only while cells are
	/// off.
	/// </summary>
	private static bool UseNativeMarker() => !Active;

	/// <summary>
	/// Prefix on SoilAt: with cells active it answers from the cell at the first argument and skips
	/// the original; kind 0, or a spent or uncultivated cell, has no definition and yields null.
	/// </summary>
	private static bool ResolveDefinition<T>(Vector3 __0, ref T __result) where T : class
	{
		if (!Active)
		{
			return true;
		}

		__result = Definitions.TryGetValue(At(__0), out object definition) ? (T)definition : null!;
		return false;
	}

	/// <summary>
	/// Prefix on the assembly's Plant.Awake postfix, whose second argument is the flag from its
	/// prefix; with cells active the original never runs.
	/// </summary>
	private static bool RecordNewPlant(Plant? __0, bool __1)
	{
		if (!Active)
		{
			return true;
		}

		if (__1 && __0)
		{
			// Only the owner of a new plant records its soil.
			ZNetView nview = __0.GetComponent<ZNetView>();
			if (!nview || !nview.IsValid() || !nview.IsOwner())
			{
				return false;
			}

			Vector3 at = __0.transform.position;
			int kind = At(at);
			// Only bound kinds 1 to 127 have names, so kind 0 falls through to the plain-ground
			// trace.
			if (DisplayNames.TryGetValue(kind, out string? name))
			{
				// Stores the kind on the plant's ZDO under the same key the marker path writes.
				nview.GetZDO().Set(plantSoilKey, kind);
				if (debugLogging?.Value == true)
				{
					trace?.Invoke(Utils.GetPrefabName(__0.gameObject) + " planted in " + name + ".");
				}
			}
			else if (debugLogging?.Value == true)
			{
				trace?.Invoke($"{Utils.GetPrefabName(__0.gameObject)} planted on plain ground (no special soil at {at}).");
			}
		}

		return false;
	}

	/// <summary>
	/// Postfix on ZNet.ServerLoadWorld; a failed import switches the world back to markers and
	/// drops any tiles.
	/// </summary>
	private static void ImportAtStartup()
	{
		try
		{
			ImportLegacy();
		}
		catch (Exception error)
		{
			worldSupportsCells = false;
			cellMode!.AssignLocalValue(false);
			ResetWorld();
			GroundworkPlugin.ModLogger.LogWarning("Keeping Cuisine marker soils after legacy import failed: " + error.GetBaseException().Message);
		}
	}

	/// <summary>
	/// Server-only conversion of unimported marker ZDOs into cell tiles: each marker paints a disc
	/// of vertices in every zone it reaches, the results are written to each zone's compilers, and
	/// the markers are flagged so the import does not repeat.
	/// </summary>
	private static void ImportLegacy()
	{
		if (!Active || ZNet.m_loadError || !ZNet.instance || !ZNet.instance.IsServer())
		{
			return;
		}

		int timeKey = "VC_SoilTime".GetStableHashCode();
		ZDOMan zdoman = ZDOMan.instance;
		// Markers are sorted by stored time, then id, so where discs overlap the later marker's
		// kind is written last and wins.
		List<ZDO> markers = ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.Long, timeKey)
			.Select(zdoman.GetZDO)
			.Where(m => m != null && m.GetPrefab() == ValheimCuisineCompat.MarkerHash && !m.GetBool(ImportedMarkerKey))
			.OrderBy(m => m.GetLong(timeKey))
			.ThenBy(m => m.m_uid)
			.ToList();
		if (markers.Count == 0)
		{
			return;
		}

		Heightmap heightmap = ZoneSystem.instance.m_zonePrefab.GetComponentInChildren<Heightmap>(true);
		int width = heightmap.m_width;
		int pitch = width + 1;
		float scale = heightmap.m_scale;
		// Same dimension rules as SelectWorldMode; the pitch must stay at or below 256 for Decode.
		if (width is <= 0 or >= 256 || scale <= 0f || !Mathf.Approximately(width * scale, ZoneSystem.instance.m_zoneSize))
		{
			throw new InvalidOperationException("Unsupported legacy Cuisine terrain dimensions");
		}

		ZNetView template = heightmap.m_terrainCompilerPrefab.GetComponent<ZNetView>();
		int compilerHash = heightmap.m_terrainCompilerPrefab.name.GetStableHashCode();
		Dictionary<Vector2s, byte[]> painted = new Dictionary<Vector2s, byte[]>();
		Dictionary<Vector2s, List<ZDO>> sectors = new Dictionary<Vector2s, List<ZDO>>();
		List<ZDO> returned = new List<ZDO>();
		foreach (ZDO marker in markers)
		{
			int kind = marker.GetInt(plantSoilKey);
			// Radius defaults to 3 when unset; the kind must be bound and the radius within (0,
			// 128].
			float radius = marker.GetFloat(ValheimCuisineCompat.RadiusKey, 3f);
			if (!Definitions.ContainsKey(kind) || radius <= 0f || radius > 128f)
			{
				throw new InvalidOperationException($"Unrecognized Cuisine marker {marker.m_uid} (kind {kind}, radius {radius})");
			}

			Vector3 center = marker.GetPosition();
			// Zones are searched one vertex spacing beyond the radius, so vertices on a zone edge
			// are not missed.
			Vector3 reach = new Vector3(radius + scale, 0f, radius + scale);
			Vector2s low = ZoneSystem.GetZone(center - reach);
			Vector2s high = ZoneSystem.GetZone(center + reach);
			for (int zoneY = low.y; zoneY <= high.y; ++zoneY)
			{
				for (int zoneX = low.x; zoneX <= high.x; ++zoneX)
				{
					Vector2s zone = new Vector2s((short)zoneX, (short)zoneY);
					// zonePosition is the zone's low corner, because the zone position is its
					// centre.
					Vector3 zonePosition = ZoneSystem.GetZonePos(zone) - new Vector3(width * scale * 0.5f, 0f, width * scale * 0.5f);
					// Vertex bounds of the disc in this zone, clamped to 0..width. With scale 1, a
					// corner at x 0, centre x 10 and radius 3 give minX ceil(7) = 7 and maxX
					// floor(13) = 13.
					int minX = Math.Max(0, Mathf.CeilToInt((center.x - radius - zonePosition.x) / scale));
					int maxX = Math.Min(width, Mathf.FloorToInt((center.x + radius - zonePosition.x) / scale));
					int minZ = Math.Max(0, Mathf.CeilToInt((center.z - radius - zonePosition.z) / scale));
					int maxZ = Math.Min(width, Mathf.FloorToInt((center.z + radius - zonePosition.z) / scale));
					if (minX > maxX || minZ > maxZ)
					{
						continue;
					}

					// Compilers are looked up once per zone; when several exist and one already
					// has a packet, it is copied to the rest so they agree.
					if (!sectors.TryGetValue(zone, out List<ZDO>? compilers))
					{
						returned.Clear();
						zdoman.FindSectorObjects(zone, default, returned);
						compilers = returned.Where(o => o.GetPrefab() == compilerHash && o.GetSector() == zone).ToList();
						sectors.Add(zone, compilers);
						if (compilers.Count > 1)
						{
							byte[]? packed = compilers.Select(c => c.GetByteArray(TileKey)).FirstOrDefault(p => p != null);
							if (packed != null)
							{
								foreach (ZDO compiler in compilers)
								{
									if (compiler.GetByteArray(TileKey) == null)
									{
										compiler.Set(TileKey, packed);
									}
								}
							}
						}
					}
					// A zone whose compiler already holds tile data is left as it is, so the
					// import never overwrites existing cells.
					if (compilers.Count > 0 && compilers[0].GetByteArray(TileKey) != null)
					{
						continue;
					}

					painted.TryGetValue(zone, out byte[]? cells);

					for (int z = minZ; z <= maxZ; ++z)
					{
						for (int x = minX; x <= maxX; ++x)
						{
							float dx = zonePosition.x + x * scale - center.x;
							float dz = zonePosition.z + z * scale - center.z;
							// Only vertices inside the circle are painted; the grid is allocated
							// on the first hit, so a zone touched only outside the circle gets no
							// tile.
							if (dx * dx + dz * dz > radius * radius)
							{
								continue;
							}

							if (cells == null)
							{
								painted.Add(zone, cells = new byte[pitch * pitch]);
							}
							cells[z * pitch + x] = (byte)kind;
						}
					}
				}
			}
		}

		foreach (KeyValuePair<Vector2s, byte[]> entry in painted)
		{
			List<ZDO> sector = sectors[entry.Key];
			// A zone with no compiler gets a new compiler ZDO at its centre, with the prefab
			// view's persistence, type and distance settings.
			if (sector.Count == 0)
			{
				ZDO created = zdoman.CreateNewZDO(ZoneSystem.GetZonePos(entry.Key), compilerHash);
				created.Persistent = template.m_persistent;
				created.Type = template.m_type;
				created.Distant = template.m_distant;
				created.SetPrefab(compilerHash);
				sector.Add(created);
			}

			byte[] packet = Encode(entry.Value, pitch);
			// Every compiler in the zone gets the same packet.
			foreach (ZDO compiler in sector)
			{
				compiler.Set(TileKey, packet);
			}
		}
		// Every fetched marker is flagged, including those whose zones were skipped.
		foreach (ZDO marker in markers)
		{
			marker.Set(ImportedMarkerKey, true);
		}

		if (painted.Count > 0)
		{
			GroundworkPlugin.ModLogger.LogInfo($"Imported legacy Cuisine soil on {painted.Count} terrain tiles.");
		}
	}

	/// <summary>
	/// Hooks parameterless game methods as postfixes, plus one ZNet.Start prefix, through the
	/// caller's patch recorder, so they roll back with the rest of Install.
	/// </summary>
	private static void BindStorage(Action<MethodInfo, MethodInfo, HarmonyPatchType> hook)
	{
		void Listen(Type type, string target, string callback)
		{
			MethodInfo original = AccessTools.DeclaredMethod(type, target, Type.EmptyTypes) ?? throw new MissingMethodException(type.FullName, target);
			MethodInfo patch = AccessTools.DeclaredMethod(typeof(CuisineCells), callback);
			hook(original, patch, HarmonyPatchType.Postfix);
		}

		Listen(typeof(TerrainComp), "Load", nameof(OnLoad));
		Listen(typeof(TerrainComp), "Awake", nameof(OnLoad));
		Listen(typeof(TerrainComp), "OnDestroy", nameof(CompilerRemoved));
		Listen(typeof(Heightmap), "Regenerate", nameof(TerrainChanged));
		Listen(typeof(Heightmap), "OnDestroy", nameof(ForgetTerrain));
		MethodInfo start = AccessTools.DeclaredMethod(typeof(ZNet), "Start", Type.EmptyTypes);
		MethodInfo mode = AccessTools.DeclaredMethod(typeof(CuisineCells), nameof(SelectWorldMode));
		hook(start, mode, HarmonyPatchType.Prefix);
		Listen(typeof(ZNet), "ServerLoadWorld", nameof(ImportAtStartup));
	}

	/// <summary>
	/// Prefix on ZNet.Start that decides whether this world can use cells.
	/// </summary>
	private static void SelectWorldMode(ZNet __instance)
	{
		if (!bound)
		{
			return;
		}

		Heightmap? prototype = ZoneSystem.instance?.m_zonePrefab?.GetComponentInChildren<Heightmap>(true);
		// Requires a zone heightmap of width 1 to 255 whose width times scale equals the zone
		// size, a networked compiler prefab, and each soil prefab being a terrain op that clears
		// paint and cultivates.
		worldSupportsCells = prototype && prototype != null && prototype.m_width is > 0 and < 256 && prototype.m_scale > 0f &&
			Mathf.Approximately(prototype.m_width * prototype.m_scale, ZoneSystem.instance!.m_zoneSize) &&
			prototype.m_terrainCompilerPrefab && prototype.m_terrainCompilerPrefab.TryGetComponent<ZNetView>(out _) && ObjectDB.instance &&
			PrefabKinds.Keys.All(hash => ObjectDB.instance.TryGetTerrainOp(hash, out TerrainOp? op) && op &&
				op.m_settings.m_paintCleared && op.m_settings.m_paintType == TerrainModifier.PaintType.Cultivate);
		// Only the server sets the mode; clients receive it through the synced value.
		if (__instance.IsServer())
		{
			cellMode!.AssignLocalValue(worldSupportsCells);
		}
		if (!worldSupportsCells)
		{
			GroundworkPlugin.ModLogger.LogWarning("Keeping Cuisine marker soils for this world's terrain or cultivator prefabs.");
		}
	}

	/// <summary>
	/// One edit of an owned compiler's tile: Begin snapshots the loaded cells, Paint and Spend
	/// build a copy-on-write grid, and Commit encodes it into the ZDO and the local tile.
	/// </summary>
	internal sealed class Stroke
	{
		/// <summary>
		/// Accessor for the compiler's private record of the last data revision it loaded.
		/// </summary>
		private static readonly AccessTools.FieldRef<TerrainComp, uint> LoadedRevision = AccessTools.FieldRefAccess<TerrainComp, uint>("m_lastDataRevision");

		private readonly TerrainComp compiler;
		private readonly Heightmap map;
		private readonly ZDO state;
		private readonly byte[]? previous;
		private byte[]? changed;

		private Stroke(TerrainComp compiler, Heightmap map, ZDO state, byte[]? previous)
		{
			this.compiler = compiler;
			this.map = map;
			this.state = state;
			this.previous = previous;
		}

		/// <summary>
		/// Returns null unless the compiler's map is under 256 wide and its view is valid and
		/// owned; without canAdd, a stroke starts only on a tile that already has cells.
		/// </summary>
		internal static Stroke? Begin(TerrainComp compiler, bool canAdd = false)
		{
			Heightmap? map = Heightmap.FindHeightmap(compiler.transform.position);
			ZNetView nview = compiler.GetComponent<ZNetView>();
			if (!map || map.m_width >= 256 || !nview || !nview.IsValid() || !nview.IsOwner())
			{
				return null;
			}

			ZDO state = nview.GetZDO();
			// Reading first makes previous match what the ZDO holds now.
			ReadTile(map, state);
			byte[]? previous = CellsFor(map);
			byte[]? stored = state.GetByteArray(TileKey);
			// When nothing decoded but data is stored, only an empty header of the right pitch is
			// accepted, so unreadable data is not overwritten.
			if (previous == null && stored != null && (stored.Length != 2 || (stored[0] | stored[1] << 8) != map.m_width + 1))
			{
				return null;
			}
			return !canAdd && previous == null ? null : new Stroke(compiler, map, state, previous);
		}

		/// <summary>
		/// index is z*pitch+x. Plain painting over a spent cell, or with tagged set, keeps the
		/// cell's own kind with the Spent bit cleared instead of the given kind; for example a
		/// before value of 131 (kind 3, spent) gives 3.
		/// </summary>
		internal void Paint(int index, byte kind, bool plain, bool tagged)
		{
			byte before = (changed ?? previous)?[index] ?? 0;
			if (plain && ((before & Spent) != 0 || tagged))
			{
				kind = (byte)(before & ~Spent);
			}
			// An unchanged cell costs nothing; the grid is copied only on the first real change.
			if (before == kind)
			{
				return;
			}

			int pitch = map.m_width + 1;
			changed ??= previous == null ? new byte[pitch * pitch] : (byte[])previous.Clone();
			changed[index] = kind;
		}

		/// <summary>
		/// Sets the Spent bit on a cell that had soil when the stroke began; the value comes from
		/// previous, not from edits made so far.
		/// </summary>
		internal void Spend(int x, int z)
		{
			int index = z * (map.m_width + 1) + x;
			byte before = previous?[index] ?? 0;
			if (before != 0)
			{
				Paint(index, (byte)(before | Spent), false, false);
			}
		}

		/// <summary>
		/// Does nothing without edits, or if the map is gone or ownership was lost.
		/// </summary>
		internal void Commit()
		{
			if (changed == null || !map || !state.IsValid() || !state.IsOwner())
			{
				return;
			}

			uint expected = state.DataRevision;
			byte[] packet = Encode(changed, map.m_width + 1);
			state.Set(TileKey, packet);
			// The compiler's loaded revision is advanced only if it matched the revision just
			// before this write, so a change it had not yet seen still counts as unseen.
			if (LoadedRevision(compiler) == expected)
			{
				LoadedRevision(compiler) = state.DataRevision;
			}
			// A bare header means every cell is now empty, so the tile is forgotten rather than
			// stored.
			if (packet.Length == 2)
			{
				ForgetTerrain(map);
			}
			else
			{
				Loaded[map] = new Tile(state.m_uid, packet, changed);
				QueueMap(map);
			}
		}
	}
}
