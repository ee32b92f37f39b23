using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// A rain of shafts out of the sky: the storm legend's bolt (<see cref="Shaft"/>) falls from
    /// <see cref="Height"/> over a circle, one shaft after another, each with a share of the bite
    /// captured when it was called. The object goes once the last shaft is loosed.
    /// </summary>
    internal partial class LegendRainfall : MonoBehaviour
    {
        public static GameObject Shaft;
        public static float Chance;
        public static float Radius = 5f;
        public static float Height = 24f;
        public static int Shafts = 6;
        public static HitData.DamageTypes Bite;

        private const float Between = 0.06f;
        private const float Fall = 70f;

        private int _left;
        private float _wide;
        private float _loud = 1f;
        private float _next;
        private Player _by;
        private HitData.DamageTypes _bite;

        /// <summary>How many shafts have fallen from any rainfall; for the log.</summary>
        internal static int Fallen;

        /// <summary>Sets the rain up before the object wakes: how many shafts, how wide, whose and how hard.</summary>
        public void Call(int many, float wide, Player player, HitData.DamageTypes bite, float loud)
        {
            _left = Mathf.Max(0, many);
            _wide = Mathf.Max(0.5f, wide);
            _by = player;
            _bite = bite;
            _loud = loud;
            _next = 0f;
        }

        private void Update()
        {
            if (_left <= 0 || Shaft == null)
            {
                Destroy(gameObject);
                return;
            }
            if (Time.time < _next)
            {
                return;
            }
            _next = Time.time + Between;
            _left--;
            Vector2 spot = Random.insideUnitCircle * _wide;
            Vector3 from = transform.position + new Vector3(spot.x, Height, spot.y);
            GameObject shaft = Instantiate(Shaft, from, Quaternion.LookRotation(Vector3.down));
            shaft.transform.localScale = shaft.transform.localScale * _loud;
            Projectile projectile = shaft.GetComponent<Projectile>();
            if (projectile != null)
            {
                HitData hit = new HitData();
                hit.m_damage = _bite;
                hit.SetAttacker(_by);
                projectile.Setup(_by, Vector3.down * Fall, -1f, hit, _by != null ? _by.GetCurrentWeapon() : null, null);
            }
            Fallen++;
        }
    }
}
