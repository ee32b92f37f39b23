using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The village folk talk: each villager has a role drawn from its id (VillageLore.RoleOf) and goes by it and its
    /// village's name; E asks it something, and it answers in turn with its village's history, a tale of its legend,
    /// and the way to the nearest other village the player knows of.
    /// </summary>
    internal static partial class VillageTalk
    {
        internal static Synced<bool> Enabled;

        public static bool On => Village.On && Enabled is { Value: true };

        /// <summary>How far from a village's centre its folk count as its own.</summary>
        internal const float HomeReach = 80f;

        /// <summary>The village a villager at this spot belongs to, of those the player knows of.</summary>
        private static VillageLife.Known Home(Vector3 at) => VillageLife.KnownNear(at, HomeReach);

        internal static string Title(Vector3 at, ZDOID id)
        {
            VillageLife.Known home = Home(at);
            string role = VillageLore.RoleTitle(VillageLore.RoleOf(id));
            return home == null ? role : Loc.T("vfolk_name", role, VillageLore.NameOf(home.Centre, home.Start));
        }

        /// <summary>What a villager says on the given turn: its history, then a tale, then the way on.</summary>
        internal static string Line(Vector3 at, int turn)
        {
            VillageLife.Known home = Home(at);
            Vector3 centre = home != null ? home.Centre : at;
            bool start = home != null && home.Start;
            switch (((turn % 3) + 3) % 3)
            {
                case 0:
                    return VillageLore.History(centre, start);
                case 1:
                    VillageLore.Chronicle chronicle = VillageLore.Of(centre);
                    return Loc.T("vlore_tale_" + chronicle.Tale, VillageLore.NameOf(centre, start), chronicle.LegendWho);
                default:
                    VillageLife.Known other = null;
                    float best = float.MaxValue;
                    foreach (VillageLife.Known known in VillageLife.HeardAll)
                    {
                        float d = Utils.DistanceXZ(known.Centre, centre);
                        if (known != home && d > 1f && d < best)
                        {
                            best = d;
                            other = known;
                        }
                    }

                    return other == null
                        ? Loc.T("vfolk_alone")
                        : Loc.T("vfolk_point", VillageLore.NameOf(other.Centre, other.Start), VillageLore.Direction(at, other.Centre), VillageLore.Distance(at, other.Centre));
            }
        }

        /// <summary>On every villager: its name on hover, and its answers.</summary>
        internal sealed class Folk : MonoBehaviour, Hoverable, Interactable
        {
            private int _turn;

            private ZDOID Id
            {
                get
                {
                    ZNetView view = GetComponent<ZNetView>();
                    return view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None;
                }
            }

            public string GetHoverName() => On ? Title(transform.position, Id) : "";

            public string GetHoverText() => On ? GetHoverName() + "\n" + Loc.T("vfolk_hover") : "";

            public bool Interact(Humanoid user, bool hold, bool alt)
            {
                Player player = user as Player;
                if (hold || !On || player == null || player != Player.m_localPlayer)
                {
                    return false;
                }

                player.Message(MessageHud.MessageType.Center, Line(transform.position, _turn++));
                return true;
            }

            public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
        }
    }
}
