/*
 * Harmony prefixes that switch off guardian (boss) powers for the player, the HUD and trophy item
 * stands while the block-boss-powers setting is on. Each prefix returns the negated flag, and a
 * prefix that returns false makes Harmony skip the game's method, so with the setting off the game
 * runs unchanged. The flag is read on every call, so changing the setting takes effect at the next
 * call without re-patching.
 */
using HarmonyLib;
using ValheimHouseholds;

namespace ValheimHouseholds.Bosses
{
	/// <summary>
	/// Blocks guardian (boss) powers while the
	/// <see cref="ConfigValues.BlockBossPowers"/> config is enabled.
	/// </summary>
	[HarmonyPatch]
	public static class BossPowerPatches
	{
		/// <summary>
		/// Read at call time, not cached, so a setting changed while the game runs applies to the
		/// next call.
		/// </summary>
		private static bool Blocked => ConfigValues.BlockBossPowers.Value;

		// --- Player-side activation early-outs ----------------------------

		[HarmonyPatch(typeof(Player), nameof(Player.SetGuardianPower))]
		[HarmonyPrefix]
		private static bool Player_SetGuardianPower_Prefix() => !Blocked;

		[HarmonyPatch(typeof(Player), nameof(Player.StartGuardianPower))]
		[HarmonyPrefix]
		private static bool Player_StartGuardianPower_Prefix() => !Blocked;

		[HarmonyPatch(typeof(Player), nameof(Player.ActivateGuardianPower))]
		[HarmonyPrefix]
		private static bool Player_ActivateGuardianPower_Prefix() => !Blocked;

		[HarmonyPatch(typeof(Player), nameof(Player.UpdateGuardianPower))]
		[HarmonyPrefix]
		private static bool Player_UpdateGuardianPower_Prefix() => !Blocked;

		// --- HUD: hide the power button and ignore its clicks -------------

		[HarmonyPatch(typeof(Hud), nameof(Hud.UpdateGuardianPower))]
		[HarmonyPrefix]
		private static bool Hud_UpdateGuardianPower_Prefix() => !Blocked;

		[HarmonyPatch(typeof(Hud), nameof(Hud.OnGuardianPowerClicked))]
		[HarmonyPrefix]
		private static bool Hud_OnGuardianPowerClicked_Prefix() => !Blocked;

		// --- ItemStand: boss trophy placed on stand ------------------------

		[HarmonyPatch(typeof(ItemStand), "DelayedPowerActivation")]
		[HarmonyPrefix]
		private static bool ItemStand_DelayedPowerActivation_Prefix() => !Blocked;

		/// <summary>
		/// Skipping the original alone would leave the stand's answer undecided, so the result is
		/// set to false first and callers see no active power while blocked; when not blocked the
		/// game computes it.
		/// </summary>
		[HarmonyPatch(typeof(ItemStand), nameof(ItemStand.IsGuardianPowerActive))]
		[HarmonyPrefix]
		private static bool ItemStand_IsGuardianPowerActive_Prefix(ref bool __result)
		{
			if (!Blocked)
				return true;
			__result = false;
			return false;
		}
	}
}
