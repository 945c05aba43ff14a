/*
 * Adds a SCOPES button to the local player's lobby bar and runs the popup it opens, where each
 * weapon slot gets a list of sights plus rows that nudge and save the scope's alignment.
 * EnsureButton clones the bar's clothes button, places it just right of the WEAPONS header, then
 * moves it clear of any overlapping sibling card. Pressing it calls Open, which builds or reuses
 * the bar's scroll window, adds PRIMARY and SPECIAL headers and calls Draw. Draw destroys the
 * previous rows, creates six control rows and then the sorted sights, and binds each row's press
 * and hover callbacks. OpenBar, OpenSlot and the parallel Cards and RowNames lists are shared by
 * every redraw, callback and cleanup pass.
 */
using System;
using System.Collections.Generic;
using CellMenu;
using GTFO.API;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SelectableScopes
{
    // Adds SCOPES to the player-lobby bar and owns the popup it opens.
    internal static partial class ScopeLoadoutCategory
    {
        /// <summary>
        /// ButtonName is given to the cloned lobby button and CardName to every popup row clone;
        /// lookups go through the dictionaries and lists below, not these names.
        /// </summary>
        private const string ButtonName = "SelectableScopes.Button";
        private const string CardName = "SelectableScopes.Sight";

        // Sentinel names for the adjust and alignment-commit rows. Real sight
        // names never start with a control byte, so these cannot collide.
        private const string ScopeUpId = "\x01scope-up";
        private const string ScopeDownId = "\x01scope-down";
        private const string ForwardId = "\x01scope-forward";
        private const string BackId = "\x01scope-back";
        private const string SaveId = "\x01align-save";
        private const string ResetId = "\x01align-reset";
        /// <summary>
        /// SaveColor and ResetColor tint the two commit rows, and Accent tints the adjust rows and
        /// the SCOPES label.
        /// </summary>
        private static readonly Color SaveColor = new Color(0.62f, 1f, 0.62f, 1f);
        private static readonly Color ResetColor = new Color(1f, 0.78f, 0.45f, 1f);
        private static readonly Color Accent = new Color(0.54f, 0.71f, 0.98f, 1f);

        /// <summary>
        /// One cloned button per lobby bar, keyed by the bar's native pointer so that different
        /// managed wrappers of the same bar still find the same entry.
        /// </summary>
        private static readonly Dictionary<IntPtr, CM_LobbyScrollItem> Buttons
            = new Dictionary<IntPtr, CM_LobbyScrollItem>();
        /// <summary>
        /// Same keys as Buttons but holding the bar itself, so ReleaseDestroyed can detect a
        /// destroyed bar through Unity's null comparison and destroy its button.
        /// </summary>
        private static readonly Dictionary<IntPtr, CM_PlayerLobbyBar> ButtonBars
            = new Dictionary<IntPtr, CM_PlayerLobbyBar>();
        /// <summary>
        /// Frame number of the last ReleaseDestroyed pass, so several calls in one frame do the
        /// work once; -1 means no pass has run yet.
        /// </summary>
        private static int ReleasedFrame = -1;
        /// <summary>
        /// Bar whose popup was last opened. Draw, ShowInfo, the row callbacks and TryEditing all
        /// read it, and ReleaseDestroyed drops it once Unity reports the bar destroyed.
        /// </summary>
        private static CM_PlayerLobbyBar OpenBar;
        /// <summary>
        /// Slot the list was last drawn for; hover handlers compare against it so cards bound to
        /// the other slot do nothing.
        /// </summary>
        private static Player.InventorySlot OpenSlot;
        /// <summary>
        /// Cards and RowNames run in parallel: entry i is a row's card object and the row name it
        /// was created with. CreateCard adds to both together and removes from both on failure, so
        /// Draw can pair them by index.
        /// </summary>
        private static readonly List<GameObject> Cards = new List<GameObject>();
        private static readonly List<string> RowNames = new List<string>();
        /// <summary>
        /// Label colour for the equipped sight's row when the row has no tint of its own.
        /// </summary>
        private static readonly Color SelectedColor = new Color(0.62f, 1f, 0.62f, 1f);

        /// <summary>
        /// Reuses the bar's button from Buttons or clones one, shows it only on the local player's
        /// bar, and on every call for the local bar repeats localizer removal, labelling and
        /// placement. A bar without a clothes button or WEAPONS header is skipped, since those are
        /// the clone template and the placement anchor. Any exception is logged as a warning rather
        /// than thrown.
        /// </summary>
        internal static void EnsureButton(CM_PlayerLobbyBar bar)
        {
            if (bar == null || bar.m_clothesButton == null || bar.m_weaponsHeaderText == null)
            {
                return;
            }

            try
            {
                CM_LobbyScrollItem button = ButtonFor(bar);
                if (button == null)
                {
                    button = CreateButton(bar);
                }

                if (button == null)
                {
                    return;
                }

                bool local = IsLocal(bar);
                button.gameObject.SetActive(local);
                if (local)
                {
                    RemoveLocalizers(button.gameObject);
                    LabelButton(button);
                    PlaceButton(button, bar.m_weaponsHeaderText);
                }
            }
            catch (Exception ex)
            {
                Plugin.LogSource.LogWarning("Could not add the scopes button: " + ex.Message);
            }
        }

        /// <summary>
        /// Only deactivates the button; it stays in Buttons and is reused by the next EnsureButton.
        /// </summary>
        internal static void HideButton(CM_PlayerLobbyBar bar)
        {
            CM_LobbyScrollItem button = ButtonFor(bar);
            if (button != null)
            {
                button.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Non-local bars get their button hidden; the local bar goes through EnsureButton, which
        /// also activates it.
        /// </summary>
        internal static void ShowButton(CM_PlayerLobbyBar bar)
        {
            if (!IsLocal(bar))
            {
                HideButton(bar);
                return;
            }

            EnsureButton(bar);
        }

        /// <summary>
        /// Clones the clothes button under the same parent, keeping its world position, and
        /// registers it in both dictionaries. A failed clone returns null and registers nothing.
        /// </summary>
        private static CM_LobbyScrollItem CreateButton(CM_PlayerLobbyBar bar)
        {
            CM_LobbyScrollItem button = UnityEngine.Object.Instantiate(
                bar.m_clothesButton,
                bar.m_clothesButton.transform.parent,
                true);

            if (button == null)
            {
                return null;
            }

            button.name = ButtonName;

            // The copied RectTransformComp is set up once and then disabled, so the anchors and
            // position set by PlaceButton are what remain.
            RectTransformComp rectTransform = button.GetComponent<RectTransformComp>();
            if (rectTransform != null)
            {
                rectTransform.Setup();
                rectTransform.enabled = false;
            }

            // The game's button takes an Il2Cpp Action, so the managed lambda is converted; it
            // captures this bar so Open always receives the bar the button was made for.
            button.SetOnBtnPressCallback(DelegateSupport.ConvertDelegate<Il2CppSystem.Action<int>>(
                new Action<int>(_ => Open(bar))));

            Buttons[bar.Pointer] = button;
            ButtonBars[bar.Pointer] = bar;
            return button;
        }

        private static void PlaceButton(CM_LobbyScrollItem button, TextMeshPro header)
        {
            RectTransform rect = button.GetComponent<RectTransform>();
            RectTransform headerRect = header != null
                ? header.GetComponent<RectTransform>()
                : null;
            if (rect == null || headerRect == null)
            {
                return;
            }

            // Put the word immediately after WEAPONS. Measuring that exact
            // piece makes COSMETICS, pages and languages share one gap.
            rect.anchorMin = new Vector2(0f, 0.5f);
            // Anchors and pivot sit at the left middle, so setting position.x later puts the
            // button's left edge there and position.y its vertical centre.
            rect.anchorMax = new Vector2(0f, 0.5f);
            rect.pivot = new Vector2(0f, 0.5f);

            // ForceMeshUpdate refreshes textBounds for the current text. Bounds under one unit on
            // either axis count as unmeasured, and the header's rect size and right edge are used
            // instead.
            header.ForceMeshUpdate();
            Bounds visibleText = header.textBounds;
            bool hasTextBounds = visibleText.size.x > 1f && visibleText.size.y > 1f;
            float titleWidth = hasTextBounds
                ? visibleText.size.x
                : Mathf.Abs(headerRect.rect.width);
            float titleHeight = hasTextBounds
                ? visibleText.size.y
                : Mathf.Abs(headerRect.rect.height);
            Vector3 titleEnd = headerRect.TransformPoint(hasTextBounds
                ? new Vector3(visibleText.max.x, visibleText.center.y, 0f)
                : new Vector3(headerRect.rect.xMax, headerRect.rect.center.y, 0f));
            // Lossy scales are clamped to 0.0001 so the conversions into button-local units below
            // never divide by zero.
            float buttonScaleX = Mathf.Max(0.0001f, Mathf.Abs(rect.lossyScale.x));
            float buttonScaleY = Mathf.Max(0.0001f, Mathf.Abs(rect.lossyScale.y));
            float headerHeight = Mathf.Abs(titleHeight * headerRect.lossyScale.y);
            TextMeshPro buttonText = button.m_nameText;
            float buttonTextScale = buttonText != null
                ? Mathf.Abs(buttonText.transform.lossyScale.x)
                : 0f;
            // Width prefers the SCOPES label's own preferred width in world units, falling back to
            // the header title's width. Example: preferredWidth 60 at text scale 0.5 gives 30
            // world units; at button scale 0.5 that is 60 local units, plus 24 padding gives 84.
            float titleViewWidth = buttonText != null
                && buttonText.preferredWidth > 1f
                && buttonTextScale > 0.0001f
                ? buttonText.preferredWidth * buttonTextScale
                : Mathf.Abs(titleWidth * headerRect.lossyScale.x);
            float titleLocalWidth = titleViewWidth / buttonScaleX + 24f;
            float titleLocalHeight = headerHeight / buttonScaleY;
            // A width or height below 8 local units is treated as a failed measurement and
            // replaced from the button's current sizeDelta, never going below 8.
            if (titleLocalWidth < 8f)
            {
                titleLocalWidth = Mathf.Max(8f, rect.sizeDelta.x * 0.4f);
            }
            if (titleLocalHeight < 8f)
            {
                titleLocalHeight = Mathf.Max(8f, rect.sizeDelta.y);
            }

            FitButton(button, titleLocalWidth, titleLocalHeight);

            // The gap scales with the header's world height, so a 20-unit header gives 9 units of
            // space; the 0.01 floor keeps some space when the height is zero.
            float gap = Mathf.Max(headerHeight * 0.45f, 0.01f);
            Vector3 pos = rect.position;
            pos.x = titleEnd.x + gap;
            pos.y = titleEnd.y;
            rect.position = pos;

            // Cosmetics (and anything else) keeps its own prefab position. This
            // word moves instead: in front of whatever overlaps it when there is
            // room, otherwise past that item's trailing edge.
            ClearRow(rect, titleEnd.x, gap);
        }

        /// <summary>
        /// Runs up to four passes. Each pass finds the combined span of sibling cards overlapping
        /// the button, then puts the button just before that span if it still fits after the title,
        /// otherwise just past it; moving past one card can land on another, hence the repeat.
        /// Example: title ends at 100, gap 9, button 60 wide, blocker 150 to 250: 150 - 9 - 60 = 81
        /// is below 109, so the left edge moves to 259.
        /// </summary>
        private static void ClearRow(RectTransform rect, float titleRight, float gap)
        {
            if (rect.parent == null)
            {
                return;
            }

            for (int attempt = 0; attempt < 4; attempt++)
            {
                // The loop ends early once nothing overlaps or the button's span cannot be
                // measured.
                float blockerLeft;
                float blockerRight;
                if (!TryBlocker(rect, out blockerLeft, out blockerRight))
                {
                    return;
                }

                float left;
                float right;
                float bottom;
                float top;
                if (!WorldSpan(rect, out left, out right, out bottom, out top))
                {
                    return;
                }

                // Preferred slot: just past the title, before the blocker.
                float titleEdge = titleRight + gap;
                float leftOfGap = blockerLeft - gap - (right - left);
                Vector3 pos = rect.position;
                pos.x = leftOfGap >= titleEdge ? leftOfGap : blockerRight + gap;
                rect.position = pos;
            }
        }

        // Something to clear a space around: any active sibling card on the
        // header row that overlaps this one.
        private static bool TryBlocker(RectTransform rect,
            out float blockerLeft, out float blockerRight)
        {
            // Returns the combined left and right extent of every qualifying overlapping sibling,
            // or false when there is none. Both outputs are zero when it returns false.
            blockerLeft = 0f;
            blockerRight = 0f;

            Transform parent = rect.parent;
            float left;
            float right;
            float bottom;
            float top;
            if (parent == null || !WorldSpan(rect, out left, out right, out bottom, out top))
            {
                return false;
            }

            // The button's own size is the yardstick for the header-row filter: a card more than
            // 2.5 times wider or taller is skipped.
            float width = right - left;
            float height = top - bottom;

            bool found = false;
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child == null || child.gameObject == rect.gameObject
                    || !child.gameObject.activeInHierarchy)
                {
                    continue;
                }

                CM_LobbyScrollItem card = child.GetComponent<CM_LobbyScrollItem>();
                RectTransform otherRect = card != null
                    ? card.GetComponent<RectTransform>()
                    : null;
                float oLeft;
                float oRight;
                float oBottom;
                float oTop;
                if (otherRect == null
                    || !WorldSpan(otherRect, out oLeft, out oRight, out oBottom, out oTop))
                {
                    continue;
                }

                // Only the header row, not the list the scroll window builds.
                if (oRight - oLeft > width * 2.5f || oTop - oBottom > height * 2.5f)
                {
                    continue;
                }

                if (!Overlaps(left, right, bottom, top, oLeft, oRight, oBottom, oTop))
                {
                    continue;
                }

                // Extents are merged across all overlapping cards, so blockers at 150 to 200 and
                // 190 to 250 report 150 to 250.
                if (!found || oLeft < blockerLeft)
                {
                    blockerLeft = oLeft;
                }
                if (!found || oRight > blockerRight)
                {
                    blockerRight = oRight;
                }
                found = true;
            }

            return found;
        }

        /// <summary>
        /// Takes the axis-aligned world box around the four corners; min and max over all corners
        /// keep it correct when the rect is rotated or flipped. Returns false for a box thinner
        /// than 0.0001 on either axis, so callers skip zero-size rects.
        /// </summary>
        private static bool WorldSpan(RectTransform rect,
            out float left, out float right, out float bottom, out float top)
        {
            left = 0f;
            right = 0f;
            bottom = 0f;
            top = 0f;
            if (rect == null)
            {
                return false;
            }

            // GetWorldCorners fills a native Vector3 array, so an Il2Cpp array of four is
            // allocated for it.
            Il2CppStructArray<Vector3> corners = new Il2CppStructArray<Vector3>(4L);
            rect.GetWorldCorners(corners);
            left = Mathf.Min(Mathf.Min(corners[0].x, corners[1].x),
                Mathf.Min(corners[2].x, corners[3].x));
            right = Mathf.Max(Mathf.Max(corners[0].x, corners[1].x),
                Mathf.Max(corners[2].x, corners[3].x));
            bottom = Mathf.Min(Mathf.Min(corners[0].y, corners[1].y),
                Mathf.Min(corners[2].y, corners[3].y));
            top = Mathf.Max(Mathf.Max(corners[0].y, corners[1].y),
                Mathf.Max(corners[2].y, corners[3].y));
            return right - left > 0.0001f && top - bottom > 0.0001f;
        }

        /// <summary>
        /// The margin stops rects that only touch or overlap by under 0.001 from counting; a left
        /// edge at 100 against a right edge at 100.0005 is not an overlap.
        /// </summary>
        private static bool Overlaps(float aLeft, float aRight, float aBottom, float aTop,
            float bLeft, float bRight, float bBottom, float bTop)
        {
            const float margin = 0.001f;
            return aLeft < bRight - margin && aRight > bLeft + margin
                && aBottom < bTop - margin && aTop > bBottom + margin;
        }

        /// <summary>
        /// Refuses to open for non-local bars, and logs a warning instead of opening when the
        /// plugin or sight catalog is not ready or the bar has no card prefab to build rows from.
        /// </summary>
        private static void Open(CM_PlayerLobbyBar bar)
        {
            if (bar == null || !IsLocal(bar))
            {
                return;
            }

            if (!Plugin.Ready || ScopeCatalog.SightNames == null
                || ScopeCatalog.SightNames.Length == 0
                || bar.m_clothesCardPrefab == null)
            {
                Plugin.LogSource.LogWarning("Scope list is not ready yet.");
                return;
            }

            try
            {
                OpenCore(bar);
            }
            catch (Exception ex)
            {
                Plugin.LogSource.LogWarning("Could not open the scope list: " + ex.Message);
            }
        }

        /// <summary>
        /// OpenBar must be set before Draw runs, because Draw reads the bar from it. Focus,
        /// placement, sizing and headers come first so that Draw fills a visible, laid-out window.
        /// </summary>
        private static void OpenCore(CM_PlayerLobbyBar bar)
        {
            CM_ScrollWindow window = EnsureWindow(bar);
            if (window == null)
            {
                return;
            }

            OpenBar = bar;
            EnterPopupFocus();
            PlacePopup(bar);
            window.m_infoBoxWidth = 600f;
            window.gameObject.SetActive(true);
            window.SetVisible(true);
            window.ForcePopupLayer(true);
            window.SetSize(new Vector2(1600f, 760f));

            // Two headers, one per weapon slot.
            window.ResetHeaders();
            // Header keys 0 and 1 are the same keys Draw passes to SelectHeader, so the clicked or
            // opened slot's header shows as selected.
            AddHeader(window, Player.InventorySlot.GearStandard, 0, "PRIMARY");
            AddHeader(window, Player.InventorySlot.GearSpecial, 1, "SPECIAL");
            window.SetPosition(new Vector2(0f, 350f));

            if (bar.m_popupInfoBoxWeaponPrefab != null)
            {
                window.RespawnInfoBoxFromPrefab(bar.m_popupInfoBoxWeaponPrefab);
            }

            // In a level, open on the weapon being held rather than on primary.
            Player.InventorySlot slot = Player.InventorySlot.GearStandard;
            int key = 0;
            Player.InventorySlot wielded;
            if (GameStateManager.CurrentStateName == eGameStateName.InLevel
                && TryWieldedWeapon(out wielded))
            {
                slot = wielded;
                key = wielded == Player.InventorySlot.GearSpecial ? 1 : 0;
            }
            Draw(slot, key, null);
        }

        private static bool TryWieldedWeapon(out Player.InventorySlot slot)
        {
            // Reports only GearStandard or GearSpecial; any other wielded slot, a missing player
            // or inventory, or an exception returns false with slot left at GearStandard.
            slot = Player.InventorySlot.GearStandard;
            try
            {
                Player.PlayerAgent player = Player.PlayerManager.GetLocalPlayerAgent();
                if (player == null || player.Inventory == null)
                {
                    return false;
                }

                Player.InventorySlot wielded = player.Inventory.WieldedSlot;
                if (wielded != Player.InventorySlot.GearStandard
                    && wielded != Player.InventorySlot.GearSpecial)
                {
                    return false;
                }

                slot = wielded;
                return true;
            }
            catch (Exception ex)
            {
                Plugin.LogSource.LogDebug("Wielded weapon: " + ex.Message);
                return false;
            }
        }

        // Reopening the menu in a level returns to popup focus without
        // redrawing this list. Track the standing focus and, when it comes
        // back, redraw for the weapon being held.
        private static eFocusState SeenFocus = default(eFocusState);
        /// <summary>
        /// AlignOnShow is armed when focus returns to the popup in a level, and AlignFrames counts
        /// the AlignOpenSlot calls left before it gives up.
        /// </summary>
        private static bool AlignOnShow;
        private static int AlignFrames;

        internal static void NoteMenuFocus()
        {
            // Arms realignment only on a change into PlayerOffline focus while in a level; staying
            // in that focus does not re-arm. SeenFocus is updated last so the next call compares
            // against this one.
            if (FocusStateManager.Current == null)
            {
                return;
            }

            eFocusState focus = FocusStateManager.CurrentState;
            if (focus == eFocusState.PlayerOffline
                && SeenFocus != eFocusState.PlayerOffline
                && GameStateManager.CurrentStateName == eGameStateName.InLevel)
            {
                // Give the popup a few frames to come back before giving up.
                AlignOnShow = true;
                AlignFrames = 8;
            }

            SeenFocus = focus;
        }

        internal static void AlignOpenSlot()
        {
            // Each call first records focus. While armed but the popup is not yet visible, each
            // call spends one of the eight tries, and after eight such calls it disarms without
            // redrawing.
            NoteMenuFocus();
            if (!AlignOnShow || SeenFocus != eFocusState.PlayerOffline
                || GameStateManager.CurrentStateName != eGameStateName.InLevel)
            {
                return;
            }

            CM_PlayerLobbyBar bar = OpenBar;
            CM_ScrollWindow popup = bar != null ? bar.m_popupScrollWindow : null;
            if (bar == null || popup == null || !bar.m_popupVisible
                || !popup.gameObject.activeInHierarchy)
            {
                AlignFrames--;
                if (AlignFrames <= 0)
                {
                    AlignOnShow = false;
                }
                return;
            }

            // Disarmed before the slot check, so each arming leads to at most one redraw.
            AlignOnShow = false;

            // Realign to the weapon being held, which may be a different slot
            // to whichever one list was last drawn for (or last clicked).
            Player.InventorySlot slot;
            // If the held weapon cannot be read or matches the slot already drawn, the list is
            // left as it is.
            if (!TryWieldedWeapon(out slot) || slot == OpenSlot)
            {
                return;
            }

            int key = slot == Player.InventorySlot.GearSpecial ? 1 : 0;
            try
            {
                Draw(slot, key, null);
            }
            catch (Exception ex)
            {
                Plugin.LogSource.LogDebug("Scope menu slot: " + ex.Message);
            }
        }

        private static void AddHeader(CM_ScrollWindow window, Player.InventorySlot slot,
            int key, string title)
        {
            // The lambda captures this header's slot and key; clicking redraws with a null scroll,
            // so the list starts from the top.
            window.AddHeader(title, key, DelegateSupport.ConvertDelegate<Il2CppSystem.Action<int>>(
                new Action<int>(_ => Draw(slot, key, null))));
        }

        private static void Draw(Player.InventorySlot slot, int key, float? scroll)
        {
            // Rebuilds the whole list: old rows are destroyed, then the six adjust and commit rows
            // and all ordered sights are created, handed to the window, and only then bound to
            // callbacks. Missing bar, window, prefab or sight list means nothing is drawn.
            CM_PlayerLobbyBar bar = OpenBar;
            if (bar == null || bar.m_popupScrollWindow == null || bar.m_clothesCardPrefab == null
                || ScopeCatalog.SightNames == null)
            {
                return;
            }

            CM_ScrollWindow window = bar.m_popupScrollWindow;
            // OpenSlot is set before any row is bound, so hover handlers created in this pass
            // match it.
            OpenSlot = slot;
            DestroyCards();

            // The slot's current sight decides which row is marked selected and what the info
            // panel and alignment rows refer to.
            string current = ScopeChoices.Display(slot);
            Il2CppSystem.Collections.Generic.List<iScrollWindowContent> contents =
                new Il2CppSystem.Collections.Generic.List<iScrollWindowContent>();

            // Adjust and commit rows share the list with the sights. Kind 0
            // moves the scope up or down, kind 1 forward or back.
            AddContent(contents, bar, ScopeUpId, false);
            AddContent(contents, bar, ScopeDownId, false);
            AddContent(contents, bar, ForwardId, false);
            AddContent(contents, bar, BackId, false);
            AddContent(contents, bar, SaveId, false);
            AddContent(contents, bar, ResetId, false);
            foreach (string sight in OrderedSights())
            {
                AddContent(contents, bar, sight,
                    string.Equals(sight, current, StringComparison.Ordinal));
            }

            // Rows are bound after SetContentItems, walking Cards by index with RowNames giving
            // each card's row name.
            window.SetContentItems(contents, 0f);

            for (int i = 0; i < Cards.Count; i++)
            {
                GameObject card = Cards[i];
                if (card == null || i >= RowNames.Count)
                {
                    continue;
                }

                CM_LobbyScrollItem item = card.GetComponent<CM_LobbyScrollItem>();
                if (item == null)
                {
                    continue;
                }

                // A row whose vertical extent is under one unit after the size update is given 0
                // to 48.
                item.UpdateSizesAndOffsets();
                if (Mathf.Abs(item.PosYStartEnd.y - item.PosYStartEnd.x) < 1f)
                {
                    item.PosYStartEnd = new Vector2(0f, 48f);
                }

                string rowName = RowNames[i];
                int kind, direction;
                // Rows are dispatched by name: adjust rows first, then commit rows, and everything
                // else is a sight.
                if (TryAdjust(rowName, out kind, out direction))
                {
                    BindAdjust(item, kind, direction, slot, key);
                    continue;
                }
                bool save;
                if (TryCommit(rowName, out save))
                {
                    BindCommit(item, save, slot, key);
                    continue;
                }
                BindRow(item, rowName, string.Equals(rowName, current, StringComparison.Ordinal),
                    slot, key);
            }

            // The info panel shows the current sight. The scroll offset is restored only when a
            // value was passed, which the press handlers do and fresh opens and header clicks do
            // not.
            ShowInfo(current);
            if (scroll.HasValue)
            {
                RestoreScroll(window, scroll.Value);
            }
            window.UpdateContentItemVisibility();
            bar.m_popupVisible = true;
            bar.Select();
            bar.ShowPopup();
            window.SelectHeader(key);
        }

        // The catalog's sights sorted by title, with the default entry first.
        private static string[] OrderedSights()
        {
            // The first default-like entry (null, empty or "Default") is held back without the
            // unusable check and put at index 0 after sorting. Any later default-like entry is
            // filtered and sorted like an ordinary sight.
            string[] all = ScopeCatalog.SightNames;
            string defaultKeyedEntry = null;
            List<string> list = new List<string>(all.Length);
            for (int i = 0; i < all.Length; i++)
            {
                string sight = all[i];
                if (defaultKeyedEntry == null && IsMenuDefault(sight))
                {
                    defaultKeyedEntry = sight;
                }
                // Skip scopes the catalog marks unusable, by id or by title.
                else if (!ScopeCatalog.IsUnusableScope(sight)
                    && !ScopeCatalog.IsUnusableScope(ScopeCatalog.Title(sight)))
                {
                    list.Add(sight);
                }
            }

            // Numeric-aware (a plain string sort would rank "Extended10"
            // before "Extended2").
            list.Sort(CompareSights);
            if (defaultKeyedEntry != null)
            {
                list.Insert(0, defaultKeyedEntry);
            }
            return list.ToArray();
        }

        private static bool IsMenuDefault(string sightName)
        {
            // Null or empty also count as the default entry, not only the exact, case-sensitive
            // "Default".
            return string.IsNullOrEmpty(sightName)
                || string.Equals(sightName, "Default", StringComparison.Ordinal);
        }

        private static int CompareSights(string left, string right)
        {
            // Titles are compared first; when they compare equal, for example differing only in
            // case or leading zeros, the ordinal comparison of names gives a fixed order.
            int byTitle = CompareTitle(ScopeCatalog.Title(left), ScopeCatalog.Title(right));
            return byTitle != 0 ? byTitle : string.Compare(left, right, StringComparison.Ordinal);
        }

        private static int CompareTitle(string left, string right)
        {
            // Null titles sort as empty strings. Digit runs in both strings at the same point are
            // compared as numbers, and other characters case-insensitively by upper-case code.
            // Example: "Extended10" against "Extended2" matches up to the digits, then 10 beats 2,
            // so Extended2 sorts first.
            if (left == null) { left = string.Empty; }
            if (right == null) { right = string.Empty; }

            int i = 0;
            int j = 0;
            while (i < left.Length && j < right.Length)
            {
                if (char.IsDigit(left[i]) && char.IsDigit(right[j]))
                {
                    int iEnd = i;
                    while (iEnd < left.Length && char.IsDigit(left[iEnd])) { iEnd++; }
                    int jEnd = j;
                    while (jEnd < right.Length && char.IsDigit(right[jEnd])) { jEnd++; }

                    int cmp = CompareNumber(left, i, iEnd, right, j, jEnd);
                    if (cmp != 0) { return cmp; }
                    i = iEnd;
                    j = jEnd;
                    continue;
                }

                int ch = char.ToUpperInvariant(left[i]) - char.ToUpperInvariant(right[j]);
                if (ch != 0) { return ch; }
                i++;
                j++;
            }
            // When one string runs out first, the one with less left sorts earlier, so "Holo"
            // comes before "Holo2".
            return (left.Length - i) - (right.Length - j);
        }

        private static int CompareNumber(string left, int leftStart, int leftEnd,
            string right, int rightStart, int rightEnd)
        {
            // Leading zeros are stripped, then the longer run is the larger number and equal
            // lengths are compared digit by digit. No parsing happens, so runs of any length
            // cannot overflow. Example: "007" against "12" becomes "7" against "12", lengths 1 and
            // 2, so 7 sorts first; "000" against "0" are equal.
            while (leftStart < leftEnd && left[leftStart] == '0') { leftStart++; }
            while (rightStart < rightEnd && right[rightStart] == '0') { rightStart++; }

            int leftLength = leftEnd - leftStart;
            int rightLength = rightEnd - rightStart;
            if (leftLength != rightLength)
            {
                return leftLength - rightLength;
            }

            for (int i = 0; i < leftLength; i++)
            {
                int cmp = left[leftStart + i] - right[rightStart + i];
                if (cmp != 0) { return cmp; }
            }
            return 0;
        }

        private static void AddContent(Il2CppSystem.Collections.Generic.List<iScrollWindowContent> contents,
            CM_PlayerLobbyBar bar, string sightName, bool selected)
        {
            // A failed card is simply not added to the window; CreateCard has already removed it
            // from Cards and RowNames, so the three stay in the same order.
            CM_LobbyScrollItem card = CreateCard(bar, sightName, selected);
            if (card != null)
            {
                contents.Add(new iScrollWindowContent(card.Pointer));
            }
        }

        // Kind 0 is up/down, kind 1 forward/back; direction is +1 or -1.
        private static bool TryAdjust(string sightName, out int kind, out int direction)
        {
            // A name that is not an adjust row returns false with kind and direction both 0.
            kind = 0;
            direction = 0;
            if (string.Equals(sightName, ScopeUpId, StringComparison.Ordinal))
            {
                direction = 1;
                return true;
            }
            if (string.Equals(sightName, ScopeDownId, StringComparison.Ordinal))
            {
                direction = -1;
                return true;
            }
            if (string.Equals(sightName, ForwardId, StringComparison.Ordinal))
            {
                kind = 1;
                direction = 1;
                return true;
            }
            if (string.Equals(sightName, BackId, StringComparison.Ordinal))
            {
                kind = 1;
                direction = -1;
                return true;
            }
            return false;
        }

        private static bool TryCommit(string sightName, out bool save)
        {
            // save is true for the save row and false for the reset row; a non-commit name returns
            // false with save false.
            if (string.Equals(sightName, SaveId, StringComparison.Ordinal))
            {
                save = true;
                return true;
            }
            if (string.Equals(sightName, ResetId, StringComparison.Ordinal))
            {
                save = false;
                return true;
            }
            save = false;
            return false;
        }

        private static void BindAdjust(CM_LobbyScrollItem card, int kind, int direction,
            Player.InventorySlot slot, int key)
        {
            // Adjust rows are never shown as selected and their background is hidden. The label
            // comes from ScopeAlignment.RowLabel for this slot and its current sight, and pressing
            // calls NudgeRow.
            card.IsSelected = false;
            card.IsDimmed = false;

            Transform background = card.transform.Find("Background");
            if (background != null)
            {
                background.gameObject.SetActive(false);
            }

            StampRow(card, ScopeAlignment.RowLabel(kind, direction, slot,
                ScopeChoices.Display(slot)), false, Accent);
            FitCardHitbox(card);

            card.SetOnBtnPressCallback(DelegateSupport.ConvertDelegate<Il2CppSystem.Action<int>>(
                new Action<int>(_ => NudgeRow(slot, key, kind, direction))));
            // Hovering keeps the info panel on the chosen sight.
            card.OnBtnHoverChanged = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<int, bool>>(
                new Action<int, bool>((_, over) =>
                {
                    if (OpenBar == null || OpenSlot != slot)
                    {
                        return;
                    }
                    ShowInfo(ScopeChoices.Display(slot));
                }));
            // Intro state is cleared and the button re-enabled after binding, matching the sight
            // rows.
            card.m_inIntro = false;
            card.SetButtonEnabled(true);
        }

        // Redraws in place, keeping the scroll position.
        private static void NudgeRow(Player.InventorySlot slot, int key, int kind, int direction)
        {
            // The current sight is read at press time, not bind time. When ScopeAlignment.Nudge
            // returns false nothing is redrawn; otherwise the list is rebuilt with the scroll
            // offset read just before.
            string sightName = ScopeChoices.Display(slot);
            if (!ScopeAlignment.Nudge(slot, sightName, kind, direction))
            {
                return;
            }

            CM_ScrollWindow popup = OpenBar != null ? OpenBar.m_popupScrollWindow : null;
            float keepOffset = popup != null ? popup.m_posOffset : 0f;
            Draw(slot, key, keepOffset);
        }

        private static void BindCommit(CM_LobbyScrollItem card, bool save,
            Player.InventorySlot slot, int key)
        {
            // Same layout as adjust rows, but the label is the save or reset text, tinted green or
            // orange, and pressing calls CommitRow.
            card.IsSelected = false;
            card.IsDimmed = false;

            Transform background = card.transform.Find("Background");
            if (background != null)
            {
                background.gameObject.SetActive(false);
            }

            string sightName = ScopeChoices.Display(slot);
            StampRow(card, save
                    ? ScopeAlignment.SaveLabel(slot, sightName)
                    : ScopeAlignment.ResetLabel(),
                false, save ? SaveColor : ResetColor);
            FitCardHitbox(card);

            card.SetOnBtnPressCallback(DelegateSupport.ConvertDelegate<Il2CppSystem.Action<int>>(
                new Action<int>(_ => CommitRow(slot, key, save))));
            card.OnBtnHoverChanged = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<int, bool>>(
                new Action<int, bool>((_, over) =>
                {
                    if (OpenBar == null || OpenSlot != slot)
                    {
                        return;
                    }
                    ShowInfo(ScopeChoices.Display(slot));
                }));
            card.m_inIntro = false;
            card.SetButtonEnabled(true);
        }

        private static void CommitRow(Player.InventorySlot slot, int key, bool save)
        {
            // Save or reset acts on the sight current at press time; a false result skips the
            // redraw, and a true one redraws keeping the scroll offset.
            string sightName = ScopeChoices.Display(slot);
            bool ok = save
                ? ScopeAlignment.Save(slot, sightName)
                : ScopeAlignment.Reset(slot, sightName);
            if (!ok)
            {
                return;
            }

            CM_ScrollWindow popup = OpenBar != null ? OpenBar.m_popupScrollWindow : null;
            float keepOffset = popup != null ? popup.m_posOffset : 0f;
            Draw(slot, key, keepOffset);
        }

        private static CM_LobbyScrollItem CreateCard(CM_PlayerLobbyBar bar, string sightName,
            bool selected)
        {
            // The card is registered in both lists before its component is checked, and taken out
            // of both again when the check fails, so indexes in Cards and RowNames keep lining up.
            GameObject cardObject = UnityEngine.Object.Instantiate(
                bar.m_clothesCardPrefab, bar.transform);
            cardObject.name = CardName;
            Cards.Add(cardObject);
            RowNames.Add(sightName);

            CM_LobbyScrollItem card = cardObject.GetComponent<CM_LobbyScrollItem>();
            if (card == null)
            {
                Cards.Remove(cardObject);
                RowNames.RemoveAt(RowNames.Count - 1);
                UnityEngine.Object.Destroy(cardObject);
                return null;
            }

            // Card text is rooted under the bar's parent page when there is one, otherwise under
            // the bar.
            Transform textRoot = bar.m_parentPage != null
                ? bar.m_parentPage.transform
                : bar.transform;
            card.TextMeshRoot = textRoot;
            // A failure in the game's lobby setup is logged at debug level and the rest of the
            // card is still configured.
            try
            {
                card.SetupFromLobby(bar.transform, bar, false);
            }
            catch (Exception ex)
            {
                Plugin.LogSource.LogDebug("Scope row setup: " + ex.Message);
            }

            card.ForcePopupLayer(true, null);
            card.transform.localScale = Vector3.one;
            // Sight entries get a taller row than the adjust and commit rows.
            int kind, direction;
            bool save;
            // Only sight rows get the 72-unit row; adjust and commit rows keep the prefab's
            // extent, which Draw raises to 48 if it has collapsed.
            if (!TryAdjust(sightName, out kind, out direction)
                && !TryCommit(sightName, out save))
            {
                card.PosYStartEnd = new Vector2(0f, 72f);
            }
            RemoveLocalizers(cardObject);
            // The game's info popup is off because ShowInfo fills the window's info box instead;
            // hover highlighting stays on but text alpha does not change on hover.
            card.m_useInfoPopup = false;
            card.m_useHover = true;
            card.m_alphaSpriteOnHover = true;
            card.m_alphaTextOnHover = false;
            card.m_textAlphaOut = 1f;
            card.m_textAlphaOver = 1f;
            card.SetButtonEnabled(true);
            card.SetEmpty(false);
            card.IsSelected = selected;
            card.m_inIntro = false;

            // Icons are hidden because rows carry text only.
            if (card.m_emptyIcon != null)
            {
                card.m_emptyIcon.gameObject.SetActive(false);
            }
            if (card.m_icon != null)
            {
                card.m_icon.enabled = false;
            }

            // The background is the visible selection mark, so it is shown only on the selected
            // row.
            Transform background = card.transform.Find("Background");
            if (background != null)
            {
                background.gameObject.SetActive(selected);
            }

            card.StopIntro();
            card.SetVisible(true);
            return card;
        }

        private static void BindRow(CM_LobbyScrollItem card, string sightName, bool selected,
            Player.InventorySlot slot, int key)
        {
            // Sight rows show the catalog's menu label with the catalog's detail as a second line,
            // and take the 72-unit minimum hitbox used by sight rows in CreateCard. Pressing calls
            // Choose.
            card.IsSelected = selected;
            card.IsDimmed = false;

            Transform background = card.transform.Find("Background");
            if (background != null)
            {
                background.gameObject.SetActive(selected);
            }

            StampRow(card, ScopeCatalog.MenuLabel(sightName), selected, null,
                ScopeCatalog.Detail(sightName));
            FitCardHitbox(card, 72f);

            card.SetOnBtnPressCallback(DelegateSupport.ConvertDelegate<Il2CppSystem.Action<int>>(
                new Action<int>(_ => Choose(slot, key, sightName))));
            card.OnBtnHoverChanged = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<int, bool>>(
                new Action<int, bool>((_, over) =>
                {
                    // Ignore events from a superseded popup or the preview.
                    if (OpenBar == null || OpenSlot != slot)
                    {
                        return;
                    }
                    // Entering a row shows that sight's info, and leaving goes back to the
                    // equipped sight.
                    ShowInfo(over ? sightName : ScopeChoices.Display(slot));
                }));
            card.m_inIntro = false;
            card.SetButtonEnabled(true);
        }

        private static void StampRow(CM_LobbyScrollItem card, string title, bool selected,
            Color? tint)
        {
            // Single-line form: no detail means Ellipsis overflow and no second line.
            StampRow(card, title, selected, tint, null);
        }

        private static void StampRow(CM_LobbyScrollItem card, string title, bool selected,
            Color? tint, string detail)
        {
            // The subtitle text is preferred as the row label, falling back to the name text;
            // whichever text is not used is hidden afterwards.
            KeepTextOpaque(card);

            TextMeshPro label = card.m_subTitleText != null ? card.m_subTitleText : card.m_nameText;
            bool twoLine = !string.IsNullOrEmpty(detail);
            if (label != null)
            {
                label.gameObject.SetActive(true);
                label.enabled = true;
                // Rich text is off so markup-like characters in a name are shown as written.
                label.richText = false;
                label.enableWordWrapping = false;
                // Two-line rows use Overflow so the detail line is not cut off, while single-line
                // rows truncate with an ellipsis.
                label.overflowMode = twoLine
                    ? TextOverflowModes.Overflow
                    : TextOverflowModes.Ellipsis;
                label.alignment = TextAlignmentOptions.MidlineLeft;
                string shown = selected ? title + "    SELECTED" : title;
                label.text = twoLine
                    ? shown + "\n" + detail
                    : shown;
                // An explicit tint wins over the selected colour, so control rows keep their own
                // colours.
                label.color = tint ?? (selected ? SelectedColor : Color.white);
                label.alpha = 1f;
                if (twoLine)
                {
                    FitTwoLines(label);
                }
                label.ForceMeshUpdate();
            }

            HideExtraText(card.m_nameText, label);
            HideExtraText(card.m_descText, label);
        }

        // Give the label room for two lines when it is shorter than that.
        private static void FitTwoLines(TextMeshPro label)
        {
            RectTransform rect = label.rectTransform;
            if (rect == null)
            {
                return;
            }

            // Wants 2.4 times the font size, or 2.4 times 20 when the size is 1 or less. Example:
            // font size 20 wants 48, so a 30-unit label grows to 48 and moves up by 9, half the
            // added 18.
            float wanted = (label.fontSize > 1f ? label.fontSize : 20f) * 2.4f;
            if (rect.rect.height >= wanted)
            {
                return;
            }

            float extra = wanted - rect.rect.height;
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, wanted);
            Vector2 pos = rect.anchoredPosition;
            pos.y += extra * 0.5f;
            rect.anchoredPosition = pos;
        }

        // Keep every row's text at full strength, whichever one is highlighted.
        private static void KeepTextOpaque(CM_LobbyScrollItem card)
        {
            // Hover and idle text alpha are both fixed at 1, and the stored colour arrays are
            // repainted as well.
            card.m_alphaTextOnHover = false;
            card.m_textAlphaOut = 1f;
            card.m_textAlphaOver = 1f;

            // These arrays persist between binds, so a colour painted last
            // time must be healed too, not just future ones. A near-black
            // tint is replaced with white as well.
            Paint(card.m_textColorOrg);
            Paint(card.m_textColorOver);
            Paint(card.m_textColorOut);
        }

        private static void Paint(Il2CppStructArray<Color> colors)
        {
            if (colors == null)
            {
                return;
            }
            // Every entry gets full alpha, and any colour whose brightest channel is under 0.15
            // becomes white, so (0.1, 0.1, 0.1) turns white while (0.2, 0, 0) is kept with full
            // alpha.
            for (int i = 0; i < colors.Length; i++)
            {
                Color c = colors[i];
                c.a = 1f;
                if (c.maxColorComponent < 0.15f)
                {
                    c = Color.white;
                }
                colors[i] = c;
            }
        }

        // Hide a text the row does not use so it is not drawn over or behind the row.
        private static void HideExtraText(TextMeshPro text, TextMeshPro keep)
        {
            // Texts are compared by native pointer because two managed wrappers can refer to the
            // same TextMeshPro; the kept label and null texts are left alone.
            if (text == null || (keep != null && text.Pointer == keep.Pointer))
            {
                return;
            }

            text.text = string.Empty;
            text.alpha = 0f;
            text.gameObject.SetActive(false);
        }

        // Size the colliders to the visible row and centre them on the rect,
        // so there are no gaps where the cards meet.
        private static void FitCardHitbox(CM_LobbyScrollItem card)
        {
            // Control rows use a 48-unit minimum height; sight rows pass 72.
            FitCardHitbox(card, 48f);
        }

        private static void FitCardHitbox(CM_LobbyScrollItem card, float minHeight)
        {
            // Size is the largest of the card's reported size and the rect's size, with height
            // also at least minHeight. A width under 8 becomes 640, and a height under 8 falls
            // back to minHeight.
            RectTransform rect = card.GetComponent<RectTransform>();
            if (rect == null)
            {
                return;
            }

            Vector2 size = card.GetSize();
            Rect r = rect.rect;
            float width = Mathf.Max(size.x, Mathf.Abs(r.width));
            float height = Mathf.Max(new[] { size.y, Mathf.Abs(r.height), minHeight });

            if (width < 8f)
            {
                width = 640f;
            }
            if (height < 8f)
            {
                height = minHeight;
            }

            AlignCollider(card, rect, width, height);

            if (card.m_collider != null)
            {
                card.m_collider.enabled = true;
            }
            // The slot collider is resized only when it is a BoxCollider2D; its offset is the rect
            // centre converted into the collider's local space, as AlignCollider does for the main
            // collider.
            BoxCollider2D slotCollider = card.m_slotCollider as BoxCollider2D;
            if (slotCollider != null)
            {
                slotCollider.enabled = true;
                slotCollider.size = new Vector2(width, height);
                Vector3 c = slotCollider.transform.InverseTransformPoint(
                    rect.TransformPoint(rect.rect.center));
                slotCollider.offset = new Vector2(c.x, c.y);
            }
        }

        private static void Choose(Player.InventorySlot slot, int key, string sightName)
        {
            // The choice is stored before ScopeSight.ApplySelection is called and before Draw,
            // which reads ScopeChoices.Display to mark the SELECTED row.
            ScopeChoices.Set(slot, sightName);
            ScopeSight.ApplySelection(slot);
            Plugin.LogSource.LogInfo(
                (slot == Player.InventorySlot.GearSpecial ? "Special" : "Primary")
                + " sight set to " + sightName + ".");

            CM_ScrollWindow popup = OpenBar != null ? OpenBar.m_popupScrollWindow : null;
            float keepOffset = popup != null ? popup.m_posOffset : 0f;
            Draw(slot, key, keepOffset);
        }

        // Writes the sight's title and description into the popup's own info box.
        private static void ShowInfo(string sightName)
        {
            // Does nothing without an open popup and info box. The equipped flag tells the catalog
            // and alignment text whether this sight is the slot's current one, and the main text
            // is the description, a blank line, then the alignment summary.
            CM_ScrollWindow popup = OpenBar != null ? OpenBar.m_popupScrollWindow : null;
            CM_ScrollWindowInfoBox box = popup != null ? popup.InfoBox : null;
            if (box == null)
            {
                return;
            }

            bool equipped = string.Equals(sightName, ScopeChoices.Display(OpenSlot),
                StringComparison.Ordinal);
            string title = ScopeCatalog.Title(sightName);
            string main = ScopeCatalog.Describe(sightName, OpenSlot, equipped)
                + "\n\n" + ScopeAlignment.Summary(OpenSlot, sightName, equipped);

            try
            {
                // SetInfoBox is called first, and the title and description fields are then
                // written and styled directly.
                box.SetInfoBox(title, string.Empty, main, string.Empty, string.Empty, null);

                if (box.m_infoMainTitleText != null)
                {
                    box.m_infoMainTitleText.gameObject.SetActive(true);
                    box.m_infoMainTitleText.text = title;
                    box.m_infoMainTitleText.color = Color.white;
                    box.m_infoMainTitleText.alpha = 1f;
                    box.m_infoMainTitleText.alignment = TextAlignmentOptions.Center;
                    box.m_infoMainTitleText.enableWordWrapping = true;
                }
                if (box.m_infoDescriptionText != null)
                {
                    box.m_infoDescriptionText.gameObject.SetActive(true);
                    box.m_infoDescriptionText.text = main;
                    box.m_infoDescriptionText.color = new Color(0.82f, 0.86f, 0.9f, 1f);
                    box.m_infoDescriptionText.alpha = 1f;
                    // Top-left, not middle-left: text must start at the panel's
                    // top or a long note runs off the bottom.
                    box.m_infoDescriptionText.alignment = TextAlignmentOptions.TopLeft;
                    box.m_infoDescriptionText.enableWordWrapping = true;
                    box.m_infoDescriptionText.overflowMode = TextOverflowModes.Overflow;
                }

                // Blank every other text in the box so nothing draws over or
                // behind the two real fields.
                IntPtr titlePointer = box.m_infoMainTitleText != null
                    ? box.m_infoMainTitleText.Pointer : IntPtr.Zero;
                IntPtr descriptionPointer = box.m_infoDescriptionText != null
                    ? box.m_infoDescriptionText.Pointer : IntPtr.Zero;
                // Inactive children are included, so a hidden text that is later shown is already
                // blank.
                TextMeshPro[] boxText = box.GetComponentsInChildren<TextMeshPro>(true);
                for (int i = 0; i < boxText.Length; i++)
                {
                    TextMeshPro text = boxText[i];
                    if (text == null || text.Pointer == titlePointer
                        || text.Pointer == descriptionPointer)
                    {
                        continue;
                    }
                    text.text = string.Empty;
                    text.alpha = 0f;
                }

                // Accept and reject buttons are hidden, since choosing happens by pressing a row.
                if (box.m_infoAcceptButton != null)
                {
                    box.m_infoAcceptButton.gameObject.SetActive(false);
                }
                if (box.m_infoRejectButton != null)
                {
                    box.m_infoRejectButton.gameObject.SetActive(false);
                }
            }
            catch (Exception ex)
            {
                Plugin.LogSource.LogDebug("Scope info box: " + ex.Message);
            }
        }

        private static void RestoreScroll(CM_ScrollWindow window, float posOffset)
        {
            // Only applies when the scroll bar is visible and the content container exists. The
            // offset is clamped to the scrollable range and the handle follows proportionally.
            // Example: content 1000 high, window 760, so at most 240; a saved 300 clamps to 240
            // and the handle moves to 1.
            if (window.m_scrollBar == null || !window.m_scrollBar.Visible
                || window.m_contentContainer == null)
            {
                return;
            }

            float maxOffset = window.m_contentContainerHeight - window.m_windowHeight;
            window.m_posOffset = Mathf.Clamp(posOffset, 0f, Mathf.Max(0f, maxOffset));

            Vector2 pos = window.m_contentContainer.GetPosition();
            pos.y = window.m_posStart + window.m_posOffset;
            window.m_contentContainer.SetPosition(pos);

            float handle = maxOffset <= 0f
                ? 0f
                : Mathf.Clamp01(window.m_posOffset / maxOffset);
            window.m_scrollBar.SetHandlePosition(handle, window.m_windowHeight);
        }

        private static void EnterPopupFocus()
        {
            // Enters the loadout menu page; during the elevator stop or in a level it also records
            // FPS as the focus manager's previous toggle state.
            FocusStateManager.EnterMenu(eCM_MenuPage.CM_LOADOUTPAGE, false);
            eGameStateName state = GameStateManager.CurrentStateName;
            if (state == eGameStateName.StopElevatorRide || state == eGameStateName.InLevel)
            {
                if (FocusStateManager.Current != null)
                {
                    FocusStateManager.Current.m_previousToggleState = eFocusState.FPS;
                }
            }
        }

        // Sit the popup beside the loadout page's popup anchor, or the bar's own
        // right or left anchor (slots 0-1 right, others left) when there is no page.
        private static void PlacePopup(CM_PlayerLobbyBar bar)
        {
            // The loadout page's popup anchor is used when present, otherwise the bar's right
            // anchor for player slots 0 and 1 and its left anchor for the rest.
            Transform align = null;
            if (CM_PageLoadout.Current != null)
            {
                align = CM_PageLoadout.Current.m_popupAlign;
            }
            if (align == null)
            {
                align = bar.m_playerSlotIndex <= 1
                    ? bar.m_popupScrollWindowAlign_Right
                    : bar.m_popupScrollWindowAlign_Left;
            }

            if (bar.m_popupHolder != null)
            {
                bar.m_popupHolder.gameObject.SetActive(true);
                if (align != null)
                {
                    // The holder sits 300 world units to the right of the chosen anchor; without
                    // an anchor it is activated but not moved.
                    bar.m_popupHolder.position = align.position + new Vector3(300f, 0f, 0f);
                }
            }
            if (bar.m_popupItemHolder != null)
            {
                bar.m_popupItemHolder.gameObject.SetActive(true);
            }
        }

        private static CM_ScrollWindow EnsureWindow(CM_PlayerLobbyBar bar)
        {
            // The window is created once and stored on the bar, so later opens reuse it; no
            // prefab, or a prefab without a CM_ScrollWindow, means no popup.
            if (bar.m_popupScrollWindow != null)
            {
                return bar.m_popupScrollWindow;
            }

            if (bar.m_popupScrollWindowPrefab == null)
            {
                return null;
            }

            // Parented to the bar's popup holder, or the bar itself without one.
            Transform parent = bar.m_popupHolder != null ? bar.m_popupHolder : bar.transform;
            GameObject popupObject = UnityEngine.Object.Instantiate(
                bar.m_popupScrollWindowPrefab, parent);
            CM_ScrollWindow popup = popupObject.GetComponent<CM_ScrollWindow>();
            if (popup == null)
            {
                UnityEngine.Object.Destroy(popupObject);
                return null;
            }
            try
            {
                // A failing Setup is logged at debug level and the window is still stored and
                // returned.
                popup.Setup(parent);
            }
            catch (Exception ex)
            {
                Plugin.LogSource.LogDebug("Scope popup setup: " + ex.Message);
            }
            bar.m_popupScrollWindow = popup;
            return popup;
        }

        private static void LabelButton(CM_LobbyScrollItem button)
        {
            // When there is no name text, the first TextMeshPro child, inactive ones included,
            // becomes the label.
            TextMeshPro label = button.m_nameText;
            if (label == null)
            {
                label = button.GetComponentInChildren<TextMeshPro>(true);
            }

            // The copied card's other texts are blanked; the real label is
            // stretched over the whole button.
            TextMeshPro[] all = button.GetComponentsInChildren<TextMeshPro>(true);
            for (int i = 0; i < all.Length; i++)
            {
                TextMeshPro text = all[i];
                if (text == null)
                {
                    continue;
                }
                if (text == label)
                {
                    text.gameObject.SetActive(true);
                    text.text = "SCOPES";
                    text.color = Accent;
                    text.alignment = TextAlignmentOptions.Center;
                    RectTransform textRect = text.GetComponent<RectTransform>();
                    if (textRect != null)
                    {
                        textRect.anchorMin = Vector2.zero;
                        textRect.anchorMax = Vector2.one;
                        textRect.offsetMin = Vector2.zero;
                        textRect.offsetMax = Vector2.zero;
                        textRect.pivot = new Vector2(0.5f, 0.5f);
                    }
                }
                else
                {
                    text.text = string.Empty;
                }
            }
        }

        private static void AlignCollider(CM_LobbyScrollItem item, RectTransform rect,
            float width, float height)
        {
            // Centres the main collider on the rect by converting the rect's world centre into the
            // collider's local space; a card without one is left unchanged.
            if (item.m_collider == null)
            {
                return;
            }
            item.m_collider.size = new Vector2(width, height);
            Vector3 center = item.m_collider.transform.InverseTransformPoint(
                rect.TransformPoint(rect.rect.center));
            item.m_collider.offset = new Vector2(center.x, center.y);
        }

        private static Transform FindChild(Transform root, string childName)
        {
            if (root == null)
            {
                return null;
            }
            if (root.name == childName)
            {
                return root;
            }
            for (int i = 0; i < root.childCount; i++)
            {
                Transform match = FindChild(root.GetChild(i), childName);
                if (match != null)
                {
                    return match;
                }
            }
            return null;
        }

        private static void DestroyCards()
        {
            // Unity destroys the objects at the end of the frame, but both lists are cleared now
            // so the next Draw starts with empty, matching lists.
            for (int i = 0; i < Cards.Count; i++)
            {
                GameObject card = Cards[i];
                if (card != null)
                {
                    UnityEngine.Object.Destroy(card);
                }
            }
            Cards.Clear();
            RowNames.Clear();
        }

        private static CM_LobbyScrollItem ButtonFor(CM_PlayerLobbyBar bar)
        {
            // Entries whose button Unity reports destroyed are pruned from both dictionaries and
            // reported as missing, so EnsureButton makes a new one.
            CM_LobbyScrollItem item;
            if (bar == null || !Buttons.TryGetValue(bar.Pointer, out item))
            {
                return null;
            }
            if (item == null)
            {
                Buttons.Remove(bar.Pointer);
                ButtonBars.Remove(bar.Pointer);
                return null;
            }
            return item;
        }

        internal static void ReleaseDestroyed()
        {
            // Runs at most once per frame. An open bar that Unity reports destroyed has its cards
            // destroyed, and each destroyed bar's button is destroyed and its entries removed.
            int frame = Time.frameCount;
            if (frame == ReleasedFrame)
            {
                return;
            }
            ReleasedFrame = frame;

            // Once the open bar is gone, drop its cards; then drop the buttons
            // of every bar that has been destroyed.
            if (OpenBar == null)
            {
                // The comparison uses Unity's null check, which is true for destroyed objects;
                // assigning plain null then drops the stale wrapper.
                OpenBar = null;
                if (Cards.Count > 0)
                {
                    DestroyCards();
                }
            }

            // Dead keys are collected first and removed after the loop, because a dictionary
            // cannot be changed while it is being enumerated.
            List<IntPtr> dead = null;
            foreach (KeyValuePair<IntPtr, CM_PlayerLobbyBar> own in ButtonBars)
            {
                if (own.Value != null)
                {
                    continue;
                }
                CM_LobbyScrollItem button;
                if (Buttons.TryGetValue(own.Key, out button) && button != null)
                {
                    UnityEngine.Object.Destroy(button.gameObject);
                }
                if (dead == null)
                {
                    dead = new List<IntPtr>();
                }
                dead.Add(own.Key);
            }
            if (dead == null)
            {
                return;
            }
            for (int i = 0; i < dead.Count; i++)
            {
                Buttons.Remove(dead[i]);
                ButtonBars.Remove(dead[i]);
            }
        }

        // Whether the scope popup is open, and for which slot.
        internal static bool TryEditing(out Player.InventorySlot slot)
        {
            // slot is always set to OpenSlot, even when the method returns false; it returns true
            // only while the popup is active in the hierarchy and the bar marks it visible.
            slot = OpenSlot;
            CM_ScrollWindow popup = OpenBar != null ? OpenBar.m_popupScrollWindow : null;
            return popup != null && popup.gameObject.activeInHierarchy && OpenBar.m_popupVisible;
        }

        private static bool IsLocal(CM_PlayerLobbyBar bar)
        {
            // Local means the bar has a network player and that player reports IsLocal.
            if (bar == null || bar.m_player == null)
            {
                return false;
            }

            SNetwork.SNet_Player player = bar.m_player;
            return player != null && player.IsLocal;
        }
    }
}
