/*
 * Records which Cuisine cells a terrain paint operation changes, but only while the terrain owner
 * applies an operation received over RPC. Enter opens a per-thread Operation, ReadPrefab peeks the
 * package's first int before the settings are read, StartPaint turns that hash into a soil kind
 * and starts a Stroke, the rewritten PaintCleared reports each written vertex to Observe, and Exit
 * commits the stroke and restores the previous operation. TerrainOp.Awake is also rewritten so
 * cleared paint near a tile edge reaches neighbouring heightmaps.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Groundwork;

/// <summary>Records Cuisine cell changes made by terrain paint operations applied on the terrain owner.</summary>
internal static class CuisineCellPaint
{
    /// <summary>
    /// Hashes of the two operation names whose cultivate paint StartPaint treats as plain
    /// cultivation.
    /// </summary>
    private static readonly int Cultivate = "cultivate".GetStableHashCode(), CultivateV2 = "cultivate_v2".GetStableHashCode();
    /// <summary>
    /// Per thread, so separate threads never share an operation; Enter and Exit save and restore
    /// it, so nested calls each see their own.
    /// </summary>
    [System.ThreadStaticAttribute]
    private static Operation current;
    /// <summary>
    /// State for one received operation: its TerrainComp and package, the hash peeked from that
    /// package, and the kind and stroke chosen once painting starts.
    /// </summary>
    private sealed class Operation(TerrainComp compiler, ZPackage packet)
    {
        internal readonly TerrainComp Compiler = compiler;
        internal readonly ZPackage Packet = packet;
        internal int Hash;
        internal byte Kind;
        internal CuisineCells.Stroke? Stroke;
        internal bool PlainCultivate;
    }
    /// <summary>
    /// Checks the call chain from the RPC handler down to PaintCleared, and that settings
    /// deserialization reads an int, before attaching anything; a mismatch throws instead of
    /// patching methods of another shape.
    /// </summary>
    internal static void ValidateAndPatch(System.Action<MethodInfo, MethodInfo, HarmonyPatchType> hook)
    {
        bool Calls(MethodInfo m, MethodInfo target) => PatchProcessor.GetOriginalInstructions(m).Any(i => i.Calls(target));
        void Attach(MethodInfo target, string name, HarmonyPatchType type) => hook(target, AccessTools.DeclaredMethod(typeof(CuisineCellPaint), name), type);
        var received = AccessTools.DeclaredMethod(typeof(TerrainComp), "RPC_ApplyOperation", [typeof(long), typeof(ZPackage)]);
        var read = AccessTools.DeclaredMethod(typeof(TerrainOp.Settings), "Deserialize", [typeof(ZPackage)]);
        var dispatch = AccessTools.DeclaredMethod(typeof(TerrainComp), "DoOperation");
        var operation = AccessTools.DeclaredMethod(typeof(TerrainComp), "InternalDoOperation");
        var cleared = AccessTools.DeclaredMethod(typeof(TerrainComp), "PaintCleared");
        if (!Calls(received, read) || !Calls(received, dispatch) || !Calls(dispatch, operation) || !Calls(operation, cleared) || !Calls(read, AccessTools.DeclaredMethod(typeof(global::ZPackage), "ReadInt", []))) throw new System.MissingMethodException("terrain owner paint dispatch");
        Attach(received, nameof(Enter), HarmonyPatchType.Prefix); Attach(received, nameof(Exit), HarmonyPatchType.Finalizer);
        Attach(read, nameof(ReadPrefab), HarmonyPatchType.Prefix);
        Attach(cleared, nameof(StartPaint), HarmonyPatchType.Prefix); Attach(cleared, nameof(Instrument), HarmonyPatchType.Transpiler);
        Attach(AccessTools.DeclaredMethod(typeof(TerrainOp), "Awake"), nameof(IncludePaintEdges), HarmonyPatchType.Transpiler);
    }
    /// <summary>
    /// Replaces the single FindHeightmap call in TerrainOp.Awake with FindMaps, pushing the op
    /// itself as the extra last argument; more or fewer than one call throws.
    /// </summary>
    private static IEnumerable<CodeInstruction> IncludePaintEdges(IEnumerable<CodeInstruction> source)
    {
        var find = AccessTools.DeclaredMethod(typeof(Heightmap), nameof(Heightmap.FindHeightmap), [typeof(Vector3), typeof(float), typeof(List<Heightmap>)]);
        var code = source.ToList();
        if (code.Count(i => i.Calls(find)) != 1) throw new System.MissingMethodException("TerrainOp affected heightmaps");
        foreach (var instruction in code)
        {
            if (instruction.Calls(find))
            {
                yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction);
                yield return new CodeInstruction(OpCodes.Call, AccessTools.DeclaredMethod(typeof(CuisineCellPaint), nameof(FindMaps)));
            }
            else yield return instruction;
        }
    }
    /// <summary>
    /// Runs the normal search, then for cleared-only paint (no level, raise or smooth) adds non-LOD
    /// tiles containing the sampled point within radius, limited to tiles with cells unless the
    /// op's prefab maps to a soil kind.
    /// </summary>
    private static void FindMaps(Vector3 at, float radius, List<Heightmap> maps, TerrainOp op)
    {
        Heightmap.FindHeightmap(at, radius, maps);
        var settings = op.m_settings;
        if (!CuisineCells.Active || !settings.m_paintCleared || settings.m_level || settings.m_raise || settings.m_smooth || maps.Count == 0) return;
        var reference = maps[0];
        var cell = reference.m_scale;
        var center = settings.m_halfOffset ? at - new Vector3(.5f, 0, .5f) : at;
        reference.WorldToVertexMask(center, out var index, out var magnitude);
        // The centre is snapped to the reference tile's vertex grid, then moved to the middle of
        // that cell.
        var sampled = reference.VertexMaskToWorld(index, magnitude) + new Vector3(cell * .5f, 0, cell * .5f);
        // One tile with the brush fully inside needs nothing more: with width 64 and scale 1 the
        // half-extent is 32, and an offset of 20 plus radius 5 gives 25, which stays inside.
        if (maps.Count == 1 && Mathf.Abs(sampled.x - reference.transform.position.x) + radius < reference.m_width * cell * .5f && Mathf.Abs(sampled.z - reference.transform.position.z) + radius < reference.m_width * cell * .5f) return;
        var all = CuisineCells.KindForPrefab(Utils.GetPrefabName(op.gameObject).GetStableHashCode()) != 0;
        foreach (var tile in Heightmap.GetAllHeightmaps())
            if (!tile.IsDistantLod && !maps.Contains(tile) && (all || CuisineCells.CellsFor(tile) != null) && tile.IsPointInside(sampled, radius)) maps.Add(tile);
    }
    private static void Enter(TerrainComp __instance, ZPackage pkg, out Operation __state)
    {
        // Only the owner, with Cuisine active, records anything; the previous value waits in
        // Harmony's state for Exit.
        __state = current;
        current = CuisineCells.Active && __instance.IsOwner() ? new(__instance, pkg) : null;
    }
    private static void Exit(Operation __state, System.Exception __exception)
    {
        try
        {
            if (__exception == null && current?.Stroke is {} touched) touched.Commit();
        }
        finally
        {
            current = __state;
        }
    }
    private static void ReadPrefab(ZPackage pkg)
    {
        // Acts only on the current operation's own package and only when at least four bytes
        // remain; the position is put back so Deserialize still reads that int itself.
        if (current == null || current.Packet != pkg || pkg.Size() - pkg.GetPos() < 4) return;
        var position = pkg.GetPos();
        try { current.Hash = pkg.ReadInt(); }
        finally { pkg.SetPos(position); }
    }
    private static void StartPaint(TerrainComp __instance, TerrainOp.Settings settings)
    {
        // Needs the matching TerrainComp, cleared paint and a nonzero peeked hash; otherwise no
        // stroke starts and Observe ignores every vertex.
        if (current is not {} operation || operation.Compiler != __instance || !settings.m_paintCleared || operation.Hash == 0) return;
        operation.Kind = (byte)CuisineCells.KindForPrefab(operation.Hash);
        operation.PlainCultivate = (operation.Hash == Cultivate || operation.Hash == CultivateV2) && settings.m_paintType == TerrainModifier.PaintType.Cultivate;
        operation.Stroke = CuisineCells.Stroke.Begin(__instance, operation.Kind != 0);
    }
    /// <summary>
    /// Gets the vertex index, brush weight and colours before and after each mask write; zero,
    /// negative and NaN weights are skipped, and for a soil kind the new green must exceed 127 as a
    /// byte.
    /// </summary>
    private static void Observe(int index, float weight, Color before, Color after)
    {
        if (current?.Stroke is null || !(weight > 0) || current.Kind != 0 && (Color32)after is not {g: > 127}) return;
        Color32 old = before;
        current.Stroke.Paint(index, current.Kind, current.PlainCultivate, old is {r: 153, g: 127, b: 1});
    }
    /// <summary>
    /// Matches a direct call to a TerrainComp method whose name marks it as PaintCleared's local
    /// function called name.
    /// </summary>
    internal static bool CallsPaintHelper(CodeInstruction i, string name) => i.opcode == OpCodes.Call && i.operand is MethodInfo { DeclaringType: {} d } m && d == typeof(TerrainComp) && m.Name.StartsWith($"<PaintCleared>g__{name}|", System.StringComparison.Ordinal);
    internal static bool LoadsLocal(CodeInstruction i) => i.IsLdloc();
    /// <summary>
    /// The copy carries no labels or blocks, so reused operands never duplicate branch targets.
    /// </summary>
    internal static CodeInstruction Copy(CodeInstruction i) => new(i.opcode, i.operand);
    /// <summary>
    /// Harmony runs this transpiler after the one with that id, so it sees that output, including a
    /// WritePaint call StoresMaskColor can accept.
    /// </summary>
    [HarmonyAfter("zenritor.blastedswimmingtarredbugfix.SnowRebuild")]
    private static IEnumerable<CodeInstruction> Instrument(IEnumerable<CodeInstruction> source, ILGenerator generator)
    {
        var code = source.ToList();
        var alpha = AccessTools.DeclaredField(typeof(Color), nameof(Color.a));
        var mask = AccessTools.DeclaredField(typeof(TerrainComp), "m_paintMask");
        // The one load of a Color field from TerrainComp's nested type, taken from a local and
        // followed by an alpha read, marks where the old colour is captured.
        var read = Enumerable.Range(1, code.Count - 2).Single(i => code[i].opcode == OpCodes.Ldfld && code[i].operand is FieldInfo { FieldType: var type } f && type == typeof(Color) && f.DeclaringType?.DeclaringType == typeof(TerrainComp) && code[i + 1].LoadsField(alpha) && LoadsLocal(code[i - 1]));
        var channels = Enumerable.Range(read + 1, code.Count - read - 2).Where(i => CallsPaintHelper(code[i], "modifyTerrainValue")).ToArray();
        // Exactly three modifyTerrainValue calls must follow, each loading the same local five
        // instructions earlier; that local becomes the weight.
        if (channels.Length != 3 || channels.Any(i => !LoadsLocal(code[i - 5]) || code[i - 5].opcode != code[channels[0] - 5].opcode || !Equals(code[i - 5].operand, code[channels[0] - 5].operand))) throw new System.InvalidOperationException("Unknown terrain paint weight");
        // The write is m_paintMask, two locals and the same Color field, then a store; the range
        // leaves room for all four following instructions.
        var write = Enumerable.Range(channels[2] + 1, code.Count - channels[2] - 5)
            .Single(i => code[i].LoadsField(mask) && LoadsLocal(code[i + 1]) && LoadsLocal(code[i + 2]) && code[i + 3].LoadsField((FieldInfo)code[read].operand) && StoresMaskColor(code[i + 4]));
        var oldColor = generator.DeclareLocal(typeof(Color));
        var observe = AccessTools.DeclaredMethod(typeof(CuisineCellPaint), nameof(Observe));
        for (var i = 0; i < code.Count; i++)
        {
            yield return code[i];
            if (i == read)
            {
                // Dup keeps the colour for the alpha read while a copy goes into oldColor.
                yield return new CodeInstruction(OpCodes.Dup);
                yield return new CodeInstruction(OpCodes.Stloc, oldColor);
            }

            // After the store, pushes index, weight, old colour and the element just written to
            // m_paintMask, then calls Observe; Ldarg_0 feeds the copied instance field load.
            if (i == write + 4)
            {
                yield return Copy(code[write + 1]);
                yield return Copy(code[channels[0] - 5]);
                yield return new CodeInstruction(OpCodes.Ldloc, oldColor);
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return Copy(code[write]);
                yield return Copy(code[write + 1]);
                yield return new CodeInstruction(OpCodes.Ldelem, typeof(Color));
                yield return new CodeInstruction(OpCodes.Call, observe);
            }
        }
    }
    /// <summary>
    /// Accepts a direct Color array store, or a static void WritePaint of one named type taking
    /// (Color[], int, Color) whose body never writes or addresses its arguments and ends,
    /// unlabelled, with ldarg 0, 1, 2, stelem, ret and a single ret.
    /// </summary>
    private static bool StoresMaskColor(CodeInstruction instruction)
    {
        bool Store(CodeInstruction i) => i.opcode == OpCodes.Stelem && Equals(i.operand, typeof(Color));
        if (Store(instruction)) return true;
        if (instruction.opcode != OpCodes.Call || instruction.operand is not MethodInfo snow || !snow.IsStatic || snow.DeclaringType?.FullName != "BlastedSwimmingTarredBugFix.SnowRebuildOptimization" || snow.Name != "WritePaint" || snow.ReturnType != typeof(void)) return false;
        if (!snow.GetParameters().Select(p => p.ParameterType).SequenceEqual([typeof(Color[]), typeof(int), typeof(Color)])) return false;
        var body = PatchProcessor.GetOriginalInstructions(snow);
        if (body.Any(i => i.opcode == OpCodes.Starg || i.opcode == OpCodes.Starg_S || i.opcode == OpCodes.Ldarga || i.opcode == OpCodes.Ldarga_S)) return false;
        var essential = body.Where(i => i.opcode != OpCodes.Nop || i.labels.Count > 0).ToList();
        var last = essential.Count;
        return last >= 5 && essential[last - 5].IsLdarg(0) && essential[last - 4].IsLdarg(1) && essential[last - 3].IsLdarg(2)
            && Store(essential[last - 2]) && essential[last - 1].opcode == OpCodes.Ret && essential.Count(i => i.opcode == OpCodes.Ret) == 1 && essential.Skip(last - 4).All(i => i.labels.Count == 0);
    }
}
