using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelectableScopes;

/// <summary>
/// GearIDRange.json stores each gear item as a JSON string; the fields we care
/// about live inside that string's "Packet.Comps" object. Editing via JsonNode
/// preserves every property we did not touch (Name, Icon, ArchetypeData, ...),
/// so the game receives exactly the data it authored, minus the component we set.
/// </summary>
internal static class GearJsonEditor
{
    /// <summary>
    /// Matched against each component's "c" field, and left out of ComponentSignature.
    /// </summary>
    internal const int SightComponentId = 21;
    internal const int CategoryComponentId = 2;

    internal const string DefaultSight = "Default";

    /// <summary>Reads a single component's integer value, if present.</summary>
    internal static bool TryGetComponentValue(string gearJson, int componentId, out long value)
    {
        // Every failure path leaves value at 0, so check the return value rather than reading 0 as
        // a real payload.
        value = 0;
        if (!TryParse(gearJson, out var root))
        {
            return false;
        }
        var comps = Components(root);
        if (comps == null)
        {
            return false;
        }
        // Only the first component with a matching id counts; later duplicates are ignored.
        foreach (var node in ComponentObjects(comps))
        {
            if (ReadInt(node["c"]) == componentId)
            {
                var v = ReadLong(node["v"]);
                // A matching component whose payload is not an integer or a bool counts as not
                // found, not as 0.
                if (!v.HasValue)
                {
                    return false;
                }
                value = v.Value;
                return true;
            }
        }
        return false;
    }

    /// <summary>Reads the inline display name, when this gear item has one.</summary>
    internal static string GetDisplayName(string gearJson)
    {
        if (!TryParse(gearJson, out var root))
        {
            return null;
        }
        // A whitespace-only name is treated the same as a missing one.
        return root["Name"] is JsonValue node && node.TryGetValue<string>(out var name)
            && !string.IsNullOrWhiteSpace(name) ? name : null;
    }

    /// <summary>
    /// Sets component 21 (lens type / sight ID) to the given value: rewrites the
    /// existing component, or appends a new one at the next letter slot and bumps
    /// Length. Returns the rewritten JSON string on success.
    /// </summary>
    internal static SightEditResult TrySetSight(string gearJson, long sightId, out string updated)
    {
        // On Failed or Unchanged, callers get back the input string untouched.
        updated = gearJson;
        if (!TryParse(gearJson, out var root))
        {
            return SightEditResult.Failed;
        }

        var comps = Components(root);
        if (comps == null)
        {
            return SightEditResult.Failed;
        }

        foreach (var node in ComponentObjects(comps))
        {
            if (ReadInt(node["c"]) == SightComponentId)
            {
                // Returning early avoids re-serializing, which could reformat a string that needs
                // no change.
                if (ReadLong(node["v"]) == sightId)
                {
                    return SightEditResult.Unchanged;
                }
                node["v"] = JsonValue.Create(sightId);
                updated = root.ToJsonString();
                return SightEditResult.Updated;
            }
        }

        // No sight component: append one, then bump Length (capped at 25 = 'z').
        var length = ReadInt(comps["Length"]) ?? CountComponents(comps);
        // Slots are the letters a to z. For example, a Length of 3 gives slot "d" and a new Length
        // of 4.
        if (length < 0 || length > 25)
        {
            return SightEditResult.Failed;
        }
        var slot = ((char)('a' + length)).ToString();
        // If Length disagrees with the keys and the slot is taken, fail rather than overwrite
        // another component.
        if (comps[slot] != null)
        {
            return SightEditResult.Failed;
        }
        comps[slot] = new JsonObject
        {
            ["c"] = JsonValue.Create(SightComponentId),
            ["v"] = JsonValue.Create(sightId),
        };
        comps["Length"] = JsonValue.Create(length + 1);
        updated = root.ToJsonString();
        return SightEditResult.Updated;
    }

