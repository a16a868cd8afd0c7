/*
 * Two Harmony prefixes stop unit placement while ToyBox's window is active. Returning false skips
 * the brush's Update after its cursor is parked 1000 units down, and selecting a unit first clears
 * windowEnabled on the handler.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.EventSystems;
using RuntimeGizmos;
using UnityEngine.UI;
using BepInEx;
using Landfall.TABS;
using Landfall.TABS.UnitPlacement;

namespace ToyBox
{
	[HarmonyPatch(typeof(UnitPlacementBrush), "Update")]
	class PlacementPatch
	{
		static bool Prefix(UnitPlacementBrush __instance)
		{
			if (ToyWindowHandler.Window && ToyWindowHandler.Window.activeSelf)
			{
				__instance.Cursor.transform.position = new Vector3(0f, -1000f, 0f);
				return false;
			}
			return true;
		}
	}

	[HarmonyPatch(typeof(PlacementUI), "SelectUnit")]
	class SelectPatch
	{
		static void Prefix()
		{
			if (ToyWindowHandler.Window && ToyWindowHandler.Window.activeSelf)
			{
				ToyWindowHandler.Instance.windowEnabled = false;
			}
		}
	}
}
