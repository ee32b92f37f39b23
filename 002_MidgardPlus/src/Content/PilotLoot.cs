using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class PilotLoot
    {
        /// <summary>A creature of the prefab the given metres in front of the pilot's player; null when there is none.</summary>
        public static Character Dummy(string prefab, float distance)
        {
            Player me = PilotKit.Me;
            if (me == null)
            {
                return null;
            }
            GameObject made = PilotKit.Spawn(prefab, me.transform.position + me.transform.forward * distance);
            return made != null ? made.GetComponent<Character>() : null;
        }
    }
}
