// Stand-in for the game's smelting buildings named in content.json ("buildings" rows with "conversions"): the
// Smelter with its seconds per product and what ore gives what item.
using Newtonsoft.Json.Linq;
using UnityEngine;

public static partial class GameContent
{
    private static void AddSmelter(GameObject go, JObject row)
    {
        Smelter smelter = go.AddComponent<Smelter>();
        if (row["secPerProduct"] != null) smelter.m_secPerProduct = (float)row["secPerProduct"];
        foreach (JObject c in row["conversions"])
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Item((string)c["from"]).GetComponent<ItemDrop>(), m_to = Item((string)c["to"]).GetComponent<ItemDrop>() });
    }
}
