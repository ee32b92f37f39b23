// Stand-in for the game's weapon values on the items named in content.json, for rows that have "weapon": the reach the
// creature AI swings from, and the slash damage (the "weapons" list of the combat content gives the rest).
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

public static partial class GameContent
{
    static partial void LoadWeapons(JObject data)
    {
        foreach (JObject row in data["items"].Cast<JObject>())
        {
            if (!(row["weapon"] is JObject weapon)) continue;
            ItemDrop.ItemData.SharedData shared = Item((string)row["name"]).GetComponent<ItemDrop>().m_itemData.m_shared;
            if (weapon["range"] != null) shared.m_aiAttackRange = (float)weapon["range"];
            if (weapon["slash"] != null) shared.m_damages.m_slash = (float)weapon["slash"];
        }
    }
}
