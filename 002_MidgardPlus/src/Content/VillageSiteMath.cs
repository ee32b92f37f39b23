using System;

namespace MidgardPlus.Content
{
    /// <summary>The ground rules for a village site, free of the game so they can be reasoned about alone.</summary>
    internal static class VillageSiteMath
    {
        /// <summary>
        /// Judge checks in this order: the centre's height first, then each ring point for water,
        /// then the whole fall.
        /// </summary>
        internal const int Fine = 0, LowCentre = 1, WetRing = 2, Steep = 3;

        /// <summary>How many points a ring of this radius is sampled at: one every 2.2 m, between 8 and 12.</summary>
        internal static int RingPoints(float radius)
        {
            if (radius <= 0f)
            {
                return 0;
            }
            // For example, a 26 m radius needs 12 points, an 8 m radius is raised to 8, and 40 m
            // is capped at 12.
            return Math.Max(8, Math.Min(12, (int)Math.Ceiling(radius / 2.2f)));
        }

        /// <summary>The offset of one point on a ring. Every other ring is turned by half a step.</summary>
        internal static void RingPoint(float radius, int index, int count, int ring, out float x, out float z)
        {
            if (count <= 0)
            {
                x = 0f;
                z = 0f;
                return;
            }
            // The odd rings are turned by half a step so their points fall between those of the
            // even rings.
            double angle = (index + (ring % 2 == 0 ? 0d : 0.5)) / count * Math.PI * 2d;
            x = (float)(Math.Sin(angle) * radius);
            z = (float)(Math.Cos(angle) * radius);
        }

        /// <summary>Judges a centre height and its ring heights against the water and the allowed fall.</summary>
        internal static int Judge(float centre, float[] ring, int count, float water, float rise, float margin, float spread)
        {
            if (centre - water < rise)
            {
                return LowCentre;
            }

            float lowest = centre;
            float highest = centre;
            // Reads no more than count points, and no more than the array holds.
            int points = ring == null ? 0 : Math.Min(count, ring.Length);
            for (int i = 0; i < points; i++)
            {
                float height = ring[i];
                // The first wet point ends the check, so a site that is both wet and steep reads
                // as wet.
                if (height - water < margin)
                {
                    return WetRing;
                }
                lowest = Math.Min(lowest, height);
                highest = Math.Max(highest, height);
            }

            // The centre counts towards the fall along with the rings. For example, ring heights
            // from 40 to 49 are a fall of 9, which is Steep against 8.
            if (highest - lowest > spread)
            {
                return Steep;
            }
            return Fine;
        }

        internal static bool Drowned(float ground, float water, float margin)
        {
            // A margin of 0.5 makes ground 0.4 m above the water count as drowned.
            return ground - water < margin;
        }
    }
}
