using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Moves a creature at once, on the machine that simulates it: the body and its ZDO take the
    /// new place, and it stops where it was heading.
    /// </summary>
    internal static partial class CreatureMover
    {
        public static bool Move(Character character, Vector3 spot, Quaternion rotation)
        {
            if (character == null || character.IsDead())
            {
                return false;
            }
            ZNetView view = character.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return false;
            }
            character.transform.position = spot;
            character.transform.rotation = rotation;
            ZDO zdo = view.GetZDO();
            zdo.SetPosition(spot);
            zdo.SetRotation(rotation);
            BaseAI ai = character.GetBaseAI();
            if (ai != null)
            {
                ai.StopMoving();
            }
            return true;
        }
    }
}
