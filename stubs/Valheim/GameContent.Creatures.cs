// Stand-in for the game's creature prefabs named in content.json ("creatures"): a networked body on the character
// layer with a capsule, a Character (a Humanoid where the row says so) with its name, faction, health and speeds, and
// the MonsterAI that moves it, with its alert and view ranges; a Tameable where the row has one (saddle drop offset and speed); the animator parameters its body has.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

public static partial class GameContent
{
    static partial void LoadCreatures(JObject data)
    {
        foreach (JObject row in data["creatures"]?.Cast<JObject>() ?? Enumerable.Empty<JObject>())
        {
            GameObject go = Prefab((string)row["name"], "character");
            go.AddComponent<ZNetView>().m_persistent = true;
            go.AddComponent<CapsuleCollider>();
            Character body = (bool?)row["humanoid"] == true ? go.AddComponent<Humanoid>() : go.AddComponent<Character>();
            body.m_name = (string)row["m_name"];
            body.m_faction = Enum.Parse<Character.Faction>((string)row["faction"]);
            body.m_health = (float)row["health"];
            body.m_speed = body.m_walkSpeed = (float)row["speed"];
            body.m_runSpeed = (float)row["runSpeed"];
            MonsterAI ai = go.AddComponent<MonsterAI>();
            ai.m_alertRange = (float)row["alertRange"];
            ai.m_viewRange = (float)row["viewRange"];
            if (row["animator"] is JObject animator)
            {
                go.AddComponent<ZSyncAnimation>();
                go.AddComponent<Animator>().parameters = (animator["bools"]?.Values<string>() ?? Enumerable.Empty<string>())
                    .Select(name => new AnimatorControllerParameter { name = name, type = AnimatorControllerParameterType.Bool }).ToArray();
            }
            if (row["tameable"] is JObject tame)
            {
                Tameable tameable = go.AddComponent<Tameable>();
                JArray offset = (JArray)tame["saddleOffset"];
                tameable.m_dropSaddleOffset = new Vector3((float)offset[0], (float)offset[1], (float)offset[2]);
                tameable.m_dropItemVel = (float)tame["dropItemVel"];
            }
            if (row["drops"] is JArray drops) AddDrops(go, drops);
            Parts(go.transform, row["children"] as JArray, null);
            s_prefabs.Add(go);
        }
    }
}
