// Stand-in for the game's world content, built from content.json beside the items: items lie in the
// world with a body and a box; leviathans (a rock to mine that can leave); pickables (the item they give,
// respawn minutes; forage sits on the "item" layer and is not kept when its zone unloads), build pieces (requirements, a sapling's plant,
// a tool stroke's terrain settings), the build tools' piece tables, the zone ground with its heightmap,
// the terrain compiler and the player prefab.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

public static partial class GameContent
{
    private static readonly List<GameObject> s_prefabs = new List<GameObject>();
    private static GameObject s_zonePrefab, s_playerPrefab;

    /// <summary>The networked world prefabs (pickables, placed pieces, the terrain compiler) the scene knows.</summary>
    public static IReadOnlyList<GameObject> Prefabs { get { Load(); return s_prefabs; } }
    public static GameObject ZonePrefab { get { Load(); return s_zonePrefab; } }
    public static GameObject PlayerPrefab { get { Load(); return s_playerPrefab; } }

    private static GameObject Item(string name) => s_items.First(i => i.name == name);

    private static GameObject Prefab(string name, string layer)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_root.transform, false);
        go.layer = LayerMask.NameToLayer(layer);
        return go;
    }

    static partial void LoadWorld(JObject data)
    {
        foreach (GameObject item in s_items)
        {
            item.AddComponent<Rigidbody>();
            item.AddComponent<BoxCollider>();
            item.layer = LayerMask.NameToLayer("item");
        }
        foreach (JObject row in data["pickables"]?.Cast<JObject>() ?? Enumerable.Empty<JObject>())
        {
            GameObject go = Prefab((string)row["name"], "item");
            go.AddComponent<ZNetView>().m_persistent = (bool?)row["persistent"] ?? false;
            go.AddComponent<BoxCollider>();
            GameObject visual = new GameObject("visual");
            visual.transform.SetParent(go.transform, false);
            Pickable pickable = go.AddComponent<Pickable>();
            pickable.m_itemPrefab = Item((string)row["item"]);
            pickable.m_amount = (int?)row["amount"] ?? 1;
            pickable.m_respawnTimeMinutes = (float?)row["respawnMinutes"] ?? 0f;
            // What grows back hides its crop when picked; a one-off crop has nothing left to hide.
            if (pickable.m_respawnTimeMinutes > 0f) pickable.m_hideWhenPicked = visual;
            s_prefabs.Add(go);
        }
        foreach (JObject row in data["leviathans"]?.Cast<JObject>() ?? Enumerable.Empty<JObject>())
        {
            GameObject go = Prefab((string)row["name"], "static_solid");
            go.AddComponent<ZNetView>().m_persistent = true;
            go.AddComponent<BoxCollider>();
            go.AddComponent<MineRock5>().m_health = (float)row["health"];
            go.AddComponent<Leviathan>();
            s_prefabs.Add(go);
        }
        Dictionary<string, GameObject> pieces = new Dictionary<string, GameObject>();
        foreach (JObject row in data["pieces"]?.Cast<JObject>() ?? Enumerable.Empty<JObject>())
        {
            JObject plantRow = row["plant"] as JObject, opRow = row["terrainOp"] as JObject;
            // Only plant pieces get a ZNetView, a collider and a place in Prefabs. Other pieces
            // get none of these and are reached only through a piece table, whereas in the game
            // every buildable piece carries a ZNetView.
            GameObject go = Prefab((string)row["name"], plantRow != null ? "piece" : "piece_nonsolid");
            if (plantRow != null)
            {
                go.AddComponent<ZNetView>();
                go.AddComponent<BoxCollider>();
            }
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = (string)row["m_name"] ?? go.name;
            piece.m_resources = (row["resources"]?.Cast<JObject>() ?? Enumerable.Empty<JObject>())
                .Select(r => new Piece.Requirement { m_resItem = Item((string)r["item"]).GetComponent<ItemDrop>(), m_amount = (int)r["amount"] })
                .ToArray();
            if (plantRow != null)
            {
                Plant plant = go.AddComponent<Plant>();
                plant.m_name = piece.m_name;
                plant.m_grownPrefabs = plantRow["grown"].Select(g => s_prefabs.First(p => p.name == (string)g)).ToArray();
                plant.m_needCultivatedGround = (bool?)plantRow["needCultivatedGround"] ?? false;
                plant.m_growRadius = (float?)plantRow["growRadius"] ?? 0f;
                plant.m_growTime = (float)plantRow["growTime"];
                plant.m_growTimeMax = (float)plantRow["growTimeMax"];
                plant.m_biome = Enum.Parse<Heightmap.Biome>((string)plantRow["biome"]);
                s_prefabs.Add(go);
            }
            if (opRow != null)
            {
                TerrainOp op = go.AddComponent<TerrainOp>();
                TerrainOp.Settings settings = op.m_settings;
                settings.m_level = (bool?)opRow["level"] ?? false;
                settings.m_levelRadius = (float?)opRow["levelRadius"] ?? 0f;
                settings.m_raise = (bool?)opRow["raise"] ?? false;
                settings.m_raiseRadius = (float?)opRow["raiseRadius"] ?? 0f;
                settings.m_raiseDelta = (float?)opRow["raiseDelta"] ?? 0f;
                settings.m_smooth = (bool?)opRow["smooth"] ?? false;
                settings.m_smoothRadius = (float?)opRow["smoothRadius"] ?? 0f;
                settings.m_smoothPower = (float?)opRow["smoothPower"] ?? 0f;
                settings.m_paintCleared = (bool?)opRow["paintCleared"] ?? false;
                settings.m_paintType = Enum.Parse<TerrainModifier.PaintType>((string)opRow["paintType"] ?? "Dirt");
                settings.m_paintRadius = (float?)opRow["paintRadius"] ?? 0f;
                settings.m_paintStrength = (float?)opRow["paintStrength"] ?? 1f;
            }
            pieces[go.name] = go;
        }
        foreach (JProperty table in (data["pieceTables"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
        {
            GameObject tool = Item(table.Name);
            GameObject holder = Prefab("_" + table.Name + "PieceTable", "Default");
            PieceTable pieceTable = holder.AddComponent<PieceTable>();
            pieceTable.m_pieces.AddRange(table.Value.Select(p => pieces[(string)p]));
            ItemDrop.ItemData.SharedData shared = tool.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_buildPieces = pieceTable;
            shared.m_useDurability = true;
        }

        GameObject compiler = Prefab("_TerrainCompiler", "Default");
        compiler.AddComponent<ZNetView>();
        compiler.AddComponent<TerrainComp>();
        s_prefabs.Add(compiler);

        // The zone is only a ground object whose Heightmap points at the compiler, whereas the
        // game's zone prefab carries more, such as its water surface.
        s_zonePrefab = Prefab("_Zone", "Default");
        GameObject ground = new GameObject("Terrain");
        ground.transform.SetParent(s_zonePrefab.transform, false);
        Heightmap map = ground.AddComponent<Heightmap>();
        map.m_terrainCompilerPrefab = compiler;

        // This is a bare Player with no model, animator, body or collider, unlike the game's
        // player prefab.
        s_playerPrefab = Prefab("Player", "character");
        s_playerPrefab.AddComponent<ZNetView>().m_persistent = false;
        s_playerPrefab.AddComponent<Player>();
        LoadCreatures(data);
        LoadBuildings(data);
        LoadPlaced(data);
        LoadFood(data);
        LoadItemParts(data);
        LoadWeapons(data);
        LoadShips(data);
    }

    static partial void LoadWeapons(JObject data);
    static partial void LoadShips(JObject data);

    static partial void LoadFood(JObject data);
    static partial void LoadItemParts(JObject data);

    static partial void LoadPlaced(JObject data);

    static partial void LoadCreatures(JObject data);
    static partial void LoadBuildings(JObject data);
}