    // ---- internals ---------------------------------------------------------

    private static bool TryParse(string gearJson, out JsonObject root)
    {
        root = null;
        if (string.IsNullOrEmpty(gearJson))
        {
            return false;
        }
        try
        {
            // The input must be a JSON object; an array, a number or the literal null is rejected.
            root = JsonNode.Parse(gearJson) as JsonObject;
            return root != null;
        }
        catch (JsonException)
        {
            // Only JsonException is caught; any other exception reaches the caller.
            return false;
        }
    }

    private static JsonObject Components(JsonObject root)
    {
        return root["Packet"]?["Comps"] as JsonObject;
    }

    private static IEnumerable<JsonObject> ComponentObjects(JsonObject comps)
    {
        foreach (var kv in comps)
        {
            // Non-object entries such as "Length" are skipped, so they are never treated as
            // components.
            if (kv.Value is JsonObject o)
            {
                yield return o;
            }
        }
    }

    private static int CountComponents(JsonObject comps)
    {
        var n = 0;
        foreach (var c in ComponentObjects(comps))
        {
            n++;
        }
        return n;
    }

    private static int? ReadInt(JsonNode node)
    {
        var value = ReadLong(node);
        // Out-of-range values become null, so they never equal any component id.
        return value.HasValue && value.Value >= int.MinValue && value.Value <= int.MaxValue
            ? (int)value.Value : null;
    }

    // Component payloads are untyped: integers, floats and booleans all occur
    // (l/z are floats, m is a bool). A plain Value<int>() throws for those.
    private static long? ReadLong(JsonNode node)
    {
        if (node is not JsonValue value)
        {
            return null;
        }
        // A bool becomes 1 or 0, so flag components take part in comparisons and signatures.
        if (value.TryGetValue<long>(out var l))
        {
            return l;
        }
        if (value.TryGetValue<int>(out var i))
        {
            return i;
        }
        if (value.TryGetValue<bool>(out var b))
        {
            return b ? 1 : 0;
        }
        return null;
    }

    // ---- duplicate disambiguation ------------------------------------------

    /// <summary>
    /// Canonical description of a gear item's payload: every component (other
    /// than sight, which we own) sorted by id. Two gear items are behaviorally
    /// identical exactly when these match. Null when the JSON is not parseable.
    /// </summary>
    internal static string ComponentSignature(string gearJson)
    {
        // Null when the JSON cannot be parsed or has no Packet.Comps object.
        if (!TryParse(gearJson, out var root) || Components(root) is not JsonObject comps)
        {
            return null;
        }
        var values = new Dictionary<int, long>();
        foreach (var node in ComponentObjects(comps))
        {
            // If an id appears twice, the last one read wins.
            var id = ReadInt(node["c"]);
            var value = ReadLong(node["v"]);
            if (id.HasValue && value.HasValue && id.Value != SightComponentId && value.Value != 0)
            {
                // 0 is treated as unset: the designer's generator writes 0 for
                // "not assigned" rather than omitting the field, so a missing
                // field and an explicit "0" must count as the same value.
                values[id.Value] = value.Value;
            }
        }
        return FormatSignature(values);
    }

    internal static string FormatSignature(Dictionary<int, long> values)
    {
        // An item with only a sight or only zero values gets null, the same as one that cannot be
        // parsed.
        if (values == null || values.Count == 0)
        {
            return null;
        }
        // Ids are sorted so JSON key order does not change the result. For example, {5:3, 2:10}
        // gives "2:10;5:3".
        var ids = new List<int>(values.Keys);
        ids.Sort();
        var sb = new StringBuilder(ids.Count * 8);
        for (var i = 0; i < ids.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(';');
            }
            // Invariant culture keeps the signature the same whatever the player's locale.
            sb.Append(ids[i].ToString(CultureInfo.InvariantCulture));
            sb.Append(':');
            sb.Append(values[ids[i]].ToString(CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }
}
