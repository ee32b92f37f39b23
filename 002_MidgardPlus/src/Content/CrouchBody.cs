/*
 * Shrinks the local player's capsule collider while crouch is toggled on and the SmallerCrouchBody
 * setting is enabled, then restores it otherwise. A postfix on Player.FixedUpdate does this each
 * physics step. It remembers the height and centre of each new collider it meets, so restoring
 * always returns to those values. When the toggle is released, the body stands up only if a
 * capsule check finds room; if not, the toggle is set back on.
 */
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content;

[HarmonyPatch]
internal static class CrouchBody
{
    /// <summary>
    /// Reflected access to Player.m_crouchToggled. If it is missing, the body is never shrunk.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, bool> CrouchToggled = SafeAccess.FieldRef<Player, bool>("m_crouchToggled");

    private static CapsuleCollider _body;
    private static float _height;
    private static Vector3 _center;
    private static bool _small;
    private static int _mask;

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "FixedUpdate")]
    private static void Shape(Player __instance)
    {
        if (__instance != Player.m_localPlayer)
        {
            return;
        }
        CapsuleCollider body = __instance.GetCollider();
        // Direction 1 means a capsule along the Y axis; any other shape is left alone.
        if (body == null || body.direction != 1)
        {
            return;
        }
        // A new collider has its full height and centre recorded before any change. This is why
        // Restore never brings back a shrunken value.
        if (body != _body)
        {
            _body = body;
            _height = body.height;
            _center = body.center;
            _small = false;
        }
        bool want = CrouchToggled != null && Plugin.SmallerCrouchBody != null && Plugin.SmallerCrouchBody.Value && !__instance.IsDead()
            && !__instance.IsSwimming() && !__instance.InBed() && !__instance.IsAttached() && !__instance.IsTeleporting();
        if (!want)
        {
            if (_small)
            {
                Restore();
            }
            return;
        }
        if (CrouchToggled(__instance))
        {
            Shrink();
            return;
        }
        // A released toggle while still smaller is a stand-up. Where there
        // is no room to stand, the toggle is set again so the small body
        // stays, unless crouching is refused.
        if (_small)
        {
            if (RoomToStand())
            {
                Restore();
            }
            else if (__instance.HaveStamina() && !__instance.InPlaceMode() && !__instance.IsFlying()
                && !__instance.IsRunning() && !__instance.IsBlocking())
            {
                CrouchToggled(__instance) = true;
            }
        }
    }

    private static void Shrink()
    {
        // The height scale defaults to 0.7 and is held between 0.5 and 1.
        float scale = Mathf.Clamp(Plugin.CrouchHeight != null ? Plugin.CrouchHeight.Value : 0.7f, 0.5f, 1f);
        // Worked example: height 1.8 × 0.7 = 1.26. With radius 0.4 the capsule cannot go below
        // 0.8, the height of its two end spheres.
        float target = Mathf.Max(_height * scale, _body.radius * 2f);
        if (!_small || !Mathf.Approximately(_body.height, target))
        {
            _body.height = target;
            // Lowering the centre by half the lost height keeps the feet in place. For example,
            // (1.8 - 1.26) / 2 = 0.27 m down, so only the top comes down.
            _body.center = _center - (Vector3.up * ((_height - target) * 0.5f));
            _small = true;
        }
    }

    private static void Restore()
    {
        if (_body != null)
        {
            _body.height = _height;
            _body.center = _center;
        }
        _small = false;
    }

    // Whether standing up again fits: a capsule swept from the full height
    // down to the crouching one.
    private static bool RoomToStand()
    {
        if (_mask == 0)
        {
            _mask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain", "vehicle");
        }
        Transform t = _body.transform;
        Vector3 up = t.TransformPoint(_center + (Vector3.up * (_height * 0.5f - _body.radius)));
        // Top sphere centre of the small body, raised by half a radius. It is clamped to the
        // full-height point so the swept capsule never turns upside down.
        Vector3 down = t.TransformPoint(_body.center + (Vector3.up * (_body.height * 0.5f - _body.radius))) + (Vector3.up * (_body.radius * 0.5f));
        if (down.y > up.y)
        {
            down = up;
        }
        // A radius at 0.9 of the body's keeps walls touching the player's sides from blocking the
        // stand-up.
        return !Physics.CheckCapsule(down, up, _body.radius * 0.9f, _mask, QueryTriggerInteraction.Ignore);
    }
}
