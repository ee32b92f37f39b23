using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The companion creature: a copy of a humanoid from the game that carries the part's own
    /// parts - the companion's mind (CompanionBehaviour), a bag (Container) and a Tameable - in the
    /// group "MidgardPlusCompanion" and on the players' side. A horn brings one to your side, in the
    /// role the horn is named for, owned by you and following you.
    /// </summary>
    internal static partial class Companion
    {
        internal const string PrefabName = "MP_Companion";
        internal const string Group = "MidgardPlusCompanion";

        // The game's creature the companion is built from.
        private const string BaseCreature = "Dverger";

        private const int BagWidth = 4;
        private const int BagHeight = 2;

        /// <summary>The horns and the role of the companion each one calls.</summary>
        internal static readonly KeyValuePair<string, Role>[] Horns =
        {
            new KeyValuePair<string, Role>("MP_CompanionHorn", Role.Warrior),
            new KeyValuePair<string, Role>("MP_GathererHorn", Role.Gatherer),
            new KeyValuePair<string, Role>("MP_BuilderHorn", Role.Builder),
            new KeyValuePair<string, Role>("MP_GardenerHorn", Role.Gardener)
        };

        /// <summary>What blocks a body: pieces, the ground and static things.</summary>
        public static int BlockMask = LayerMask.GetMask("piece", "Default", "static_solid", "terrain");

        /// <summary>What counts as ground to stand on.</summary>
        public static int GroundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");

        private static GameObject _prefab;
        private static GameObject _holder;

        internal static GameObject Prefab
        {
            get { return _prefab; }
        }

        public static void Register()
        {
            GameObject body = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BaseCreature);
            if (body == null || body.GetComponent<Humanoid>() == null || body.GetComponent<MonsterAI>() == null)
            {
                Plugin.Log.LogWarning("Could not clone '" + BaseCreature + "'; companions will be unavailable.");
                return;
            }

            Humanoid humanoid = body.GetComponent<Humanoid>();
            humanoid.m_name = Loc.Token("compa_name");
            humanoid.m_group = Group;
            humanoid.m_faction = Character.Faction.Players;
            humanoid.m_tamed = true;

            if (body.GetComponent<Tameable>() == null)
            {
                body.AddComponent<Tameable>();
            }

            Container bag = body.GetComponent<Container>() ?? body.AddComponent<Container>();
            bag.m_name = Loc.Token("compa_bag");
            bag.m_width = BagWidth;
            bag.m_height = BagHeight;

            body.AddComponent<CompanionBehaviour>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(body, true));
            _prefab = body;

            foreach (KeyValuePair<string, Role> horn in Horns)
            {
                AddHorn(horn.Key, horn.Value);
            }
        }

        private static void AddHorn(string name, Role role)
        {
            if (_holder == null)
            {
                _holder = new GameObject("MP_CompanionItems");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }

            // Missing art: the horn is a plain item with a blank icon.
            GameObject go = new GameObject(name);
            go.transform.SetParent(_holder.transform, false);
            go.AddComponent<ZNetView>();
            go.AddComponent<Rigidbody>();
            go.AddComponent<BoxCollider>();
            ItemDrop drop = go.AddComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            shared.m_maxStackSize = 1;
            shared.m_weight = 1f;
            drop.m_itemData.m_dropPrefab = go;
            string key = "compa_horn_" + role.ToString().ToLowerInvariant();
            ItemManager.Instance.AddItem(new CustomItem(go, true, new ItemConfig
            {
                Name = Loc.Token(key),
                Description = Loc.Token(key + "_desc")
            }));
        }

        /// <summary>The role of the companion a horn calls, or false when the item is no horn.</summary>
        internal static bool IsHorn(ItemDrop.ItemData item, out Role role)
        {
            role = Role.Warrior;
            GameObject prefab = item != null ? item.m_dropPrefab : null;
            if (prefab == null)
            {
                return false;
            }
            foreach (KeyValuePair<string, Role> horn in Horns)
            {
                if (horn.Key == prefab.name)
                {
                    role = horn.Value;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Brings a companion of the role to the player's side: owned by the player, following
        /// them, with its base health stored for the food and level maths. Null while companions
        /// are off.
        /// </summary>
        internal static Character Summon(Player owner, Role role)
        {
            if (owner == null || _prefab == null)
            {
                return null;
            }
            if (Plugin.CompanionsEnabled == null || !Plugin.CompanionsEnabled.Value)
            {
                owner.Message(MessageHud.MessageType.Center, Loc.T("compa_off"));
                return null;
            }
            if (!CompanionBarracks.Room(owner))
            {
                owner.Message(MessageHud.MessageType.Center, Loc.T("barr_no_room"));
                return null;
            }

            Vector3 spot = SpotBeside(owner.transform, 0);
            GameObject go = UnityEngine.Object.Instantiate(_prefab, spot, FacingFrom(spot, owner.transform));
            Character body = go.GetComponent<Character>();
            ZNetView view = go.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                ZDO zdo = view.GetZDO();
                zdo.Set("MP_Owner", owner.GetPlayerName());
                zdo.Set("MP_OwnerId", owner.GetPlayerID());
                zdo.Set("MP_CompanionRole", (int)role);
                zdo.Set(CompanionBehaviour.StrengthKey, 1f);
                zdo.Set("MP_MaxHealth", body.GetMaxHealth());
                zdo.Set(ZDOVars.s_follow, owner.GetPlayerName());
            }
            MonsterAI ai = go.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.SetFollowTarget(owner.gameObject);
            }
            CompanionLevels.GiveKept(owner, role, body);
            Plugin.Log.LogInfo("A " + role.ToString().ToLowerInvariant() + " companion came to " + owner.GetPlayerName() + "'s side.");
            return body;
        }

        /// <summary>A spot on the ground near the point, lifted out of the terrain when it is below it.</summary>
        public static Vector3 SafeGround(Vector3 at)
        {
            if (ZoneSystem.instance == null)
            {
                return at;
            }
            float ground = ZoneSystem.instance.GetGroundHeight(at);
            return at.y < ground ? new Vector3(at.x, ground, at.z) : at;
        }

        /// <summary>
        /// A spot 2 m behind and to the side of the one it stands by; each further slot steps
        /// round, so several companions do not land on one spot.
        /// </summary>
        public static Vector3 SpotBeside(Transform transform, int slot)
        {
            if (transform == null)
            {
                return Vector3.zero;
            }
            float angle = 135f + 45f * (slot % 4) * (slot % 2 == 0 ? 1f : -1f);
            Vector3 dir = Quaternion.Euler(0f, angle, 0f) * transform.forward;
            return SafeGround(transform.position + dir.normalized * (2f + 0.5f * (slot / 4)));
        }

        /// <summary>Facing the same way as the one it was brought beside.</summary>
        public static Quaternion FacingFrom(Vector3 side, Transform transform)
        {
            if (transform == null)
            {
                return Quaternion.identity;
            }
            Vector3 forward = transform.forward;
            forward.y = 0f;
            return forward.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(forward.normalized) : Quaternion.identity;
        }
    }
}
