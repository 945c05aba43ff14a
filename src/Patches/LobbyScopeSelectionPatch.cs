/*
 * Keeps the scope loadout category in step with the lobby menu, and makes a weapon pick by the
 * local player request the selected scope icon from ScopeSight. Every lobby bar update first
 * releases destroyed entries and then aligns the open slot. Menu toggle, enter and exit each
 * report the focus change through NoteMenuFocus.
 */
using CellMenu;
using GTFO.API;
using HarmonyLib;
using Player;
using SNetwork;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SelectableScopes.Patches;

[HarmonyPatch(typeof(CM_PlayerLobbyBar), nameof(CM_PlayerLobbyBar.Update))]
internal static class LobbyBarLifetimePatch
{
    private static void Postfix()
    {
        ScopeLoadoutCategory.ReleaseDestroyed();
        ScopeLoadoutCategory.AlignOpenSlot();
    }
}

[HarmonyPatch(typeof(FocusStateManager), nameof(FocusStateManager.ToggleMenu))]
internal static class MenuTogglePatch
{
    private static void Postfix()
    {
        ScopeLoadoutCategory.NoteMenuFocus();
    }
}

[HarmonyPatch(typeof(FocusStateManager), nameof(FocusStateManager.EnterMenu))]
internal static class MenuEnterPatch
{
    private static void Postfix()
    {
        ScopeLoadoutCategory.NoteMenuFocus();
    }
}

[HarmonyPatch(typeof(FocusStateManager), nameof(FocusStateManager.ExitMenu))]
internal static class MenuExitPatch
{
    private static void Postfix()
    {
        ScopeLoadoutCategory.NoteMenuFocus();
    }
}

[HarmonyPatch(typeof(CM_InventorySlotItem), nameof(CM_InventorySlotItem.PickWeapon))]
internal static class WeaponPickedPatch
{
    private static void Postfix(CM_InventorySlotItem __instance, SNet_Player player)
    {
        // An icon is only requested once the plugin is ready and the slot carries a gear ID.
        if (!Plugin.Ready || __instance == null || __instance.m_gearID == null)
        {
            return;
        }

        if (player != null && !player.IsLocal)
        {
            return;
        }

        // With no player passed, the slot's bar decides: a missing bar, or a bar with no player,
        // still lets the request through.
        if (player == null)
        {
            CM_PlayerLobbyBar parentBar = __instance.m_parentBar;
            if (parentBar != null && parentBar.m_player != null && !parentBar.m_player.IsLocal)
            {
                return;
            }
        }

        ScopeSight.RequestSelectedIcon(__instance.m_slot, __instance.m_gearID);
    }
}
