// Stand-in for the game's cooking pieces named in content.json ("placed" rows with "cooking"): the CookingStation with
// its slots, its fuel (an item and the most it holds), whether it needs a fire, and what raw item cooks into what in
// how many seconds.
using Newtonsoft.Json.Linq;
using UnityEngine;

public static partial class GameContent
{
    private static void AddCookingStation(GameObject go, string name, JObject row)
    {
        CookingStation station = go.AddComponent<CookingStation>();
        station.m_name = name;
        station.m_slots = new string[(int)row["slots"]];
        station.m_useFuel = row["fuel"] != null;
        if (station.m_useFuel) station.m_fuelItem = Item((string)row["fuel"]).GetComponent<ItemDrop>();
        station.m_maxFuel = (float?)row["maxFuel"] ?? 0f;
        station.m_requireFire = (bool?)row["requireFire"] ?? false;
        foreach (JObject c in row["conversions"])
            station.m_conversion.Add(new CookingStation.ItemConversion { m_from = Item((string)c["from"]).GetComponent<ItemDrop>(), m_to = Item((string)c["to"]).GetComponent<ItemDrop>(), m_cookTime = (float)c["cookTime"] });
    }
}
