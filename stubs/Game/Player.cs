// Stand-in for the game's Player namespace: agents, inventory, backpack, ammo storage and wielded items.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameData;
using Gear;
using UnityEngine;

namespace Player
{
    public enum InventorySlot
    {
        None,
        GearStandard,
        GearSpecial,
        GearClass,
    }

    public enum FPItemStateName
    {
        Idle,
        ADS_Idle,
    }

    public class PlayerAgent : MonoBehaviour
    {
        public bool IsLocallyOwned { get; set; }

        public SNetwork.SNet_Player Owner { get; set; }

        public FirstPersonItemHolder FPItemHolder { get; set; }

        public PlayerInventory Inventory { get; set; }

        public PlayerBackpack Backpack { get; set; }
    }

    public class PlayerInventory
    {
        public PlayerInventory(PlayerAgent owner)
        {
            Owner = owner;
        }

        public PlayerAgent Owner { get; }

        public InventorySlot WieldedSlot { get; private set; }

        // Takes the slot's item in hand.
        public void Wield(InventorySlot slot)
        {
            WieldedSlot = slot;
            BackpackItem item = Owner.Backpack != null ? Owner.Backpack.GetItem(slot) : null;
            ItemEquippable weapon = item != null ? item.Instance : null;
            Owner.FPItemHolder.WieldedItem = weapon;
            if (weapon is BulletWeapon bullet)
            {
                bullet.OnWield();
            }
        }
    }

    public static class PlayerManager
    {
        public static List<PlayerAgent> Agents { get; } = new List<PlayerAgent>();

        public static PlayerAgent GetLocalPlayerAgent()
        {
            return Agents.Find(a => a != null && a.IsLocallyOwned);
        }

        public static bool TryGetLocalPlayerAgent(out PlayerAgent agent)
        {
            agent = GetLocalPlayerAgent();
            return agent != null;
        }
    }

    public class CrosshairFade
    {
        public float Start { get; set; } = 1f;

        public float Target { get; set; } = 1f;
    }

    public class FirstPersonItemHolder
    {
        public FirstPersonItemHolder(PlayerAgent owner)
        {
            m_owner = owner;
        }

        public PlayerAgent m_owner;

        public FPItemStateName m_currentState;

        public ItemEquippable WieldedItem { get; set; }

        public CrosshairFade CrosshairAlpha { get; } = new CrosshairFade();

        // While aiming the crosshair is hidden unless the item's data asks to keep it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateGUI()
        {
            CrosshairGuiLayer layer = GuiManager.CrosshairLayer;
            ItemDataBlock block = WieldedItem != null ? WieldedItem.ItemDataBlock : null;
            if (layer == null || block == null)
            {
                return;
            }
            bool show = m_currentState != FPItemStateName.ADS_Idle || block.ShowCrosshairWhenAiming;
            CrosshairAlpha.Start = CrosshairAlpha.Target;
            CrosshairAlpha.Target = show ? 1f : 0f;
            if (show)
            {
                layer.ShowCrosshair(block.crosshair);
            }
            layer.SetCrosshairAlpha(CellSettingsApply.ApplyHUDCrosshairOpacity(CrosshairAlpha.Target));
        }
    }

    public class ItemEquippable : MonoBehaviour
    {
        protected int clip;
        protected int maxClip;

        public ItemDataBlock ItemDataBlock { get; set; }

        public PlayerAgent Owner { get; set; }

        public GearPartHolder GearPartHolder { get; set; }

        public GearIDRange GearIDRange { get; set; }

        public Transform SightLookAlign { get; set; }

        public bool IsReloading { get; set; }

        public int GetCurrentClip() => clip;

        public int GetMaxClip() => maxClip;

        public void SetCurrentClip(int count)
        {
            clip = Math.Max(0, count);
        }

        // Host: a new weapon's magazine size; it starts full.
        public void SetupMagazine(int size)
        {
            maxClip = size;
            clip = size;
        }
    }

    public class BackpackItem
    {
        public GearIDRange GearIDRange { get; set; }

        public ItemEquippable Instance { get; set; }
    }

