/*
 * Exercises scope alignment on weapon models in the shared lobby world: nudging, saving and
 * resetting offsets, applying an offset saved before the start, the nudge limit, iron sight pairs,
 * the revolver's reload reparenting, leaving icon models alone and forgetting destroyed models.
 * Each test starts from World.Reset, and a test that leaves an offset behind presses "Reset
 * alignment" so later tests see the weapon's default alignment.
 */
using System.Collections;
using System.Reflection;
using GameHost;
using Gear;
using Player;
using UnityEngine;
using Xunit;

namespace SelectableScopes.Tests
{
    [Collection("World")]
    public sealed class AlignmentTests
    {
        private readonly World world;

        public AlignmentTests(World world)
        {
            this.world = world;
            // Reset runs for every test because the fixture and the plug-in's static state outlive
            // each test instance.
            world.Reset();
        }

        [Fact]
        public void NudgeSaveAndReset_MoveTheSightOnTheModelAndStoreIt()
        {
            World.Press("SCOPES");
            World.Press("Sight 10");
            Host.RunFrames(1);
            Transform sight = World.Holder(InventorySlot.GearStandard).SightPart.transform;
            float start = sight.localPosition.y;

            World.Press("Scope up");
            World.Press("Scope up");
            Host.RunFrames(1);
            // Two presses lower the local y by 0.010 in all, so one "Scope up" step moves this
            // sight 0.005 down on the model.
            Assert.Equal(start - 0.010f, sight.localPosition.y, 4);

            World.Press("Save alignment");
            // The saved vertical rises as the model y falls: 0.025 here against 0.015 after the
            // reset below, the same 0.010 as the two steps.
            Assert.Contains("Primary 301 Sight_10 Scope Vertical = 0.025\n", world.Config);
            Assert.Contains("Primary 301 Sight_10 Scope Forward = 0.111\n", world.Config);

            World.Press("Reset alignment");
            Host.RunFrames(1);
            Assert.Contains("Primary 301 Sight_10 Scope Vertical = 0.015\n", world.Config);
            Assert.Equal(start, sight.localPosition.y, 4);
        }

        [Fact]
        public void AnAlignmentSavedBeforeTheStart_IsUsed()
        {
            // The alignment comes from the "Special 304 Sight_3" lines that World writes into the
            // config before the plug-in loads.
            GearPartHolder holder = World.Holder(InventorySlot.GearSpecial);
            // Measured on the model, since after a reload the sight rides the barrel bone.
            Vector3 onModel = holder.transform.InverseTransformPoint(holder.SightPart.transform.position);
            // Vertical is subtracted and forward added: 0.06 - 0.04 = 0.02 in height and 0.1 +
            // 0.065 = 0.165 in depth.
            Assert.Equal(0.06f - 0.04f, onModel.y, 4);
            Assert.Equal(0.1f + 0.065f, onModel.z, 4);
        }

        [Fact]
        public void Nudges_StopAtTheLimit()
        {
            World.Press("SCOPES");
            World.Press("Sight 5");
            for (int i = 0; i < 60; i++)
            {
                // The press result is not asserted, and sixty presses run past the cap, so the row
                // shows the clamped offset +0.2500.
                Host.Press("Scope up");
            }
            Assert.Equal("Scope up    +0.2500", World.Rows()[0]);
            // Clears the clamped offset so it is not left saved for later tests in the shared
            // world.
            World.Press("Reset alignment");
        }

        [Fact]
        public void TheRearIron_CarriesItsFrontMate()
        {
            World.Press("SCOPES");
            World.Press("IronSights 7 B");
            Host.RunFrames(1);
            Transform sight = World.Holder(InventorySlot.GearStandard).SightPart.transform;
            Assert.Equal("IronSights_7_B", sight.name);
            Assert.NotNull(sight.Find("IronSights_7_F"));
        }

        [Fact]
        public void AWeaponWhoseOwnSightIsTheFrontIron_GetsACarrierThatTakesTheOffset()
        {
            Host.Equip(Host.LocalAgent, InventorySlot.GearSpecial, "HELGun");
            Host.RunFrames(1);
            Transform sight = World.Holder(InventorySlot.GearSpecial).SightPart.transform;
            // The sight part's parent is the carrier, which also holds the rear iron, so one
            // offset on the carrier moves both irons.
            Transform carrier = sight.parent;
            Assert.Equal("ScopeAlignCarrier", carrier.name);
            Assert.NotNull(carrier.Find("IronSights_7_B"));
            Assert.Equal(0.1f - 0.1f, carrier.localPosition.z, 4);
            Assert.Contains("Front iron IronSights_7_F is moved with IronSights_7_B.", World.Log);
        }

        [Fact]
        public void OnTheRevolver_TheSightRidesTheBarrelDuringAReload()
        {
            Host.LocalAgent.Inventory.Wield(InventorySlot.GearSpecial);
            Host.RunFrames(2);
            ItemEquippable revolver = World.Weapon(InventorySlot.GearSpecial);
            revolver.IsReloading = true;
            Host.RunFrames(6);
            Assert.Equal("Barrel", revolver.GearPartHolder.SightPart.transform.parent.name);
            Assert.Contains("Mastiff Revolver sight follows Barrel during reload.", World.Log);
        }

        [Fact]
        public void AWeaponModelInTheIconRenderer_IsLeftAlone()
        {
            World.Press("SCOPES");
            World.Press("Hunter Scope");
            // The icon render job starts on a later frame, so the loop waits up to 20 frames for
            // it and then one more for the model to load.
            for (int i = 0; i < 20 && GearIconRendering.Current.m_currentJob == null; i++)
            {
                Host.RunFrames(1);
            }
            Host.RunFrames(1);
            GearPartHolder model = GearIconRendering.Current.m_currentJob.loadedGearGO.GetComponent<GearPartHolder>();
            // The icon model keeps the unaligned position 0.06 and 0.1.
            Assert.Equal(0.06f, model.SightPart.transform.localPosition.y, 4);
            Assert.Equal(0.1f, model.SightPart.transform.localPosition.z, 4);
        }

        [Fact]
        public void ADestroyedModel_IsForgotten()
        {
            GearPartHolder holder = World.Holder(InventorySlot.GearStandard);
            // HeldAligns is private static state of ScopeAlignment, read by reflection and keyed
            // by the holder's native pointer.
            var held = (IDictionary)typeof(ScopeAlignment).GetField("HeldAligns", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.True(held.Contains(holder.Pointer));
            Object.Destroy(holder.gameObject);
            Host.RunFrames(1);
            // One frame after the destroy the entry is gone, so the dictionary keeps no dead
            // models.
            Assert.False(held.Contains(holder.Pointer));
        }
    }
}
