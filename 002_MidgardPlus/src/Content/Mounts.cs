/*
 * Lets players ride tamed wolves and boars with a crafted saddle, and extends the game's own lox
 * and asksvin saddles. Register builds the saddles once. Graft then gives each qualifying tame its
 * seat and Sadle, and Track puts the tame in the Live list. From then on, Tick tunes every tracked
 * mount four times a second from its saddle tier (kept in the creature's ZDO) and its ridden
 * level. Player-facing hooks (Strike, Jump, CarryBonus, BeforeSaddle, Blocked, DropSaddle,
 * Describe) look up the mount with Riding or Find. Whistle uses the last rider id stored on each
 * mount to call owned mounts back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MidgardPlus.Content
{
	/// <summary>
	/// Riding for tames: grafts a crafted saddle onto wolves and boars, tunes every mount's
	/// pace and stamina by saddle tier and ridden level, and lets the rider whistle, jump and bite.
	/// Creatures another riding mod already made rideable are left alone.
	/// </summary>
	internal static class Mounts
	{
		/// <summary>
		/// Synced config multipliers for run and swim stamina drain and for fed regen. Update reads
		/// them on every tuning pass and falls back to 1 while they are null or Mounts is off.
		/// </summary>
		internal static Synced<float> StaminaDrain;
		internal static Synced<float> FedRegen;

		/// <summary>
		/// ZDO key for the saddle tier. It shares its text with TierRpc, but one names a stored
		/// value and the other a network call, so the two do not clash.
		/// </summary>
		internal const string TierKey = "MP_MountTier";
		internal const string RideKey = "MP_MountRide";
		/// <summary>
		/// ZDO key holding the player id of whoever last rode the mount; Whistle uses it to pick
		/// which mounts answer.
		/// </summary>
		internal const string RiderKey = "MP_MountRider";
		internal const string TierRpc = "MP_MountTier";
		internal const int MaxLevel = 5;

		/// <summary>
		/// Mount settings keyed by creature prefab name, compared exactly as written. The static
		/// constructor fills it, and KindOf looks names up here before asking MountsBySize.
		/// </summary>
		internal static readonly Dictionary<string, MountKind> Kinds = new Dictionary<string, MountKind>(StringComparer.Ordinal);
		/// <summary>
		/// Maps a saddle item's shared name to its kind. Register fills it, but only for kinds
		/// whose saddle item was actually found or built.
		/// </summary>
		private static readonly Dictionary<string, MountKind> BySaddleName = new Dictionary<string, MountKind>(StringComparer.Ordinal);
		/// <summary>
		/// Every mount Track accepted. Tick drops entries whose tame, saddle, body or view is gone,
		/// so the other methods skip nulls rather than trusting the list.
		/// </summary>
		private static readonly List<Rideable> Live = new List<Rideable>();

		/// <summary>
		/// Set only at the end of Register. Enabled and most hooks stay inert until then, so no
		/// saddle is grafted before the saddle items exist.
		/// </summary>
		private static bool _registered;

		/// <summary>
		/// Time.time before which Tick skips the tuning loop; each pass pushes it 0.25 s ahead.
		/// </summary>
		private static float _next;

		/// <summary>Metres the whistle reaches.</summary>
		private const float WhistleReach = 150f;

		/// <summary>Ridden minutes that bring each level.</summary>
		private static readonly float[] LevelMinutes = { 10f, 30f, 60f, 100f, 150f };

		/// <summary>Mounts are on: the saddles, their tuning, the whistle and the riding extras.</summary>
		internal static bool Enabled
		{
			// All three conditions must hold: registered, the config entry bound, and its value
			// true. A missing config entry therefore counts as off.
			get => _registered && Plugin.MountsEnabled != null && Plugin.MountsEnabled.Value;
		}

		/// <summary>
		/// Static and never cleared, so the riding hint shows only the first time the local player
		/// takes control of any mount after the game loads.
		/// </summary>
		private static bool _hinted;

		/// <summary>Every saddle recipe MidgardPlus added, switched on and off with the toggle.</summary>
		private static readonly List<Recipe> SaddleRecipes = new List<Recipe>();

		/// <summary>
		/// Wolf and boar are Grafted and get full riding figures, a recipe and up to four tiers.
		/// Lox and asksvin keep the game's saddle and set only carrying, pulling and, for the
		/// asksvin, jumping.
		/// </summary>
		static Mounts()
		{
			// Each RequirementConfig here reads as item, amount for the first craft, extra amount
			// per upgrade level, and recoverable. So the wolf saddle needs 3 pelts to craft and 2
			// more for each tier, while fangs and silver are only needed for upgrades.
			Add(new MountKind
			{
				Creature = "Wolf", Saddle = "MP_SaddleWolf", Grafted = true, NameKey = "mounts_saddle_wolf", DescKey = "mounts_saddle_wolf_desc",
				Station = CraftingStations.Workbench, StationLevel = 2,
				Recipe = new[] { new RequirementConfig("WolfPelt", 3, 2, true), new RequirementConfig("LeatherScraps", 6, 0, true), new RequirementConfig("Iron", 2, 0, true), new RequirementConfig("WolfFang", 0, 2, true), new RequirementConfig("Silver", 0, 1, true) },
				MaxTier = 4,
				SeatBone = "Spine1",
				Scale = 0.6f, Base = -0.02f, Seat = 0.26f, Forward = -0.05f, UseRange = 5f,
				Tint = new Color(0.62f, 0.66f, 0.78f),
				Walk = 4.5f, Run = 9f, Turn = 140f, RunTurn = 170f,
				Stamina = 150f, RunDrain = 3f, SwimDrain = 8f, Regen = 1.5f, RegenHungry = 0.3f,
				Jump = 9f, JumpCost = 12f, Carry = 60f,
				Pulls = true, Hitch = new Vector3(0f, 0.8f, -0.3f), Size = 1.5f, Grown = 2.2f, Tallest = 3.5f
			});

			Add(new MountKind
			{
				Creature = "Boar", Saddle = "MP_SaddleBoar", Grafted = true, NameKey = "mounts_saddle_boar", DescKey = "mounts_saddle_boar_desc",
				Station = CraftingStations.Workbench, StationLevel = 1,
				Recipe = new[] { new RequirementConfig("LeatherScraps", 8, 3, true), new RequirementConfig("DeerHide", 2, 0, true), new RequirementConfig("Resin", 4, 0, true), new RequirementConfig("Bronze", 0, 1, true) },
				MaxTier = 4,
				SeatBone = "Spine1",
				Scale = 0.55f, Base = -0.02f, Seat = 0.26f, Forward = -0.1f, UseRange = 4f,
				Tint = new Color(0.85f, 0.62f, 0.48f),
				Walk = 4f, Run = 8.5f, Turn = 170f, RunTurn = 220f,
				Stamina = 90f, RunDrain = 2.5f, SwimDrain = 8f, Regen = 1.2f, RegenHungry = 0.25f,
				Jump = 8f, JumpCost = 12f, Carry = 40f,
				Pulls = true, Hitch = new Vector3(0f, 0.6f, -0.2f), Size = 1.8f, Grown = 2.6f, Tallest = 4f
			});

			Add(new MountKind
			{
				Creature = "Lox", Saddle = "SaddleLox", Carry = 150f, Pulls = true, Hitch = new Vector3(0f, 1.2f, -2.2f), Size = 1.1f, Grown = 1.4f, Tallest = 2f
			});
			Add(new MountKind
			{
				Creature = "Asksvin", Saddle = "SaddleAsksvin", Jump = 10f, JumpCost = 15f, Carry = 90f, Pulls = true, Hitch = new Vector3(0f, 1f, -1.8f), Size = 1.1f, Grown = 1.4f, Tallest = 2f
			});
		}

		private static void Add(MountKind kind)
		{
			// Assigning by index means a second kind for the same creature replaces the first
			// instead of throwing.
			Kinds[kind.Creature] = kind;
		}

		/// <summary>Turns the saddle recipes on or off with the toggle.</summary>
		internal static void Apply()
		{
			// Read once, so every saddle recipe gets the same state even if the config changes
			// during the loop.
			bool enabled = Enabled;

			foreach (Recipe recipe in SaddleRecipes)
			{
				if (recipe != null)
				{
					recipe.m_enabled = enabled;
				}
			}

			TamingRope.Apply();
		}

		/// <summary>Builds the MidgardPlus saddles and looks up the game's own for the other mounts.</summary>
		internal static void Register()
		{
			// Makes Register safe to call more than once, and keeps Apply from being added to
			// ConfigSync.Changed twice.
			if (_registered)
			{
				return;
			}

			// An inactive holder that lives across scene loads. The saddle looks cloned under it
			// stay hidden and their components do not run, but they remain available to Graft for
			// every later tame.
			GameObject holder = new GameObject("MP_MountLooks");
			holder.SetActive(false);
			Object.DontDestroyOnLoad(holder);

			foreach (MountKind kind in Kinds.Values)
			{
				if (kind.Grafted)
				{
					MakeSaddle(kind, holder.transform);
				}
				else
				{
					// Non-grafted kinds only look up the game's saddle prefab. If it is missing,
					// Item stays null, that kind is left out of BySaddleName, and Graft and
					// Describe skip it.
					GameObject prefab = PrefabManager.Instance.GetPrefab(kind.Saddle);
					kind.Item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
				}

				if (kind.Item?.m_itemData?.m_shared != null)
				{
					BySaddleName[kind.Item.m_itemData.m_shared.m_name] = kind;
				}
			}

			TamingRope.Register();
			LookForRidingMods();
			// Set before Apply so that Enabled can report true and the saddle recipes are switched
			// on straight away.
			_registered = true;
			Apply();
			ConfigSync.Changed += Apply;
			Plugin.Log.LogInfo("Mounts are ready: wolves and boars take a MidgardPlus saddle, lox and asksvin keep the game's own. They ride while Mounts is on.");
		}

		/// <summary>
		/// Returns early without setting kind.Item or kind.Look when the vanilla saddle, its attach
		/// child, the clone or the item registration fails. Graft later sees those nulls and leaves
		/// the creature unsaddled.
		/// </summary>
		private static void MakeSaddle(MountKind kind, Transform holder)
		{
			// Built from the game's own saddle at prefab time so the shape and the
			// attach bone are vanilla's.
			GameObject vanilla = PrefabManager.Instance.GetPrefab(kind.BaseSaddle);
			ItemDrop vanillaItem = vanilla != null ? vanilla.GetComponent<ItemDrop>() : null;
			Transform attach = vanilla != null ? vanilla.transform.Find("attach") : null;

			if (vanillaItem == null || attach == null)
			{
				Plugin.Log.LogWarning("Could not find the game's " + kind.BaseSaddle + " to shape the " + kind.Creature + " saddle from; " + kind.Creature + " mounts will be unavailable.");
				return;
			}

			// A clone of the whole vanilla saddle prefab under the new name, so the mesh and the
			// attach child come along unchanged.
			GameObject item = PrefabManager.Instance.CreateClonedPrefab(kind.Saddle, vanilla);

			if (item == null)
			{
				return;
			}

			Tint(item, kind.Tint);

			ItemDrop.ItemData.SharedData data = item.GetComponent<ItemDrop>().m_itemData.m_shared;
			// Max quality is what allows a crafted saddle to be upgraded to tiers 2 to MaxTier.
			// BeforeSaddle later clamps the worn tier to the same limit.
			data.m_maxQuality = kind.MaxTier;
			data.m_weight = 8f;

			Sprite[] icons = Picture(item);

			CustomItem custom = new CustomItem(item, false, new ItemConfig
			{
				Name = Loc.Token(kind.NameKey),
				Description = Loc.Token(kind.DescKey),
				Icons = icons,
				CraftingStation = kind.Station,
				MinStationLevel = kind.StationLevel,
				Requirements = kind.Recipe
			});

			if (!ItemManager.Instance.AddItem(custom))
			{
				Plugin.Log.LogWarning("Could not add the " + kind.Creature + " saddle.");
				return;
			}

			// Max quality is written again on the data of the item as registered, so the tier cap
			// holds on the copy the game uses.
			custom.ItemDrop.m_itemData.m_shared.m_maxQuality = kind.MaxTier;

			// Only a recipe that was actually created is kept, so Apply toggles real recipes only.
			if (custom.Recipe?.Recipe != null)
			{
				SaddleRecipes.Add(custom.Recipe.Recipe);
			}

			kind.Item = custom.ItemDrop;

			// The worn look is a copy of the saddle's attach model under the hidden holder. Graft
			// copies it again for each tame.
			GameObject look = Object.Instantiate(item.transform.Find("attach").gameObject, holder, false);
			look.name = "MP_SaddleLook_" + kind.Creature;

			// Colliders are removed from the look so the copy carries no physics shape of its own.
			// Graft adds one box collider per saddle instead.
			foreach (Collider stray in look.GetComponentsInChildren<Collider>(true))
			{
				Object.DestroyImmediate(stray);
			}

			// Zeroing the local transform leaves the look centred on its own origin. Graft then
			// places and scales each copy by the kind's Base, Forward and Scale.
			look.transform.localPosition = Vector3.zero;
			look.transform.localRotation = Quaternion.identity;
			look.transform.localScale = Vector3.one;
			kind.Look = look;
		}

		private static void Tint(GameObject item, Color tint)
		{
			// Includes inactive children (the true argument), so hidden parts are tinted too.
			foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>(true))
			{
				Material[] materials = renderer.sharedMaterials;

				for (int i = 0; i < materials.Length; i++)
				{
					if (materials[i] == null)
					{
						continue;
					}

					// Each material is copied before tinting, so the vanilla saddle's shared
					// materials keep their colour. The loop writes the copies back into the array.
					Material material = new Material(materials[i])
					{
						name = materials[i].name + "_MP"
					};

					if (material.HasProperty("_Color"))
					{
						// The tint multiplies channel by channel. A white base tinted with the
						// wolf's colour becomes (0.62, 0.66, 0.78), and a darker base darkens in
						// the same proportions.
						material.color = material.color * tint;
					}

					materials[i] = material;
				}

				// sharedMaterials returns a copy of the array, so the edited array has to be
				// assigned back for the change to stick.
				renderer.sharedMaterials = materials;
			}
		}

		/// <summary>
		/// An isometric icon rendered from an item's meshes, leaving out the lower LOD levels.
		/// Null when headless, when there is nothing to draw or when drawing fails: the item
		/// then keeps the game's icon.
		/// </summary>
		internal static Sprite[] Picture(GameObject item)
		{
			// With no graphics there is nothing to render into, so the caller gets null and the
			// item keeps its current icon.
			if (item == null || GUIManager.IsHeadless())
			{
				return null;
			}

			GameObject stage = null;

			try
			{
				stage = new GameObject("MP_IconStage_" + item.name);

				// Collects the renderers of every LOD level above 0, so only the most detailed
				// mesh ends up in the picture and overlapping low-detail copies are not drawn on
				// top.
				HashSet<Renderer> perLod = new HashSet<Renderer>();

				foreach (LODGroup group in item.GetComponentsInChildren<LODGroup>(true))
				{
					LOD[] lods = group.GetLODs();

					for (int lod = 1; lod < lods.Length; lod++)
					{
						foreach (Renderer renderer in lods[lod].renderers)
						{
							if (renderer != null)
							{
								perLod.Add(renderer);
							}
						}
					}
				}

				int meshes = 0;

				// Skinned meshes are not gathered, since only MeshRenderer with a MeshFilter is
				// copied onto the stage.
				foreach (MeshRenderer renderer in item.GetComponentsInChildren<MeshRenderer>(true))
				{
					MeshFilter filter = renderer.GetComponent<MeshFilter>();

					if (perLod.Contains(renderer) || filter == null || filter.sharedMesh == null)
					{
						continue;
					}

					GameObject part = new GameObject("part");
					part.transform.SetParent(stage.transform, false);

					// Each part placed relative to the item's root.
					Matrix4x4 world = item.transform.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
					// Column 3 of the matrix is its translation; rotation and lossyScale are
					// pulled out of the same matrix.
					part.transform.localPosition = world.GetColumn(3);
					part.transform.localRotation = world.rotation;
					part.transform.localScale = world.lossyScale;
					part.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
					part.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
					meshes++;
				}

				// An item with no usable mesh gets no picture rather than an empty one.
				if (meshes == 0)
				{
					return null;
				}

				Sprite picture = RenderManager.Instance.Render(new RenderManager.RenderRequest(stage)
				{
					Rotation = RenderManager.IsometricRotation,
					Width = 128,
					Height = 128
				});

				// Jotunn expects an array of icons, so a single render is wrapped; a null render
				// becomes null so the item keeps its icon.
				return picture != null ? new[] { picture } : null;
			}
			catch (Exception error)
			{
				Plugin.Log.LogDebug("Could not draw an icon for " + item.name + ", it keeps the game's: " + error.Message);
				return null;
			}
			finally
			{
				// The finally block clears the temporary stage on every exit: after rendering, on
				// the zero-mesh early return, and after an exception.
				if (stage != null)
				{
					Object.DestroyImmediate(stage);
				}
			}
		}

		private static void LookForRidingMods()
		{
			const RegexOptions Rules = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
			// Matched against the plugin GUID and name together, ignoring case. Any match is only
			// logged; which creatures are actually left alone is decided per tame in Graft and
			// Track.
			Regex riding = new Regex("odinhorse|mountup|rideable|beastsofburden|horse", Rules);
			Regex beasts = new Regex("beastsofburden", Rules);

			foreach (BepInEx.PluginInfo found in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
			{
				// Entries without metadata are skipped, and so is this plugin's own GUID, so it
				// never detects itself.
				if (found?.Metadata == null || found.Metadata.GUID == "midgardplus")
				{
					continue;
				}

				string text = found.Metadata.GUID + " " + found.Metadata.Name;

				if (!riding.IsMatch(text))
				{
					continue;
				}

				string name = found.Metadata.Name + " " + found.Metadata.Version;
				Plugin.Log.LogInfo("Riding mod found: " + name + ". MidgardPlus steps aside for every creature it has already made rideable, and saddles only the ones nobody else did.");

				// Only the beastsofburden match sets CartMod; the other riding mods just get the
				// log line.
				if (beasts.IsMatch(text))
				{
					CartMod = name;
					Plugin.Log.LogInfo(name + " hitches carts to tames, so the cart hitch key only hitches carts to you, not to your mount.");
				}
			}
		}

		/// <summary>Name and version of the installed mod that hitches carts to tames, if any.</summary>
		internal static string CartMod;

		/// <summary>Creature prefab names another riding mod already made rideable: left as they are, logged once per session.</summary>
		private static readonly HashSet<string> SteppedAside = new HashSet<string>(StringComparer.Ordinal);

		/// <summary>
		/// A delegate to the saddle's UseStamina with a float parameter, built once through
		/// SafeAccess. Callers invoke it with ?., so a null delegate means stamina is simply not
		/// spent.
		/// </summary>
		private static readonly Action<Sadle, float> UseStamina = SafeAccess.Call<Action<Sadle, float>>(typeof(Sadle), "UseStamina", new[] { typeof(float) });

		/// <summary>Stamina a bite from the saddle costs.</summary>
		private const float StrikeCost = 6f;

		/// <summary>Makes the ridden creature bite in the rider's look direction, paid for in the saddle's stamina.</summary>
		internal static bool Strike(Player player, bool pressed)
		{
			// Returns false whenever this code has nothing to do with the input: Mounts off, not
			// riding, or riding a game-saddled kind. On a grafted mount it always returns true,
			// even when no bite follows.
			if (!Enabled)
			{
				return false;
			}

			Rideable rideable = Riding(player);

			if (rideable == null || !rideable.Kind.Grafted)
			{
				return false;
			}

			// Only the owner of the creature's view can start its attack. A dead, swimming or
			// already attacking beast, or a released key, ends here with the input still claimed.
			if (!pressed || !rideable.View.IsOwner() || rideable.Body is not Humanoid beast || beast.IsDead() || beast.InAttack() || beast.IsSwimming())
			{
				return true;
			}

			ItemDrop.ItemData fangs = Fangs(beast);

			if (fangs == null)
			{
				return true;
			}

			// Refused before the attack starts, with the stamina bar flashing, so a bite is never
			// begun that cannot be paid for.
			if (rideable.Saddle.GetStamina() < StrikeCost)
			{
				Hud.instance?.StaminaBarEmptyFlash();
				return true;
			}

			Vector3 look = player.GetLookDir();
			// Flattening the look direction keeps the beast from pitching up or down. A nearly
			// vertical look (horizontal squared length of 0.01 or less) leaves its facing
			// unchanged.
			look.y = 0f;

			if (look.sqrMagnitude > 0.01f)
			{
				beast.SetLookDir(look.normalized);
			}

			// Stamina is charged and the weapon's last-attack time stamped only when the attack
			// actually started.
			if (beast.StartAttack(null, false))
			{
				fangs.m_lastAttackTime = Time.time;
				UseStamina?.Invoke(rideable.Saddle, StrikeCost);
			}

			return true;
		}

		private static ItemDrop.ItemData Fangs(Humanoid beast)
		{
			// Keeps the weapon already in hand when it counts as a bite.
			if (Biting(beast.GetCurrentWeapon()))
			{
				return beast.GetCurrentWeapon();
			}

			Inventory inventory = beast.GetInventory();

			if (inventory == null)
			{
				return null;
			}

			foreach (ItemDrop.ItemData item in inventory.GetAllItems())
			{
				if (Biting(item))
				{
					// Otherwise the first biting item in the inventory is equipped. It is returned
					// only if the equip took, so a refused equip yields null and no attack.
					beast.EquipItem(item, false);
					return beast.GetCurrentWeapon() == item ? item : null;
				}
			}

			return null;
		}

		private static bool Biting(ItemDrop.ItemData item)
		{
			// A bite is any weapon with a primary attack whose AI target type is Enemy.
			return item?.m_shared is ItemDrop.ItemData.SharedData data
				&& item.IsWeapon()
				&& item.HavePrimaryAttack()
				&& data.m_aiTargetType == ItemDrop.ItemData.AiTarget.Enemy;
		}

		/// <summary>Extra carrying capacity while riding a mount that carries.</summary>
		internal static float CarryBonus(Player player)
		{
			if (!Enabled)
			{
				return 0f;
			}

			Rideable rideable = Riding(player);

			if (rideable == null || rideable.Kind.Carry <= 0f)
			{
				return 0f;
			}

			// The kind's carry figure is scaled by the rider's Packhorse skill and the tame's own
			// carry factor. For example, a wolf's 60 with a skill factor of 0.5 and a tame factor
			// of 1 adds 90.
			return rideable.Kind.Carry * (1f + MidgardSkills.Factor(MidgardSkills.Packhorse)) * TameSkills.CarryFactor(rideable.Body);
		}

		/// <summary>
		/// Runs before a saddle is put on a tame: refuses it while the feature is off, and
		/// tells the owner the tier of the saddle being put on.
		/// </summary>
		internal static bool BeforeSaddle(Tameable tame, Humanoid user, ItemDrop.ItemData item)
		{
			// Returning false lets the game's saddling go ahead; returning true refuses it after
			// telling the user why. Anything not applicable, such as the wrong item, an untamed or
			// untracked creature, or a missing saddle item, falls through as false.
			if (!_registered || tame == null || item?.m_shared == null || tame.m_saddleItem == null)
			{
				return false;
			}

			if (item.m_shared.m_name != tame.m_saddleItem.m_itemData.m_shared.m_name || !tame.IsTamed())
			{
				return false;
			}

			Rideable rideable = Find(tame);

			if (rideable == null)
			{
				return false;
			}

			// Only grafted saddles are refused while Mounts is off, so lox and asksvin can still
			// be saddled as in the base game.
			if (!Enabled && rideable.Kind.Grafted)
			{
				user?.Message(MessageHud.MessageType.Center, Loc.T("mounts_off"));
				return true;
			}

			if (rideable.Kind.Sized && !MountsBySize.On)
			{
				user?.Message(MessageHud.MessageType.Center, Loc.T("mounts_size_off"));
				return true;
			}

			// The tier is sent only when the tame has no saddle yet, so retrying with another
			// saddle does not change the stored tier. Quality is clamped to 1..MaxTier, and a kind
			// with MaxTier 0 or 1 always records tier 1.
			if (!rideable.View.GetZDO().GetBool(ZDOVars.s_haveSaddleHash))
			{
				rideable.View.InvokeRPC(TierRpc, Mathf.Clamp(item.m_quality, 1, Mathf.Max(1, rideable.Kind.MaxTier)));
			}

			return false;
		}

		/// <summary>Which animal a component belongs to, by its prefab name, on the creatures MidgardPlus rigs and on whatever the size mods breed.</summary>
		internal static MountKind KindOf(Component component)
		{
			if (component == null)
			{
				return null;
			}

			string name = Utils.GetPrefabName(component.gameObject);
			// The fixed kinds win over MountsBySize, which is asked only for names not in Kinds.
			return Kinds.TryGetValue(name, out MountKind kind) ? kind : MountsBySize.KindOf(name);
		}

		/// <summary>Gives a tame that has no saddle of its own a MidgardPlus one: the look, the seat and the Sadle component.</summary>
		internal static void Graft(Tameable tame)
		{
			if (!_registered || tame == null)
			{
				return;
			}

			// Whether the tame already wears a saddle is read from its synced ZDO flag, because
			// the Sadle component does not exist yet at this point.
			ZNetView view = tame.GetComponent<ZNetView>();
			ZDO zdo = view != null ? view.GetZDO() : null;
			bool saddled = zdo != null && zdo.GetBool(ZDOVars.s_haveSaddleHash);
			MountKind kind = KindOf(tame);

			// Unknown and sized kinds go through MountsBySize.Offer, which may return another kind
			// or null depending on the tame and its saddled state.
			if (kind == null || kind.Sized)
			{
				kind = MountsBySize.Offer(tame, saddled);
			}

			if (kind == null || !kind.Grafted)
			{
				return;
			}

			string creature = kind.Creature;

			// A saddle that is already set, whether from the prefab or from another mod, is never
			// replaced. SteppedAside makes the log line appear once per creature name.
			if (tame.m_saddle != null)
			{
				// Another mod already made this creature rideable: leave it, and say so once.
				if (SteppedAside.Add(creature))
				{
					Plugin.Log.LogInfo(creature + " already has a saddle from another mod, so MidgardPlus leaves its riding alone.");
				}

				return;
			}

			// Both are set by MakeSaddle; if it failed for this kind, the creature stays
			// unrideable.
			if (kind.Item == null || kind.Look == null)
			{
				return;
			}

			// An already saddled tame is rigged even while Mounts is off, so the saddle it wears
			// stays visible. An unsaddled one gets nothing until Mounts is on.
			if (!Enabled && !saddled)
			{
				return;
			}

			Transform root = tame.transform;
			// Seat, box and look below are all placed relative to this anchor, offset by the
			// kind's Base, Seat and Forward figures.
			Vector3 anchor = Anchor(root, kind);

			GameObject fit = new GameObject("MP_Saddle")
			{
				layer = tame.gameObject.layer
			};

			// Built inactive, so the components added below do not wake up before all their fields
			// are filled in.
			fit.SetActive(false);
			fit.transform.SetParent(root, false);
			fit.transform.localPosition = Vector3.zero;
			fit.transform.localRotation = Quaternion.identity;

			GameObject paint = Object.Instantiate(kind.Look, fit.transform, false);
			paint.name = "look";
			paint.SetActive(true);
			paint.transform.localScale = Vector3.one * kind.Scale;
			// For example, the wolf with Scale 0.6 places the look at anchor height − 0.02 and
			// anchor depth − 0.05 + 0.054.
			paint.transform.localPosition = new Vector3(0f, anchor.y + kind.Base, anchor.z + kind.Forward + 0.09f * kind.Scale);

			// A single box stands in for the look's removed colliders. It is sized from the kind's
			// Scale; for the wolf that is about 0.52 × 0.38 × 0.76.
			BoxCollider carry = fit.AddComponent<BoxCollider>();
			carry.center = new Vector3(0f, anchor.y + kind.Base + 0.32f * kind.Scale, anchor.z + kind.Forward);
			carry.size = new Vector3(0.86f, 0.64f, 1.26f) * kind.Scale;

			GameObject point = new GameObject("attachpoint");
			point.transform.SetParent(fit.transform, false);
			point.transform.localPosition = new Vector3(0f, anchor.y + kind.Seat, anchor.z + kind.Forward);
			point.transform.localRotation = Quaternion.identity;

			// The saddle's stamina figures set here are only starting values: Track records them
			// as the base, and Update rewrites them on every pass.
			Sadle sadle = fit.AddComponent<Sadle>();
			sadle.m_hoverText = kind.Item.m_itemData.m_shared.m_name;
			sadle.m_maxUseRange = kind.UseRange;
			sadle.m_attachPoint = point.transform;
			sadle.m_detachOffset = new Vector3(0f, 0.5f, 0f);
			sadle.m_attachAnimation = kind.Animation;
			sadle.m_maxStamina = kind.Stamina;
			sadle.m_runStaminaDrain = kind.RunDrain;
			sadle.m_swimStaminaDrain = kind.SwimDrain;
			sadle.m_staminaRegen = kind.Regen;
			sadle.m_staminaRegenHungry = kind.RegenHungry;
			sadle.m_mountIcon = kind.Item.m_itemData.GetIcon();

			// The drowning effects are borrowed from the lox's saddle.
			Sadle lox = VanillaSadle();

			if (lox != null)
			{
				sadle.m_drownEffects = lox.m_drownEffects;
			}

			// Filling in m_saddle and m_saddleItem is what lets the game treat the tame as
			// rideable and accept this saddle item.
			tame.m_saddle = sadle;
			tame.m_saddleItem = kind.Item;
		}

		private static Sadle VanillaSadle()
		{
			// Looked up again on each call until found, because ZNetScene may not exist on the
			// first calls.
			if (_vanillaSadle == null && ZNetScene.instance != null)
			{
				GameObject lox = ZNetScene.instance.GetPrefab("Lox");
				Tameable tame = lox != null ? lox.GetComponent<Tameable>() : null;
				_vanillaSadle = tame != null ? tame.m_saddle : null;
			}

			return _vanillaSadle;
		}

		private static Sadle _vanillaSadle;

		/// <summary>
		/// Local position of the point the saddle sits on: the seat bone when there is
		/// one, otherwise just behind the body. Sizing mods scale the whole thing after
		/// Awake, so this measures the raw prefab.
		/// </summary>
		private static Vector3 Anchor(Transform root, MountKind kind)
		{
			// Sized kinds take their fixed Top and Middle figures instead of measuring bones.
			if (kind.Sized)
			{
				return new Vector3(0f, kind.Top, kind.Middle);
			}

			Transform bone = Find(root, kind.SeatBone);

			if (bone == null)
			{
				// Without a seat bone, the anchor sits at 35% of the capsule height above its
				// centre. A capsule centred at 0.8 with height 1.6 gives 1.36, and with no capsule
				// the anchor is 1 metre up.
				CapsuleCollider capsule = root.GetComponent<CapsuleCollider>();
				float top = capsule != null ? capsule.center.y + capsule.height * 0.35f : 1f;
				return new Vector3(0f, top, 0f);
			}

			// The bone position is converted to root space, and x is dropped so the saddle stays
			// centred on the spine.
			Vector3 local = root.InverseTransformPoint(bone.position);
			return new Vector3(0f, local.y, local.z);
		}

		/// <summary>
		/// Searches depth first and returns the first match. A bone name used twice in the rig
		/// resolves to the copy found first in the hierarchy.
		/// </summary>
		private static Transform Find(Transform parent, string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				return null;
			}

			foreach (Transform child in parent)
			{
				if (child.name == name)
				{
					return child;
				}

				Transform nested = Find(child, name);

				if (nested != null)
				{
					return nested;
				}
			}

			return null;
		}

		/// <summary>Called for each tame once Tameable.Awake has filled in the saddle.</summary>
		internal static void Track(Tameable tame)
		{
			// Only tames that already have a saddle, grafted here or native, are tracked.
			if (!_registered || tame == null || tame.m_saddle == null)
			{
				return;
			}

			MountKind kind = KindOf(tame);
			ZNetView view = tame.GetComponent<ZNetView>();

			if (kind == null || view == null || !view.IsValid())
			{
				return;
			}

			// A sized creature whose saddle is not the grafted one rides on another mod's rig.
			if (kind.Sized && tame.m_saddle.gameObject.name != "MP_Saddle")
			{
				return;
			}

			// A non-grafted kind whose saddle item differs from the game's saddle belongs to
			// another mod's rig and is not tuned here.
			if (!kind.Grafted && kind.Item != null && tame.m_saddleItem != null && tame.m_saddleItem.m_itemData.m_shared.m_name != kind.Item.m_itemData.m_shared.m_name)
			{
				if (SteppedAside.Add(kind.Creature))
				{
					Plugin.Log.LogInfo(kind.Creature + " rides on another mod's saddle, so MidgardPlus leaves its riding alone.");
				}

				return;
			}

			// Registered per view, so each mount's owner writes that mount's own tier when
			// BeforeSaddle sends it.
			view.Register<int>(TierRpc, delegate(long sender, int tier) { RPC_Tier(view, tier); });
			Character body = tame.GetComponent<Character>();

			Rideable rideable = new Rideable
			{
				Tame = tame,
				Saddle = tame.m_saddle,
				Body = body,
				View = view,
				Kind = kind,
				BaseStamina = kind.Stamina > 0f ? kind.Stamina : tame.m_saddle.m_maxStamina,
				BaseRunDrain = tame.m_saddle.m_runStaminaDrain,
				BaseSwimDrain = tame.m_saddle.m_swimStaminaDrain,
				BaseRegen = tame.m_saddle.m_staminaRegen,
				Id = tame.gameObject.GetInstanceID()
			};

			Live.Add(rideable);
			MountSize.Fresh();
		}

		/// <summary>The owner records the tier of the saddle it was given.</summary>
		private static void RPC_Tier(ZNetView view, int tier)
		{
			// Only the owner writes the tier, and never below 1.
			if (view != null && view.IsValid() && view.IsOwner())
			{
				view.GetZDO().Set(TierKey, Mathf.Max(1, tier));
			}
		}

		/// <summary>The tracked mount a given saddle belongs to.</summary>
		internal static Rideable Find(Sadle sadle)
		{
			if (sadle == null)
			{
				return null;
			}

			// A linear scan of Live; the list holds only tracked tames, so it stays short.
			foreach (Rideable rideable in Live)
			{
				if (rideable != null && rideable.Saddle == sadle)
				{
					return rideable;
				}
			}

			return null;
		}

		/// <summary>The tracked mount for a tame, grafted or not.</summary>
		internal static Rideable Find(Tameable tame)
		{
			if (tame == null)
			{
				return null;
			}

			foreach (Rideable rideable in Live)
			{
				if (rideable != null && rideable.Tame == tame)
				{
					return rideable;
				}
			}

			return null;
		}

		/// <summary>The mount the player is sitting on; null for a chair, a seat or nothing at all.</summary>
		internal static Rideable Riding(Player player)
		{
			if (player == null)
			{
				return null;
			}

			// The cast with as turns any controller that is not a saddle, such as a chair or ship
			// seat, into null, and Find(null) returns null.
			return Find(player.GetDoodadController() as Sadle);
		}

		/// <summary>Whether a tame wears a saddle and is a tracked mount while Mounts is on.</summary>
		internal static bool Saddled(Tameable tame)
		{
			if (!Enabled || tame == null || tame.m_saddle == null)
			{
				return false;
			}

			ZNetView view = tame.GetComponent<ZNetView>();

			// True only when the tame is tracked and its synced saddle flag is set.
			return view != null && view.IsValid() && view.GetZDO().GetBool(ZDOVars.s_haveSaddleHash) && Find(tame) != null;
		}

		/// <summary>The tier of the saddle the tame wears.</summary>
		internal static int Tier(Rideable rideable)
		{
			if (rideable?.View == null || !rideable.View.IsValid())
			{
				return 1;
			}

			// A missing key reads as 1. A stored tier above the kind's MaxTier is clamped down, so
			// a kind with MaxTier 1 or 0 always reports 1.
			return Mathf.Clamp(rideable.View.GetZDO().GetInt(TierKey, 1), 1, Mathf.Max(1, rideable.Kind.MaxTier));
		}

		/// <summary>Ridden seconds carried between sessions.</summary>
		internal static float Ridden(Rideable rideable)
		{
			if (rideable?.View == null || !rideable.View.IsValid())
			{
				return 0f;
			}

			// Stored in the mount's ZDO, so ridden time stays with the creature across sessions
			// and whoever owns it.
			return rideable.View.GetZDO().GetFloat(RideKey, 0f);
		}

		/// <summary>Level from ridden seconds, up to <see cref="MaxLevel"/>.</summary>
		internal static int Level(float seconds)
		{
			int level = 0;

			// Thresholds rise, so the last one passed wins. 1900 s is 31.7 minutes, which passes
			// 10 and 30, giving level 2.
			for (int i = 0; i < LevelMinutes.Length; i++)
			{
				if (seconds >= LevelMinutes[i] * 60f)
				{
					level = i + 1;
				}
			}

			return Mathf.Min(level, MaxLevel);
		}

		/// <summary>Speed multiplier the sadle gives the creature: each tier and each ridden level adds a little.</summary>
		internal static float SpeedFactor(Rideable rideable)
		{
			// Tier adds 6% per step above 1 and level adds 3% per level, multiplied together. Tier
			// 3 at level 2 gives 1.12 × 1.06 = 1.1872.
			return (1f + 0.06f * (Tier(rideable) - 1)) * (1f + 0.03f * Level(Ridden(rideable)));
		}

		/// <summary>Stamina multiplier: higher tiers and ridden levels hold more.</summary>
		internal static float StaminaFactor(Rideable rideable)
		{
			// Tier adds 20% per step and level adds 8% per level. Tier 3 at level 2 gives 1.4 ×
			// 1.16 = 1.624, so the wolf's 150 becomes about 243.6.
			return (1f + 0.2f * (Tier(rideable) - 1)) * (1f + 0.08f * Level(Ridden(rideable)));
		}

		/// <summary>Tunes the riding creatures a few times a second and listens for the whistle.</summary>
		internal static void Tick()
		{
			if (!_registered)
			{
				return;
			}

			Player player = Player.m_localPlayer;

			if (player == null)
			{
				return;
			}

			// The whistle is checked every frame so a key press is not missed between tuning
			// passes.
			if (Enabled)
			{
				Whistle(player);
			}

			// MountSize.Settle also runs every frame, before the 0.25 s gate.
			MountSize.Settle(Live);

			if (Time.time < _next)
			{
				return;
			}

			// Update receives this fixed step as dt, so ridden time grows by 0.25 s per pass no
			// matter how late the pass runs.
			float step = 0.25f;
			_next = Time.time + step;

			// Walked backwards so that RemoveAt does not skip the entry after a removed one.
			for (int i = Live.Count - 1; i >= 0; i--)
			{
				Rideable rideable = Live[i];

				if (rideable == null || rideable.Tame == null || rideable.Saddle == null || rideable.Body == null || rideable.View == null || !rideable.View.IsValid())
				{
					// MountSize is told first, so it can let go of anything it holds for this
					// mount.
					MountSize.Forget(rideable);
					Live.RemoveAt(i);
					continue;
				}

				Update(rideable, player, step);
			}
		}

		private static void Update(Rideable rideable, Player player, float dt)
		{
			bool on = Enabled;
			MountSize.Fit(rideable);
			// Stamina and drain are rewritten from the base figures on every pass, so switching
			// Mounts off restores the saddle's own values on the next pass.
			rideable.Saddle.m_maxStamina = on ? rideable.BaseStamina * StaminaFactor(rideable) : rideable.BaseStamina;
			// "Mount stamina drain multiplier" and "Fed mount stamina regen multiplier" scale the saddle's own.
			float drain = on && StaminaDrain != null ? StaminaDrain.Value : 1f;
			rideable.Saddle.m_runStaminaDrain = rideable.BaseRunDrain * drain;
			rideable.Saddle.m_swimStaminaDrain = rideable.BaseSwimDrain * drain;
			rideable.Saddle.m_staminaRegen = rideable.BaseRegen * (on && FedRegen != null ? FedRegen.Value : 1f);

			// Speed is tuned and ridden time counted only for the mount the local player sits on,
			// and only when this client owns its view.
			bool mine = on && player.GetDoodadController() as Sadle == rideable.Saddle && rideable.View.IsOwner();

			if (!mine)
			{
				// Every other mount has its pace put back. Restore does nothing if the mount was
				// never tuned.
				Restore(rideable);
				rideable.Mine = false;
				return;
			}

			// Mine flips to true on the first pass of a ride, which is when the hint and the rider
			// id get written.
			if (!rideable.Mine)
			{
				rideable.Mine = true;
				Hint(player, rideable);
			}

			Tune(rideable);

			ZDO zdo = rideable.View.GetZDO();
			long riderId = player.GetPlayerID();

			// The rider id is written only when it changes, so the ZDO is not dirtied four times a
			// second.
			if (zdo.GetLong(RiderKey, 0L) != riderId)
			{
				zdo.Set(RiderKey, riderId);
			}

			// Counts only while moving: a mount left standing doesn't level.
			if (rideable.Body.GetVelocity().magnitude > 1f)
			{
				float before = zdo.GetFloat(RideKey, 0f);
				float after = before + dt;
				zdo.Set(RideKey, after);

				int was = Level(before);
				int now = Level(after);

				// Fires once per threshold crossed, since one 0.25 s step can cross at most one
				// level.
				if (now > was)
				{
					bool grown = MountSize.Fit(rideable);
					player.Message(MessageHud.MessageType.Center, Loc.T(grown ? "mounts_level_up_grown" : "mounts_level_up", rideable.Body.GetHoverName(), now));
					MountSize.Cheer(rideable);
				}

				if (MidgardSkills.Active && MidgardSkills.Packhorse != Skills.SkillType.None)
				{
					Inventory inventory = player.GetInventory();
					float maxCarry = player.GetMaxCarryWeight();

					// Packhorse rises only while the rider carries at least half their maximum
					// weight. With a limit of 300, that is 150 or more.
					if (inventory != null && maxCarry > 0f && inventory.GetTotalWeight() >= maxCarry * 0.5f)
					{
						player.RaiseSkill(MidgardSkills.Packhorse, 0.15f);
					}
				}
			}
		}

		private static void Hint(Player player, Rideable rideable)
		{
			if (_hinted)
			{
				return;
			}

			_hinted = true;
			string use = Localization.instance.Localize("$KEY_Use");
			string jump = Localization.instance.Localize("$KEY_Jump");

			// A fighting-on-mount hint comes first. After that, grafted jumpers get the strike
			// hint, other jumpers the jump hint, and the rest the plain one.
			string hint = MountsFight.On(player)
				? Loc.T("mounts_hint_fight", use)
				: rideable.Kind.Grafted && rideable.Kind.Jump > 0f
					? Loc.T("mounts_hint_strike", jump, use, Localization.instance.Localize("$KEY_Attack"))
					: rideable.Kind.Jump > 0f ? Loc.T("mounts_hint_jump", jump, use) : Loc.T("mounts_hint", use);

			player.Message(MessageHud.MessageType.TopLeft, hint);
		}

		/// <summary>Remembers the creature's own pace once, then keeps it multiplied for as long as it is ridden.</summary>
		private static void Tune(Rideable rideable)
		{
			Character character = rideable.Body;

			// The creature's own pace is captured only while untuned. Restore clears Tuned, so the
			// next ride captures it again.
			if (!rideable.Tuned)
			{
				rideable.Speed = character.m_speed;
				rideable.RunSpeed = character.m_runSpeed;
				rideable.TurnSpeed = character.m_turnSpeed;
				rideable.RunTurnSpeed = character.m_runTurnSpeed;
				rideable.JumpForce = character.m_jumpForce;
				rideable.JumpForward = character.m_jumpForceForward;
				rideable.Tuned = true;
			}

			MountKind kind = rideable.Kind;
			// For example, a wolf at tier 2 and level 0 has a factor of 1.06, so its run speed
			// becomes 9 × 1.06 = 9.54.
			float factor = SpeedFactor(rideable);

			// A kind without a figure of its own keeps the creature's own of the same kind
			// while the tiers still make a difference on top of it.
			character.m_speed = (kind.Walk > 0f ? kind.Walk : rideable.Speed) * factor;
			character.m_runSpeed = (kind.Run > 0f ? kind.Run : rideable.RunSpeed) * factor;
			// Turn rates take the kind's figure without the tier factor; only walk and run speed
			// scale.
			character.m_turnSpeed = kind.Turn > 0f ? kind.Turn : rideable.TurnSpeed;
			character.m_runTurnSpeed = kind.RunTurn > 0f ? kind.RunTurn : rideable.RunTurnSpeed;

			// Kinds without their own jump figure keep the creature's jump, which Restore would
			// put back anyway.
			if (kind.Jump > 0f)
			{
				character.m_jumpForce = kind.Jump;
				character.m_jumpForceForward = 2f;
			}
		}

		private static void Restore(Rideable rideable)
		{
			if (!rideable.Tuned)
			{
				return;
			}

			Character character = rideable.Body;
			character.m_speed = rideable.Speed;
			character.m_runSpeed = rideable.RunSpeed;
			character.m_turnSpeed = rideable.TurnSpeed;
			character.m_runTurnSpeed = rideable.RunTurnSpeed;
			character.m_jumpForce = rideable.JumpForce;
			character.m_jumpForceForward = rideable.JumpForward;
			rideable.Tuned = false;
		}

		/// <summary>A jump that actually leaves the ground, paid for in stamina.</summary>
		internal static bool Jump(Player player)
		{
			// As with Strike, false leaves the input to other code, and true claims it even when
			// no jump happens.
			if (!Enabled)
			{
				return false;
			}

			Rideable rideable = Riding(player);

			if (rideable == null || rideable.Kind.Jump <= 0f)
			{
				return false;
			}

			// Only the view owner can move the creature, and only from the ground and out of
			// water.
			if (!rideable.View.IsOwner() || !rideable.Body.IsOnGround() || rideable.Body.IsSwimming())
			{
				return true;
			}

			if (rideable.Saddle.GetStamina() < rideable.Kind.JumpCost)
			{
				Hud.instance?.StaminaBarEmptyFlash();
				return true;
			}

			// Tune runs first, so the kind's jump force is in place even if the tuning pass has
			// not yet reached this mount.
			Tune(rideable);
			UseStamina?.Invoke(rideable.Saddle, rideable.Kind.JumpCost);
			rideable.Body.Jump(true);
			return true;
		}

		/// <summary>
		/// Drops the saddle at the tier the tame wore it and clears the tier. Returns false
		/// for a tier of one, leaving the game's own drop.
		/// </summary>
		internal static bool DropSaddle(Tameable tame, Vector3 flyDirection)
		{
			// Returning false leaves the game's own saddle drop to run; returning true means the
			// tiered saddle was dropped here instead.
			Rideable rideable = Find(tame);

			if (rideable == null || tame.m_saddleItem == null)
			{
				return false;
			}

			// The tier is read before it is reset, so the dropped item keeps the tier the tame
			// wore.
			int tier = Tier(rideable);

			// Only the owner clears the tier, so the next saddle starts from 1 until BeforeSaddle
			// records its own tier.
			if (rideable.View.IsOwner())
			{
				rideable.View.GetZDO().Set(TierKey, 1);
			}

			if (tier <= 1)
			{
				return false;
			}

			GameObject item = Object.Instantiate(tame.m_saddleItem.gameObject, tame.transform.TransformPoint(tame.m_dropSaddleOffset), Quaternion.identity);
			ItemDrop drop = item.GetComponent<ItemDrop>();
			ZNetView view = item.GetComponent<ZNetView>();

			if (drop != null)
			{
				// Quality is set on the item data and then saved to its ZDO, so the tier survives
				// network sync and reloading.
				drop.m_itemData.m_quality = tier;

				if (view != null && view.IsValid())
				{
					ItemDrop.SaveToZDO(drop.m_itemData, view.GetZDO());
				}
			}

			Rigidbody body = item.GetComponent<Rigidbody>();

			if (body != null)
			{
				Vector3 direction = Vector3.up;

				// The flight is up plus the flattened push direction. A flyDirection of (3, 2, 0)
				// becomes (1, 0, 0), giving (1, 1, 0), which is then scaled by m_dropItemVel.
				if (flyDirection.magnitude > 0.1f)
				{
					flyDirection.y = 0f;
					flyDirection.Normalize();
					direction += flyDirection;
				}

				body.AddForce(direction * tame.m_dropItemVel, ForceMode.VelocityChange);
			}

			return true;
		}

		/// <summary>Refuses mounting a grafted saddle while Mounts, or the sized mounts, are off.</summary>
		internal static bool Blocked(Sadle sadle, Humanoid user, bool alt)
		{
			// The alternate use is never blocked here, and neither are saddles that are not
			// tracked or not grafted.
			if (alt)
			{
				return false;
			}

			Rideable rideable = Find(sadle);

			if (rideable == null || !rideable.Kind.Grafted)
			{
				return false;
			}

			if (Enabled)
			{
				// With Mounts on, only sized mounts are refused, and only while sized mounts are
				// switched off.
				if (!rideable.Kind.Sized || MountsBySize.On)
				{
					return false;
				}
			}

			user?.Message(MessageHud.MessageType.Center, Loc.T(Enabled ? "mounts_size_off" : "mounts_off"));
			return true;
		}

		/// <summary>Extra hover lines for a tame: which saddle it takes, or its riding level and tier.</summary>
		internal static string Describe(Tameable tame)
		{
			if (!Enabled || tame == null || !tame.IsTamed())
			{
				return null;
			}

			Rideable rideable = Find(tame);

			if (rideable == null)
			{
				return null;
			}

			// An unsaddled tame shows which saddle it takes, but not for a sized kind while sized
			// mounts are off, since it could not be saddled.
			if (!rideable.View.GetZDO().GetBool(ZDOVars.s_haveSaddleHash))
			{
				if (rideable.Kind.Item == null || rideable.Kind.Sized && !MountsBySize.On)
				{
					return null;
				}

				return Loc.T("mounts_hover_saddle", Localization.instance.Localize(rideable.Kind.Item.m_itemData.m_shared.m_name));
			}

			return Line(rideable);
		}

		/// <summary>The hover line for a mounted creature: level, tier when there is more than one, and the size line.</summary>
		internal static string Line(Rideable rideable)
		{
			if (rideable == null)
			{
				return null;
			}

			int level = Level(Ridden(rideable));
			// MountSize adds its own text after the level line; it is appended as it is.
			string towing = MountSize.Describe(rideable);

			// A kind that allows several tiers shows level and tier; any other shows only the
			// level out of MaxLevel.
			if (rideable.Kind.MaxTier > 1)
			{
				return Loc.T("mounts_hover_level_tier", level, MaxLevel, Tier(rideable), rideable.Kind.MaxTier) + towing;
			}

			return Loc.T("mounts_hover_level", level, MaxLevel) + towing;
		}

		private static void Whistle(Player player)
		{
			// Ignored while a menu or text box is busy, or while the player is dead.
			if (Plugin.MountWhistleKey == null || player.IsDead()
				|| Ui.Busy() || !Shortcuts.Down(Plugin.MountWhistleKey.Value))
			{
				return;
			}

			long playerId = player.GetPlayerID();
			string playerName = player.GetPlayerName();
			Vector3 standing = player.transform.position;
			string first = null;
			int whistled = 0;

			foreach (Rideable rideable in Live)
			{
				if (rideable?.Tame == null || rideable.Body == null || rideable.View == null || !rideable.View.IsValid()
					|| rideable.Body.IsDead() || !rideable.Tame.IsTamed())
				{
					continue;
				}

				ZDO zdo = rideable.View.GetZDO();

				// Only mounts this player last rode, within 150 m, and not the one they are
				// sitting on, answer the whistle.
				if (zdo.GetLong(RiderKey, 0L) != playerId || Vector3.Distance(rideable.Body.transform.position, standing) > WhistleReach
					|| player.GetDoodadController() as Sadle == rideable.Saddle)
				{
					continue;
				}

				// Commanding is a toggle: a mount following someone else is released
				// first, then told to follow this player.
				string follow = zdo.GetString(ZDOVars.s_follow, "");

				// A mount already following this player is left as it is but still counted. One
				// following someone else gets two toggles: release, then follow. One following
				// nobody gets a single toggle.
				if (follow != playerName)
				{
					if (!string.IsNullOrEmpty(follow))
					{
						rideable.Tame.Command(player, false);
					}

					rideable.Tame.Command(player, false);
				}

				whistled++;
				// Keeps the first answering mount's name for the single-mount message.
				first ??= rideable.Body.GetHoverName();
			}

			if (whistled == 0)
			{
				// The reach in the message is rounded from the same constant used for the distance
				// check, so the two never disagree.
				player.Message(MessageHud.MessageType.Center, Loc.T("mounts_whistle_none", Mathf.RoundToInt(WhistleReach)));
			}
			else if (whistled == 1)
			{
				player.Message(MessageHud.MessageType.Center, Loc.T("mounts_whistle_single", first));
			}
			else
			{
				player.Message(MessageHud.MessageType.Center, Loc.T("mounts_whistle_several", whistled));
			}
		}
	}
}
