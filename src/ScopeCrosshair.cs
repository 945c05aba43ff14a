/*
 * Keeps the crosshair visible while the local player aims a weapon whose sight part is named
 * "Sight_11". Prepare forces ShowCrosshairWhenAiming on the weapon's ItemDataBlock and records the
 * original value in Forced, OriginalValue and Holding. Release writes that value back when the mod
 * is off, the weapon changes or its sight differs. Keep runs during ADS_Idle: it pins the holder's
 * crosshair fade at full and calls Show to draw the crosshair on the GUI layer at the HUD opacity
 * setting. Only one block is held at a time.
 */
using System;
using Player;
using ItemDataBlock = GameData.ItemDataBlock;

namespace SelectableScopes;

internal static class ScopeCrosshair
{
    private const string SightName = "Sight_11";

    private static ItemDataBlock? Forced;
    private static bool OriginalValue;
    private static bool Holding;
    private static bool Logged;

    internal static void Prepare(FirstPersonItemHolder holder)
    {
        if (!Enabled())
        {
            Release();
            return;
        }

        if (!IsLocal(holder)) return;

        var weapon = holder.WieldedItem;
        if (weapon == null || !IsSight11(weapon))
        {
            Release();
            return;
        }

        var block = weapon.ItemDataBlock;
        if (block == null)
        {
            Release();
            return;
        }

        // On a change to a different block, the old block is restored first and then the new
        // original is recorded. This keeps a forced true from being saved as the original.
        if (!Holding || Forced == null || Forced.persistentID != block.persistentID)
        {
            Release();
            OriginalValue = block.ShowCrosshairWhenAiming;
            Forced = block;
            Holding = true;
        }

        if (!block.ShowCrosshairWhenAiming)
            block.ShowCrosshairWhenAiming = true;
    }

    internal static void Keep(FirstPersonItemHolder holder)
    {
        if (!Enabled() || holder == null || holder.m_currentState != FPItemStateName.ADS_Idle) return;
        if (!IsLocal(holder)) return;

        var weapon = holder.WieldedItem;
        if (weapon == null || !IsSight11(weapon)) return;

        var alpha = holder.CrosshairAlpha;
        // Any fade below full, such as the dimming when aiming starts, is snapped to 1 so the
        // crosshair does not fade out.
        if (alpha != null && (alpha.Target < 0.999f || alpha.Start < 0.999f))
        {
            alpha.Start = 1f;
            alpha.Target = 1f;
        }

        Show(weapon);
    }

    private static void Show(ItemEquippable weapon)
    {
        if (!InFirstPerson() || GuiManager.Current == null) return;

        var layer = GuiManager.CrosshairLayer;
        var block = weapon.ItemDataBlock;
        if (layer == null || block == null) return;

        float desired;
        // The HUD opacity setting is applied to full opacity. If that call throws, full opacity is
        // used instead.
        try { desired = CellSettingsApply.ApplyHUDCrosshairOpacity(1f); }
        catch (Exception ex) { Plugin.LogSource.LogDebug($"Crosshair opacity: {ex.Message}"); desired = 1f; }
        // A setting at or near zero means the player hid the crosshair, so nothing is shown.
        if (desired <= 0.001f) return;

        var name = block.crosshair;
        // Weapons set to no crosshair get the circle, so there is still something to show.
        if (name == Crosshair.OFF) name = Crosshair.CIRCLE;

        if (layer.m_currentCrosshair != name)
            layer.ShowCrosshair(name);

        // Alpha is reset only when it falls below 90% of the target. For example, with a target of
        // 0.8 it is reset only under 0.72, which avoids rewriting it every frame.
        if (layer.GetCrosshairAlpha() < desired * 0.9f)
            layer.SetCrosshairAlpha(desired);

        if (!Logged)
        {
            Logged = true;
            Plugin.LogSource.LogInfo("Sight 11 keeps the crosshair while aiming.");
        }
    }

    private static bool InFirstPerson()
    {
        if (FocusStateManager.Current == null) return false;
        var state = FocusStateManager.CurrentState;
        return state == eFocusState.FPS_Walk || state == eFocusState.FPS_ADS;
    }

    private static void Release()
    {
        // Without a held block there is nothing to restore, so repeated calls do nothing.
        if (!Holding) return;
        Holding = false;
        var block = Forced;
        Forced = null;
        if (block != null)
            block.ShowCrosshairWhenAiming = OriginalValue;
    }

    private static bool IsSight11(ItemEquippable weapon)
    {
        var partHolder = weapon.GearPartHolder;
        var sight = partHolder != null ? partHolder.SightData : null;
        return sight != null && string.Equals(sight.name, SightName, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsLocal(FirstPersonItemHolder holder)
    {
        if (holder == null) return false;

        // The owner's flag is used when it is present. Otherwise the holder counts as local only
        // if it is the local agent's own FPItemHolder.
        var owner = holder.m_owner;
        if (owner != null)
            return owner.IsLocallyOwned;

        return PlayerManager.TryGetLocalPlayerAgent(out var local)
               && local != null
               && local.FPItemHolder == holder;
    }

    private static bool Enabled() => Plugin.Enabled != null && Plugin.Enabled.Value;
}
