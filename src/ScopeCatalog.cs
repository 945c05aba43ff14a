/*
 * Builds, once the game's sight and offline gear datablocks are loaded, a catalog of selectable
 * sight names mapped to GearSightPart persistent IDs, plus one config entry per configurable
 * weapon, and then hands off to ScopeApplier. While it indexes each weapon it records a build
 * signature made from the authored parts other than the sight, a display title, the stock sight,
 * which weapons ship with each optic, alignment presets and barrel-mounted weapons. Runtime
 * lookups such as WeaponKeyFor, TryGetAuthoredSight, TryAlignmentDefault and FollowsBarrel
 * recompute that signature from a GearIDRange and read these maps, so they only return results
 * after a successful build. The menu helpers turn a sight name into titles, labels and descriptive
 * text from the datablock and localization.
 */
using BepInEx.Configuration;
using Il2CppInterop.Runtime;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SelectableScopes;

/// <summary>
/// All state is static. Only HiddenNames and SightUsers are cleared when a build starts. The other
/// index maps are filled add-if-absent, so the first entry recorded for a key is the one kept.
/// </summary>
internal static class ScopeCatalog
{
    /// <summary>
    /// Cached enum values, filled on the first Signature call.
    /// </summary>
    private static Gear.eGearComponent[] Components;

    /// <summary>
    /// Maps each menu sight name to its GearSightPart persistent ID, using ordinal comparison. It
    /// stays null until TryBuild succeeds, and Find and UsersOf check for that.
    /// </summary>
    internal static Dictionary<string, uint> Sights { get; private set; }

    /// <summary>
    /// "Default" is always at index 0, followed by the real sight names sorted case-insensitively.
    /// The same array backs the config's acceptable values.
    /// </summary>
    internal static string[] SightNames { get; private set; }

    /// <summary>
    /// Keyed by the offline gear's persistent ID. A second gear block with an ID already present is
    /// skipped during the build.
    /// </summary>
    internal static Dictionary<uint, ConfigEntry<string>> Weapons { get; private set; }

    /// <summary>
    /// Builds only while Plugin.Ready is false. A failed build returns without applying anything
    /// and leaves Ready false, so a later call retries. After success, every call only reapplies.
    /// </summary>
    internal static void BuildAndApply()
    {
        if (!Plugin.Ready)
        {
            if (!TryBuild())
            {
                return;
            }

            Plugin.Ready = true;
        }

        ScopeApplier.ApplyConfigured();
    }

    private static bool TryBuild()
    {
        var sightBlocks = GameData.GearSightPartDataBlock.GetAllBlocks();
        var gearBlocks = GameData.PlayerOfflineGearDataBlock.GetAllBlocks();
        // Before the game data loads, GetAllBlocks can return null or an empty list. An empty gear
        // list is accepted and simply yields zero weapons.
        if (sightBlocks == null || sightBlocks.Count == 0 || gearBlocks == null)
        {
            Plugin.LogSource.LogWarning("Sight datablocks are not loaded yet.");
            return false;
        }

        Sights = new Dictionary<string, uint>(StringComparer.Ordinal);
        // IsHiddenScope refills this set during the loop below, and IsUnusableScope consults it
        // afterwards.
        HiddenNames.Clear();
        // "Default" is reserved as the first choice, and a sight literally named "Default" gets a
        // suffix further down.
        var names = new List<string> { "Default" };
        int iron = 0;
        int hidden = 0;

        foreach (var block in sightBlocks)
        {
            if (block == null)
            {
                continue;
            }

            // Front iron sights are counted and dropped before the hidden-scope check, so each
            // block adds to only one of the two counters.
            if (IsFrontIronSight(block.name))
            {
                iron++;
                continue;
            }

            if (IsHiddenScope(block))
            {
                hidden++;
                continue;
            }

            var name = block.name;
            if (string.IsNullOrWhiteSpace(name))
            {
                // A blank name becomes, for example, "ID_42" for persistent ID 42.
                name = "ID_" + block.persistentID;
            }

            // Two sights carrying one name would make the saved name point at the wrong datablock.
            if (string.Equals(name, "Default", StringComparison.Ordinal) || Sights.ContainsKey(name))
            {
                // For example, a second "Sight_5" with persistent ID 37 becomes "Sight_5#37".
                // IsUnusableScope strips this suffix again.
                name = name + "#" + block.persistentID;
            }

            // If even the suffixed name is already taken, the block is left out of the catalog
            // without a log entry.
            if (!Sights.ContainsKey(name))
            {
                Sights.Add(name, block.persistentID);
                names.Add(name);
            }
        }

        // The sort starts at index 1 so "Default" stays first. With no real sights the range has
        // length zero and the sort does nothing.
        names.Sort(1, names.Count - 1, StringComparer.OrdinalIgnoreCase);
        SightNames = names.ToArray();
        // One AcceptableValueList instance is shared by ScopeChoices and every per-weapon Sight
        // entry.
        var choices = new AcceptableValueList<string>(SightNames);
        ScopeChoices.Bind(choices);

        Weapons = new Dictionary<uint, ConfigEntry<string>>();
        SightUsers.Clear();
        // These section names are pre-seeded, so a gear block named, for example, "general" is
        // moved to "general_<id>" rather than landing in a plugin section. The comparison ignores
        // case.
        var usedSections = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "General", "Lobby", "Alignment" };
        // Read the saved sights once to warn about names that no longer exist.
        var existing = ReadExistingSights();
        int weapons = 0;

