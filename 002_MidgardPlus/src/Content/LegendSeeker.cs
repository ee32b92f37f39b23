using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Steers a projectile toward its prey. When Hug is set, it aims at that
    /// height above the prey's feet. The projectile keeps its own speed but
    /// never flies slower than Speed.
    /// </summary>
    internal sealed class LegendSeeker : MonoBehaviour
    {
        internal Character Prey;
        internal float Hug;
        internal float Turn = 5f;
        internal float Speed = 20f;

        private Projectile _shot;

        private void Start()
        {
            _shot = GetComponent<Projectile>();
        }

        private void Update()
        {
            if (_shot == null || LegendKit.Velocity == null || Prey == null || Prey.IsDead()) return;
            Vector3 velocity = LegendKit.Velocity(_shot);
            Vector3 toPrey = Prey.GetCenterPoint() - transform.position;
            // With Hug set, the shot aims at that height above the prey's feet and not at its
            // centre.
            if (Hug > 0f) toPrey.y = Prey.transform.position.y + Hug - transform.position.y;
            // Below 0.1 units of distance or speed the direction is undefined, so the shot keeps
            // its path.
            if (toPrey.sqrMagnitude < 0.01f || velocity.sqrMagnitude < 0.01f) return;
            // Turn is radians per second, scaled by the frame time so that the turn rate does not
            // depend on the frame rate.
            Vector3 heading = Vector3.RotateTowards(velocity.normalized, toPrey.normalized, Turn * Time.deltaTime, 0f);
            // Keeps the current speed when it is faster, so steering never slows the shot below
            // Speed.
            LegendKit.Velocity(_shot) = heading * Mathf.Max(Speed, velocity.magnitude);
        }
    }
}
