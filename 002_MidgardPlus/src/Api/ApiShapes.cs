using UnityEngine;

namespace MidgardPlus.Api
{
    /// <summary>The shapes add-on casts fall back on: a default prefab for each kind and element, and the stripping of a look so it cannot hit.</summary>
    public static partial class ApiShapes
    {
        /// <summary>The game's prefab a cast of this kind and element uses when its own cannot be used that way.</summary>
        public static string Default(CastKind kind, HitData.DamageType element)
        {
            switch (kind)
            {
                case CastKind.Shot:
                    switch (element)
                    {
                        case HitData.DamageType.Fire: return "bow_projectile_fire";
                        case HitData.DamageType.Frost: return "bow_projectile_frost";
                        case HitData.DamageType.Poison: return "bow_projectile_poison";
                        default: return "bow_projectile_carapace";
                    }
                case CastKind.Area:
                    return "fx_chainlightning_hit";
                default:
                    return "vfx_HitSparks";
            }
        }

        /// <summary>Takes from a shown look everything that could strike: its areas, its projectiles and its colliders.</summary>
        public static void Strip(GameObject look)
        {
            if (look == null)
            {
                return;
            }
            foreach (Aoe aoe in look.GetComponentsInChildren<Aoe>(true))
            {
                Object.Destroy(aoe);
            }
            foreach (Projectile projectile in look.GetComponentsInChildren<Projectile>(true))
            {
                Object.Destroy(projectile);
            }
            foreach (Collider collider in look.GetComponentsInChildren<Collider>(true))
            {
                Object.Destroy(collider);
            }
        }
    }
}
