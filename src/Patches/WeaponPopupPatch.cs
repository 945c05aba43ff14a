/*
 * Harmony prefix that runs before the lobby bar's weapon selection popup and, only for the local
 * player's bar, requests scope weapon icons for that slot.
 */
using HarmonyLib;

namespace SelectableScopes.Patches {
    [HarmonyPatch(typeof(CellMenu.CM_PlayerLobbyBar), "ShowWeaponSelectionPopup")]
    static class WeaponPopupPatch {
        static void Prefix(CellMenu.CM_PlayerLobbyBar __instance, Player.InventorySlot slot) {
            // Null bars, bars with no player, and remote players' bars skip the request.
            if (__instance == null || __instance.m_player == null || !__instance.m_player.IsLocal)
                return;
            ScopeSight.RequestWeaponIcons(slot);
        }
    }
}
