// Stand-in for the game's combat content named in content.json ("combat"): weapons' and ammunition's
// fighting numbers (skill, damage, block, ammo type, primary and secondary attack with its animation), projectile prefabs,
// effect prefabs (blank looks and sounds), the drops of creatures (a CharacterDrop on their prefab) and
// loot chests (a Container that fills itself once). All looks are blank placeholders.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

public static partial class GameContent
{
    static partial void LoadCombat(JObject data)
    {
        if (!(data["combat"] is JObject combat)) return;
        foreach (string name in combat["projectiles"]?.Values<string>() ?? Enumerable.Empty<string>())
        {
            GameObject go = Prefab(name, "Default");
            go.AddComponent<ZNetView>().m_persistent = false;
            go.AddComponent<Projectile>().m_ttl = 4f;
            s_prefabs.Add(go);
        }
        foreach (string name in combat["effects"]?.Values<string>() ?? Enumerable.Empty<string>())
        {
            GameObject go = Prefab(name, "Default");
            go.AddComponent<ZNetView>().m_persistent = false;
            if (name.StartsWith("sfx_", StringComparison.Ordinal)) go.AddComponent<AudioSource>();
            else go.AddComponent<ParticleSystem>();
            go.AddComponent<TimedDestruction>();
            s_prefabs.Add(go);
        }
        foreach (JObject row in combat["weapons"]?.Cast<JObject>() ?? Enumerable.Empty<JObject>())
        {
            ItemDrop.ItemData.SharedData shared = Item((string)row["item"]).GetComponent<ItemDrop>().m_itemData.m_shared;
            if (row["skill"] != null) shared.m_skillType = Enum.Parse<Skills.SkillType>((string)row["skill"]);
            if (row["ammoType"] != null) shared.m_ammoType = (string)row["ammoType"];
            shared.m_damages = Damages(row["damages"] as JObject);
            shared.m_blockPower = (float?)row["block"] ?? 0f;
            shared.m_deflectionForce = (float?)row["deflection"] ?? 0f;
            shared.m_timedBlockBonus = (float?)row["parry"] ?? 0f;
            shared.m_maxDurability = (float?)row["durability"] ?? 100f;
            shared.m_useDurability = row["durability"] != null;
            shared.m_attack = Attack(row["attack"] as JObject);
            shared.m_secondaryAttack = Attack(row["secondaryAttack"] as JObject);
        }
        foreach (string name in combat["dropping"]?.Values<string>() ?? Enumerable.Empty<string>())
        {
            GameObject creature = s_prefabs.FirstOrDefault(p => p.name == name);
            if (creature != null && creature.GetComponent<CharacterDrop>() == null) creature.AddComponent<CharacterDrop>();
        }
        foreach (string name in combat["chests"]?.Values<string>() ?? Enumerable.Empty<string>())
        {
            // Every chest gets the same 4 by 2 bag, unlike the game's chests, whose sizes differ.
            GameObject go = Prefab(name, "piece");
            go.AddComponent<ZNetView>().m_persistent = true;
            go.AddComponent<BoxCollider>();
            Container chest = go.AddComponent<Container>();
            chest.m_name = "$piece_chest";
            chest.m_width = 4;
            chest.m_height = 2;
            s_prefabs.Add(go);
        }
    }

    private static HitData.DamageTypes Damages(JObject row)
    {
        HitData.DamageTypes d = default;
        if (row == null) return d;
        // No "pickaxe" key is read, so m_pickaxe always stays 0 here, while the game's pickaxes
        // deal pickaxe damage.
        d.m_blunt = (float?)row["blunt"] ?? 0f; d.m_slash = (float?)row["slash"] ?? 0f; d.m_pierce = (float?)row["pierce"] ?? 0f;
        d.m_chop = (float?)row["chop"] ?? 0f; d.m_fire = (float?)row["fire"] ?? 0f; d.m_frost = (float?)row["frost"] ?? 0f;
        d.m_lightning = (float?)row["lightning"] ?? 0f; d.m_poison = (float?)row["poison"] ?? 0f; d.m_spirit = (float?)row["spirit"] ?? 0f;
        return d;
    }

    private static Attack Attack(JObject row)
    {
        if (row == null) return null;
        string projectile = (string)row["projectile"];
        // Only these settings come from the row and every other Attack field keeps its default,
        // whereas the game's attacks also set their range and damage multiplier.
        return new Attack
        {
            m_attackStamina = (float?)row["stamina"] ?? 0f,
            m_attackAnimation = (string)row["animation"] ?? "",
            m_bowDraw = (bool?)row["bowDraw"] ?? false,
            m_drawAnimationState = (string)row["drawAnimationState"],
            m_attackProjectile = projectile != null ? s_prefabs.First(p => p.name == projectile) : null,
            m_projectileVel = (float?)row["projectileVel"] ?? 0f,
            m_projectileVelMin = (float?)row["projectileVelMin"] ?? 0f,
            m_projectileAccuracy = (float?)row["projectileAccuracy"] ?? 0f,
            m_projectileAccuracyMin = (float?)row["projectileAccuracyMin"] ?? 0f,
        };
    }
}
