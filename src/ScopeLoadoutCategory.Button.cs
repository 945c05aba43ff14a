using CellMenu;
using Localization;
using UnityEngine;

namespace SelectableScopes
{
    internal static partial class ScopeLoadoutCategory
    {
        // The game's localizers write their string-table text back into a
        // copied button or card, over the text the plugin sets.
        private static void RemoveLocalizers(GameObject root)
        {
            if (root == null)
            {
                return;
            }

            // Inactive texts are included, so a text shown later keeps its text too. Disabling stops
            // them at once; Destroy only takes effect at the end of the frame.
            LocalizedText[] localizers = root.GetComponentsInChildren<LocalizedText>(true);
            for (int i = 0; i < localizers.Length; i++)
            {
                LocalizedText localizer = localizers[i];
                if (localizer == null)
                {
                    continue;
                }
                localizer.enabled = false;
                UnityEngine.Object.Destroy(localizer);
            }
        }

        // Size the button to its measured label, with the background and the
        // hitbox following the new size.
        private static void FitButton(CM_LobbyScrollItem button, float width, float height)
        {
            RectTransform rect = button.GetComponent<RectTransform>();
            if (rect == null)
            {
                return;
            }

            rect.sizeDelta = new Vector2(width, height);

            Transform background = FindChild(button.transform, "Background");
            RectTransform backgroundRect = background != null
                ? background.GetComponent<RectTransform>()
                : null;
            if (backgroundRect != null && backgroundRect != rect)
            {
                backgroundRect.sizeDelta = new Vector2(width, height);
            }

            AlignCollider(button, rect, width, height);
            if (button.m_collider != null)
            {
                button.m_collider.enabled = true;
            }
        }
    }
}
