// Stand-in for the game's Attack trigger: halfway through the swing, the attack spawns what it spawns on its trigger
// (set up with the character and weapon, as a projectile or an area it makes its own blow) and looses its projectile:
// from the character's centre along its aim, within its accuracy, at its speed (a drawn bow's by how far it is drawn),
// drawing one of the ammunition the weapon needs (whose own projectile and damage go with it), with the weapon's blow.
using UnityEngine;

public partial class Attack
{
    private const float TriggerSeconds = 0.5f;
    private bool m_triggered;

    private void OnAttackTrigger()
    {
        if (m_character == null || m_character.IsDead() || m_weapon == null) return;
        Vector3 from = m_character.GetCenterPoint() + m_character.transform.forward * 0.5f;
        Vector3 aim = m_character.GetAimDir(from);
        if (aim.sqrMagnitude < 0.0001f) aim = m_character.transform.forward;
        aim.Normalize();
        if (m_spawnOnTrigger != null)
        {
            GameObject made = Object.Instantiate(m_spawnOnTrigger, from, Quaternion.LookRotation(aim));
            made.GetComponent<IProjectile>()?.Setup(m_character, aim * m_projectileVel, -1f, null, m_weapon, null);
        }
        if (m_attackProjectile != null) FireProjectile(from, aim);
    }

    private void FireProjectile(Vector3 from, Vector3 aim)
    {
        GameObject prefab = m_attackProjectile;
        ItemDrop.ItemData ammo = null;
        HitData hit = new HitData { m_damage = m_weapon.GetDamage(), m_skill = m_weapon.m_shared.m_skillType, m_ranged = true };
        if (!string.IsNullOrEmpty(m_weapon.m_shared.m_ammoType))
        {
            ammo = m_character.GetInventory().GetAmmoItem(m_weapon.m_shared.m_ammoType, null);
            if (ammo == null) return;
            if (ammo.m_shared.m_attack?.m_attackProjectile != null) prefab = ammo.m_shared.m_attack.m_attackProjectile;
            HitData.DamageTypes bite = ammo.GetDamage();
            hit.m_damage.m_blunt += bite.m_blunt; hit.m_damage.m_slash += bite.m_slash; hit.m_damage.m_pierce += bite.m_pierce;
            hit.m_damage.m_fire += bite.m_fire; hit.m_damage.m_frost += bite.m_frost; hit.m_damage.m_lightning += bite.m_lightning;
            hit.m_damage.m_poison += bite.m_poison; hit.m_damage.m_spirit += bite.m_spirit;
            m_character.GetInventory().RemoveItem(ammo, 1);
        }
        hit.m_damage.Modify(m_damageMultiplier);
        hit.SetAttacker(m_character);
        float draw = m_bowDraw && m_character is Player player ? player.GetAttackDrawPercentage() : 1f;
        float speed = m_bowDraw ? Mathf.Lerp(m_projectileVelMin, m_projectileVel, draw) : m_projectileVel;
        float spread = m_bowDraw ? Mathf.Lerp(m_projectileAccuracyMin, m_projectileAccuracy, draw) : m_projectileAccuracy;
        Vector3 way = Quaternion.Euler(Random.Range(-spread, spread), Random.Range(-spread, spread), 0f) * aim;
        GameObject shot = Object.Instantiate(prefab, from, Quaternion.LookRotation(way));
        shot.GetComponent<IProjectile>()?.Setup(m_character, way * speed, -1f, hit, m_weapon, ammo);
    }
}
