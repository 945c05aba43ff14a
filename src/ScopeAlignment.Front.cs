using System.Globalization;
using Gear;
using UnityEngine;

namespace SelectableScopes;

internal static partial class ScopeAlignment
{
    /// <summary>
    /// Names the muzzle and the node farthest forward on the weapon model, with their forward
    /// distance from the model's root, so a barrel that never moved can still be found by hand.
    /// </summary>
    private static string DescribeFront(GearPartHolder holder)
    {
        Transform root = holder != null ? holder.transform : null;
        if (root == null) return "No weapon model to describe.";
        Transform front = Foremost(root, root, null);
        string text = "Front of the model: " + Place(front, root) + ".";
        Transform muzzle = holder.m_aMuzzle;
        if (muzzle != null && muzzle != front && muzzle.IsChildOf(root)) text += " Muzzle: " + Place(muzzle, root) + ".";
        return text;
    }

    private static Transform Foremost(Transform node, Transform root, Transform best)
    {
        if (node != root && (best == null || root.InverseTransformPoint(node.position).z > root.InverseTransformPoint(best.position).z)) best = node;
        for (int i = 0; i < node.childCount; i++) best = Foremost(node.GetChild(i), root, best);
        return best;
    }

    private static string Place(Transform node, Transform root)
    {
        if (node == null) return "nothing";
        return (PathFrom(node, root) ?? node.name) + " at " + root.InverseTransformPoint(node.position).z.ToString("0.000", CultureInfo.InvariantCulture) + " m";
    }
}
