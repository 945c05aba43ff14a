/*
 * Keeps a vertical and a forward offset for each (slot, weapon, sight) and moves the equipped
 * sight's transform by those offsets. Bind must run first: it builds config-safe stems for the
 * known sights and pulls saved values from the config file. Menu actions (Nudge, Save, Reset)
 * change a Session override or the bound config entries, then Reapply runs ApplyScope on every
 * GearPartHolder in the scene. ApplyScope resolves slot, weapon and sight, adds the offsets to
 * localPosition and records what it wrote in Places, so later calls apply only the difference.
 * Front iron sights move through a carrier object, and some weapons reparent the sight onto a bone
 * found by watching a reload. Forget drops per-holder state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using GameData;
using Gear;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Player;
using UnityEngine;

namespace SelectableScopes;

internal static partial class ScopeAlignment
{
    /// <summary>
    /// Distance in meters of one nudge click. Nudged values are also rounded to thousandths.
    /// </summary>
    internal const float Step = 0.005f;
    /// <summary>
    /// Every stored, session or default offset is clamped to ±0.25 m.
    /// </summary>
    private const float Max = 0.25f;
    private const string Section = "Alignment";
    private const string ScopeSuffix = " Scope Vertical";
    private const string ForwardSuffix = " Scope Forward";
    private const string RetiredHandsSuffix = " Aim Hands Vertical";
    private const string CarrierName = "ScopeAlignCarrier";
    /// <summary>
    /// The scope value is multiplied by this sign before it is added to local y. A stored +0.010
    /// becomes a local y change of −0.010.
    /// </summary>
    private const float VisualSign = -1f;
    private const float ForwardSign = 1f;
    /// <summary>
    /// Upper bound on how many transforms one reload snapshot records.
    /// </summary>
    private const int BarrelNodeCap = 512;
    /// <summary>
    /// Minimum Pick score for a node to count as moved. The score is degrees of rotation plus 200 ×
    /// meters of displacement, so 1.5 equals 1.5° or 7.5 mm.
    /// </summary>
    private const float BarrelMoveThreshold = 1.5f;
    /// <summary>
    /// The two bound config entries for one key. Index 0 in ConfigKey is Scope and index 1 is
    /// Forward.
    /// </summary>
    private struct Pair { public BepInEx.Configuration.ConfigEntry<float> Scope; public BepInEx.Configuration.ConfigEntry<float> Forward; }
    /// <summary>
    /// Snapshot of a weapon hierarchy taken while not reloading. It also holds the largest change
    /// seen during a reload, which is logged when no bone is found.
    /// </summary>
    private sealed class ReloadWatch
    {
        /// <summary>
        /// The five lists below run in parallel: index i in every list describes Nodes[i]. Nodes[0]
        /// is the holder root.
        /// </summary>
        public readonly List<Transform> Nodes = new();
        public readonly List<Vector3> LocalPositions = new();
        public readonly List<Quaternion> LocalRotations = new();
        public readonly List<Vector3> WorldPositions = new();
        public readonly List<Quaternion> WorldRotations = new();
        public Vector3 SightPosition;
        public Quaternion SightRotation;
        public bool SawReload;
        public float BestScore;
        public string BestName = "none";
    }
    /// <summary>
    /// Instance IDs remembered per holder pointer. Forget can then clear Places and carrier entries
    /// even when SightPart is already gone.
    /// </summary>
    private struct HeldAlign
    {
        public long SightId;
        public long CarrierId;
        public bool HasCarrier;
    }
    /// <summary>
    /// What OffsetAxes last wrote to a transform. Written is the full localPosition it set, and
    /// Vertical and Depth are the offsets included in it.
    /// </summary>
    private struct PlaceState
    {
        public Vector3 Written;
        public float Vertical;
        public float Depth;
    }

    /// <summary>
    /// Extra forward meters added to the built-in default of the named sight, whatever the weapon.
    /// </summary>
    private static readonly Dictionary<string, float> SightForwardShift = new(StringComparer.OrdinalIgnoreCase) { { "Sight_5", 0.100f } };

    /// <summary>
    /// Sight name to config-safe stem. Only names present here can be nudged, saved or reset.
    /// </summary>
    private static readonly Dictionary<string, string> Stems = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, string> SightsByStem = new(StringComparer.Ordinal);
    /// <summary>
    /// Bound config entries keyed by (slot, weapon key, sight name).
    /// </summary>
    private static readonly Dictionary<(InventorySlot, string, string), Pair> Saved = new();
    /// <summary>
    /// Unsaved nudged values (x = scope, y = forward). These take priority over Saved in
    /// ReadCurrent.
    /// </summary>
    private static readonly Dictionary<(InventorySlot, string, string), Vector2> Session = new();
    /// <summary>
    /// Sight persistent ID to sight name, filled by Bind and used by NameOf.
    /// </summary>
    private static readonly Dictionary<uint, string> NamesById = new();
    /// <summary>
    /// Keyed by Transform instance ID: the offset state last written to that sight or carrier.
    /// </summary>
    private static readonly Dictionary<long, PlaceState> Places = new();
    /// <summary>
    /// Weapon key to a '/'-separated child path from the holder root to the bone the sight follows.
    /// Once a path is learned here, reloads are no longer watched for that weapon.
    /// </summary>
    private static readonly Dictionary<string, string> BarrelPaths = new(StringComparer.Ordinal);
    /// <summary>
    /// Reload snapshots keyed by the holder root's instance ID.
    /// </summary>
    private static readonly Dictionary<long, ReloadWatch> Watches = new();
    private static readonly HashSet<string> BarrelLogged = new(StringComparer.Ordinal);
    /// <summary>
    /// Sight instance ID to the carrier wrapping that front iron sight.
    /// </summary>
    private static readonly Dictionary<long, Transform> FrontCarriers = new();
    private static readonly HashSet<string> LinkedIrons = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cached IsLocalHolder answers keyed by holder pointer. Forget clears them.
    /// </summary>
    private static readonly Dictionary<nint, bool> LocalCache = new();
    private static readonly Dictionary<nint, HeldAlign> HeldAligns = new();
    /// <summary>
    /// Last logged (scope, forward) per "slot|weapon|sight", so each change is logged once.
    /// </summary>
    private static readonly Dictionary<string, Vector2> Logged = new(StringComparer.Ordinal);
    private static bool Bound;

    /// <summary>
    /// Runs only once; later calls return at once. Stems, SightsByStem and NamesById must be filled
    /// before LoadSaved, because LoadSaved maps stems in the file back to sight names.
    /// </summary>
    internal static void Bind(string[] sightNames)
    {
        // Default, repeated, or uncatalogued names get no stem, so they cannot be aligned.
        if (sightNames == null || Bound) return;
        Bound = true;
        HashSet<string> used = new(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < sightNames.Length; i++)
        {
            string name = sightNames[i];
            if (!IsDefault(name) && !Stems.ContainsKey(name) && ScopeCatalog.Sights != null && ScopeCatalog.Sights.TryGetValue(name, out uint id))
            {
                string stem = Stem(name, id, used);
                Stems.Add(name, stem);
                SightsByStem[stem] = name;
                NamesById[id] = name;
            }
        }
        LoadSaved();
    }

    /// <summary>
    /// kind 0 moves the scope value and any other kind moves the forward value. direction is
    /// multiplied by Step. Example: forward 0.012 with direction +1 gives 0.017. At 0.250 with +1
    /// the result clamps to 0.250, so nothing changes and the call returns false.
    /// </summary>
    internal static bool Nudge(InventorySlot slot, string sightName, int kind, int direction)
    {
        if (!TryTarget(slot, sightName, out (InventorySlot, string, string) key, out _)) return false;
        ReadCurrent(key, out float scope, out float forward);
        float value = kind == 0 ? scope : forward;
        float next = Mathf.Clamp(Mathf.Round((value + direction * Step) * 1000f) / 1000f, -Max, Max);
        if (Mathf.Abs(next - value) < 0.0000001f) return false;
        if (kind == 0) scope = next; else forward = next;
        // Both values go into Session, even though only one was changed, so ReadCurrent reads them
        // together from there.
        Session[key] = new Vector2(scope, forward);
        Reapply();
        return true;
    }

    /// <summary>
    /// Copies the current values, session or saved, into the config entries, creating them if
    /// needed. It then drops the session override and writes the config file.
    /// </summary>
    internal static bool Save(InventorySlot slot, string sightName)
    {
        if (!TryTarget(slot, sightName, out (InventorySlot, string, string) key, out string weaponTitle)) return false;
        ReadCurrent(key, out float scope, out float forward);
        Write(key, scope, forward);
        Session.Remove(key);
        Plugin.Instance.Config.Save();
        Plugin.LogSource.LogInfo("Saved alignment for " + SlotName(slot) + " " + weaponTitle + " / " + Label(sightName) + ": scope vertical " + Signed(scope) + ", scope forward " + Signed(forward) + ".");
        Reapply();
        return true;
    }

    /// <summary>
    /// Returns false when there is nothing to undo: no session override, and the saved values
    /// already equal the built-in default within 0.00001. Otherwise the default values are written
    /// into the config entry, creating it if needed.
    /// </summary>
    internal static bool Reset(InventorySlot slot, string sightName)
    {
        if (!TryTarget(slot, sightName, out (InventorySlot, string, string) key, out string weaponTitle)) return false;
        BuiltIn(key.Item2, key.Item3, out float defaultScope, out float defaultForward);
        bool hadSession = Session.Remove(key);
        ReadSaved(key, out float savedScope, out float savedForward);
        if (!hadSession && Math.Abs(savedScope - defaultScope) < 0.00001f && Math.Abs(savedForward - defaultForward) < 0.00001f) return false;
        Write(key, defaultScope, defaultForward);
        Plugin.Instance.Config.Save();
        Plugin.LogSource.LogInfo("Reset alignment for " + SlotName(slot) + " " + weaponTitle + " / " + Label(sightName) + ".");
        Reapply();
        return true;
    }

    /// <summary>
    /// Menu text for a nudge row. When a weapon is equipped and the sight is bound, the current
    /// signed value is appended.
    /// </summary>
    internal static string RowLabel(int kind, int direction, InventorySlot slot, string sightName)
    {
        string baseLabel = kind == 0 ? (direction > 0 ? "Scope up" : "Scope down") : (direction > 0 ? "Scope forward" : "Scope backward");
        if (!TryValues(slot, sightName, out float scope, out float forward, out _, out _)) return baseLabel;
        return baseLabel + "    " + Signed(kind == 0 ? scope : forward);
    }

    /// <summary>
    /// Adds UNSAVED only while a session value differs from the saved or default one.
    /// </summary>
    internal static string SaveLabel(InventorySlot slot, string sightName)
    {
        return TryValues(slot, sightName, out _, out _, out _, out bool pending) && pending ? "Save alignment    UNSAVED" : "Save alignment";
    }

    internal static string ResetLabel() => "Reset alignment";

    /// <summary>
    /// Builds one of three texts: no sight chosen, no usable weapon or unbound sight, or a
    /// multi-line summary of values, weapon and save status.
    /// </summary>
    internal static string Summary(InventorySlot slot, string sightName, bool selected)
    {
        string hand = SlotName(slot);
        if (IsDefault(sightName)) return "Pick a sight to align it on the equipped " + hand.ToLowerInvariant() + " weapon. Each weapon keeps its own alignment.";
        if (!TryValues(slot, sightName, out float scope, out float forward, out string weaponTitle, out bool pending))
            return "Equip a " + hand.ToLowerInvariant() + " weapon, then use the rows at the top. Each click moves the sight " + Step.ToString("0.000", CultureInfo.InvariantCulture) + " m.";
        StringBuilder text = new();
        text.Append("Scope height ").Append(Signed(scope)).Append(" m");
        text.Append('\n').Append("Scope forward ").Append(Signed(forward)).Append(" m");
        text.Append('\n').Append(hand).Append(" weapon: ").Append(weaponTitle);
        text.Append('\n').Append(Status(slot, sightName, pending));
        text.Append('\n').Append(selected ? "Top rows nudge this sight. Save stores it for this weapon. Reset restores the default alignment." : "Top rows change the selected sight.");
        return text.ToString();
    }

    /// <summary>
    /// Skips gear rendered for icon capture and holders that belong to other players. Whatever path
    /// returns or throws, the finally block records the holder's sight and carrier IDs for Forget.
    /// </summary>
    internal static void ApplyScope(GearPartHolder holder)
    {
        if (!Plugin.Ready || holder == null || holder.SightPart == null || IsIconCapture(holder) || !IsLocalHolder(holder)) return;
        Transform authored = holder.SightPart.transform;
        try
        {
            // With no slot or weapon context, a transform this class moved earlier is set back by
            // applying zero offsets. OffsetAxes then subtracts what it had added.
            if (!TryPlacement(holder, out float scope, out float forward, out InventorySlot slot, out string weaponKey, out string sightName))
            {
                Transform orphaned = TrackedIronTarget(authored);
                if (IsTracked(orphaned)) ApplyLocal(orphaned, 0f, 0f);
                return;
            }
            Transform target = IronTarget(holder, authored, sightName);
            float vertical = VisualSign * scope;
            float depth = ForwardSign * forward;
            // An untouched transform with zero offsets is left alone, so no Places entry is made
            // for it. Once tracked, it is updated even when both offsets are zero, which removes
            // any earlier offset.
            if (!(Mathf.Abs(vertical) < 0.0000001f && Mathf.Abs(depth) < 0.0000001f && !IsTracked(target))) { ApplyLocal(target, vertical, depth); LogIfChanged(slot, weaponKey, sightName, scope, forward); }
            if (ScopeCatalog.FollowsBarrel(weaponKey)) FollowBarrel(holder, target, weaponKey);
        }
        finally { RememberAlign(holder, authored); }
    }

    /// <summary>
    /// Clears per-holder caches and offset records. The live SightPart's instance ID takes priority
    /// over the remembered one.
    /// </summary>
    internal static void Forget(GearPartHolder holder)
    {
        if (holder == null) return;
        DropBarrel(holder);
        LocalCache.Remove(holder.Pointer);
        long sightId = 0; bool haveSight = false; long carrierId = 0; bool haveCarrier = false;
        if (HeldAligns.TryGetValue(holder.Pointer, out HeldAlign held))
        {
            HeldAligns.Remove(holder.Pointer);
            sightId = held.SightId;
            haveSight = true;
            carrierId = held.CarrierId;
            haveCarrier = held.HasCarrier;
        }
        Transform authored = holder.SightPart != null ? holder.SightPart.transform : null;
        if (authored != null)
        {
            sightId = authored.GetInstanceID();
            haveSight = true;
        }
        if (!haveSight) return;
        Places.Remove(sightId);
        // A carrier with no parent is destroyed. When the carrier object is already gone it
        // compares equal to null, and the remembered carrier ID is used only to clear Places.
        if (FrontCarriers.TryGetValue(sightId, out Transform carrier)) FrontCarriers.Remove(sightId);
        if (carrier != null)
        {
            Places.Remove(carrier.GetInstanceID());
            if (carrier.parent == null) UnityEngine.Object.Destroy(carrier.gameObject);
        }
        else if (haveCarrier)
        {
            Places.Remove(carrierId);
        }
    }

    /// <summary>
    /// Stores the sight's instance ID, and its carrier's ID if one exists, under the holder
    /// pointer.
    /// </summary>
    private static void RememberAlign(GearPartHolder holder, Transform sight)
    {
        if (holder == null || sight == null) return;
        long sightId = sight.GetInstanceID();
        HeldAlign held = new() { SightId = sightId };
        if (FrontCarriers.TryGetValue(sightId, out Transform carrier) && carrier != null)
        {
            held.CarrierId = carrier.GetInstanceID();
            held.HasCarrier = true;
        }
        HeldAligns[holder.Pointer] = held;
    }

    /// <summary>
    /// Returns the carrier of a front iron sight when one is registered, otherwise the sight
    /// itself.
    /// </summary>
    private static Transform TrackedIronTarget(Transform sight)
    {
        return sight != null && FrontCarriers.TryGetValue(sight.GetInstanceID(), out Transform carrier) && carrier != null ? carrier : sight;
    }

    /// <summary>
    /// Non-iron sights are moved directly. A rear iron sight gets its front mate reparented under
    /// itself, so both move as one. A front iron sight is moved through a carrier that also holds
    /// the rear mate.
    /// </summary>
    private static Transform IronTarget(GearPartHolder holder, Transform sight, string sightName)
    {
        if (!TryIronMate(sightName, out string mateName, out bool front)) return sight;
        if (!front)
        {
            AttachMate(sight, sight, mateName);
            return sight;
        }
        return FrontCarrier(holder, sight, sightName, mateName);
    }

    /// <summary>
    /// Finds or builds the carrier for a front iron sight. It is looked up first in FrontCarriers,
    /// then as the sight's parent by name, so a carrier that lost its dictionary entry is reused.
    /// </summary>
    private static Transform FrontCarrier(GearPartHolder holder, Transform sight, string sightName, string mateName)
    {
        long key = sight.GetInstanceID();
        if (!FrontCarriers.TryGetValue(key, out Transform carrier) || carrier == null)
            carrier = sight.parent != null && sight.parent.name == CarrierName ? sight.parent : null;
        if (carrier == null)
        {
            // Any offset written earlier directly onto the sight is removed first, because offsets
            // will now go to the carrier. Example: scope 0.010 wrote Vertical −0.010, so local y
            // 0.090 goes back to 0.100.
            if (Places.TryGetValue(key, out PlaceState placed))
            {
                Vector3 position = sight.localPosition;
                position.y -= placed.Vertical;
                position.z -= placed.Depth;
                sight.localPosition = position;
                Places.Remove(key);
            }
            // The carrier copies the sight's parent, local pose and sibling order. The sight is
            // reparented with worldPositionStays, so it does not move on screen.
            carrier = new GameObject(CarrierName).transform;
            Transform originalParent = sight.parent;
            int originalIndex = sight.GetSiblingIndex();
            carrier.SetParent(originalParent, false);
            carrier.localPosition = sight.localPosition;
            carrier.localRotation = sight.localRotation;
            carrier.localScale = sight.localScale;
            if (originalParent != null) carrier.SetSiblingIndex(originalIndex);
            sight.SetParent(carrier, true);
            if (LinkedIrons.Add(sightName)) Plugin.LogSource.LogInfo("Front iron " + sightName + " is moved with " + mateName + ". The front mesh was not parented to the rear sight.");
        }
        else if (sight.parent != carrier)
        {
            sight.SetParent(carrier, true);
        }
        FrontCarriers[key] = carrier;
        AttachMate(carrier, sight, mateName);
        EnsureSightAlign(holder, carrier, sight);
        return carrier;
    }

    /// <summary>
    /// Reparents the mate under keepOn, keeping its world pose. It skips the mate when it is
    /// keepOn, the sight, an ancestor of the sight (which would create a cycle), or already a
    /// direct child.
    /// </summary>
    private static void AttachMate(Transform keepOn, Transform sight, string mateName)
    {
        if (keepOn == null || sight == null || string.IsNullOrEmpty(mateName)) return;
        Transform mate = FindMate(sight, mateName);
        if (mate == null || mate == keepOn || mate == sight || sight.IsChildOf(mate) || mate.parent == keepOn) return;
        mate.SetParent(keepOn, true);
    }

    /// <summary>
    /// Looks among the sight's siblings first. If the sight already sits in a carrier, it looks
    /// among the carrier's siblings, which are the original parent's children.
    /// </summary>
    private static Transform FindMate(Transform sight, string mateName)
    {
        Transform parent = sight.parent;
        Transform found = FindDirect(parent, sight, mateName);
        if (found != null) return found;
        return parent != null && parent.name == CarrierName ? FindDirect(parent.parent, parent, mateName) : null;
    }

    /// <summary>
    /// Returns the first direct child matching partName by NamesMatch, ignoring skip.
    /// </summary>
    private static Transform FindDirect(Transform parent, Transform skip, string partName)
    {
        if (parent == null) return null;
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);
            if (child != skip && NamesMatch(child.name, partName)) return child;
        }
        return null;
    }

    /// <summary>
    /// Gives the carrier a "Sight_Align" child and points the holder's and item's sight-look fields
    /// at it, unless they already point inside the carrier. The new node sits at the sight
    /// renderer's bounds center when that renderer is enabled, otherwise at the carrier origin.
    /// </summary>
    private static void EnsureSightAlign(GearPartHolder holder, Transform carrier, Transform sight)
    {
        Transform look = FindNamed(carrier, "Sight_Align");
        if (look == null)
        {
            look = new GameObject("Sight_Align").transform;
            look.SetParent(carrier, false);
            Renderer sightRenderer = sight.GetComponent<Renderer>();
            if (sightRenderer != null && sightRenderer.enabled) look.position = sightRenderer.bounds.center;
        }
        if (holder.m_aSightLook == null || !holder.m_aSightLook.IsChildOf(carrier)) holder.m_aSightLook = look;
        ItemEquippable equippable = holder.GetComponentInParent<ItemEquippable>();
        if (equippable != null && (equippable.SightLookAlign == null || !equippable.SightLookAlign.IsChildOf(carrier)))
            equippable.SightLookAlign = look;
    }

    /// <summary>
    /// Depth-first search, including root itself, for the first transform matching NamesMatch.
    /// </summary>
    private static Transform FindNamed(Transform root, string partName)
    {
        if (root == null) return null;
        if (NamesMatch(root.name, partName)) return root;
        for (int i = 0; i < root.childCount; i++)
        {
            Transform found = FindNamed(root.GetChild(i), partName);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Matches case-insensitively, either exactly or when partName is followed by '(' or a space.
    /// "Sight_Align (1)" and "Sight_Align(Clone)" match "Sight_Align", but "Sight_Align2" does not.
    /// </summary>
    private static bool NamesMatch(string transformName, string partName)
    {
        if (string.Equals(transformName, partName, StringComparison.OrdinalIgnoreCase)) return true;
        if (string.IsNullOrEmpty(transformName) || string.IsNullOrEmpty(partName) || transformName.Length <= partName.Length) return false;
        if (!transformName.StartsWith(partName, StringComparison.OrdinalIgnoreCase)) return false;
        char suffix = transformName[partName.Length];
        return suffix == '(' || suffix == ' ';
    }

    /// <summary>
    /// Example: "IronSights_Rifle_F_Copy" gives remainder "Rifle_F" after stripping "_Copy". It is
    /// front, family "Rifle", mate "IronSights_Rifle_B". The mate prefix keeps the sight name's own
    /// casing. A remainder of just "_F" or "_B" has an empty family and is rejected.
    /// </summary>
    private static bool TryIronMate(string sightName, out string mateName, out bool front)
    {
        mateName = null; front = false;
        if (string.IsNullOrEmpty(sightName) || sightName.Length <= "IronSights_".Length || !sightName.StartsWith("IronSights_", StringComparison.OrdinalIgnoreCase)) return false;
        string remainder = sightName.Substring("IronSights_".Length);
        if (remainder.EndsWith("_Copy_Copy", StringComparison.OrdinalIgnoreCase)) remainder = remainder.Substring(0, remainder.Length - "_Copy_Copy".Length);
        else if (remainder.EndsWith("_Copy", StringComparison.OrdinalIgnoreCase)) remainder = remainder.Substring(0, remainder.Length - "_Copy".Length);
        bool back = remainder.EndsWith("_B", StringComparison.OrdinalIgnoreCase);
        front = remainder.EndsWith("_F", StringComparison.OrdinalIgnoreCase);
        if (!front && !back) return false;
        string family = remainder.Substring(0, remainder.Length - 2);
        if (family.Length == 0) return false;
        mateName = sightName.Substring(0, "IronSights_".Length) + family + (front ? "_B" : "_F");
        return true;
    }

    /// <summary>
    /// Runs ApplyScope on every GearPartHolder so a changed value shows at once. Exceptions are
    /// only logged at debug level.
    /// </summary>
    private static void Reapply()
    {
        try
        {
            var holders = UnityEngine.Object.FindObjectsOfType<GearPartHolder>();
            if (holders != null) for (int i = 0; i < holders.Count; i++) ApplyScope(holders[i]);
        }
        catch (Exception ex) { Plugin.LogSource.LogDebug("Alignment refresh: " + ex.Message); }
    }

    /// <summary>
    /// The transform is written only when the result differs by more than 0.0001 m. OffsetAxes
    /// still records the state either way.
    /// </summary>
    private static void ApplyLocal(Transform target, float vertical, float depth)
    {
        if (target == null) return;
        Vector3 position = OffsetAxes(target.GetInstanceID(), target.localPosition, vertical, depth);
        if ((position - target.localPosition).sqrMagnitude > 0.00000001f) target.localPosition = position;
    }

    /// <summary>
    /// Returns the new local position and records it. If the position still equals the last write,
    /// only the change in offsets is added. If something else moved the transform, the current
    /// position is taken as the new base and the full offset is added. Example: written y 0.090
    /// with Vertical −0.010, new vertical −0.015 gives 0.085.
    /// </summary>
    private static Vector3 OffsetAxes(long id, Vector3 position, float vertical, float depth)
    {
        if (Places.TryGetValue(id, out PlaceState applied))
        {
            Vector3 external = position - applied.Written;
            if (external.sqrMagnitude <= 0.00000001f)
            {
                // Same position and same offsets: returns without touching Places.
                if (Mathf.Abs(applied.Vertical - vertical) <= 0.0000001f && Mathf.Abs(applied.Depth - depth) <= 0.0000001f) return position;
                position.y += vertical - applied.Vertical;
                position.z += depth - applied.Depth;
            }
            else
            {
                position.y += vertical;
                position.z += depth;
            }
        }
        else
        {
            position.y += vertical;
            position.z += depth;
        }
        Places[id] = new PlaceState { Written = position, Vertical = vertical, Depth = depth };
        return position;
    }

    private static bool IsTracked(Transform target) => target != null && Places.ContainsKey(target.GetInstanceID());

    /// <summary>
    /// Drops the record, so the next offset is added in full instead of as a difference.
    /// </summary>
    private static void ForgetTransform(Transform target)
    {
        if (target != null) Places.Remove(target.GetInstanceID());
    }

    /// <summary>
    /// Makes the sight follow a barrel-like bone during reload. With a learned path, the sight is
    /// reparented to that bone outside reload, or kept there. Without one, a snapshot is refreshed
    /// each call while not reloading, and during a reload the moving bone is picked, stored and
    /// adopted.
    /// </summary>
    private static void FollowBarrel(GearPartHolder holder, Transform target, string weaponKey)
    {
        if (holder == null || target == null || string.IsNullOrEmpty(weaponKey)) return;
        Transform root = holder.transform;
        if (root == null) return;
        if (BarrelPaths.TryGetValue(weaponKey, out string path))
        {
            Transform bone = Walk(root, path);
            if (bone != null && bone != target && !bone.IsChildOf(target))
            {
                ItemEquippable item = holder.GetComponentInParent<ItemEquippable>();
                // Reparenting is not started mid-reload, when the bone is already displaced. Adopt
                // returns at once if the sight is already a child of the bone.
                if (target.parent == bone || item == null || !item.IsReloading) Adopt(target, bone, null);
            }
            return;
        }
        long key = root.GetInstanceID();
        ItemEquippable equippable = holder.GetComponentInParent<ItemEquippable>();
        bool reloading = equippable != null && equippable.IsReloading;
        if (!Watches.TryGetValue(key, out ReloadWatch watch)) Watches[key] = watch = new ReloadWatch();
        if (!reloading)
        {
            // A reload ended without picking a bone. The largest change seen is logged once per
            // weapon.
            if (watch.SawReload && BarrelLogged.Add(weaponKey))
                Plugin.LogSource.LogInfo(ScopeCatalog.WeaponTitleFor(weaponKey, null) + " reload did not move a separate barrel bone. Largest change was " + watch.BestName + " at " + watch.BestScore.ToString("0.0", CultureInfo.InvariantCulture) + ". " + DescribeFront(holder));
            // Refreshed on every non-reload call, so the snapshot holds the last pose before a
            // reload begins.
            Capture(root, target, watch);
            watch.SawReload = false; watch.BestScore = 0; watch.BestName = "none";
            return;
        }
        // If a reload is first seen with no snapshot, the current mid-reload pose becomes the
        // baseline.
        if (watch.Nodes.Count == 0) { Capture(root, target, watch); watch.SawReload = true; return; }
        watch.SawReload = true;
        Transform rotated = Pick(watch, target, holder.m_aMuzzle);
        // Rejects the sight, the root and anything inside the sight, because reparenting the sight
        // onto those would fail or form a cycle.
        if (rotated == null || rotated == target || rotated == root || rotated.IsChildOf(target)) return;
        string found = PathFrom(rotated, root);
        if (string.IsNullOrEmpty(found)) return;
        BarrelPaths[weaponKey] = found;
        Adopt(target, rotated, watch);
        if (BarrelLogged.Add(weaponKey)) Plugin.LogSource.LogInfo(ScopeCatalog.WeaponTitleFor(weaponKey, null) + " sight follows " + found + " during reload.");
    }

    private static void DropBarrel(GearPartHolder holder)
    {
        if (holder != null) Watches.Remove(holder.transform.GetInstanceID());
    }

    /// <summary>
    /// Reparents the target under bone, keeping its world pose. With a snapshot, the target is then
    /// placed where it sat relative to the bone's captured pose, which undoes the bone's reload
    /// motion: local position = inverse(captured bone rotation) × (captured sight position −
    /// captured bone position).
    /// </summary>
    private static void Adopt(Transform target, Transform bone, ReloadWatch watch)
    {
        if (target.parent == bone) return;
        long id = target.GetInstanceID();
        bool had = Places.TryGetValue(id, out PlaceState applied);
        target.SetParent(bone, true);
        if (watch != null)
        {
            int index = watch.Nodes.IndexOf(bone);
            if (index >= 0)
            {
                Quaternion from = watch.WorldRotations[index];
                target.localRotation = Quaternion.Inverse(from) * watch.SightRotation;
                target.localPosition = Quaternion.Inverse(from) * (watch.SightPosition - watch.WorldPositions[index]);
            }
        }
        // The current local position is recorded as written, with the earlier offsets, so
        // OffsetAxes treats it as already offset and applies only later changes.
        Places[id] = new PlaceState { Written = target.localPosition, Vertical = had ? applied.Vertical : 0f, Depth = had ? applied.Depth : 0f };
    }

    private static void Capture(Transform root, Transform sight, ReloadWatch watch)
    {
        watch.SightPosition = sight.position; watch.SightRotation = sight.rotation;
        watch.Nodes.Clear(); watch.LocalPositions.Clear(); watch.LocalRotations.Clear(); watch.WorldPositions.Clear(); watch.WorldRotations.Clear();
        AddNodes(root, sight, watch);
    }

    /// <summary>
    /// Depth-first recording of each node's local and world pose. It stops at BarrelNodeCap and
    /// leaves out the sight and its children.
    /// </summary>
    private static void AddNodes(Transform node, Transform sight, ReloadWatch watch)
    {
        if (node == null || watch.Nodes.Count >= BarrelNodeCap || node == sight || node.IsChildOf(sight)) return;
        watch.Nodes.Add(node);
        watch.LocalPositions.Add(node.localPosition);
        watch.LocalRotations.Add(node.localRotation);
        watch.WorldPositions.Add(node.position);
        watch.WorldRotations.Add(node.rotation);
        for (int i = 0; i < node.childCount; i++) AddNodes(node.GetChild(i), sight, watch);
    }

    /// <summary>
    /// Compares each snapshot node's local pose now with its captured one. A node named as a barrel
    /// that passes the threshold wins: highest score first, and within 0.01 the shallower node.
    /// Otherwise the highest-scoring non-ignored mover wins, and a mover holding the muzzle
    /// replaces it only with a strictly higher score.
    /// </summary>
    private static Transform Pick(ReloadWatch watch, Transform sight, Transform muzzle)
    {
        Transform muzzleMover = null;
        float muzzleMoverScore = 0f;
        bool barrelNameMoved = false;
        Transform bestBarrel = null;
        float bestBarrelScore = 0f;
        int bestBarrelDepth = int.MaxValue;
        Transform genericMover = null;
        float genericMoverScore = 0f;
        Transform root = watch.Nodes.Count > 0 ? watch.Nodes[0] : null;
        bool muzzleOnPart = muzzle != null && root != null && (muzzle == root || muzzle.IsChildOf(root));
        for (int i = 0; i < watch.Nodes.Count; i++)
        {
            Transform node = watch.Nodes[i];
            if (node == null || node == root || node == sight || node.IsChildOf(sight)) continue;
            float angle = Quaternion.Angle(watch.LocalRotations[i], node.localRotation);
            // Example: 3° of rotation plus 0.01 m of movement scores 3 + 2 = 5.
            float length = (node.localPosition - watch.LocalPositions[i]).magnitude * 200f;
            float score = angle + length;
            if (score > watch.BestScore) { watch.BestScore = score; watch.BestName = PathFrom(node, root); }
            if (IsBarrelName(node.name))
            {
                // Set for every barrel-named node visited, whether or not it passed the threshold.
                barrelNameMoved = true;
                if (score >= BarrelMoveThreshold)
                {
                    int depth = DepthUnder(node, root);
                    if (score > bestBarrelScore + 0.01f || (Mathf.Abs(score - bestBarrelScore) <= 0.01f && depth < bestBarrelDepth))
                    {
                        bestBarrel = node; bestBarrelScore = score; bestBarrelDepth = depth;
                    }
                }
            }
            else if (score >= BarrelMoveThreshold && !IsIgnoredMover(node.name))
            {
                if (muzzleOnPart && (node == muzzle || muzzle.IsChildOf(node)))
                {
                    if (score > muzzleMoverScore) { muzzleMover = node; muzzleMoverScore = score; }
                }
                else if (score > genericMoverScore) { genericMover = node; genericMoverScore = score; }
            }
        }
        if (bestBarrel != null) return bestBarrel;
        // A barrel-named node exists but none moved enough yet, so no other mover is chosen.
        if (barrelNameMoved) return null;
        Transform picked = genericMover;
        float pickedScore = genericMoverScore;
        if (muzzleMover != null && muzzleMoverScore > pickedScore) { picked = muzzleMover; pickedScore = muzzleMoverScore; }
        return picked;
    }

    /// <summary>
    /// Follows the path one child at a time by exact ordinal name, taking the first match at each
    /// level. Returns null if any segment is missing.
    /// </summary>
    private static Transform Walk(Transform root, string path)
    {
        if (root == null || string.IsNullOrEmpty(path)) return null;
        string[] names = path.Split('/');
        Transform current = root;
        for (int i = 0; i < names.Length; i++)
        {
            Transform next = null;
            for (int j = 0; j < current.childCount; j++)
            {
                Transform child = current.GetChild(j);
                if (string.Equals(child.name, names[i], StringComparison.Ordinal)) { next = child; break; }
            }
            if (next == null) return null;
            current = next;
        }
        return current;
    }

    /// <summary>
    /// Builds the child path from root down to node, at most 32 levels. Returns null when node is
    /// root or root is not an ancestor within that range.
    /// </summary>
    private static string PathFrom(Transform node, Transform root)
    {
        if (node == null || node == root) return null;
        List<string> names = new();
        Transform current = node;
        int guard = 0;
        while (current != null && current != root && guard++ < 32) { names.Add(current.name); current = current.parent; }
        if (current != root) return null;
        names.Reverse();
        return String.Join("/", names.ToArray());
    }

    /// <summary>
    /// Counts parent steps from node to root, capped at 32.
    /// </summary>
    private static int DepthUnder(Transform node, Transform root)
    {
        int depth = 0;
        Transform current = node;
        while (current != null && current != root && depth < 32) { depth++; current = current.parent; }
        return depth;
    }

    /// <summary>
    /// Names containing "align" are excluded before the "barrel" and "fold" substring checks.
    /// </summary>
    private static bool IsBarrelName(string name)
    {
        if (string.IsNullOrEmpty(name) || name.IndexOf("align", StringComparison.OrdinalIgnoreCase) >= 0) return false;
        return ContainsToken(name, "barrel") || ContainsToken(name, "fold");
    }

    /// <summary>
    /// Substring matches, so for example "mag" also matches "magazine". Empty names and the carrier
    /// object are ignored too.
    /// </summary>
    private static bool IsIgnoredMover(string name)
    {
        if (string.IsNullOrEmpty(name)) return true;
        return ContainsToken(name, "cylinder") || ContainsToken(name, "drum") || ContainsToken(name, "hammer") || ContainsToken(name, "trigger") || ContainsToken(name, "bullet") || ContainsToken(name, "shell") || ContainsToken(name, "casing") || ContainsToken(name, "cartridge") || ContainsToken(name, "mag") || ContainsToken(name, "speedloader") || ContainsToken(name, "ejector") || ContainsToken(name, "sight") || ContainsToken(name, "align") || ContainsToken(name, "hand") || ContainsToken(name, "flash") || string.Equals(name, CarrierName, StringComparison.Ordinal);
    }

    private static bool ContainsToken(string name, string token) => name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// True when the holder is the gear object, or inside the gear object, that the icon renderer's
    /// current job has loaded.
    /// </summary>
    private static bool IsIconCapture(GearPartHolder holder)
    {
        GearIconRendering current = GearIconRendering.Current;
        var job = current != null ? current.m_currentJob : null;
        GameObject loaded = job != null ? job.loadedGearGO : null;
        if (loaded == null) return false;
        Transform capture = loaded.transform;
        Transform asking = holder.transform;
        return asking == capture || asking.IsChildOf(capture);
    }

    /// <summary>
    /// Walks up from the holder. The first lobby bar with a player, or the first player agent,
    /// decides the answer. A holder under neither counts as local. The result is cached until
    /// Forget.
    /// </summary>
    private static bool IsLocalHolder(GearPartHolder holder)
    {
        if (LocalCache.TryGetValue(holder.Pointer, out bool known)) return known;
        known = true;
        for (Transform current = holder.transform; current != null; current = current.parent)
        {
            var lobby = current.GetComponent<CellMenu.CM_PlayerLobbyBar>();
            if (lobby != null && lobby.m_player != null) { known = lobby.m_player.IsLocal; break; }
            var agent = current.GetComponent<Player.PlayerAgent>();
            if (agent != null) { known = agent.IsLocallyOwned; break; }
        }
        LocalCache[holder.Pointer] = known;
        return known;
    }

    private static bool TryPlacement(GearPartHolder holder, out float scope, out float forward, out InventorySlot slot, out string weaponKey, out string sightName)
    {
        scope = forward = 0f; slot = default; weaponKey = null;
        if (!TryContext(holder, out slot, out weaponKey, out sightName)) return false;
        ReadCurrent((slot, weaponKey, sightName), out scope, out forward);
        return true;
    }

    /// <summary>
    /// Sight name comes from the holder's sight data. The gear range comes from the holder, or
    /// failing that from the parent item, and is mapped to a weapon key and slot. If that fails,
    /// the slot being edited in the loadout menu and its equipped weapon are used.
    /// </summary>
    private static bool TryContext(GearPartHolder holder, out InventorySlot slot, out string weaponKey, out string sightName)
    {
        slot = default; weaponKey = null;
        sightName = NameOf(holder != null ? holder.SightData : null);
        if (IsDefault(sightName)) return false;

        GearIDRange range = holder.GearIDRange;
        if (range == null)
        {
            var item = holder.GetComponentInParent<ItemEquippable>();
            range = item != null ? item.GearIDRange : null;
        }
        if (range != null)
        {
            weaponKey = ScopeCatalog.WeaponKeyFor(range);
            if (weaponKey != null && TrySlot(weaponKey, sightName, out slot)) return true;
        }

        if (!ScopeLoadoutCategory.TryEditing(out slot) || !TryEquipped(slot, out weaponKey, out _, out _))
        {
            weaponKey = null;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Finds which local slot has this weapon key equipped. If both slots have it, the slot whose
    /// chosen sight is this sight wins, and Primary is used when that does not settle it.
    /// </summary>
    private static bool TrySlot(string weaponKey, string sightName, out InventorySlot slot)
    {
        bool primary = string.Equals(EquippedKey(InventorySlot.GearStandard), weaponKey, StringComparison.Ordinal);
        bool special = string.Equals(EquippedKey(InventorySlot.GearSpecial), weaponKey, StringComparison.Ordinal);
        if (primary && !special) { slot = InventorySlot.GearStandard; return true; }
        if (special && !primary) { slot = InventorySlot.GearSpecial; return true; }
        if (primary && special)
        {
            bool specialSight = string.Equals(ScopeChoices.Display(InventorySlot.GearSpecial), sightName, StringComparison.Ordinal);
            bool primarySight = string.Equals(ScopeChoices.Display(InventorySlot.GearStandard), sightName, StringComparison.Ordinal);
            slot = specialSight && !primarySight ? InventorySlot.GearSpecial : InventorySlot.GearStandard;
            return true;
        }
        slot = default;
        return false;
    }

    private static string EquippedKey(InventorySlot slot)
    {
        TryEquipped(slot, out string key, out _, out _);
        return key;
    }

    private static bool TryEquipped(InventorySlot slot, out string weaponKey, out string weaponTitle, out GearIDRange range)
    {
        weaponKey = null; weaponTitle = null;
        BackpackItem item = PlayerBackpackManager.GetLocalItem(slot);
        range = item != null ? item.GearIDRange : null;
        if (range == null) return false;
        weaponKey = ScopeCatalog.WeaponKeyFor(range);
        if (weaponKey == null) return false;
        weaponTitle = ScopeCatalog.WeaponTitleFor(weaponKey, range);
        return true;
    }

    /// <summary>
    /// Needs a weapon in the slot whose range maps to a key, and a sight bound by Bind.
    /// </summary>
    private static bool TryTarget(InventorySlot slot, string sightName, out (InventorySlot, string, string) key, out string weaponTitle)
    {
        key = default; weaponTitle = null;
        if (!TryEquipped(slot, out string weaponKey, out weaponTitle, out _) || !Stems.ContainsKey(sightName)) return false;
        key = (slot, weaponKey, sightName);
        return true;
    }

    /// <summary>
    /// pending is true only when a session value exists and differs from the saved or default value
    /// by more than 0.00001.
    /// </summary>
    private static bool TryValues(InventorySlot slot, string sightName, out float scope, out float forward, out string weaponTitle, out bool pending)
    {
        scope = forward = 0f; weaponTitle = null; pending = false;
        if (!TryTarget(slot, sightName, out var key, out weaponTitle)) return false;
        ReadCurrent(key, out scope, out forward);
        ReadSaved(key, out float saved, out float savedForward);
        pending = Session.ContainsKey(key) && (Mathf.Abs(saved - scope) > 0.00001f || Mathf.Abs(savedForward - forward) > 0.00001f);
        return true;
    }

    /// <summary>
    /// Precedence: session value, then saved config entry, then built-in default.
    /// </summary>
    private static void ReadCurrent((InventorySlot, string, string) key, out float scope, out float forward)
    {
        if (Session.TryGetValue(key, out Vector2 value)) { scope = Mathf.Clamp(value.x, -Max, Max); forward = Mathf.Clamp(value.y, -Max, Max); return; }
        ReadSaved(key, out scope, out forward);
    }

    private static void ReadSaved((InventorySlot, string, string) key, out float scope, out float forward)
    {
        if (!Saved.TryGetValue(key, out Pair value)) { BuiltIn(key.Item2, key.Item3, out scope, out forward); return; }
        scope = Mathf.Clamp(value.Scope.Value, -Max, Max); forward = Mathf.Clamp(value.Forward.Value, -Max, Max);
    }

    /// <summary>
    /// Starts from the catalog default for the weapon, or zero when it has none, then adds any
    /// sight-specific forward shift. Example: Sight_5 on a weapon with no default gives forward
    /// 0.100. Both values are rounded to thousandths and clamped.
    /// </summary>
    private static void BuiltIn(string weaponKey, string sightName, out float scope, out float forward)
    {
        if (weaponKey == null || !ScopeCatalog.TryAlignmentDefault(weaponKey, out scope, out forward)) { scope = 0f; forward = 0f; }
        if (sightName != null && SightForwardShift.TryGetValue(sightName, out float shift)) forward += shift;
        scope = Snap(scope); forward = Snap(forward);
    }

    private static float Snap(float value) => Mathf.Clamp(Mathf.Round(value * 1000f) / 1000f, -Max, Max);

    private static string Status(InventorySlot slot, string sightName, bool pending)
    {
        if (pending) return "Not saved yet.";
        if (TryTarget(slot, sightName, out var key, out _) && Saved.ContainsKey(key)) return "Saved for this weapon and sight.";
        return "Default alignment for this weapon.";
    }

    /// <summary>
    /// Does nothing for a sight without a stem.
    /// </summary>
    private static void Write((InventorySlot, string, string) key, float scope, float forward)
    {
        if (!Ensure(key)) return;
        var pair = Saved[key];
        pair.Scope.Value = Mathf.Clamp(scope, -Max, Max);
        pair.Forward.Value = Mathf.Clamp(forward, -Max, Max);
    }

    /// <summary>
    /// Binds the two config entries, with built-in defaults as their initial values. Keys look like
    /// "Primary &lt;weapon key&gt; &lt;stem&gt; Scope Vertical". When the file already holds a
    /// value for that key, Bind returns the stored value rather than the default.
    /// </summary>
    private static bool Ensure((InventorySlot, string, string) key)
    {
        if (Saved.ContainsKey(key)) return true;
        if (!Stems.TryGetValue(key.Item3, out string stem)) return false;
        string section = SlotName(key.Item1) + " weapon " + key.Item2 + ", sight " + key.Item3 + ". Meters. Stored for this weapon and sight only.";
        BuiltIn(key.Item2, key.Item3, out float scope, out float forward);
        Saved[key] = new Pair
        {
            Scope = Plugin.Instance.Config.Bind(Section, ConfigKey(key.Item1, key.Item2, stem, 0), scope, section + " Positive moves up."),
            Forward = Plugin.Instance.Config.Bind(Section, ConfigKey(key.Item1, key.Item2, stem, 1), forward, section + " Positive moves the sight forward, toward the muzzle.")
        };
        return true;
    }

    /// <summary>
    /// Scans the config file text for keys in the Alignment section, then binds each one
    /// recognised, so its stored value is loaded. Old hand-offset keys and shared keys without a
    /// slot or weapon are only logged and never loaded.
    /// </summary>
    private static void LoadSaved()
    {
        string file = Path.Combine(Paths.ConfigPath, "SelectableScopes.cfg");
        if (!File.Exists(file)) return;
        bool inSection = false; bool skippedRetiredHands = false; HashSet<(InventorySlot, string, string)> wanted = new();
        foreach (string rawLine in File.ReadAllLines(file))
        {
            string line = rawLine.Trim();
            // Each bracketed line starts a section. Only lines inside [Alignment] are read.
            if (line.Length >= 2 && line[0] == '[' && line[line.Length - 1] == ']') { inSection = string.Equals(line.Substring(1, line.Length - 2), Section, StringComparison.Ordinal); continue; }
            if (!inSection || line.Length == 0 || line[0] == '#') continue;
            int separator = line.IndexOf('=');
            if (separator <= 0) continue;
            string key = line.Substring(0, separator).Trim();
            if (key.EndsWith(RetiredHandsSuffix, StringComparison.Ordinal)) { if (!skippedRetiredHands) { skippedRetiredHands = true; Plugin.LogSource.LogInfo("Aim hands alignment entries are ignored. Forward and backward alignment replaces them."); } continue; }
            if (TryParseConfigKey(key, out InventorySlot slot, out string weaponKey, out string stem, out _))
            {
                if (SightsByStem.TryGetValue(stem, out string sightName)) wanted.Add((slot, weaponKey, sightName));
                else Plugin.LogSource.LogWarning("Unknown alignment entry '" + key + "'. It was not loaded.");
            }
            else if (key.EndsWith(ScopeSuffix, StringComparison.Ordinal) || key.EndsWith(ForwardSuffix, StringComparison.Ordinal))
            {
                if (float.TryParse(line.Substring(separator + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float ignored) && Mathf.Abs(ignored) > 0.00001f)
                    Plugin.LogSource.LogInfo("Ignored shared alignment '" + key + "' = " + Signed(ignored) + ". Save it again for each weapon.");
            }
        }
        foreach (var key in wanted) Ensure(key);
    }

    /// <summary>
    /// Example: "Special abc Sight_5 Scope Forward" gives kind 1, slot Special, weapon key "abc"
    /// and stem "Sight_5". The weapon key cannot contain a space, and everything after the second
    /// space is the stem.
    /// </summary>
    private static bool TryParseConfigKey(string key, out InventorySlot slot, out string weaponKey, out string stem, out int kind)
    {
        slot = default; weaponKey = null; stem = null; kind = 0;
        string suffix = null;
        if (key.EndsWith(ScopeSuffix, StringComparison.Ordinal)) suffix = ScopeSuffix;
        else if (key.EndsWith(ForwardSuffix, StringComparison.Ordinal)) { kind = 1; suffix = ForwardSuffix; }
        else return false;
        string prefix = key.Substring(0, key.Length - suffix.Length);
        int separator = prefix.IndexOf(' ');
        if (separator <= 0) return false;
        string slotText = prefix.Substring(0, separator);
        if (string.Equals(slotText, "Primary", StringComparison.Ordinal)) slot = InventorySlot.GearStandard;
        else if (string.Equals(slotText, "Special", StringComparison.Ordinal)) slot = InventorySlot.GearSpecial;
        else return false;
        string rest = prefix.Substring(separator + 1);
        int weaponSeparator = rest.IndexOf(' ');
        if (weaponSeparator <= 0) return false;
        weaponKey = rest.Substring(0, weaponSeparator);
        stem = rest.Substring(weaponSeparator + 1);
        return weaponKey.Length > 0 && stem.Length > 0;
    }

    private static string ConfigKey(InventorySlot slot, string weaponKey, string stem, int kind) => SlotName(slot) + " " + weaponKey + " " + stem + (kind == 0 ? ScopeSuffix : ForwardSuffix);

    /// <summary>
    /// The first value seen for a key is recorded but not logged when both offsets are zero.
    /// </summary>
    private static void LogIfChanged(InventorySlot slot, string weaponKey, string sightName, float scope, float forward)
    {
        string key = SlotName(slot) + "|" + weaponKey + "|" + sightName;
        if (Logged.TryGetValue(key, out Vector2 previous) && Mathf.Abs(previous.x - scope) < 0.00001f && Mathf.Abs(previous.y - forward) < 0.00001f) return;
        bool first = !Logged.ContainsKey(key);
        Logged[key] = new Vector2(scope, forward);
        if (first && Mathf.Abs(scope) < 0.00001f && Mathf.Abs(forward) < 0.00001f) return;
        Plugin.LogSource.LogInfo("Alignment " + SlotName(slot) + " " + weaponKey + " / " + Label(sightName) + ": scope vertical " + Signed(scope) + ", scope forward " + Signed(forward) + ".");
    }

    /// <summary>
    /// Names registered by Bind for the persistent ID take priority over the data block's own name.
    /// </summary>
    private static string NameOf(GearSightPartDataBlock block)
    {
        if (block == null) return null;
        if (NamesById.TryGetValue(block.persistentID, out string known)) return known;
        if (!string.IsNullOrWhiteSpace(block.name)) return block.name;
        return null;
    }

    /// <summary>
    /// Replaces whitespace and the characters # = [ ] with '_' and trims underscores. Example:
    /// "Sight 5 [x]" becomes "Sight_5__x". An empty result becomes "Sight", and a repeated stem
    /// gets "_" plus the sight ID appended.
    /// </summary>
    private static string Stem(string sightName, uint sightId, HashSet<string> used)
    {
        StringBuilder safe = new(sightName.Length);
        foreach (char c in sightName) safe.Append(c == ' ' || c == '\t' || c == '\n' || c == '\r' || c == '#' || c == '=' || c == '[' || c == ']' ? '_' : c);
        string stem = safe.ToString().Trim('_');
        if (stem.Length == 0) stem = "Sight";
        if (!used.Add(stem)) { stem = stem + "_" + sightId.ToString(CultureInfo.InvariantCulture); used.Add(stem); }
        return stem;
    }

    /// <summary>
    /// Appends the catalog title in parentheses when there is one and it differs from the name.
    /// </summary>
    private static string Label(string sightName)
    {
        string title = ScopeCatalog.Title(sightName);
        return string.IsNullOrWhiteSpace(title) || string.Equals(title, sightName, StringComparison.Ordinal) ? sightName : sightName + " (" + title + ")";
    }

    private static string SlotName(InventorySlot slot) => slot == InventorySlot.GearSpecial ? "Special" : "Primary";
    /// <summary>
    /// Four decimals with an explicit sign, for example +0.0050 or -0.0100.
    /// </summary>
    private static string Signed(float value) => value.ToString("+0.0000;-0.0000", CultureInfo.InvariantCulture);
    /// <summary>
    /// Null, empty and "Default" all mean no sight is chosen.
    /// </summary>
    private static bool IsDefault(string sightName) => string.IsNullOrEmpty(sightName) || string.Equals(sightName, "Default", StringComparison.Ordinal);
}
