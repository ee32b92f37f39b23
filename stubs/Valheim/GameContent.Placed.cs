// Stand-in for the game's hammer pieces named in content.json ("placed"), in the hammer's table: a networked piece on the piece
// layer with a box, its name and cost, its health (WearNTear), and where the row says so a Sign, a Container of the
// given size or a CraftingStation of the piece's name.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

public static partial class GameContent
{
    static partial void LoadPlaced(JObject data)
    {
        foreach (JObject row in data["placed"]?.Cast<JObject>() ?? Enumerable.Empty<JObject>())
        {
            GameObject go = Prefab((string)row["name"], "piece");
            go.AddComponent<ZNetView>().m_persistent = true;
            go.AddComponent<BoxCollider>();
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = (string)row["m_name"];
            piece.m_resources = (row["resources"]?.Cast<JObject>() ?? Enumerable.Empty<JObject>())
                .Select(r => new Piece.Requirement { m_resItem = Item((string)r["item"]).GetComponent<ItemDrop>(), m_amount = (int)r["amount"] })
                .ToArray();
            if (row["health"] != null) go.AddComponent<WearNTear>().m_health = (float)row["health"];
            if ((bool?)row["sign"] == true) go.AddComponent<Sign>();
            if (row["container"] is JObject size)
            {
                Container container = go.AddComponent<Container>();
                container.m_name = piece.m_name;
                container.m_width = (int)size["width"];
                container.m_height = (int)size["height"];
            }
            if ((bool?)row["craftingStation"] == true) go.AddComponent<CraftingStation>().m_name = piece.m_name;
            if (row["cooking"] is JObject cooking) AddCookingStation(go, piece.m_name, cooking);
            s_prefabs.Add(go);
            Item("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces?.m_pieces.Add(go);
        }
    }
}
