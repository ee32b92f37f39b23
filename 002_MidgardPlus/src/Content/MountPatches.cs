using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
	/// <summary>Where the game meets the mounts: a tame waking up, a saddle put on, used or dropped, the hover, the rider's keys and his load.</summary>
	[HarmonyPatch]
	internal static class MountPatches
	{
		/// <summary>A tame gets its saddle fitted, then is tracked once the saddle is in place.</summary>
		[HarmonyPostfix]
		[HarmonyPatch(typeof(Tameable), "Awake")]
		private static void Woke(Tameable __instance)
		{
			Mounts.Graft(__instance);
			Mounts.Track(__instance);
		}

		[HarmonyPrefix]
		[HarmonyPatch(typeof(Tameable), nameof(Tameable.UseItem))]
		private static bool SaddleOn(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
		{
			if (!Mounts.BeforeSaddle(__instance, user, item))
			{
				return true;
			}

			__result = true;
			return false;
		}

		[HarmonyPrefix]
		[HarmonyPatch(typeof(Tameable), "SpawnSaddle")]
		private static bool SaddleDropped(Tameable __instance, Vector3 flyDirection)
		{
			return !Mounts.DropSaddle(__instance, flyDirection);
		}

		[HarmonyPrefix]
		[HarmonyPatch(typeof(Sadle), nameof(Sadle.Interact))]
		private static bool Mounting(Sadle __instance, Humanoid user, bool alt, ref bool __result)
		{
			if (!Mounts.Blocked(__instance, user, alt))
			{
				return true;
			}

			__result = false;
			return false;
		}

		[HarmonyPostfix]
		[HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
		private static void Hover(Tameable __instance, ref string __result)
		{
			string line = Mounts.Describe(__instance);

			if (!string.IsNullOrEmpty(line))
			{
				__result += "\n" + line;
			}
		}

		/// <summary>The rider's jump and attack keys go to the mount.</summary>
		[HarmonyPostfix]
		[HarmonyPatch(typeof(Player), "Update")]
		private static void RiderKeys(Player __instance)
		{
			if (__instance != Player.m_localPlayer || Mounts.Riding(__instance) == null || Ui.Busy())
			{
				return;
			}

			if (ZInput.GetButtonDown("Jump"))
			{
				Mounts.Jump(__instance);
			}

			if (ZInput.GetButtonDown("Attack") && !MountsFight.On(__instance))
			{
				Mounts.Strike(__instance, true);
			}
		}

		[HarmonyPostfix]
		[HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
		private static void Carry(Player __instance, ref float __result)
		{
			__result += Mounts.CarryBonus(__instance);
		}
	}
}
