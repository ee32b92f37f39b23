// Stand-in for the game's item prefabs' named parts: an empty child (a blank look) for each name in an item row's
// "children", as the code finds them by name (a saddle's "attach"); a child written as a row is built with its own
// parts, lights and field (GameContent.ItemLooks.cs).
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

public static partial class GameContent
{
    static partial void LoadItemParts(JObject data)
    {
        foreach (JObject row in data["items"].Cast<JObject>())
        {
            if (!(row["children"] is JArray children)) continue;
            GameObject item = Item((string)row["name"]);
            foreach (JToken child in children)
            {
                if (child is JObject look) { ItemLook(item.transform, look); continue; }
                GameObject part = new GameObject((string)child);
                part.transform.SetParent(item.transform, false);
            }
        }
    }
}
