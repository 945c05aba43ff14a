/*
 * Hooks scope placement and crosshair upkeep into the weapon model and first-person holder. Each
 * GearPartHolder update runs ScopeSight's clip and icon upkeep, releases destroyed loadout entries
 * and applies the scope. The scope is also applied once all parts spawn, and the holder is
 * forgotten on destroy. Around UpdateGUI, ScopeCrosshair.Prepare runs before and Keep after. Keep
 * runs again for the local player's holder after the crosshair layer's camera update. Exceptions
 * are caught in every hook except the destroy hook.
 */
using System;
using Gear;
using HarmonyLib;
using Player;
using UnityEngine;

namespace SelectableScopes.Patches;

[HarmonyPatch(typeof(GearPartHolder), nameof(GearPartHolder.Update))]
internal static class ScopeModelAlignPatch
{
    /// <summary>
    /// The flag is static, so after the first failure on any gun, later failures stay unlogged for
    /// the rest of the process.
    /// </summary>
    private static bool Logged;

    private static void Postfix(GearPartHolder __instance)
    {
        try
        {
            ScopeSight.MaintainClips();
            ScopeSight.MaintainIconRefresh();
            ScopeLoadoutCategory.ReleaseDestroyed();
            ScopeAlignment.ApplyScope(__instance);
        }
        catch (Exception ex)
        {
            // One message per run, not one per frame per gun.
            if (!Logged)
            {
                Logged = true;
                Plugin.LogSource.LogWarning("Could not place the scope: " + ex.Message);
            }
        }
    }
}

// Place the scope the instant a weapon model is built.
[HarmonyPatch(typeof(GearPartHolder), nameof(GearPartHolder.OnAllPartsSpawned))]
internal static class ScopeModelSpawnPatch
{
    private static void Postfix(GearPartHolder __instance)
    {
        try
        {
            ScopeAlignment.ApplyScope(__instance);
        }
        catch (Exception ex)
        {
            // Logs at debug level on every failure, with no once-only flag.
            Plugin.LogSource.LogDebug("Scope placement after spawn: " + ex.Message);
        }
    }
}

[HarmonyPatch(typeof(GearPartHolder), nameof(GearPartHolder.OnDestroy))]
internal static class ScopeModelForgetPatch
{
    private static void Postfix(GearPartHolder __instance)
    {
        ScopeAlignment.Forget(__instance);
    }
}

[HarmonyPatch(typeof(FirstPersonItemHolder), nameof(FirstPersonItemHolder.UpdateGUI))]
internal static class ScopeCrosshairPreparePatch
{
    /// <summary>
    /// This flag is separate from the Keep patches' flags, so a Prepare failure and a Keep failure
    /// each log once, even though the message text is the same.
    /// </summary>
    private static bool Logged;

    private static void Prefix(FirstPersonItemHolder __instance)
    {
        try
        {
            ScopeCrosshair.Prepare(__instance);
        }
        catch (Exception ex)
        {
            if (!Logged)
            {
                Logged = true;
                Plugin.LogSource.LogWarning("Could not keep the Sight 11 crosshair: " + ex.Message);
            }
        }
    }
}

[HarmonyPatch(typeof(FirstPersonItemHolder), nameof(FirstPersonItemHolder.UpdateGUI))]
internal static class ScopeCrosshairKeepPatch
{
    private static bool Logged;

    private static void Postfix(FirstPersonItemHolder __instance)
    {
        try
        {
            ScopeCrosshair.Keep(__instance);
        }
        catch (Exception ex)
        {
            // One message per run, not one per frame per gun.
            if (!Logged)
            {
                Logged = true;
                Plugin.LogSource.LogWarning("Could not keep the Sight 11 crosshair: " + ex.Message);
            }
        }
    }
}

[HarmonyPatch(typeof(CrosshairGuiLayer), nameof(CrosshairGuiLayer.AfterCameraUpdate))]
internal static class ScopeCrosshairLayerPatch
{
    private static bool Logged;

    private static void Postfix()
    {
        try
        {
            if (!PlayerManager.TryGetLocalPlayerAgent(out PlayerAgent agent) || agent == null)
            {
                return;
            }

            // This second Keep runs after the camera update, on the local player's holder rather
            // than the holder whose GUI was updated.
            ScopeCrosshair.Keep(agent.FPItemHolder);
        }
        catch (Exception ex)
        {
            if (!Logged)
            {
                Logged = true;
                Plugin.LogSource.LogWarning("Could not keep the Sight 11 crosshair: " + ex.Message);
            }
        }
    }
}
