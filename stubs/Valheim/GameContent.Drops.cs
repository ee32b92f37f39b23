// Stand-in for the game's creature loot named in content.json ("creatures" rows with "drops"): a CharacterDrop with
// each drop's item, least and most amount and chance.
using Newtonsoft.Json.Linq;
using UnityEngine;

public static partial class GameContent
{
    private static void AddDrops(GameObject go, JArray drops)
    {
        CharacterDrop table = go.AddComponent<CharacterDrop>();
        foreach (JObject d in drops)
            table.m_drops.Add(new CharacterDrop.Drop { m_prefab = Item((string)d["item"]), m_amountMin = (int)d["min"], m_amountMax = (int)d["max"], m_chance = (float?)d["chance"] ?? 1f });
    }
}
