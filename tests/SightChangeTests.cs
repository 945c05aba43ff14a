/*
 * Checks what choosing a sight in the SCOPES popup does to the local weapon: the config line, the
 * rebuilt item with the new sight component, the carried-over magazine and the icon rendered for
 * the new gear. Also checks that re-choosing the equipped sight changes nothing, Default restores
 * the weapon's own sight, another player's backpack ignores the local choice, and the weapon popup
 * and a pick request icons with the chosen sight.
 */
using System.Linq;
using GameHost;
using Gear;
using Player;
using SelectableScopes;
using Xunit;

namespace SelectableScopes.Tests
{
    [Collection("World")]
    public sealed class SightChangeTests
    {
        private readonly World world;

        public SightChangeTests(World world)
        {
            this.world = world;
            world.Reset();
        }

        [Fact]
        public void ChoosingASight_RebuildsThePrimaryKeepsItsMagazineAndRendersItsIcon()
        {
            ItemEquippable before = World.Weapon(InventorySlot.GearStandard);
            // Seven rounds in the clip show whether the count survives the rebuild.
            before.SetCurrentClip(7);
            World.Press("SCOPES");
            World.Press("Sight 10");

            Assert.Contains("Primary Sight = Sight_10\n", world.Config);
            ItemEquippable after = World.Weapon(InventorySlot.GearStandard);
            // The sight change replaces the item instance rather than editing it.
            Assert.NotSame(before, after);
            GearIDRange range = PlayerBackpackManager.GetLocalItem(InventorySlot.GearStandard).GearIDRange;
            Assert.Equal(10u, range.GetCompID(eGearComponent.SightDataBlockID));
            Assert.Equal("Sight_10", after.GearPartHolder.SightPart.name);

            // The clip is restored some frames after the rebuild, not in the same call.
            Host.RunFrames(5);
            Assert.Equal(7, after.GetCurrentClip());
            Assert.Contains("Magazine kept at 7 after the sight change.", World.Log);

            Host.RunFrames(200);
            // Two hundred frames let the icon job finish, after which the slot's icon is the
            // cached sprite for the new gear's checksum.
            Assert.Null(GearIconRendering.Current.m_currentJob);
            CellMenu.CM_InventorySlotItem slotItem = Host.LocalBar.SlotItem(InventorySlot.GearStandard);
            Assert.True(GearIconRendering.TryGetGearIconSprite(range.GetChecksum(), out UnityEngine.Sprite sprite));
            Assert.Same(sprite, slotItem.m_icon.sprite);
        }

        [Fact]
        public void ChoosingTheEquippedSight_RebuildsNothing()
        {
            World.Press("SCOPES");
            World.Press("Sight 5");
            ItemEquippable chosen = World.Weapon(InventorySlot.GearStandard);
            World.Press("Sight 5");
            Assert.Same(chosen, World.Weapon(InventorySlot.GearStandard));
        }

        [Fact]
        public void ChoosingDefault_GoesBackToTheWeaponsOwnSight()
        {
            World.Press("SCOPES");
            World.Press("Sight 5");
            World.Press("Default");
            // SMGAuto's own sight component is 2.
            Assert.Equal(2u, PlayerBackpackManager.GetLocalItem(InventorySlot.GearStandard).GearIDRange.GetCompID(eGearComponent.SightDataBlockID));
        }

        [Fact]
        public void ANewWeaponWithASmallerMagazine_GetsItsMaximum()
        {
            World.Weapon(InventorySlot.GearStandard).SetCurrentClip(25);
            World.Press("SCOPES");
            World.Press("Sight 5");
            ItemEquippable rebuilt = World.Weapon(InventorySlot.GearStandard);
            // The rebuilt magazine holds 20, below the 25 saved before the change, so the restored
            // clip is capped at 20.
            rebuilt.SetupMagazine(20);
            Host.RunFrames(5);
            Assert.Equal(20, rebuilt.GetCurrentClip());
        }

        [Fact]
        public void AnotherPlayersBackpack_IsLeftAlone()
        {
            ScopeChoices.Set(InventorySlot.GearStandard, "Sight_10");
            Host.Equip(Host.OtherAgent, InventorySlot.GearStandard, "SMGAuto");
            // The choice is set for the local player, yet the other agent's SMGAuto keeps sight 2.
            Assert.Equal(2u, Host.OtherAgent.Backpack.GetItem(InventorySlot.GearStandard).GearIDRange.GetCompID(eGearComponent.SightDataBlockID));
        }

        [Fact]
        public void TheWeaponPopupAndAPick_RequestIconsWithTheChosenSight()
        {
            ScopeChoices.Set(InventorySlot.GearStandard, "Sight_Reflex#15");
            int before = Renders();
            Host.LocalBar.ShowWeaponSelectionPopup(InventorySlot.GearStandard);
            // Showing the popup requests one render and picking the Courier PDW another.
            Assert.Equal(before + 1, Renders());
            CellMenu.CM_InventorySlotItem picker = Host.LocalBar.m_inventorySlotItems.First(i => i.m_isWeaponPicker && i.m_gearID.PublicGearName == "Courier PDW");
            picker.PickWeapon(Host.LocalPlayer);
            Assert.Equal(before + 2, Renders());
            Assert.Equal(15u, PlayerBackpackManager.GetLocalItem(InventorySlot.GearStandard).GearIDRange.GetCompID(eGearComponent.SightDataBlockID));
        }

        /// <summary>
        /// Split yields one more piece than there are matches, but only differences between counts
        /// are compared.
        /// </summary>
        private static int Renders() => World.Log.Split("Rendering the equipped weapon icon for the current sight.").Length;
    }
}
