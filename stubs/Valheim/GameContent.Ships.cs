// Stand-in for the game's longship prefab named in content.json ("ships") and the fittings built with child parts
// ("fittings"): a networked body on the vehicle layer with its mass, health, Ship (its sail force, the mast it names)
// and a hold (a child Container of the given size); under it the named child parts, each with a blank renderer
// (a material of its own), a blank box mesh of the row's size, a box, a light (with the row's range and intensity) or a particle system where the row says so, and inactive where it says so.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

public static partial class GameContent
{
    static partial void LoadShips(JObject data)
    {
        foreach (JObject row in data["ships"]?.Cast<JObject>() ?? Enumerable.Empty<JObject>())
        {
            GameObject go = Prefab((string)row["name"], "vehicle");
            go.AddComponent<ZNetView>().m_persistent = true;
            go.AddComponent<BoxCollider>();
            go.AddComponent<Rigidbody>().mass = (float?)row["mass"] ?? 1f;
            if (row["health"] != null) go.AddComponent<WearNTear>().m_health = (float)row["health"];
            Ship ship = go.AddComponent<Ship>();
            ship.m_sailForceFactor = (float?)row["sailForceFactor"] ?? 0f;
            Parts(go.transform, row["children"] as JArray, ship);
            if (row["hold"] is JObject hold)
            {
                GameObject box = new GameObject("piece_chest");
                box.transform.SetParent(go.transform, false);
                Container container = box.AddComponent<Container>();
                container.m_name = (string)hold["m_name"];
                container.m_width = (int)hold["width"];
                container.m_height = (int)hold["height"];
            }
            s_prefabs.Add(go);
        }
        foreach (JObject row in data["fittings"]?.Cast<JObject>() ?? Enumerable.Empty<JObject>())
        {
            GameObject go = Prefab((string)row["name"], "piece");
            go.AddComponent<ZNetView>().m_persistent = true;
            go.AddComponent<BoxCollider>();
            go.AddComponent<Piece>().m_name = (string)row["m_name"] ?? go.name;
            Parts(go.transform, row["children"] as JArray, null);
            s_prefabs.Add(go);
        }
    }

    private static void Parts(Transform parent, JArray rows, Ship ship)
    {
        foreach (JObject row in rows?.Cast<JObject>() ?? Enumerable.Empty<JObject>())
        {
            GameObject part = new GameObject((string)row["name"]);
            part.transform.SetParent(parent, false);
            if ((bool?)row["renderer"] == true) part.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            if (row["mesh"] is JArray size)
            {
                // A model: a blank box mesh of the given size, standing on the part's origin.
                Vector3 extent = new Vector3((float)size[0], (float)size[1], (float)size[2]);
                part.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = part.name, bounds = new Bounds(new Vector3(0f, extent.y / 2f, 0f), extent) };
                part.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            }
            if ((bool?)row["collider"] == true) part.AddComponent<BoxCollider>();
            if ((bool?)row["light"] == true)
            {
                Light light = part.AddComponent<Light>();
                light.range = (float?)row["range"] ?? 0f;
                light.intensity = (float?)row["intensity"] ?? 0f;
            }
            if ((bool?)row["particles"] == true) part.AddComponent<ParticleSystem>();
            if ((bool?)row["mast"] == true && ship != null) ship.m_mastObject = part;
            Parts(part.transform, row["children"] as JArray, ship);
            if ((bool?)row["active"] == false) part.SetActive(false);
        }
    }
}
