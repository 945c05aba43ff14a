/*
 * Stores the player's chosen sight for the primary and special slots as two string config entries
 * in the "Lobby" section. Entry maps an inventory slot to its entry, and Display, Set and
 * TryGetSightId all go through it, so any other slot reads as "Default", ignores writes and yields
 * no sight id. Until Bind runs, both entries are null and behave the same way. TryGetSightId turns
 * a stored name into an id through ScopeCatalog.Sights, and empty or "Default" means the weapon
 * keeps its own sight.
 */
using System;
using BepInEx.Configuration;
using Player;

namespace SelectableScopes;

internal static class ScopeChoices
{
    internal static ConfigEntry<string> Primary { get; private set; } = null!;
    internal static ConfigEntry<string> Special { get; private set; } = null!;

    internal static void Bind(AcceptableValueList<string> acceptable)
    {
        Primary = BindEntry("Primary Sight", "Sight used on your equipped primary. Default keeps the weapon's current sight.", acceptable);
        Special = BindEntry("Special Sight", "Sight used on your equipped special. Default keeps the weapon's current sight.", acceptable);
    }

    internal static string Display(InventorySlot slot)
    {
        var entry = Entry(slot);
        return entry == null || string.IsNullOrEmpty(entry.Value)
            ? "Default"
            : entry.Value;
    }

    internal static void Set(InventorySlot slot, string sightName)
    {
        var entry = Entry(slot);
        if (entry == null) return;
        entry.Value = sightName;
        // Saving right away keeps the choice if the game closes before BepInEx saves on its own.
        Plugin.Instance.Config.Save();
    }

    internal static bool TryGetSightId(InventorySlot slot, out uint sightId)
    {
        sightId = 0;
        var entry = Entry(slot);
        if (entry == null || ScopeCatalog.Sights == null) return false;

        var name = entry.Value;
        // Both empty and "Default" mean no override, so the caller leaves the weapon's sight
        // alone.
        if (string.IsNullOrEmpty(name) || string.Equals(name, "Default", StringComparison.Ordinal))
            return false;

        return ScopeCatalog.Sights.TryGetValue(name, out sightId);
    }

    private static ConfigEntry<string> BindEntry(string key, string description, AcceptableValueList<string> acceptable)
    {
        var entry = Plugin.Instance.Config.Bind(
            "Lobby",
            key,
            "Default",
            new ConfigDescription(description, acceptable));

        // Names that ScopeCatalog marks unusable are reset at bind time, so a stale choice does
        // not stay in the config.
        if (ScopeCatalog.IsUnusableScope(entry.Value))
        {
            Plugin.LogSource.LogInfo($"Lobby {key} was {entry.Value}. That scope is no longer in the menu, so the slot is back on Default.");
            entry.Value = "Default";
        }

        // A name that is missing from the catalog stays in the config and only raises a warning;
        // TryGetSightId then returns false for that slot.
        if (!string.IsNullOrEmpty(entry.Value)
            && !string.Equals(entry.Value, "Default", StringComparison.Ordinal)
            && (ScopeCatalog.Sights == null || !ScopeCatalog.Sights.ContainsKey(entry.Value)))
        {
            Plugin.LogSource.LogWarning($"Unknown sight '{entry.Value}' for Lobby {key}. That slot will keep the weapon's current sight.");
        }

        return entry;
    }

    private static ConfigEntry<string>? Entry(InventorySlot slot) => slot switch
    {
        InventorySlot.GearStandard => Primary,
        InventorySlot.GearSpecial => Special,
        _ => null,
    };
}
