/*
 * Swaps the sight component of the local player's primary and special weapons for a chosen one,
 * keeps the magazine count across the re-equip this causes, and redraws the lobby weapon icons for
 * the new sight. WithSight builds a copied GearIDRange carrying the chosen sight, and the equip
 * and icon patches put it in place of the game's own range. ApplySelection snapshots the magazine
 * into PendingClips and rebuilds the equipped weapon through EquipNow. The snapshot is then
 * enforced from several points: Stage writes a stored ammo value that encodes the picked count,
 * the weapon patches rewrite the clip around wield, spawn and update, and MaintainClips checks it
 * at most once per frame until it holds or a budget runs out. Icon work is tracked in static flags
 * by NoteIconWork and finished by MaintainIconRefresh, which waits for the icon renderer to go
 * idle before reloading the slot items.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Gear;
using Player;
using UnityEngine;

namespace SelectableScopes
{
    internal static class ScopeSight
    {
        /// <summary>
        /// Identity leaves this component out, so two ranges that differ only in their sight
        /// compare equal.
        /// </summary>
        private const eGearComponent SightComponent = eGearComponent.SightDataBlockID;
        /// <summary>
        /// Read from the equipped range to tell whether the rig in the slot is still the one the
        /// snapshot was taken from; a mismatch in Enforce drops the snapshot.
        /// </summary>
        private const eGearComponent ReceiverComponent = (eGearComponent)16;
        private const eGearComponent CategoryComponent = eGearComponent.CategoryDataBlockID;
        /// <summary>
        /// Number of consecutive counted frames the magazine must read the target before Enforce
        /// stops watching the slot.
        /// </summary>
        private const int StableNeeded = 3;
        /// <summary>
        /// Counted rewrites Enforce allows before it leaves the magazine at whatever it reads.
        /// </summary>
        private const int CorrectionAttempts = 90;

        /// <summary>
        /// The sight a gear carried the first time WithSight saw it, keyed by Identity. It is the
        /// target when the slot has no picked sight, so clearing a choice takes the gear back to
        /// its first sight.
        /// </summary>
        private static readonly Dictionary<string, uint> Originals =
            new Dictionary<string, uint>(StringComparer.Ordinal);
        /// <summary>
        /// Stamped copies keyed by Identity, then "|", then the sight id. Entries are templates
        /// only: WithSightChange hands out a fresh copy of them on each call.
        /// </summary>
        private static readonly Dictionary<string, GearIDRange> Prepared =
            new Dictionary<string, GearIDRange>(StringComparer.Ordinal);
        /// <summary>
        /// Slots whose magazine still needs putting back. An entry lives from RememberClip until
        /// Enforce sees the count hold, gives up, or finds another rig.
        /// </summary>
        private static readonly Dictionary<InventorySlot, HeldClip> PendingClips =
            new Dictionary<InventorySlot, HeldClip>();
        /// <summary>
        /// Checksums already handed to the icon renderer, so each icon is queued at most once
        /// unless posting threw.
        /// </summary>
        private static readonly HashSet<uint> PostedIcons = new HashSet<uint>();
        /// <summary>
        /// Starts at -1 so the first frame is never taken as already handled.
        /// </summary>
        private static int MaintainedFrame = -1;
        private static int IconMaintainedFrame = -1;
        /// <summary>
        /// Frames handled by MaintainIconRefresh since NoteIconWork last reset the count.
        /// </summary>
        private static int IconWait;
        /// <summary>
        /// Set when the slot items should be reloaded once the renderer settles.
        /// </summary>
        private static bool IconsPending;
        /// <summary>
        /// Set when the slot items could not be found; MaintainIconRefresh asks again every 30
        /// frames while it is set.
        /// </summary>
        private static bool IconsRetry;
        /// <summary>
        /// Failed requests since the last success; past 40, NoteIconWork stops arming retries.
        /// </summary>
        private static int IconRetries;
        /// <summary>
        /// Consecutive idle checks of the renderer; reset only when the renderer is seen busy or
        /// missing.
        /// </summary>
        private static int IconQuiet;
        /// <summary>
        /// IconsAwaitJob is set when a job was posted, and IconSawJob once the renderer has been
        /// seen working on a job; together they hold the wait until the posted job has started.
        /// </summary>
        private static bool IconsAwaitJob;
        private static bool IconSawJob;
        /// <summary>
        /// Set only while EquipNow runs.
        /// </summary>
        private static bool Equipping;

        /// <summary>
        /// Returns a copy of source carrying the slot's chosen sight. It returns null when the
        /// plugin is not ready, the slot is not a weapon slot, or the source already carries that
        /// sight. Example: a rig first seen with sight 7 stores 7 in Originals; with a choice of 12
        /// a copy carrying 12 is returned, and with no choice 7 is the target, so a rig showing 12
        /// is taken back to 7.
        /// </summary>
        internal static GearIDRange WithSight(InventorySlot slot, GearIDRange source)
        {
            if (!Plugin.Ready || source == null || !IsWeaponSlot(slot))
            {
                return null;
            }
            uint baked = source.GetCompID(SightComponent);
            string identity = Identity(source);
            uint original;
            if (!Originals.TryGetValue(identity, out original))
            {
                // The first baked sight seen for this identity is kept. A later, already swapped
                // range has the same identity, so it finds this entry and does not overwrite it.
                original = baked;
                Originals[identity] = original;
            }
            uint sight;
            uint chosen = ScopeChoices.TryGetSightId(slot, out sight) ? sight : original;
            return WithSightChange(source, chosen);
        }

        /// <summary>
        /// Returns the range carrying the chosen sight for a local, non-picker weapon slot item
        /// that shows the equipped gear, but only once that icon's sprite exists. Until then it
        /// queues the render and returns null, so the item keeps its current icon.
        /// </summary>
        internal static GearIDRange IconRange(
            CellMenu.CM_InventorySlotItem item, GearIDRange source)
        {
            if (item == null || source == null || item.m_isWeaponPicker ||
                !IsWeaponSlot(item.m_slot) || !IsLocal(item))
            {
                return null;
            }
            // The identity check ignores the sight, so an item showing the equipped gear passes
            // with either sight.
            if (!ShowsEquippedWeapon(item, source))
            {
                return null;
            }

            GearIDRange icon = SightForIcon(item.m_slot, source);
            if (icon == null)
            {
                return null;
            }
            uint checksum;
            try
            {
                checksum = icon.GetChecksum();
            }
            catch (Exception x)
            {
                Plugin.LogSource.LogDebug("Weapon icon id: " + x.Message);
                return null;
            }
            if (!HasIcon(checksum))
            {
                // PostOne returns 1 only when a new job went out, so repeated LoadData calls on
                // the same item do not restart the wait.
                if (PostOne(item.m_slot, source) > 0)
                {
                    NoteIconWork(1);
                }
                return null;
            }
            return icon;
        }

        /// <summary>
        /// Queues icons for both weapon slots. A -1 from either slot means its slot items were not
        /// found, which arms a retry; otherwise the retry state is cleared. Example: primary 1 and
        /// special -1 arm a retry and also note one posted job, while primary 0 and special 0 only
        /// mark a refresh pending.
        /// </summary>
        internal static void RequestWeaponIcons()
        {
            int primary = QueueEquippedIcon(InventorySlot.GearStandard);
            int special = QueueEquippedIcon(InventorySlot.GearSpecial);
            bool retryEquipped = primary < 0 || special < 0;
            int posted = (primary > 0 ? primary : 0) + (special > 0 ? special : 0);
            if (!retryEquipped)
            {
                IconRetries = 0;
                IconsRetry = false;
            }
            if (retryEquipped)
            {
                NoteIconWork(-1);
            }
            if (posted > 0 || !retryEquipped)
            {
                NoteIconWork(posted);
            }
        }

        /// <summary>
        /// A slot whose items are missing passes -1 on to NoteIconWork, which arms a retry; any
        /// other result resets the retry count first.
        /// </summary>
        internal static void RequestWeaponIcons(InventorySlot slot)
        {
            if (!Plugin.Ready || !IsWeaponSlot(slot))
            {
                return;
            }
            int posted = QueueEquippedIcon(slot);
            if (posted >= 0)
            {
                IconRetries = 0;
                IconsRetry = false;
            }
            NoteIconWork(posted);
        }

        /// <summary>
        /// Returns -1, 0 or 1 as PostEquippedIcon does, and 0 for a non-weapon slot or before the
        /// plugin is ready.
        /// </summary>
        private static int QueueEquippedIcon(InventorySlot slot)
        {
            if (!Plugin.Ready || !IsWeaponSlot(slot))
            {
                return 0;
            }
            return PostEquippedIcon(slot);
        }

        /// <summary>
        /// Queues an icon for a given range that need not be the equipped one.
        /// </summary>
        internal static void RequestSelectedIcon(InventorySlot slot, GearIDRange source)
        {
            if (!Plugin.Ready || source == null || !IsWeaponSlot(slot))
            {
                return;
            }
            NoteIconWork(PostOne(slot, source));
        }

        /// <summary>
        /// A negative count arms a retry, up to 40 failures in total until a request succeeds. A
        /// positive count starts a wait for the render job and resets the frame count. Zero only
        /// starts a wait when none is running, so an ongoing wait is not lengthened.
        /// </summary>
        private static void NoteIconWork(int posted)
        {
            if (posted < 0)
            {
                IconRetries++;
                if (IconRetries <= 40)
                {
                    IconsRetry = true;
                    IconsPending = true;
                    IconWait = 0;
                }
                return;
            }

            if (posted > 0)
            {
                IconsAwaitJob = true;
                IconSawJob = false;
                IconsPending = true;
                IconWait = 0;
                Plugin.LogSource.LogInfo("Rendering the equipped weapon icon for the current sight.");
                return;
            }

            if (!IconsPending)
            {
                IconsPending = true;
                IconWait = 0;
            }
        }

        /// <summary>
        /// Advances the icon wait at most once per frame. It holds while IconRendererBusy reports
        /// busy, for up to 1800 frames, and never finishes before frame 8 of the wait. It then
        /// clears the flags and reloads the slot items of both weapon slots. Because IconQuiet is
        /// only reset when the renderer is seen busy, after a long idle stretch the 8-frame minimum
        /// is what holds the reload back.
        /// </summary>
        internal static void MaintainIconRefresh()
        {
            if (!IconsPending && !IconsRetry)
            {
                return;
            }
            int frame = Time.frameCount;
            if (frame == IconMaintainedFrame)
            {
                return;
            }
            IconMaintainedFrame = frame;
            IconWait++;
            // The retry is checked before the busy test, so retries keep going while the renderer
            // is working.
            if (IconsRetry && IconWait % 30 == 0)
            {
                IconsRetry = false;
                RequestWeaponIcons();
            }
            if (IconRendererBusy() && IconWait < 1800)
            {
                return;
            }
            if (IconWait < 8)
            {
                return;
            }
            IconsPending = false;
            IconsAwaitJob = false;
            IconSawJob = false;
            RefreshIcons(InventorySlot.GearStandard);
            RefreshIcons(InventorySlot.GearSpecial);
        }

        /// <summary>
        /// Snapshots the magazine before anything is rebuilt. Outside a level it also queues and
        /// reloads the icons for the slot. It then rebuilds the equipped weapon unless EquipNow is
        /// already running. A failed rebuild is logged and not thrown.
        /// </summary>
        internal static void ApplySelection(InventorySlot slot)
        {
            RememberClip(slot);
            // In a level only the weapon is rebuilt; icon work is skipped.
            if (GameStateManager.CurrentStateName != eGameStateName.InLevel)
            {
                RequestWeaponIcons(slot);
                RefreshIcons(slot);
            }
            if (Equipping)
            {
                return;
            }

            try
            {
                EquipNow(slot);
            }
            catch (Exception x)
            {
                Plugin.LogSource.LogWarning("Could not update the equipped sight: " + x.Message);
            }
        }

        // Rebuilding the equipped weapon goes through the same equip path the
        // lobby uses, with the choice applied.
        private static void EquipNow(InventorySlot slot)
        {
            BackpackItem item = PlayerBackpackManager.GetLocalItem(slot);
            GearIDRange current = item?.GearIDRange;
            if (current == null)
            {
                return;
            }
            GearIDRange range = WithSight(slot, current);
            // Null means the equipped gear already carries the chosen sight, so nothing is
            // re-equipped. The snapshot is dropped and the stored ammo goes back to the value
            // RememberClip read.
            if (range == null)
            {
                RevertPack(slot);
                PendingClips.Remove(slot);
                return;
            }

            PlayerBackpack backpack = PlayerBackpackManager.LocalBackpack;
            ItemEquippable weapon = item.Instance != null
                ? item.Instance.TryCast<ItemEquippable>() : null;

            GameObject stale = weapon != null ? weapon.gameObject : null;
            // While this flag is set, ApplySelection returns before EquipNow, so a selection
            // arriving during the equip call does not start a second rebuild.
            Equipping = true;
            try
            {
                // Detach before destroying, so the backpack does not keep
                // holding an item that no longer exists.
                backpack?.TryClearSlot(slot);
                if (stale != null)
                {
                    UnityEngine.Object.Destroy(stale);
                }
                // Staging before the equip call lets the rebuilt ammo entry start from the stored
                // value that encodes the picked magazine.
                Stage(slot);
                PlayerBackpackManager.EquipLocalGearAsync(slot, range, null);
                Plugin.LogSource.LogInfo((slot == InventorySlot.GearSpecial
                    ? "Special"
                    : "Primary") + " sight applied to the equipped weapon.");
            }
            finally
            {
                Equipping = false;
            }
        }

        // Keep the magazine where it was right through the change. A single
        // write can be undone on the next frames, so run until the magazine has
        // held the count for several frames or the attempts run out.
        internal static void MaintainClips()
        {
            if (PendingClips.Count == 0)
            {
                return;
            }
            int frame = Time.frameCount;
            if (frame == MaintainedFrame)
            {
                return;
            }
            MaintainedFrame = frame;

            // The keys are copied first because Enforce removes entries, and removing from the
            // dictionary while enumerating it would throw.
            List<InventorySlot> slots = new List<InventorySlot>(PendingClips.Keys);
            for (int i = 0; i < slots.Count; i++)
            {
                Enforce(slots[i], true);
            }
        }

        /// <summary>
        /// Uncounted enforcement: it writes the target if the count differs, but moves neither the
        /// streak nor the budget.
        /// </summary>
        internal static void RestoreClip(InventorySlot slot)
        {
            Enforce(slot, false);
        }

        internal static void StageClip(InventorySlot slot)
        {
            Stage(slot);
        }

        /// <summary>
        /// Runs after the game writes the clip into the slot's stored ammo. Staging again replaces
        /// that write with the encoded picked count, for the local backpack only.
        /// </summary>
        internal static void StageStored(PlayerAmmoStorage storage, InventorySlot slot)
        {
            if (storage == null || storage.m_playerBackpack == null ||
                !storage.m_playerBackpack.IsLocal)
            {
                return;
            }
            Stage(slot);
        }

        // Some scope magazines stamp their loaded round during wield or mesh setup,
        // after the first equip. Put the picked count back before the gun is shown,
        // then once more after the scope finishes the same spawn path.
        internal static void StageWeapon(ItemEquippable weapon)
        {
            InventorySlot slot;
            if (!IsLocalOwned(weapon) || !TryPendingSlot(weapon, out slot))
            {
                return;
            }
            Stage(slot);
        }

        /// <summary>
        /// Writes the target without reading the current count first.
        /// </summary>
        internal static void RestoreWeapon(ItemEquippable weapon)
        {
            InventorySlot slot;
            if (!IsLocalOwned(weapon) || !TryPendingSlot(weapon, out slot))
            {
                return;
            }
            HeldClip held;
            if (!PendingClips.TryGetValue(slot, out held))
            {
                return;
            }
            WriteClip(slot, weapon, TargetCount(held, weapon));
        }

        /// <summary>
        /// Runs after each weapon update. When the count has drifted it resets the streak and
        /// rewrites, without spending the correction budget, which only MaintainClips spends.
        /// </summary>
        internal static void AfterWeaponUpdate(ItemEquippable weapon)
        {
            InventorySlot slot;
            if (!IsLocalOwned(weapon) || !TryPendingSlot(weapon, out slot))
            {
                return;
            }
            HeldClip held;
            if (!PendingClips.TryGetValue(slot, out held))
            {
                return;
            }
            int target = TargetCount(held, weapon);
            if (ReadClip(weapon) == target)
            {
                return;
            }
            held.Stable = 0;
            PendingClips[slot] = held;
            WriteClip(slot, weapon, target);
        }

        // count is true only when the caller is a maintenance tick, so the good
        // streak and the rewrite budget advance once per game frame. A patch that
        // fires many times in a frame reading the count it already wrote looked
        // like the gun holding it for free and stopped the correction early.
        private static void Enforce(InventorySlot slot, bool count)
        {
            HeldClip held;
            if (!PendingClips.TryGetValue(slot, out held))
            {
                return;
            }

            BackpackItem item = PlayerBackpackManager.GetLocalItem(slot);
            ItemEquippable weapon = item != null && item.Instance != null
                ? item.Instance.TryCast<ItemEquippable>() : null;
            if (weapon == null)
            {
                // While the pack entry is gone there is nothing to write to.
                // Put the stored count back now so anything reading it in that
                // gap gets the picked one, and give up once a rig has had time
                // to show up.
                Stage(slot);
                if (!count)
                {
                    return;
                }
                // Missing advances only on maintenance ticks. Past 600 the slot is dropped without
                // reverting the stored ammo.
                held.Missing++;
                if (held.Missing > 600)
                {
                    PendingClips.Remove(slot);
                    return;
                }
                PendingClips[slot] = held;
                return;
            }

            // Only act on the rig that is meant to be there.
            if (held.Receiver != 0 && item.GearIDRange != null)
            {
                // Stays 0 when the read fails, and 0 passes the check below.
                uint receiver = 0;
                try
                {
                    receiver = item.GearIDRange.GetCompID(ReceiverComponent);
                }
                catch (Exception x)
                {
                    Plugin.LogSource.LogDebug("Clip weapon: " + x.Message);
                }
                // A different nonzero value means another rig is in the slot. The stored ammo goes
                // back to its original value and the slot is no longer watched.
                if (receiver != 0 && receiver != held.Receiver)
                {
                    RevertPack(slot);
                    PendingClips.Remove(slot);
                    return;
                }
            }

            // Example: a snapshot of 40 with a magazine that now holds 30 gives a target of 30.
            int target = TargetCount(held, weapon);
            int read = ReadClip(weapon);
            if (read == target)
            {
                if (!count)
                {
                    return;
                }
                // Example: three consecutive ticks reading the target finish the slot; one
                // mismatching tick in between starts the count again from zero.
                held.Stable++;
                if (held.Stable >= StableNeeded)
                {
                    PendingClips.Remove(slot);
                    Plugin.LogSource.LogInfo("Magazine kept at " + target + " after the sight change.");
                }
                else
                {
                    // HeldClip is a struct, so the changed copy has to be written back into the
                    // dictionary.
                    PendingClips[slot] = held;
                }
                return;
            }

            if (!count)
            {
                WriteClip(slot, weapon, target);
                return;
            }

            held.Stable = 0;
            held.Corrections++;
            // After 90 counted rewrites the gun keeps whatever count it reads.
            if (held.Corrections > CorrectionAttempts)
            {
                PendingClips.Remove(slot);
                Plugin.LogSource.LogWarning("Magazine stayed at " + ReadClip(weapon).ToString() + " after a sight change. Left it there so firing still spends rounds.");
                return;
            }
            PendingClips[slot] = held;
            WriteClip(slot, weapon, target);
        }

        // Whatever magazine the gun is holding now is what the change should
        // put back.
        private static void RememberClip(InventorySlot slot)
        {
            // With no weapon in the slot no snapshot is taken, and any earlier one stays.
            BackpackItem item = PlayerBackpackManager.GetLocalItem(slot);
            ItemEquippable weapon = item != null && item.Instance != null
                ? item.Instance.TryCast<ItemEquippable>() : null;
            if (weapon == null)
            {
                return;
            }
            int clip;
            int max;
            try
            {
                clip = weapon.GetCurrentClip();
                max = weapon.GetMaxClip();
            }
            catch (Exception x)
            {
                Plugin.LogSource.LogDebug("Clip snapshot: " + x.Message);
                return;
            }
            // An empty reading must not overwrite a snapshot that is already
            // pending for this slot.
            if (clip <= 0 && PendingClips.ContainsKey(slot))
            {
                return;
            }

            // Zero means unknown, and Enforce then skips the rig check.
            uint receiver = 0;
            try
            {
                if (item.GearIDRange != null)
                {
                    receiver = item.GearIDRange.GetCompID(ReceiverComponent);
                }
            }
            catch (Exception x)
            {
                Plugin.LogSource.LogDebug("Clip weapon: " + x.Message);
            }
            // When the storage or slot entry is missing, the value stays 0 and HasPack stays
            // false, so Stage and RevertPack do nothing for this snapshot.
            float original = 0f;
            bool has = false;
            PlayerBackpack backpack = PlayerBackpackManager.LocalBackpack;
            if (backpack != null && backpack.AmmoStorage != null)
            {
                try
                {
                    InventorySlotAmmo slotAmmo = backpack.AmmoStorage.GetInventorySlotAmmo(slot);
                    if (slotAmmo != null)
                    {
                        original = slotAmmo.AmmoInPack;
                        has = true;
                    }
                }
                catch (Exception x)
                {
                    Plugin.LogSource.LogDebug("Clip store: " + x.Message);
                }
            }

            // A fresh snapshot resets Stable, Missing and Corrections to zero. Example: a stored
            // 120.7 gives PackFloor 120 and PackOriginal 120.7; the small offset lets a stored
            // 119.99995 floor to 120 rather than 119.
            PendingClips[slot] = new HeldClip
            {
                Clip = Math.Max(0, clip),
                Max = Math.Max(0, max),
                Receiver = receiver,
                PackFloor = Mathf.Floor(original + 0.0001f),
                PackOriginal = original,
                HasPack = has,
            };
            // Staged at once, so the stored value encodes the picked count before the rebuild
            // starts.
            Stage(slot);
        }

        /// <summary>
        /// Writes PackFloor plus the fraction from StoredRel into the slot's stored ammo. Example:
        /// floor 120, clip 20 and max 30 give 120.6667. When Max is 0 the clip itself is used as
        /// the size, which yields the full-magazine fraction.
        /// </summary>
        private static void Stage(InventorySlot slot)
        {
            HeldClip held;
            if (!PendingClips.TryGetValue(slot, out held) || !held.HasPack)
            {
                return;
            }
            PlayerBackpack backpack = PlayerBackpackManager.LocalBackpack;
            if (backpack == null || backpack.AmmoStorage == null)
            {
                return;
            }
            int max = held.Max > 0 ? held.Max : held.Clip;
            try
            {
                InventorySlotAmmo slotAmmo = backpack.AmmoStorage.GetInventorySlotAmmo(slot);
                if (slotAmmo == null)
                {
                    return;
                }
                slotAmmo.AmmoInPack = held.PackFloor + StoredRel(held.Clip, max);
            }
            catch (Exception x)
            {
                Plugin.LogSource.LogDebug("Clip stage: " + x.Message);
            }
        }

        /// <summary>
        /// Puts back the exact stored value read at snapshot time. It is used when the change is
        /// abandoned because nothing is re-equipped or the rig changed.
        /// </summary>
        private static void RevertPack(InventorySlot slot)
        {
            HeldClip held;
            if (!PendingClips.TryGetValue(slot, out held) || !held.HasPack)
            {
                return;
            }
            PlayerBackpack backpack = PlayerBackpackManager.LocalBackpack;
            if (backpack == null || backpack.AmmoStorage == null)
            {
                return;
            }
            try
            {
                InventorySlotAmmo slotAmmo = backpack.AmmoStorage.GetInventorySlotAmmo(slot);
                if (slotAmmo != null)
                {
                    slotAmmo.AmmoInPack = held.PackOriginal;
                }
            }
            catch (Exception x)
            {
                Plugin.LogSource.LogDebug("Clip revert: " + x.Message);
            }
        }

        /// <summary>
        /// Stages before and after the clip write, so the stored ammo holds the encoded count on
        /// both sides of the clip and UI calls. On a BulletWeapon it also sets m_hasGottenClip and
        /// refreshes the visible cartridges. Errors are only logged; the next Enforce check tries
        /// again.
        /// </summary>
        private static void WriteClip(InventorySlot slot, ItemEquippable weapon, int target)
        {
            Stage(slot);
            try
            {
                weapon.SetCurrentClip(target);
                BulletWeapon bullet = weapon.TryCast<BulletWeapon>();
                if (bullet != null)
                {
                    bullet.m_hasGottenClip = true;
                    bullet.UpdateMagazineCartridgesVisible(true);
                }
                PlayerBackpack backpack = PlayerBackpackManager.LocalBackpack;
                if (backpack != null && backpack.AmmoStorage != null)
                {
                    backpack.AmmoStorage.UpdateSlotAmmoUI(slot);
                }
            }
            catch (Exception x)
            {
                Plugin.LogSource.LogDebug("Clip restore: " + x.Message);
            }
            Stage(slot);
        }

        // Keep the picked number unless it does not fit the magazine the
        // weapon now has.
        private static int TargetCount(HeldClip held, ItemEquippable weapon)
        {
            // The snapshot's size is used only when the weapon reports no size of its own.
            int max = held.Max;
            try
            {
                int derived = weapon.GetMaxClip();
                if (derived > 0)
                {
                    max = derived;
                }
            }
            catch (Exception x)
            {
                Plugin.LogSource.LogDebug("Clip max: " + x.Message);
            }
            if (max > 0 && held.Clip > max)
            {
                return max;
            }
            return held.Clip;
        }

        private static int ReadClip(ItemEquippable weapon)
        {
            try
            {
                return weapon.GetCurrentClip();
            }
            catch (Exception x)
            {
                Plugin.LogSource.LogDebug("Clip read: " + x.Message);
                // A target is never below zero, so -1 never equals one; a failed read counts as a
                // mismatch and leads to a rewrite.
                return -1;
            }
        }

        // The fraction a magazine of `max` has to sit at to come out `clip` full,
        // above the floor of whatever sits in the pack. The floor is kept and
        // only the part built from the picked amount moves. A full magazine
        // stays a little under the next whole so it does not spill over it.
        private static float StoredRel(int clip, int max)
        {
            if (clip <= 0 || max <= 0)
            {
                return 0f;
            }
            // Example: clip 20 of max 30 gives 0.6667. A full 30 of 30 gives 29.55 / 30, about
            // 0.985. A clip of 0 gives 0, which leaves just the floor.
            float rel = clip >= max ? (max - 0.45f) / max : (float)clip / max;
            if (rel >= 1f)
            {
                // The cap keeps the fraction below 1, so floor plus fraction never reaches the
                // next whole number.
                rel = 0.999f;
            }
            return rel < 0f ? 0f : rel;
        }

        /// <summary>
        /// The slot comes from the weapon's item data block. It returns true only when that slot
        /// has a pending snapshot.
        /// </summary>
        private static bool TryPendingSlot(ItemEquippable weapon, out InventorySlot slot)
        {
            slot = default(InventorySlot);
            if (weapon == null)
            {
                return false;
            }
            try
            {
                if (weapon.ItemDataBlock == null)
                {
                    return false;
                }
                slot = weapon.ItemDataBlock.inventorySlot;
            }
            catch (Exception x)
            {
                Plugin.LogSource.LogDebug("Clip slot: " + x.Message);
                return false;
            }
            return PendingClips.ContainsKey(slot);
        }

        private static bool IsLocalOwned(ItemEquippable weapon)
        {
            if (weapon == null)
            {
                return false;
            }
            try
            {
                PlayerAgent owner = weapon.Owner;
                // A weapon with no owner counts as local.
                return owner == null || owner.IsLocallyOwned;
            }
            catch (Exception x)
            {
                Plugin.LogSource.LogDebug("Clip owner: " + x.Message);
                return false;
            }
        }

        /// <summary>
        /// Null when no sight is chosen for the slot, so icons keep the game's own range. Otherwise
        /// it acts as WithSight does, including returning null when the range already carries the
        /// sight.
        /// </summary>
        private static GearIDRange SightForIcon(InventorySlot slot, GearIDRange source)
        {
            return !ScopeChoices.TryGetSightId(slot, out _)
                ? null
                : WithSight(slot, source);
        }

        /// <summary>
        /// Scans all slot items for a local, non-picker item of the slot. It returns -1 when the
        /// list failed or no such item exists yet, 0 when items exist but none has gear or nothing
        /// needed posting, and 1 when a job was posted.
        /// </summary>
        private static int PostEquippedIcon(InventorySlot slot)
        {
            bool present = false;
            GearIDRange rig = null;
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<CellMenu.CM_InventorySlotItem> items;
            try
            {
                items = UnityEngine.Object.FindObjectsOfType<CellMenu.CM_InventorySlotItem>();
            }
            catch (Exception x)
            {
                Plugin.LogSource.LogDebug("Weapon icon list: " + x.Message);
                return -1;
            }
            if (items == null)
            {
                return -1;
            }
            for (int i = 0; i < items.Count; i++)
            {
                CellMenu.CM_InventorySlotItem item = items[i];
                if (item == null || item.m_isWeaponPicker ||
                    item.m_slot != slot || !IsLocal(item))
                {
                    continue;
                }
                present = true;
                if (item.m_gearID != null)
                {
                    // The first item with gear wins; other items of the same slot are not looked
                    // at.
                    rig = item.m_gearID;
                    break;
                }
            }
            if (!present)
            {
                return -1;
            }
            return rig == null ? 0 : PostOne(slot, rig);
        }

        /// <summary>
        /// Returns 1 only when a new render job was queued for the range carrying the sight. A
        /// checksum that is already rendered or already posted gives 0. If posting throws, the
        /// checksum is forgotten so a later call can post it again.
        /// </summary>
        private static int PostOne(InventorySlot slot, GearIDRange source)
        {
            GearIDRange icon = SightForIcon(slot, source);
            if (icon == null)
            {
                return 0;
            }
            uint checksum;
            try
            {
                checksum = icon.GetChecksum();
            }
            catch (Exception x)
            {
                Plugin.LogSource.LogDebug("Weapon icon id: " + x.Message);
                return 0;
            }
            if (HasIcon(checksum) || !PostedIcons.Add(checksum))
            {
                return 0;
            }
            try
            {
                GearManager.PostIconJobs(icon);
                return 1;
            }
            catch (Exception x)
            {
                PostedIcons.Remove(checksum);
                Plugin.LogSource.LogDebug("Weapon icon job: " + x.Message);
                return 0;
            }
        }

        /// <summary>
        /// True only when the renderer's cache returns a non-null sprite for the checksum; a lookup
        /// error counts as missing.
        /// </summary>
        private static bool HasIcon(uint checksum)
        {
            try
            {
                Sprite sprite;
                return GearIconRendering.TryGetGearIconSprite(checksum, out sprite) &&
                    sprite != null;
            }
            catch (Exception x)
            {
                Plugin.LogSource.LogDebug("Weapon icon lookup: " + x.Message);
                return false;
            }
        }

        /// <summary>
        /// Reports busy while there is no renderer or it has a current job. It also reports busy
        /// while a posted job has not yet been seen running, within the first 120 frames of the
        /// wait, and until 45 consecutive idle calls have passed. A lookup error counts as idle, so
        /// the wait can end.
        /// </summary>
        private static bool IconRendererBusy()
        {
            try
            {
                GearIconRendering renderer = GearIconRendering.Current;
                if (renderer == null || renderer.m_currentJob != null)
                {
                    if (renderer != null && renderer.m_currentJob != null)
                    {
                        IconSawJob = true;
                    }
                    IconQuiet = 0;
                    return true;
                }
                if (IconsAwaitJob && !IconSawJob && IconWait < 120)
                {
                    return true;
                }
            }
            catch (Exception x)
            {
                Plugin.LogSource.LogDebug("Weapon icon queue: " + x.Message);
                return false;
            }
            IconQuiet++;
            return IconQuiet < 45;
        }

        /// <summary>
        /// Reloads each local, non-picker item of the slot that has gear, using its own range and
        /// keeping IsPicked as it was. The stored checksum is zeroed first. LoadData goes through
        /// GearIconPatch, which puts the sight range in place once its sprite can be found.
        /// </summary>
        private static void RefreshIcons(InventorySlot slot)
        {
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<CellMenu.CM_InventorySlotItem> items;
            try
            {
                items = UnityEngine.Object.FindObjectsOfType<CellMenu.CM_InventorySlotItem>();
            }
            catch (Exception x)
            {
                Plugin.LogSource.LogDebug("Scope icons: " + x.Message);
                return;
            }
            if (items == null)
            {
                return;
            }
            for (int i = 0; i < items.Count; i++)
            {
                CellMenu.CM_InventorySlotItem item = items[i];
                if (item == null || item.m_isWeaponPicker || item.m_slot != slot ||
                    item.m_gearID == null || !IsLocal(item))
                {
                    continue;
                }
                try
                {
                    bool picked = item.IsPicked;
                    item.m_lastGearIDChecksum = 0;
                    item.LoadData(item.m_gearID, true, item.m_isWeaponPicker);
                    item.IsPicked = picked;
                }
                catch (Exception x)
                {
                    Plugin.LogSource.LogDebug("Scope icon: " + x.Message);
                }
            }
        }

        /// <summary>
        /// True when the slot has no equipped gear. An error gives false, so the item keeps its own
        /// range.
        /// </summary>
        private static bool ShowsEquippedWeapon(
            CellMenu.CM_InventorySlotItem item, GearIDRange source)
        {
            try
            {
                BackpackItem current = PlayerBackpackManager.GetLocalItem(item.m_slot);
                GearIDRange equipped = current?.GearIDRange;
                return equipped == null || string.Equals(
                    Identity(source), Identity(equipped), StringComparison.Ordinal);
            }
            catch (Exception x)
            {
                Plugin.LogSource.LogDebug("Equipped icon: " + x.Message);
                return false;
            }
        }

        /// <summary>
        /// An item without a bar or a player counts as local.
        /// </summary>
        private static bool IsLocal(CellMenu.CM_InventorySlotItem item)
        {
            CellMenu.CM_PlayerLobbyBar bar = item.m_parentBar;
            if (bar == null || bar.m_player == null)
            {
                return true;
            }
            return bar.m_player.IsLocal;
        }

        /// <summary>
        /// The key combines Identity and sight, so all gear that matches apart from its sight
        /// shares one stamp per sight. The stamp has its Playfab fields cleared, and CarryIdentity
        /// fills them on each copy from its own source, so the shared template holds no per-item
        /// ids.
        /// </summary>
        private static GearIDRange WithSightChange(GearIDRange source, uint sight)
        {
            if (source.GetCompID(SightComponent) == sight)
            {
                return null;
            }
            string key = Identity(source) + "|" + sight.ToString(CultureInfo.InvariantCulture);

            GearIDRange stamp;
            if (!Prepared.TryGetValue(key, out stamp) || stamp == null)
            {
                stamp = Copy(source);
                if (stamp == null)
                {
                    return null;
                }
                stamp.SetCompID(SightComponent, sight, false);
                ClearPlayfab(stamp);
                Prepared[key] = stamp;
            }

            // A new instance on every call: an instance can belong to one equip only.
            GearIDRange copy = Copy(stamp);
            if (copy == null)
            {
                return null;
            }
            // The sight is set again on the copy instead of relying on Copy to keep it.
            copy.SetCompID(SightComponent, sight, false);
            CarryIdentity(source, copy);
            return copy;
        }

        private static void ClearPlayfab(GearIDRange range)
        {
            range.PlayfabItemInstanceId = null;
            range.PlayfabItemId = null;
            range.PlayfabItemName = null;
        }

        private static void CarryIdentity(GearIDRange source, GearIDRange copy)
        {
            copy.PlayfabItemInstanceId = source.PlayfabItemInstanceId;
            copy.PlayfabItemId = source.PlayfabItemId;
            copy.PlayfabItemName = source.PlayfabItemName;
            copy.OfflineGearType = source.OfflineGearType;
            // An empty public name on the source leaves the copy's copied name in place.
            if (!string.IsNullOrEmpty(source.PublicGearName))
            {
                copy.PublicGearName = source.PublicGearName;
            }
        }

        private static GearIDRange Copy(GearIDRange source)
        {
            try
            {
                // The packet route is used only when the category component matches; otherwise the
                // JSON route is tried. Null from both means no change.
                GearIDRange clone = new GearIDRange(source.GetPacketStruct());
                if (clone != null && clone.GetCompID(CategoryComponent) ==
                    source.GetCompID(CategoryComponent))
                {
                    return clone;
                }
            }
            catch (Exception x)
            {
                Plugin.LogSource.LogDebug("Sight copy: " + x.Message);
            }
            try
            {
                // The JSON route starts from an empty range and is accepted only when
                // TryApplyCompJSON reports success.
                GearIDRange clone = new GearIDRange();
                if (clone.TryApplyCompJSON(source.ToJSON()))
                {
                    return clone;
                }
            }
            catch (Exception x)
            {
                Plugin.LogSource.LogDebug("Sight json copy: " + x.Message);
            }
            return null;
        }

        private static bool IsWeaponSlot(InventorySlot slot)
        {
            return slot == InventorySlot.GearStandard || slot == InventorySlot.GearSpecial;
        }

        /// <summary>
        /// Builds a key from the public name and from component ids 1 through 54, leaving out the
        /// sight, each id followed by a dot. Ranges that differ only in sight give the same key,
        /// which Originals, Prepared and ShowsEquippedWeapon rely on.
        /// </summary>
        private static string Identity(GearIDRange range)
        {
            System.Text.StringBuilder key = new System.Text.StringBuilder(160);
            key.Append(range.PublicGearName);
            key.Append('|');
            for (int i = 1; i <= 54; i++)
            {
                if (i != (int)SightComponent)
                {
                    key.Append(range.GetCompID((eGearComponent)i));
                    key.Append('.');
                }
            }
            return key.ToString();
        }

        /// <summary>
        /// A value type, so every change must be stored back into PendingClips. Stable, Missing and
        /// Corrections are tick counters for Enforce; the other fields are fixed when the snapshot
        /// is taken.
        /// </summary>
        private struct HeldClip
        {
            public int Clip;
            public int Max;
            public uint Receiver;
            public float PackFloor;
            public float PackOriginal;
            public bool HasPack;
            public int Stable;
            public int Missing;
            public int Corrections;
        }
    }
}