        foreach (var gear in gearBlocks)
        {
            // Skips gear with no JSON, repeated persistent IDs, and gear that ShouldConfigure
            // rejects.
            if (gear == null || string.IsNullOrEmpty(gear.GearJSON) || Weapons.ContainsKey(gear.persistentID) || !ShouldConfigure(gear.GearJSON))
            {
                continue;
            }

            // SectionName changes usedSections, so the suffix a duplicate name receives depends on
            // the order the gear blocks are visited.
            string section = SectionName(gear, usedSections);
            // The check runs against the raw text read from disk before Bind. The entry is still
            // bound either way; this only logs the mismatch.
            if (existing.TryGetValue(section, out string saved) && !string.Equals(saved, "Default", StringComparison.Ordinal)
                && !Sights.ContainsKey(saved))
            {
                Plugin.LogSource.LogWarning("Unknown sight '" + saved + "' for " + section + ". Leaving that weapon unchanged.");
            }

            string displayName = GearJsonEditor.GetDisplayName(gear.GearJSON) ?? gear.name;
            // Bind returns the entry for an existing section/key if one is already in the file.
            // "Default" is only the value used when nothing is saved.
            ConfigEntry<string> entry = Plugin.Instance.Config.Bind(
                section,
                "Sight",
                "Default",
                new ConfigDescription(
                    "In-game name: " + displayName + ". Persistent ID: " + gear.persistentID + ". Default keeps the current sight. Any other value is a GearSightPart datablock name.",
                    choices));

            Weapons.Add(gear.persistentID, entry);
            // Called after the config entry exists, so the title, signature and sight-user tables
            // cover exactly the configured weapons.
            IndexWeapon(gear, displayName);
            weapons++;
        }

        // Sorted only after every weapon is indexed, because RememberSightUser appends in
        // datablock order.
        foreach (var users in SightUsers.Values)
        {
            users.Sort(StringComparer.OrdinalIgnoreCase);
        }

        // Newly generated per-weapon rows and the sight list should be visible before the first in-game load.
        ScopeAlignment.Bind(SightNames);
        Plugin.Instance.Config.Save();

        Plugin.LogSource.LogInfo("Selectable Scopes catalog: " + Sights.Count + " sights, " + weapons + " weapons.");
        // These summary lines report only the blocks skipped in this build.
        if (iron > 0)
        {
            Plugin.LogSource.LogInfo("Left out " + iron + " front iron sights. The rear sight is the one that aims.");
        }

        if (hidden > 0)
        {
            Plugin.LogSource.LogInfo("Left out " + hidden + " unusable sights (Sight 11, IRON_SIGHTS 2B, IRON_SIGHTS 11).");
        }

