/*
 * Registers the Selectable Scopes plugin with BepInEx, which needs GTFO-API to load. On load it
 * binds the master config switch, applies the Harmony patch classes one by one, and hooks scope
 * catalog building to GTFO-API's assets-loaded event. Instance and LogSource are set before any
 * patching so that later patch code can reach the plugin and its logger.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using GTFO.API;
using HarmonyLib;
using UnityEngine;

namespace SelectableScopes;

[BepInPlugin(Guid, "Selectable Scopes", Version)]
[BepInDependency("dev.gtfomodding.gtfo-api", BepInDependency.DependencyFlags.HardDependency)]
public sealed class Plugin : BasePlugin
{
    /// <summary>
    /// The same identifier serves as the BepInEx plugin id and the Harmony instance id.
    /// </summary>
    public const string Guid = "SelectableScopes";
    public const string Version = "1.0.0";

    internal static Plugin Instance { get; private set; }
    internal static ManualLogSource LogSource { get; private set; }

    /// <summary>Master switch; defaults to on.</summary>
    internal static ConfigEntry<bool> Enabled { get; private set; }

    internal static bool Ready { get; set; }

    public override void Load()
    {
        Instance = this;
        LogSource = Log;
        // Stored in the plugin's config under section General, key Enabled.
        Enabled = Config.Bind(
            "General",
            "Enabled",
            true,
            "When true, each weapon section below can replace that weapon's sight. Default leaves the weapon unchanged.");
        var harmony = new Harmony(Guid);

        // PatchAll with a type applies only the patches declared on that one class, so a new patch
        // class stays inactive until it gets its own line here.
        harmony.PatchAll(typeof(Patches.LoadoutPagePatch));
        harmony.PatchAll(typeof(Patches.LobbyBarPatch));
        harmony.PatchAll(typeof(Patches.LobbyBarIntroPatch));
        harmony.PatchAll(typeof(Patches.LobbyBarSpawnPatch));
        harmony.PatchAll(typeof(Patches.WeaponPickedPatch));
        harmony.PatchAll(typeof(Patches.LobbyBarLifetimePatch));
        harmony.PatchAll(typeof(Patches.MenuTogglePatch));
        harmony.PatchAll(typeof(Patches.MenuEnterPatch));
        harmony.PatchAll(typeof(Patches.MenuExitPatch));
        harmony.PatchAll(typeof(Patches.GearSpawnPatch));
        harmony.PatchAll(typeof(Patches.ClipKeepPatch));
        harmony.PatchAll(typeof(Patches.ClipWieldPatch));
        harmony.PatchAll(typeof(Patches.ClipSpawnedPatch));
        harmony.PatchAll(typeof(Patches.ClipUpdatePatch));
        harmony.PatchAll(typeof(Patches.ClipStorePatch));
        harmony.PatchAll(typeof(Patches.GearIconPatch));
        harmony.PatchAll(typeof(Patches.ScopeModelAlignPatch));
        harmony.PatchAll(typeof(Patches.ScopeModelSpawnPatch));
        harmony.PatchAll(typeof(Patches.ScopeModelForgetPatch));
        harmony.PatchAll(typeof(Patches.ScopeCrosshairPreparePatch));
        harmony.PatchAll(typeof(Patches.ScopeCrosshairKeepPatch));
        harmony.PatchAll(typeof(Patches.ScopeCrosshairLayerPatch));
        harmony.PatchAll(typeof(Patches.WeaponPopupPatch));

        // Catalog work waits for this event because weapon entries are written only after game
        // data has loaded.
        EventAPI.OnAssetsLoaded += ScopeCatalog.BuildAndApply;

        Log.LogInfo("Selectable Scopes loaded. Weapon entries are written after game data loads.");
    }
}