    public class InventorySlotAmmo
    {
        public float AmmoInPack { get; set; }

        public int AmmoInClip { get; set; }
    }

    public class PlayerAmmoStorage
    {
        private readonly Dictionary<InventorySlot, InventorySlotAmmo> slots = new Dictionary<InventorySlot, InventorySlotAmmo>();

        public PlayerAmmoStorage(PlayerBackpack backpack)
        {
            m_playerBackpack = backpack;
        }

        public PlayerBackpack m_playerBackpack;

        public InventorySlotAmmo GetInventorySlotAmmo(InventorySlot slot)
        {
            if (!slots.TryGetValue(slot, out InventorySlotAmmo ammo))
            {
                ammo = new InventorySlotAmmo();
                slots[slot] = ammo;
            }
            return ammo;
        }

        // Stores the wielded magazine of the slot's item.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetClipAmmoInSlot(InventorySlot slot)
        {
            BackpackItem item = m_playerBackpack.GetItem(slot);
            if (item != null && item.Instance != null)
            {
                GetInventorySlotAmmo(slot).AmmoInClip = item.Instance.GetCurrentClip();
            }
        }

        public void UpdateSlotAmmoUI(InventorySlot slot)
        {
            SetClipAmmoInSlot(slot);
        }
    }

    public class PlayerBackpack
    {
        private readonly Dictionary<InventorySlot, BackpackItem> items = new Dictionary<InventorySlot, BackpackItem>();

        public PlayerBackpack(PlayerAgent owner, bool isLocal)
        {
            Owner = owner;
            IsLocal = isLocal;
            AmmoStorage = new PlayerAmmoStorage(this);
            owner.Backpack = this;
        }

        public PlayerAgent Owner { get; }

        public bool IsLocal { get; }

        public PlayerAmmoStorage AmmoStorage { get; }

        public BackpackItem GetItem(InventorySlot slot) => items.TryGetValue(slot, out BackpackItem item) ? item : null;

        public bool TryClearSlot(InventorySlot slot) => items.Remove(slot);

        // A new pack entry starts with three magazines in reserve.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetupAmmoStorageForItem(InventorySlot slot)
        {
            BackpackItem item = GetItem(slot);
            InventorySlotAmmo ammo = AmmoStorage.GetInventorySlotAmmo(slot);
            if (ammo.AmmoInPack <= 0f && item != null && item.Instance != null)
            {
                ammo.AmmoInPack = 3f;
            }
            AmmoStorage.SetClipAmmoInSlot(slot);
        }

        // Builds the item and its weapon model, then runs the spawn callbacks in the game's order.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnAndEquipGearAsync(InventorySlot slot, GearIDRange gearIDRange, Action onEquipped)
        {
            BackpackItem old = GetItem(slot);
            if (old != null && old.Instance != null)
            {
                UnityEngine.Object.Destroy(old.Instance.gameObject);
            }
            TryClearSlot(slot);

            BulletWeapon weapon = GearSpawner.SpawnWeapon(gearIDRange, Owner.transform);
            weapon.Owner = Owner;
            items[slot] = new BackpackItem { GearIDRange = gearIDRange, Instance = weapon };
            SetupAmmoStorageForItem(slot);
            weapon.OnGearSpawnComplete();
            weapon.OnWield();
            if (Owner.Inventory != null && Owner.Inventory.WieldedSlot == slot)
            {
                Owner.FPItemHolder.WieldedItem = weapon;
            }
            weapon.GearPartHolder.OnAllPartsSpawned();
            onEquipped?.Invoke();
        }
    }

    public static class PlayerBackpackManager
    {
        public static PlayerBackpack LocalBackpack { get; set; }

        public static BackpackItem GetLocalItem(InventorySlot slot) => LocalBackpack != null ? LocalBackpack.GetItem(slot) : null;

        public static void EquipLocalGearAsync(InventorySlot slot, GearIDRange gearIDRange, Action onEquipped)
        {
            LocalBackpack?.SpawnAndEquipGearAsync(slot, gearIDRange, onEquipped);
        }
    }
}
