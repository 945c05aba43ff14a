using System;
using CellMenu;
using Gear;
using HarmonyLib;
using Player;

namespace SelectableScopes.Patches
{
    // The icon path reads the range it is given, so the range that arrives is
    // swapped for one carrying the chosen sight, but only while its own weapon
    // is the one equipped.
    [HarmonyPatch(typeof(CM_InventorySlotItem), "LoadData")]
    internal static class GearIconPatch
    {
        /// <summary>
        /// Assigning idRange replaces the range LoadData receives. Null keeps the game's range.
        /// </summary>
        private static void Prefix(CM_InventorySlotItem __instance, ref GearIDRange idRange)
        {
            if (!Plugin.Ready || __instance == null || idRange == null)
            {
                return;
            }
            GearIDRange icon = ScopeSight.IconRange(__instance, idRange);
            if (icon != null)
            {
                idRange = icon;
            }
        }
    }

    // The lobby rebuilds its weapons on every page refresh, so the configured
    // sights are applied before and after the game's own page data. The swap
    // is a no-op once the gear carries the sight, so the rebuilds it causes do
    // not recurse.
    [HarmonyPatch(typeof(CM_PageLoadout), "UpdatePageData")]
    internal static class LoadoutPagePatch
    {
        /// <summary>
        /// First and Last place these before and after other patches on the same method.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void BeforeLoadoutRefresh()
        {
            ScopeApplier.ApplyConfigured();
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void AfterLoadoutRefresh()
        {
            ScopeApplier.ApplyConfigured();
        }
    }

    // SetupAmmoStorageForItem rebuilds the backpack entry with the new gear.
    // Stage the stored count before it, restore it once the entry exists.
    [HarmonyPatch(typeof(PlayerBackpack), "SetupAmmoStorageForItem")]
    internal static class ClipKeepPatch
    {
        private static void Prefix(PlayerBackpack __instance, InventorySlot slot)
        {
            // Only the local backpack is touched; other players' entries are left alone.
            if (__instance == null || !__instance.IsLocal)
            {
                return;
            }
            ScopeSight.StageClip(slot);
        }

        private static void Postfix(PlayerBackpack __instance, InventorySlot slot)
        {
            if (__instance == null || !__instance.IsLocal)
            {
                return;
            }
            // RestoreClip rewrites without advancing the stable streak or the correction budget.
            ScopeSight.RestoreClip(slot);
        }
    }

    /// <summary>
    /// Both hooks act only on a local weapon whose slot has a pending snapshot.
    /// </summary>
    [HarmonyPatch(typeof(BulletWeapon), "OnWield")]
    internal static class ClipWieldPatch
    {
        private static void Prefix(BulletWeapon __instance)
        {
            ScopeSight.StageWeapon(__instance);
        }

        private static void Postfix(BulletWeapon __instance)
        {
            ScopeSight.RestoreWeapon(__instance);
        }
    }

    [HarmonyPatch(typeof(BulletWeapon), "OnGearSpawnComplete")]
    internal static class ClipSpawnedPatch
    {
        private static void Prefix(BulletWeapon __instance)
        {
            ScopeSight.StageWeapon(__instance);
        }

        private static void Postfix(BulletWeapon __instance)
        {
            ScopeSight.RestoreWeapon(__instance);
        }
    }

    /// <summary>
    /// Runs every frame for every weapon. A mismatch resets the stable streak and rewrites, but
    /// spends no correction budget; that budget only advances in MaintainClips.
    /// </summary>
    [HarmonyPatch(typeof(BulletWeapon), "Update")]
    internal static class ClipUpdatePatch
    {
        private static void Postfix(BulletWeapon __instance)
        {
            ScopeSight.AfterWeaponUpdate(__instance);
        }
    }

    /// <summary>
    /// Only the overload that takes a single slot is patched.
    /// </summary>
    [HarmonyPatch(typeof(PlayerAmmoStorage), "SetClipAmmoInSlot", new Type[] { typeof(InventorySlot) })]
    internal static class ClipStorePatch
    {
        private static void Postfix(PlayerAmmoStorage __instance, InventorySlot slot)
        {
            ScopeSight.StageStored(__instance, slot);
        }
    }

    // Equipping the local gear goes through here, so the range can be swapped
    // for one carrying the chosen sight.
    [HarmonyPatch(typeof(PlayerBackpack), "SpawnAndEquipGearAsync")]
    internal static class GearSpawnPatch
    {
        private static void Prefix(
            PlayerBackpack __instance, InventorySlot slot, ref GearIDRange gearIDRange)
        {
            if (!Plugin.Ready || __instance == null || !__instance.IsLocal ||
                gearIDRange == null)
            {
                return;
            }
            // WithSight returns null for ranges already carrying the sight, so EquipNow's own
            // equip passes through unchanged.
            GearIDRange range = ScopeSight.WithSight(slot, gearIDRange);
            if (range != null)
            {
                gearIDRange = range;
            }
        }
    }

    [HarmonyPatch(typeof(CM_PlayerLobbyBar), "SetupFromPage")]
    internal static class LobbyBarPatch
    {
        /// <summary>
        /// Last, so the button is added after other postfixes have run.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(CM_PlayerLobbyBar __instance)
        {
            ScopeLoadoutCategory.EnsureButton(__instance);
        }
    }

    [HarmonyPatch(typeof(CM_PlayerLobbyBar), "PrepareForIntro")]
    internal static class LobbyBarIntroPatch
    {
        private static void Postfix(CM_PlayerLobbyBar __instance)
        {
            ScopeLoadoutCategory.HideButton(__instance);
        }
    }

    [HarmonyPatch(typeof(CM_PlayerLobbyBar), "SpawnPlayerModel")]
    internal static class LobbyBarSpawnPatch
    {
        private static void Postfix(CM_PlayerLobbyBar __instance)
        {
            ScopeLoadoutCategory.ShowButton(__instance);
            // A join or a level transition remakes the local bar and clears
            // the icons it had; nothing else requests them after that.
            if (__instance != null && __instance.m_player != null &&
                __instance.m_player.IsLocal)
            {
                ScopeSight.RequestWeaponIcons();
            }
        }
    }
}
