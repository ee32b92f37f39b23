// Stand-in for the game's item prefabs' looks written as rows in content.json (a lantern's "attach" holding its lit
// "equiped" part, the Wisplight's mist field): the named parts with their lights (as the fittings' parts are built),
// and a Demister with its force field (its end range from the row) where the row says "demister".
using Newtonsoft.Json.Linq;
using UnityEngine;

public static partial class GameContent
{
    private static void ItemLook(Transform item, JObject row)
    {
        Parts(item, new JArray(row), null);
        if (row["demister"] == null) return;
        GameObject part = item.Find((string)row["name"]).gameObject;
        ParticleSystemForceField field = part.AddComponent<ParticleSystemForceField>();
        field.endRange = (float)row["demister"];
        part.AddComponent<Demister>().m_forceField = field;
    }
}