        return true;
    }

    // ---- Weapon identity and authored stock parts ----
    //
    // The section name is only a label. Runtime identity is the weapon's authored formula, not the
    // player's inventory data. That distinction matters for enhanced items: a scope upgrade changes
    // sight properties but not the base optic recorded in that formula.

    private static readonly Dictionary<string, string> WeaponKeys = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Keys are persistent-ID strings such as "57", the same form WeaponKeyFor returns for a
    /// matched build.
    /// </summary>
    private static readonly Dictionary<string, string> WeaponTitles = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by build signature. It records whether the authored JSON had a sight component and
    /// which one.
    /// </summary>
    private static readonly Dictionary<string, AuthoredSight> AuthoredSights = new Dictionary<string, AuthoredSight>(StringComparer.Ordinal);
    /// <summary>
    /// Sight persistent ID mapped to the names of weapons whose authored JSON uses it. Each list is
    /// deduplicated case-insensitively and sorted at the end of TryBuild.
    /// </summary>
    private static readonly Dictionary<uint, List<string>> SightUsers = new Dictionary<uint, List<string>>();
    /// <summary>
    /// Keyed by persistent-ID string. It is filled only for weapons whose datablock name appears in
    /// AlignmentPresets.
    /// </summary>
    private static readonly Dictionary<string, AlignmentDefault> AlignmentDefaults = new Dictionary<string, AlignmentDefault>(StringComparer.Ordinal);
    // Weapons whose scope sits on the barrel.
    private static readonly HashSet<string> BarrelDatablocks = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "RevolverHEL",
        "RevolverSemi"
    };
    /// <summary>
    /// Persistent-ID keys of weapons whose datablock name is in BarrelDatablocks. The fallback keys
    /// from WeaponKeyFor ("cat-…", "name-…") are never added here.
    /// </summary>
    private static readonly HashSet<string> BarrelKeys = new HashSet<string>(StringComparer.Ordinal);
    // Starting scope offsets per weapon datablock name, measured in game.
    private static readonly Dictionary<string, AlignmentDefault> AlignmentPresets
        = new Dictionary<string, AlignmentDefault>(StringComparer.OrdinalIgnoreCase)
    {
        { "HighCalPistol", new AlignmentDefault { Vertical = -0.035f, Forward = -0.085f } },
        { "PistolSemi", new AlignmentDefault { Vertical = -0.035f, Forward = -0.070f } },
        { "PistolBurst", new AlignmentDefault { Vertical = -0.020f, Forward = -0.072f } },
        { "PistolAuto", new AlignmentDefault { Vertical = 0.005f, Forward = 0.048f } },
        { "Autopistol staggering", new AlignmentDefault { Vertical = 0.005f, Forward = 0.020f } },
        { "RevolverHEL", new AlignmentDefault { Vertical = -0.050f, Forward = 0.065f } },
        { "RevolverSemi", new AlignmentDefault { Vertical = -0.050f, Forward = 0.160f } },
        { "ShotgunSemi", new AlignmentDefault { Vertical = 0.000f, Forward = -0.060f } },
        { "BullpupAuto", new AlignmentDefault { Vertical = 0.050f, Forward = -0.020f } },
        { "ShotgunAuto", new AlignmentDefault { Vertical = 0.020f, Forward = 0.170f } },
        { "SMGAuto", new AlignmentDefault { Vertical = 0.015f, Forward = 0.111f } },
        { "PDWAuto", new AlignmentDefault { Vertical = -0.015f, Forward = -0.135f } },
        { "ShotgunRanged", new AlignmentDefault { Vertical = 0.020f, Forward = 0.115f } },
        { "SMGHeavyAuto", new AlignmentDefault { Vertical = 0.020f, Forward = 0.111f } },
        { "SMGBurst", new AlignmentDefault { Vertical = 0.000f, Forward = -0.070f } },
        { "HELGun", new AlignmentDefault { Vertical = 0.000f, Forward = -0.100f } },
        { "DMRSemi", new AlignmentDefault { Vertical = 0.000f, Forward = 0.000f } },
        { "DMRBurst", new AlignmentDefault { Vertical = 0.000f, Forward = -0.050f } },
        { "HELRifleSemi", new AlignmentDefault { Vertical = 0.000f, Forward = -0.100f } },
        { "MachinegunAuto", new AlignmentDefault { Vertical = 0.015f, Forward = 0.170f } },
        { "ShotgunShort", new AlignmentDefault { Vertical = 0.005f, Forward = 0.035f } }
    };

    /// <summary>
    /// A pair of scope offsets copied from AlignmentPresets into AlignmentDefaults for each
    /// matching weapon key.
    /// </summary>
    private struct AlignmentDefault
    {
        public float Vertical;
        public float Forward;
    }

    /// <summary>
    /// HadSight is false when the authored JSON has no sight component or its value lies outside
    /// 0..uint.MaxValue, and SightId is then 0.
    /// </summary>
    private struct AuthoredSight
    {
        public bool HadSight;
        public uint SightId;
    }

    /// <summary>
    /// A weapon's key: the persistent ID of the authored build its parts match, else its category
    /// and recipe, else its name.
    /// </summary>
    internal static string WeaponKeyFor(Gear.GearIDRange range)
    {
        // A null range has no key. Callers get null and no lookup succeeds with it.
        if (range == null)
        {
            return null;
        }

        // A signature failure is logged only at debug level and falls through to the
        // category/recipe fallback, unlike TryGetAuthoredSight, which gives up.
        string signature = null;
        try
        {
            signature = Signature(range);
        }
        catch (Exception ex)
        {
            Plugin.LogSource.LogDebug("Weapon signature: " + ex.Message);
        }

        // A build match returns the persistent-ID string, which is the only key form that
        // WeaponTitles, AlignmentDefaults and BarrelKeys contain.
        if (signature != null && WeaponKeys.TryGetValue(signature, out string byBuild))
        {
            return byBuild;
        }

        // A put-together item with nothing indexed yet. The category and recipe are still enough to
        // group it by kind; with neither, it is named for what it is and, failing even that, no
        // group at all.
        uint category = range.GetCompID(Gear.eGearComponent.CategoryDataBlockID);
        uint recipe = range.GetCompID(Gear.eGearComponent.RecipeID);
        // The name fallback applies only when both IDs are zero. If one of them is set, the key
        // still uses both, for example "cat-5-rec-0".
        if (category == 0 && recipe == 0)
        {
            string name = range.PublicGearName;
            if (!string.IsNullOrWhiteSpace(name))
            {
                return "name-" + SanitizeKey(name);
            }

            return null;
        }

        // For example, category 5 and recipe 12 give "cat-5-rec-12". Invariant culture keeps the
        // digits stable whatever the locale.
        return "cat-" + category.ToString(CultureInfo.InvariantCulture)
            + "-rec-" + recipe.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The weapon's own name for menus, rather than its section name.
    /// </summary>
    internal static string WeaponTitleFor(string weaponKey, Gear.GearIDRange range)
    {
        // Titles exist only for persistent-ID keys. For fallback keys the lookup misses and the
        // range's public name, or "Weapon", is used instead.
        if (weaponKey != null && WeaponTitles.TryGetValue(weaponKey, out string title) && !string.IsNullOrWhiteSpace(title))
        {
            return title;
        }

        if (range != null && !string.IsNullOrWhiteSpace(range.PublicGearName))
        {
            return range.PublicGearName;
        }

        return "Weapon";
    }

    /// <summary>
    /// The scope a weapon shipped with, read from its authored build rather than from what the
    /// player's equipped item currently reports. A gear upgrade can replace the sight on the item
    /// the player's hand holds without changing the base optic.
    /// </summary>
    internal static bool TryGetAuthoredSight(Gear.GearIDRange range, out bool hadSight, out uint sightId)
    {
        // Both outs are reset first, so a false return always leaves them as false/0.
        hadSight = false;
        sightId = 0;
        if (range == null)
        {
            return false;
        }

        string signature;
        try
        {
            signature = Signature(range);
        }
        catch (Exception ex)
        {
            Plugin.LogSource.LogDebug("Weapon signature: " + ex.Message);
            return false;
        }

        // A true return means the build is known, not that it has a sight. Callers must still
        // check hadSight.
        if (signature == null || !AuthoredSights.TryGetValue(signature, out AuthoredSight authored))
        {
            return false;
        }

        hadSight = authored.HadSight;
        sightId = authored.SightId;
        return true;
    }

    internal static bool TryAlignmentDefault(string weaponKey, out float vertical, out float forward)
    {
        // Both offsets are zero when no preset was recorded for the key.
        vertical = 0f;
        forward = 0f;
        if (weaponKey == null || !AlignmentDefaults.TryGetValue(weaponKey, out AlignmentDefault value))
        {
            return false;
        }

        vertical = value.Vertical;
        forward = value.Forward;
        return true;
    }

    /// <summary>
    /// Runs once per configured gear block. Because entries are added only if absent, two builds
    /// that share every non-sight part share one signature, and the first one indexed supplies the
    /// key and the authored sight.
    /// </summary>
    private static void IndexWeapon(GameData.PlayerOfflineGearDataBlock block, string display)
    {
        string persistentId = block.persistentID.ToString(CultureInfo.InvariantCulture);
        if (!WeaponTitles.ContainsKey(persistentId))
        {
            WeaponTitles.Add(persistentId, string.IsNullOrWhiteSpace(display) ? block.name : display);
        }

        string signature = GearJsonEditor.ComponentSignature(block.GearJSON);
        if (signature != null)
        {
            if (!WeaponKeys.ContainsKey(signature))
            {
                WeaponKeys.Add(signature, persistentId);
            }

            if (!AuthoredSights.ContainsKey(signature))
            {
                // A negative value or one above uint.MaxValue is treated as no sight rather than
                // cast.
                bool present = GearJsonEditor.TryGetComponentValue(block.GearJSON, (int)Gear.eGearComponent.SightDataBlockID, out long value)
                    && value >= 0 && value <= uint.MaxValue;
                AuthoredSights.Add(signature, new AuthoredSight
                {
                    HadSight = present,
                    SightId = present ? (uint)value : 0
                });
            }
        }

        // The sight this authored build ships with. Records which weapons ship with each optic, for
        // the menu.
        string weaponName = string.IsNullOrWhiteSpace(display) ? block.name : display;
        // This is read independently of the signature, so sight users are recorded even when
        // ComponentSignature returns null.
        if (GearJsonEditor.TryGetComponentValue(block.GearJSON, (int)Gear.eGearComponent.SightDataBlockID, out long sightValue))
        {
            RememberSightUser(sightValue, weaponName);
        }

        // The preset is chosen by datablock name, not by the display name, so renaming in
        // localization does not lose the alignment.
        RememberAlignmentDefault(persistentId, block.name, display);

        if (block.name != null && BarrelDatablocks.Contains(block.name))
        {
            BarrelKeys.Add(persistentId);
        }
    }

    /// <summary>True for a weapon whose scope sits on the barrel rather than above it.</summary>
    internal static bool FollowsBarrel(string weaponKey)
    {
        return weaponKey != null && BarrelKeys.Contains(weaponKey);
    }

    private static void RememberAlignmentDefault(string weaponKey, string datablockName, string display)
    {
        // Logs at most once per key. Repeated builds of the same weapon are skipped by the
        // ContainsKey check.
        if (AlignmentDefaults.ContainsKey(weaponKey) || !TryAlignmentPreset(datablockName, out AlignmentDefault preset))
        {
            return;
        }

        AlignmentDefaults.Add(weaponKey, preset);
        string label = string.IsNullOrWhiteSpace(display) ? datablockName : display;
        // The format always shows a sign and four decimals: -0.035 prints as "-0.0350" and 0
        // prints as "+0.0000".
        Plugin.LogSource.LogInfo("Default alignment for " + label + ": scope vertical " + preset.Vertical.ToString("+0.0000;-0.0000", CultureInfo.InvariantCulture) + ", scope forward " + preset.Forward.ToString("+0.0000;-0.0000", CultureInfo.InvariantCulture) + ".");
    }

    private static bool TryAlignmentPreset(string datablockName, out AlignmentDefault preset)
    {
        if (datablockName != null && AlignmentPresets.TryGetValue(datablockName, out preset))
        {
            return true;
        }

        preset = default;
        return false;
    }

    private static string Signature(Gear.GearIDRange range)
    {
        // Filled lazily on the first call and reused afterwards.
        if (Components == null)
        {
            // Every part type except the sight makes up the signature.
            Components = (Gear.eGearComponent[])Enum.GetValues(typeof(Gear.eGearComponent));
        }

        // Keys are the enum values as bytes. Parts with ID 0 are left out, and the sight is
        // excluded, so replacing or upgrading a sight does not change the signature.
        var ids = new Dictionary<int, long>();
        for (int i = 0; i < Components.Length; i++)
        {
            Gear.eGearComponent component = Components[i];
            if (component == Gear.eGearComponent.None || component == Gear.eGearComponent.SightDataBlockID)
            {
                continue;
            }

            uint value = range.GetCompID(component);
            if (value != 0)
            {
                ids[(byte)component] = value;
            }
        }

        return GearJsonEditor.FormatSignature(ids);
    }

    private static string SanitizeKey(string name)
    {
        // For example, "Mk II [Custom]" maps to "Mk_II__Custom_", and the trim gives
        // "Mk_II__Custom". Callers only pass non-blank names.
        var builder = new StringBuilder(name.Length);
        foreach (char c in name)
        {
            switch (c)
            {
                // Spaces already separate words inside a persisted key. Map them to a different
                // separator while keeping a human-readable fallback name.
                case '\t': case '\n': case '\r': case ' ': case '#': case '=': case '[': case ']':
                    builder.Append('_');
                    break;
                default:
                    builder.Append(c);
                    break;
            }
        }

        string result = builder.ToString().Trim('_');
        // A name made only of separators would otherwise produce an empty key.
        return result.Length == 0 ? "weapon" : result;
    }

    private static bool IsFrontIronSight(string name)
    {
        const string prefix = "IronSights_";
        // The name must be longer than the prefix, so "IronSights_" alone is not a front sight.
        if (string.IsNullOrEmpty(name) || name.Length <= prefix.Length
            || !name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        string suffix = name.Substring(prefix.Length);
        // For example, "IronSights_3_F_Copy_Copy" strips to "3_F" and is treated as a front sight.
        while (suffix.EndsWith("_Copy", StringComparison.OrdinalIgnoreCase))
        {
            suffix = suffix.Substring(0, suffix.Length - "_Copy".Length);
        }

        return suffix.EndsWith("_F", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sights that cannot work as rear scopes: Sight_11 and two of the iron sights.
    /// </summary>
    internal static bool IsUnusableScope(string name)
    {
        // Called both during the build, through IsHiddenScope, and later with menu sight names. An
        // empty name is never unusable.
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        // The raw name is checked before stripping, so a datablock already rejected this build
        // matches directly.
        if (HiddenNames.Contains(name))
        {
            return true;
        }

        // Strip the collision and copy suffixes so a renamed duplicate cannot slip through with a
        // different spelling. "#" and the persistent ID are appended to sight names already in use;
        // without stripping them a copy of a rejected sight would be judged on its new name.
        int hash = name.IndexOf('#');
        if (hash >= 0)
        {
            name = name.Substring(0, hash);
        }

        while (name.EndsWith("_Copy", StringComparison.OrdinalIgnoreCase))
        {
            name = name.Substring(0, name.Length - "_Copy".Length);
        }

        if (HiddenNames.Contains(name)
            || string.Equals(name, "Sight_11", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // "IRON SIGHTS 11" and "IronSights_11" are the same sight written two ways.
        string compact = CompactLabel(name);
        // For example, "IronSights_11" and "Iron Sights 11" both compact to "IRONSIGHTS11".
        return compact == "IRONSIGHTS2B" || compact == "IRONSIGHTS11";
    }

    private static bool IsHiddenScope(GameData.GearSightPartDataBlock block)
    {
        // Both the raw datablock name and the displayed title are tested, because the identifying
        // label can appear in either one. TitleOf may call localization here.
        if (!IsUnusableScope(block.name) && !IsUnusableScope(TitleOf(block, block.name)))
        {
            return false;
        }

        if (!string.IsNullOrEmpty(block.name))
        {
            // Recording the raw name lets IsUnusableScope reject it later even when its title
            // cannot be resolved.
            HiddenNames.Add(block.name);
        }

        return true;
    }

    private static string CompactLabel(string name)
    {
        var builder = new StringBuilder(name.Length);
        foreach (char c in name)
        {
            // Drops spaces, underscores and '#', and upper-cases the rest, so "Iron Sights 2b"
            // becomes "IRONSIGHTS2B".
            if (c == ' ' || c == '_' || c == '#')
            {
                continue;
            }

            builder.Append(char.ToUpperInvariant(c));
        }

        return builder.ToString();
    }

    /// <summary>Weapons that carry a sight, and firearms that do not.</summary>
    private static bool ShouldConfigure(string gearJson)
    {
        // A weapon without a recorded sight still takes one. Existing weapons are untouched until the
        // player chooses a different sight, while a new custom firearm has a normal place to start.
        if (GearJsonEditor.TryGetComponentValue(gearJson, (int)Gear.eGearComponent.SightDataBlockID, out _))
        {
            return true;
        }

        // Without a sight component, the weapon qualifies only if it is a standard or special
        // firearm.
        return IsFirearm(gearJson);
    }

    private static bool IsFirearm(string gearJson)
    {
        // The chain runs from category to its base item to that item's inventory slot. A missing
        // or unreadable link at any step rejects the gear.
        if (!GearJsonEditor.TryGetComponentValue(gearJson, (int)Gear.eGearComponent.CategoryDataBlockID, out long value))
        {
            return false;
        }

        GameData.GearCategoryDataBlock category;
        try
        {
            category = GameData.GearCategoryDataBlock.GetBlock((uint)value);
        }
        catch (Exception ex)
        {
            Plugin.LogSource.LogDebug("Category " + value + " was not readable: " + ex.Message);
            return false;
        }

        if (category == null)
        {
            return false;
        }

        GameData.ItemDataBlock item;
        try
        {
            item = GameData.ItemDataBlock.GetBlock(category.BaseItem);
        }
        catch (Exception ex)
        {
            Plugin.LogSource.LogDebug("Item " + category.BaseItem + " was not readable: " + ex.Message);
            return false;
        }

        if (item == null)
        {
            return false;
        }

        return item.inventorySlot == Player.InventorySlot.GearStandard || item.inventorySlot == Player.InventorySlot.GearSpecial;
    }

    private static Dictionary<string, string> ReadExistingSights()
    {
        // Section names are compared ordinally here, so a saved section differing only in case
        // from the generated name is not matched.
        var sights = new Dictionary<string, string>(StringComparer.Ordinal);
        string path = Path.Combine(BepInEx.Paths.ConfigPath, "SelectableScopes.cfg");
        if (!File.Exists(path))
        {
            return sights;
        }

        string section = null;
        // A minimal INI read of SelectableScopes.cfg in the BepInEx config folder. For example,
        // "[PistolSemi]" followed by "Sight = Sight_5" yields PistolSemi → "Sight_5".
        foreach (string rawLine in File.ReadAllLines(path))
        {
            string line = rawLine.Trim();
            if (line.Length >= 2 && line[0] == '[' && line[line.Length - 1] == ']')
            {
                section = line.Substring(1, line.Length - 2);
                continue;
            }

            // Lines before the first section header and lines starting with '#' are skipped.
            if (section == null || line.Length == 0 || line[0] == '#')
            {
                continue;
            }

            int equals = line.IndexOf('=');
            // Only a key exactly equal to "Sight" counts. An '=' at position 0 means the key is
            // empty and the line is ignored.
            if (equals <= 0 || !string.Equals(line.Substring(0, equals).Trim(), "Sight", StringComparison.Ordinal))
            {
                continue;
            }

            // If a section repeats the key, the last value wins.
            sights[section] = line.Substring(equals + 1).Trim();
        }

        return sights;
    }

    // ---- Menu presentation ----

    internal static string Title(string sightName)
    {
        // Null, empty and "Default" all show as "Default".
        if (IsDefault(sightName))
        {
            return "Default";
        }

        return TitleOf(Find(sightName), sightName);
    }

    private static string TitleOf(GameData.GearSightPartDataBlock block, string fallback)
    {
        // The order is: the localized PublicName containing a letter, then the datablock name,
        // then the fallback. Every result except the as-is localized text goes through Prettify.
        string text = block?.General?.PublicName;
        if (!string.IsNullOrWhiteSpace(text))
        {
            string name = Localize(text.Trim());
            // PublicName is a localization key. Get(id) returns the id itself when no string table
            // is loaded, which would make every sight read as a number. Reject that rather than
            // showing it, and fall through to the datablock name.
            if (HasLetter(name))
            {
                // Text that has a space or no underscore is shown as-is. Something like
                // "Sight_Holo_Red" becomes "Holo Red".
                if (name.IndexOf('_') < 0 || name.IndexOf(' ') >= 0)
                {
                    return name;
                }

                // A datablock name mirrored into the string table.
                return Prettify(name);
            }
        }

        string source = block != null && !string.IsNullOrWhiteSpace(block.name) ? block.name : fallback;
        return Prettify(source);
    }

    internal static string MenuLabel(string sightName)
    {
        string title = Title(sightName);
        // The Default row never gets a list of weapons appended.
        if (IsDefault(sightName))
        {
            return title;
        }

        string users = BriefUsers(sightName);
        // For example, a sight used by A, B, C and D reads "Title — A, B +2".
        return users == null ? title : title + " — " + users;
    }

    internal static string Detail(string sightName)
    {
        if (IsDefault(sightName))
        {
            return "Keeps the sight on the weapon";
        }

        GameData.GearSightPartProperties properties = Find(sightName)?.SightProperties;
        // A missing block, a missing properties object or a non-positive WorldFovZoom all report
        // "No zoom".
        if (properties == null || properties.WorldFovZoom <= 0)
        {
            return "No zoom";
        }

        return "FOV " + properties.WorldFovZoom.ToString(CultureInfo.InvariantCulture);
    }

    internal static string Describe(string sightName, Player.InventorySlot slot, bool selected)
    {
        // Any slot other than GearSpecial is described as "primary".
        string hand = slot == Player.InventorySlot.GearSpecial ? "special" : "primary";
        var builder = new StringBuilder();
        if (selected)
        {
            builder.Append("Selected for your ").Append(hand).Append('.').Append('\n').Append('\n');
        }

        if (IsDefault(sightName))
        {
            builder.Append("Keeps the sight already attached to the weapon.");
        }
        else
        {
            AppendStats(builder, sightName);
            builder.Append("Replaces the sight on your equipped ").Append(hand).Append('.');
        }

        builder.Append('\n').Append("Updates the equipped weapon and its icon.");
        return builder.ToString();
    }

    private static void AppendStats(StringBuilder builder, string sightName)
    {
        // The stock users line is written first, so it leads the stats block.
        AppendUsers(builder, sightName);

        GameData.GearSightPartDataBlock block = Find(sightName);
        GameData.GearSightPartProperties properties = block?.SightProperties;
        if (properties == null || properties.WorldFovZoom <= 0)
        {
            builder.Append("Does not zoom.").Append('\n');
        }
        else
        {
            // WorldFovZoom is the field of view while aiming; GearFovZoom only frames the sight
            // model. Show that distinction explicitly rather than claiming one number is magnification.
            builder.Append("FOV ").Append(properties.WorldFovZoom.ToString(CultureInfo.InvariantCulture))
                .Append(". A lower number magnifies more.").Append('\n');
        }

        // The framing line appears only for a positive GearFovZoom, even when the sight does not
        // zoom.
        if (properties != null && properties.GearFovZoom > 0)
        {
            builder.Append("Sight model framing: FOV ").Append(properties.GearFovZoom.ToString(CultureInfo.InvariantCulture)).Append('\n');
        }

        // If the block cannot be found, the menu name itself is shown, which may carry a "#id"
        // suffix.
        string datablockName = block != null && !string.IsNullOrWhiteSpace(block.name) ? block.name : sightName;
        builder.Append("Datablock: ").Append(datablockName).Append('\n');
    }

    private static void AppendUsers(StringBuilder builder, string sightName)
    {
        List<string> users = UsersOf(sightName);
        // UsersOf returns null both for an unknown sight and for one that no weapon ships with.
        if (users == null)
        {
            builder.Append("Not the stock sight on any weapon.").Append('\n');
            return;
        }

        builder.Append("Stock sight on: ");
        for (int i = 0; i < users.Count; i++)
        {
            if (i > 0)
            {
                builder.Append(", ");
            }

            builder.Append(users[i]);
        }

        builder.Append('\n');
    }

    private static string BriefUsers(string sightName)
    {
        List<string> users = UsersOf(sightName);
        if (users == null)
        {
            return null;
        }

        if (users.Count == 1)
        {
            return users[0];
        }

        string text = users[0] + ", " + users[1];
        // Only the first two names are shown, and the count of the rest is appended.
        int hidden = users.Count - 2;
        if (hidden > 0)
        {
            text = text + " +" + hidden.ToString(CultureInfo.InvariantCulture);
        }

        return text;
    }

    private static List<string> UsersOf(string sightName)
    {
        // Returns null rather than an empty list, so callers test a single case. The list is the
        // shared one, sorted at the end of TryBuild.
        if (Sights == null || string.IsNullOrEmpty(sightName) || !Sights.TryGetValue(sightName, out uint id))
        {
            return null;
        }

        return SightUsers.TryGetValue(id, out List<string> users) && users.Count > 0 ? users : null;
    }

    private static void RememberSightUser(long sightValue, string display)
    {
        // Zero, negative and out-of-range IDs are ignored, as are blank weapon names.
        if (sightValue <= 0 || sightValue > uint.MaxValue || string.IsNullOrWhiteSpace(display))
        {
            return;
        }

        uint id = (uint)sightValue;
        if (!SightUsers.TryGetValue(id, out List<string> users))
        {
            users = new List<string>();
            SightUsers.Add(id, users);
        }

        // A name is added once per sight, compared case-insensitively, so two gear blocks sharing
        // a display name appear once.
        for (int i = 0; i < users.Count; i++)
        {
            if (string.Equals(users[i], display, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        users.Add(display);
    }

    private static bool HasLetter(string value)
    {
        // Used to reject a localization lookup that returned only the numeric key.
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        foreach (char c in value)
        {
            if (char.IsLetter(c))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsDefault(string sightName)
    {
        // The match is ordinal, so "default" is treated as a real sight name and looked up.
        return string.IsNullOrEmpty(sightName) || string.Equals(sightName, "Default", StringComparison.Ordinal);
    }

    private static GameData.GearSightPartDataBlock Find(string sightName)
    {
        // Returns null when the catalog is not built, the name is unknown, or the datablock cannot
        // be read.
        if (Sights == null || string.IsNullOrEmpty(sightName) || !Sights.TryGetValue(sightName, out uint id))
        {
            return null;
        }

        try
        {
            return GameData.GearSightPartDataBlock.GetBlock(id);
        }
        catch (Exception ex)
        {
            Plugin.LogSource.LogDebug("Sight " + sightName + " was not readable: " + ex.Message);
            return null;
        }
    }

    private static string Localize(string value)
    {
        // Only text that parses as an unsigned integer is treated as a string-table ID. Anything
        // else is returned unchanged.
        if (!uint.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint textId))
        {
            return value;
        }

        try
        {
            string text = Localization.Text.Get(textId);
            // Blank localized text falls back to the key, which HasLetter then rejects if it is
            // purely numeric.
            return string.IsNullOrWhiteSpace(text) ? value : text;
        }
        catch (Exception ex)
        {
            // Keep the key when localization is not available yet.
            Plugin.LogSource.LogDebug("Sight name " + textId + " was not localized: " + ex.Message);
            return value;
        }
    }

    private static string Prettify(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            // Blank input yields the generic label "Sight".
            return "Sight";
        }

        string text = name.Replace('_', ' ').Replace('#', ' ').Trim();
        // Collapses the double spaces left by "__" or "_#". For example, "Sight_Holo__Red#12"
        // becomes "Sight Holo Red 12".
        while (text.Contains("  ", StringComparison.Ordinal))
        {
            text = text.Replace("  ", " ", StringComparison.Ordinal);
        }

        if (text.StartsWith("Sight ", StringComparison.OrdinalIgnoreCase))
        {
            string rest = text.Substring("Sight ".Length).Trim();
            // The "Sight " prefix is dropped only when a letter follows it, so "Sight 11" keeps it
            // while "Sight Holo Red 12" becomes "Holo Red 12".
            if (rest.Length > 0 && char.IsLetter(rest[0]))
            {
                text = rest;
            }
        }

        // If the cleanup leaves nothing, the original name is returned.
        return text.Length == 0 ? name : text;
    }

    private static string SectionName(GameData.PlayerOfflineGearDataBlock gear, HashSet<string> usedSections)
    {
        // A blank gear name becomes, for example, "Gear42".
        string text = gear.name;
        if (string.IsNullOrWhiteSpace(text))
        {
            text = "Gear" + gear.persistentID;
        }

        var builder = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            // Configuration section names cannot contain their delimiters or line breaks.
            builder.Append(c == '\t' || c == '\n' || c == '\r'
                || c == '[' || c == ']'
                    ? '_'
                    : c);
        }

        // Trimming can empty a name made only of spaces, so the ID-based fallback is applied
        // again.
        string section = builder.ToString().Trim();
        if (section.Length == 0)
        {
            section = "Gear" + gear.persistentID;
        }

        // For example, two gear blocks named "Rifle" with IDs 3 and 9 produce "Rifle" and
        // "Rifle_9". The first visited keeps the plain name.
        if (!usedSections.Add(section))
        {
            section = section + "_" + gear.persistentID;
            usedSections.Add(section);
        }

        return section;
    }

    /// <summary>
    /// Case-insensitive set of raw sight datablock names rejected by IsHiddenScope. It is cleared
    /// at the start of each build.
    /// </summary>
    private static readonly HashSet<string> HiddenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
}
