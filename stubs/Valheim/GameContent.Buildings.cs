// Stand-in for the game's building piece prefabs named in content.json ("buildings"): a networked piece on the piece
// layer with a box, its hammer name (and whether it may not stand on wood), and a fireplace (its most fuel and its fuel
// item), a door, a ward or a smelter where the row says so, and its named parts. Their looks are blank.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

public static partial class GameContent
{
    static partial void LoadBuildings(JObject data)
    {
        foreach (JObject row in data["buildings"]?.Cast<JObject>() ?? Enumerable.Empty<JObject>())
        {
            GameObject go = Prefab((string)row["name"], "piece");
            go.AddComponent<ZNetView>().m_persistent = true;
            go.AddComponent<BoxCollider>();
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = (string)row["m_name"] ?? go.name;
            piece.m_notOnWood = (bool?)row["notOnWood"] ?? false;
            if (row["maxFuel"] != null)
            {
                Fireplace fire = go.AddComponent<Fireplace>();
                fire.m_maxFuel = (float)row["maxFuel"];
                if (row["fuel"] != null) fire.m_fuelItem = Item((string)row["fuel"]).GetComponent<ItemDrop>();
            }
            if ((bool?)row["door"] == true) go.AddComponent<Door>();
            if ((bool?)row["ward"] == true) go.AddComponent<PrivateArea>();
            if (row["conversions"] != null) AddSmelter(go, row);
            Parts(go.transform, row["children"] as JArray, null);
            s_prefabs.Add(go);
        }
    }
}
