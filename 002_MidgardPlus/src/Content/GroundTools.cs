/*
 * Adds hoe and cultivator features that change the ground. Register builds the Reset ground piece
 * as a copy of the hoe's mud_road_v2 with height and paint changes off, and AddToObjectDB adds its
 * TerrainOp to the object database's terrain operations. ApplySquare switches the hoe and
 * cultivator terrain pieces to square shapes while the setting is on, remembering each piece's own
 * shape so it can be restored, and SquareTheMarker draws the placement marker as a matching
 * square. Tick moves a height offset on key presses, which BeforeOperation adds to each tool use,
 * and Reset clears stored height, smoothing and paint changes around a point.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static class GroundTools
    {
        internal static void Register()
        {
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(ResetPiece, BaseTool);
            TerrainOp op = prefab != null ? prefab.GetComponent<TerrainOp>() : null;
            // Without a TerrainOp and its settings on the copy, the piece is not registered at all
            // and a warning is logged.
            if (op == null || op.m_settings == null)
            {
                Plugin.Log.LogWarning("Could not copy the hoe's mud_road_v2, so Reset ground is left out.");
                return;
            }
            // These are the clone's own settings object, so the writes below shape the new piece:
            // raising, levelling and paint clearing are off, only smoothing stays on, and
            // ResetMarker is placed in the smooth power.
            TerrainOp.Settings settings = op.m_settings;
            settings.m_level = false;
            settings.m_raise = false;
            settings.m_paintCleared = false;
            settings.m_smooth = true;
            settings.m_smoothRadius = 2f;
            settings.m_smoothPower = ResetMarker;
            settings.m_levelOffset = 0f;
            // With no spawn list, placing the piece creates no extra objects.
            op.m_spawnOnPlaced = null;

            CustomPiece piece = new CustomPiece(prefab, false, new PieceConfig
            {
                Name = Loc.Token("feata_reset_ground"),
                Description = Loc.Token("feata_reset_ground_desc"),
                PieceTable = PieceTables.Hoe,
                Requirements = new RequirementConfig[0],
            });
            Features.TrackResetGround(piece);
            if (PieceManager.Instance.AddPiece(piece)) { Plugin.Log.LogInfo("Registered Reset ground on the hoe; it shows up there while the setting is on."); }
        }
        internal const string ResetPiece = "MP_ResetGround";
        internal const float ResetMarker = -777f;
        private const string BaseTool = "mud_road_v2";
        /// <summary>
        /// The Contains check means repeated calls add the operation only once; UpdateRegisters,
        /// bound through reflection, must be available or nothing is added.
        /// </summary>
        internal static void AddToObjectDB(ObjectDB db)
        {
            if (db == null || UpdateRegisters == null || db.m_terrainOps == null || PrefabManager.Instance == null) { return; }
            GameObject prefab = PrefabManager.Instance.GetPrefab(ResetPiece);
            TerrainOp op = prefab != null ? prefab.GetComponent<TerrainOp>() : null;
            if (op == null || db.m_terrainOps.Contains(op)) { return; }
            db.m_terrainOps.Add(op);
            UpdateRegisters(db);
        }

        internal static void ApplySquare()
        {
            if (ObjectDB.instance == null) { return; }
            bool square = Plugin.SquareGroundTools != null && Plugin.SquareGroundTools.Value;
            int found = 0;
            foreach (string name in Tools)
            {
                GameObject tool = ObjectDB.instance.GetItemPrefab(name);
                ItemDrop drop = tool != null ? tool.GetComponent<ItemDrop>() : null;
                PieceTable table = drop?.m_itemData?.m_shared?.m_buildPieces;
                if (table == null || table.m_pieces == null) { continue; }
                foreach (GameObject piece in table.m_pieces)
                {
                    TerrainOp op = piece != null ? piece.GetComponent<TerrainOp>() : null;
                    if (op == null || op.m_settings == null) { continue; }
                    // ToolNames is filled here, so BeforeOperation only recognises tools after
                    // ApplySquare has run.
                    ToolNames.Add(piece.name);
                    bool vanilla;
                    // The shape is recorded only the first time a piece is seen, before this
                    // method changes it, so later calls keep the game's own value as the baseline.
                    if (!VanillaSquare.TryGetValue(piece.name, out vanilla))
                    {
                        vanilla = op.m_settings.m_square;
                        VanillaSquare[piece.name] = vanilla;
                    }
                    // Turning the setting off gives back each piece's recorded shape; pieces that
                    // were square already stay square.
                    op.m_settings.m_square = square || vanilla;
                    found++;
                }
            }
            // Logs only when tools were found and the setting differs from the last logged state;
            // _saidSquare starts false, so a first call with the setting off logs nothing.
            if (found > 0 && _saidSquare != square)
            {
                _saidSquare = square;
                int round = 0;
                foreach (KeyValuePair<string, bool> item in VanillaSquare) { if (!item.Value) { round++; } }
                Plugin.Log.LogInfo(square ? "Hoe and cultivator tools work in squares (" + found + " tools)." : "Hoe and cultivator tools are back to the shape the game gives them (" + found + " tools, " + round + " of them round).");
            }
        }
        private static readonly HashSet<string> ToolNames = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Dictionary<TerrainOp.Settings, bool> SquareBaseline = new Dictionary<TerrainOp.Settings, bool>();
        private static readonly string[] Tools = { "Hoe", "Cultivator" };
        private static readonly Action<ObjectDB> UpdateRegisters = SafeAccess.Call<Action<ObjectDB>>(typeof(ObjectDB), "UpdateRegisters");
        private static readonly Dictionary<string, bool> VanillaSquare = new Dictionary<string, bool>();
        private static bool _saidSquare;
        internal static bool SquareStroke;

        private static readonly AccessTools.FieldRef<TerrainComp, Heightmap> Map = SafeAccess.FieldRef<TerrainComp, Heightmap>("m_hmap");
        private static readonly AccessTools.FieldRef<TerrainComp, int> Width = SafeAccess.FieldRef<TerrainComp, int>("m_width");
        private static readonly AccessTools.FieldRef<TerrainComp, bool[]> ModifiedHeight = SafeAccess.FieldRef<TerrainComp, bool[]>("m_modifiedHeight");
        private static readonly AccessTools.FieldRef<TerrainComp, float[]> LevelDelta = SafeAccess.FieldRef<TerrainComp, float[]>("m_levelDelta");
        private static readonly AccessTools.FieldRef<TerrainComp, float[]> SmoothDelta = SafeAccess.FieldRef<TerrainComp, float[]>("m_smoothDelta");
        private static readonly AccessTools.FieldRef<TerrainComp, bool[]> ModifiedPaint = SafeAccess.FieldRef<TerrainComp, bool[]>("m_modifiedPaint");
        private static readonly AccessTools.FieldRef<CircleProjector, List<GameObject>> Segments = SafeAccess.FieldRef<CircleProjector, List<GameObject>>("m_segments");
        internal static void SquareTheMarker(CircleProjector projector)
        {
            if (projector == null || Segments == null || Plugin.SquareGroundTools == null || !Plugin.SquareGroundTools.Value) { return; }
            TerrainOp op = projector.GetComponentInParent<TerrainOp>();
            if (op == null || op.m_settings == null || !op.m_settings.m_square || projector.m_radius <= 0f) { return; }
            // The projector's segment objects are repositioned in place instead of along its
            // circle.
            List<GameObject> segments = Segments(projector);
            if (segments == null) { return; }
            int count = Mathf.Min(projector.m_nrOfSegments, segments.Count);
            if (count < 4) { return; }

            float half = projector.m_radius;
            Vector3 centre = projector.transform.position;
            // The square's perimeter is 8 times the half size, shared evenly among the segments;
            // radius 2 with 32 segments gives a perimeter of 16 and a step of 0.5.
            float step = half * 8f / count;
            for (int i = 0; i < count; i++)
            {
                GameObject item = segments[i];
                if (item == null) { continue; }
                Vector3 spot = OnTheSquare(centre, half, i * step, out Vector3 along);
                RaycastHit hit;
                // Each segment is dropped onto the ground from 500 units above, within a 1000-unit
                // cast using the projector's mask; on a miss it keeps the centre's height.
                if (Physics.Raycast(spot + Vector3.up * 500f, Vector3.down, out hit, 1000f, projector.m_mask.value)) { spot.y = hit.point.y; }
                item.transform.position = spot;
                // Segments face along the edge they sit on.
                item.transform.rotation = Quaternion.LookRotation(along, Vector3.up);
            }
        }
        /// <summary>
        /// Walks the square's perimeter from the corner at minus x, minus z: along +x, then +z,
        /// then -x, then -z. The Floor step wraps run into one lap, negatives included. With half 2
        /// (edge 4) and run 10, 10 passes two edges leaving 2, giving the point at the centre's x
        /// on the +z side, facing -x.
        /// </summary>
        private static Vector3 OnTheSquare(Vector3 centre, float half, float run, out Vector3 along)
        {
            float edge = half * 2f;
            float left = run - Mathf.Floor(run / (edge * 4f)) * (edge * 4f);
            if (left < edge)
            {
                along = Vector3.right;
                return new Vector3(centre.x - half + left, centre.y, centre.z - half);
            }
            left -= edge;
            if (left < edge)
            {
                along = Vector3.forward;
                return new Vector3(centre.x + half, centre.y, centre.z - half + left);
            }
            left -= edge;
            if (left < edge)
            {
                along = Vector3.left;
                return new Vector3(centre.x + half - left, centre.y, centre.z + half);
            }
            left -= edge;
            along = Vector3.back;
            return new Vector3(centre.x - half, centre.y, centre.z + half - left);
        }
        internal static bool Squared(bool square)
        {
            return square && Plugin.SquareGroundTools != null && Plugin.SquareGroundTools.Value;
        }
        internal static float StrokeDistance(Vector2 a, Vector2 b)
        {
            // With SquareStroke set, the distance is the larger axis difference, so strokes follow
            // a square; from (0,0) to (3,4) that is 4, against 5 for the straight-line distance.
            return SquareStroke ? Mathf.Max(Mathf.Abs(a.x - b.x), Mathf.Abs(a.y - b.y)) : Vector2.Distance(a, b);
        }
        internal static void Tick()
        {
            // HoeSize.Tick runs every time, before any of the checks below.
            HoeSize.Tick();

            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || !player.InPlaceMode() || Ui.Busy()) { return; }
            Piece selected = player.GetSelectedPiece();
            // Whether the selection is a terrain tool is worked out only when the selection
            // changes.
            if (selected != _opPiece)
            {
                _opPiece = selected;
                _opIsTerrain = selected != null && selected.GetComponent<TerrainOp>() != null;
            }
            // The Reset ground piece takes no height offset.
            if (selected == null || !_opIsTerrain || selected.name == ResetPiece) { return; }

            int direction = 0;
            // If both keys are down in the same frame, the higher key wins.
            if (Plugin.GroundHigherKey != null && Shortcuts.Down(Plugin.GroundHigherKey.Value)) { direction = 1; }
            else if (Plugin.GroundLowerKey != null && Shortcuts.Down(Plugin.GroundLowerKey.Value)) { direction = -1; }
            if (direction == 0) { return; }

            float step = Plugin.GroundHeightStep != null ? Mathf.Clamp(Plugin.GroundHeightStep.Value, 0.05f, 2f) : 0.25f;
            // Steps are kept between 0.05 and 2 (0.25 when the setting is missing); the sum is
            // rounded to hundredths and held within ±4. An offset of 0.25 lowered by 0.3 gives
            // -0.05.
            Offset = Mathf.Clamp(Mathf.Round((Offset + direction * step) * 100f) / 100f, -4f, 4f);
            string message = Mathf.Approximately(Offset, 0f) ? Loc.T("feata_hoe_offset_zero") : Loc.T(Offset > 0f ? "feata_hoe_offset_higher" : "feata_hoe_offset_lower", Mathf.Abs(Offset).ToString("0.##"));
            player.Message(MessageHud.MessageType.TopLeft, message);
        }
        private static Piece _opPiece;
        private static bool _opIsTerrain;
        internal static float Offset;
        internal static void BeforeOperation(TerrainOp op)
        {
            if (op == null || Player.m_localPlayer == null) { return; }
            string shortName = Utils.GetPrefabName(op.gameObject.name);
            // Acts only on tools collected by ApplySquare, and never on Reset ground.
            if (shortName == ResetPiece || !ToolNames.Contains(shortName)) { return; }
            // A rotated square operation is turned back to world axes, matching the marker, which
            // SquareTheMarker draws along world x and z.
            if (op.m_settings != null && op.m_settings.m_square && !Mathf.Approximately(op.transform.eulerAngles.y, 0f)) { op.transform.rotation = Quaternion.identity; }
            if (Mathf.Approximately(Offset, 0f)) { return; }
            op.transform.position += Vector3.up * Offset;
        }
        internal static void Reset(TerrainComp comp, Vector3 position, float radius, bool square)
        {
            Heightmap map = Map != null ? Map(comp) : null;
            bool[] heights = ModifiedHeight != null ? ModifiedHeight(comp) : null;
            float[] level = LevelDelta != null ? LevelDelta(comp) : null;
            float[] smooth = SmoothDelta != null ? SmoothDelta(comp) : null;
            bool[] paint = ModifiedPaint != null ? ModifiedPaint(comp) : null;
            // If any private field could not be bound or read, nothing is cleared.
            if (map == null || heights == null || level == null || smooth == null || paint == null || Width == null) { return; }
            // A row of vertices holds width plus one entries, so a flat index is row times pitch
            // plus column.
            int pitch = Width(comp) + 1;
            // The radius is converted to vertex units; radius 3 at scale 1 gives reach 3 and span
            // 3.
            float reach = radius / map.m_scale;
            int span = Mathf.CeilToInt(reach);
            int cx;
            int cy;
            map.WorldToVertex(position, out cx, out cy);
            // Height flags and both deltas share the vertex grid, while paint flags use the mask
            // coordinates found below, so each grid is cleared from its own centre.
            Clear(cx, cy, span, reach, square, pitch, index =>
            {
                // Indexes past the end of the array are skipped.
                if (index >= heights.Length) { return; }
                heights[index] = false;
                level[index] = 0f;
                smooth[index] = 0f;
            });
            int mx;
            int my;
            map.WorldToVertexMask(position, out mx, out my);
            Clear(mx, my, span, reach, square, pitch, index =>
            {
                if (index >= paint.Length) { return; }
                paint[index] = false;
            });
        }
        /// <summary>
        /// Walks a (2 × span + 1)-cell square around x, y, skipping cells outside the grid; a span
        /// of 3 visits up to 49 cells. In round mode only cells within reach of the centre are
        /// cleared. Square mode uses the whole square, which reaches past reach when it is not a
        /// whole number, as reach 2.5 still clears three cells out.
        /// </summary>
        private static void Clear(int x, int y, int span, float reach, bool square, int pitch, Action<int> clear)
        {
            Vector2 middle = new Vector2(x, y);
            for (int dy = y - span; dy <= y + span; dy++)
            {
                for (int dx = x - span; dx <= x + span; dx++)
                {
                    if (dx < 0 || dy < 0 || dx >= pitch || dy >= pitch) { continue; }
                    if (!square && Vector2.Distance(middle, new Vector2(dx, dy)) > reach) { continue; }
                    clear(dy * pitch + dx);
                }
            }
        }
    }
}
