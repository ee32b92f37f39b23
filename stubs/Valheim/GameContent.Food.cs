// Stand-in for the game's food values on the items named in content.json: the health, regen and burn time of the
// items whose row has "food".
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

public static partial class GameContent
{
    static partial void LoadFood(JObject data)
    {
        foreach (JObject row in data["items"].Cast<JObject>())
        {
            if (!(row["food"] is JObject food)) continue;
            ItemDrop.ItemData.SharedData shared = Item((string)row["name"]).GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_food = (float)food["health"];
            shared.m_foodRegen = (float)food["regen"];
            shared.m_foodBurnTime = (float)food["burnTime"];
        }
    }
}
