/*
 * Sets each configured weapon's offline gear JSON to carry the sight named in its config entry.
 * Weapons set to empty or "Default", unknown sight names and unreadable blocks are skipped.
 * ApplyConfigured walks the catalog's weapon entries and calls TryRewrite, which maps the choice
 * to a sight id, loads the block and asks GearJsonEditor for the edit. Only an Updated result is
 * written back.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using GameData;

namespace SelectableScopes;

internal static class ScopeApplier
{
    /// <summary>
    /// True only while GearJSON is being assigned; ApplyConfigured returns early when it is set, so
    /// a call reached during that assignment starts no second pass.
    /// </summary>
    internal static bool IsWriting { get; private set; }

    /// <summary>
    /// Keys are "id:choice", so an unknown choice is warned about once per weapon and choice pair.
    /// </summary>
    private static readonly HashSet<string> ReportedChoices = new HashSet<string>(StringComparer.Ordinal);
    private static readonly HashSet<uint> ReportedFailures = new HashSet<uint>();

    internal static void ApplyConfigured()
    {
        if (IsWriting || !Plugin.Ready || !Plugin.Enabled.Value || ScopeCatalog.Weapons == null)
        {
            return;
        }

        foreach (KeyValuePair<uint, ConfigEntry<string>> entry in ScopeCatalog.Weapons)
        {
            if (!TryRewrite(entry.Key, null, out PlayerOfflineGearDataBlock block, out string updated, out string? choice))
            {
                continue;
            }

            // try/finally clears the flag even if the assignment throws, so later passes are not
            // blocked.
            IsWriting = true;
            try
            {
                block.GearJSON = updated;
            }
            finally
            {
                IsWriting = false;
            }

            Plugin.LogSource.LogInfo(block.name + " sight set to " + choice + ".");
        }
    }

    private static bool TryRewrite(uint persistentId, string? gearJson, out PlayerOfflineGearDataBlock block,
        out string updated, out string? choice)
    {
        block = null!;
        updated = gearJson!;
        choice = null;

        if (ScopeCatalog.Weapons == null || !ScopeCatalog.Weapons.TryGetValue(persistentId, out ConfigEntry<string>? config))
        {
            return false;
        }

        choice = config.Value;
        if (string.IsNullOrEmpty(choice) || string.Equals(choice, "Default", StringComparison.Ordinal))
        {
            return false;
        }

        if (!ScopeCatalog.Sights.TryGetValue(choice, out uint sight))
        {
            if (ReportedChoices.Add(persistentId + ":" + choice))
            {
                Plugin.LogSource.LogWarning("Unknown sight '" + choice + "' for gear " + persistentId + ". Leaving that weapon unchanged.");
            }
            return false;
        }

        // ApplyConfigured passes null, so the JSON is read from the block fetched by id; with
        // supplied JSON, block stays null.
        if (gearJson == null)
        {
            try
            {
                block = GameDataBlockBase<PlayerOfflineGearDataBlock>.GetBlock(persistentId);
            }
            catch (Exception ex)
            {
                Plugin.LogSource.LogDebug("Gear " + persistentId + " was not readable: " + ex.Message);
                return false;
            }

            if (block == null)
            {
                return false;
            }
            gearJson = block.GearJSON;
        }

        SightEditResult result = GearJsonEditor.TrySetSight(gearJson, sight, out updated);
        // A failed edit is warned about once per gear id.
        if (result == SightEditResult.Failed && ReportedFailures.Add(persistentId))
        {
            Plugin.LogSource.LogWarning("Could not write a sight component on gear " + persistentId + ".");
        }
        // Only Updated counts, so any other result leaves the block unwritten.
        return result == SightEditResult.Updated;
    }
}
