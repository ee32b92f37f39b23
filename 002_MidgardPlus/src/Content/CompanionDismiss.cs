using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Who a companion answers to, read from its ZDO: the owner's player id (MP_OwnerId) when it is
    /// stored, else the owner's name (MP_Owner); and its dismissal (MP_Dismissed).
    /// </summary>
    internal static partial class CompanionDismiss
    {
        public static bool BelongsTo(ZDO zdo, Player owner)
        {
            if (zdo == null || owner == null)
            {
                return false;
            }
            long id = zdo.GetLong("MP_OwnerId", 0L);
            if (id != 0L)
            {
                return id == owner.GetPlayerID();
            }
            string name = OwnerOf(zdo);
            return !string.IsNullOrEmpty(name) && name == owner.GetPlayerName();
        }

        public static string OwnerOf(ZDO zdo)
        {
            return zdo == null ? string.Empty : zdo.GetString("MP_Owner", string.Empty);
        }

        public static bool Recorded(ZDO zdo)
        {
            return zdo != null && (zdo.GetLong("MP_OwnerId", 0L) != 0L || !string.IsNullOrEmpty(OwnerOf(zdo)));
        }

        public static bool WasDismissed(ZDO zdo)
        {
            return zdo != null && zdo.GetBool("MP_Dismissed", false);
        }

        /// <summary>
        /// A dismissed companion puts down what it carries at its feet and goes: it is reported
        /// gone and leaves the world.
        /// </summary>
        public static void LeaveBehind(Character character, Container bag, Humanoid humanoid)
        {
            if (character == null)
            {
                return;
            }
            ZNetView view = character.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            CompanionGear.DropAll(bag, humanoid, character.transform.position);
            CompanionBarracks.ReportGone(view.GetZDO(), character, false);
            CompanionKeep.Release(view.GetZDO());
            CompanionBehaviour behaviour = character.GetComponent<CompanionBehaviour>();
            if (behaviour != null)
            {
                behaviour.Detach(character);
            }
            Plugin.Log.LogInfo(character.m_name + " was dismissed and leaves.");
            ZNetScene.instance?.Destroy(character.gameObject);
        }
    }
}
