/*
 * Checks that aiming ShotgunSemi makes the plug-in set ShowCrosshairWhenAiming on its item
 * datablock and show the circle crosshair at the configured opacity, and that the flag is cleared
 * when another weapon is wielded or the plug-in is disabled, and never set for another player's
 * holder. AimShotgun puts the local player in a level with ADS focus before each check.
 */
using GameData;
using GameHost;
using Player;
using SelectableScopes;
using Xunit;

namespace SelectableScopes.Tests
{
    [Collection("World")]
    public sealed class CrosshairTests
    {
        public CrosshairTests(World world)
        {
            world.Reset();
        }

        [Fact]
        public void Sight11_KeepsTheCrosshairWhileAimingAndRestoresTheFlagOnAnotherWeapon()
        {
            CellSettingsApply.CrosshairOpacity = 0.8f;
            ItemDataBlock shotgun = AimShotgun();
            Assert.True(shotgun.ShowCrosshairWhenAiming);
            Assert.Equal(Crosshair.CIRCLE, GuiManager.CrosshairLayer.m_currentCrosshair);
            // The alpha follows CellSettingsApply.CrosshairOpacity, 0.8 here.
            Assert.Equal(0.8f, GuiManager.CrosshairLayer.GetCrosshairAlpha(), 4);
            Assert.Contains("Sight 11 keeps the crosshair while aiming.", World.Log);

            Host.LocalAgent.Inventory.Wield(InventorySlot.GearSpecial);
            Host.RunFrames(1);
            // The flag lives on the datablock rather than the held instance, so switching away has
            // to clear it.
            Assert.False(shotgun.ShowCrosshairWhenAiming);
            Assert.False(GuiManager.CrosshairLayer.IsShowing);
        }

        [Fact]
        public void AnOpacityOfZero_KeepsItHidden()
        {
            CellSettingsApply.CrosshairOpacity = 0f;
            AimShotgun();
            // With opacity 0 the crosshair stays hidden although the shotgun is aimed.
            Assert.False(GuiManager.CrosshairLayer.IsShowing);
        }

        [Fact]
        public void AnotherPlayersHolder_IsLeftAlone()
        {
            Host.Equip(Host.OtherAgent, InventorySlot.GearStandard, "ShotgunSemi");
            Host.OtherAgent.Inventory.Wield(InventorySlot.GearStandard);
            Host.OtherAgent.FPItemHolder.m_currentState = FPItemStateName.ADS_Idle;
            Host.OtherAgent.FPItemHolder.UpdateGUI();
            // Only the local holder is handled, so the other agent's aimed shotgun leaves the flag
            // false.
            Assert.False(Host.OtherAgent.FPItemHolder.WieldedItem.ItemDataBlock.ShowCrosshairWhenAiming);
        }

        [Fact]
        public void Disabling_ReleasesTheFlag()
        {
            ItemDataBlock shotgun = AimShotgun();
            Assert.True(shotgun.ShowCrosshairWhenAiming);
            Plugin.Enabled.Value = false;
            Host.RunFrames(1);
            Assert.False(shotgun.ShowCrosshairWhenAiming);
        }

        private static ItemDataBlock AimShotgun()
        {
            // Sets the level and ADS focus states and the ADS_Idle holder state, then runs one
            // frame so the plug-in sees the aimed shotgun.
            GameStateManager.CurrentStateName = eGameStateName.InLevel;
            FocusStateManager.CurrentState = eFocusState.FPS_ADS;
            Host.Equip(Host.LocalAgent, InventorySlot.GearStandard, "ShotgunSemi");
            Host.LocalAgent.Inventory.Wield(InventorySlot.GearStandard);
            Host.LocalAgent.FPItemHolder.m_currentState = FPItemStateName.ADS_Idle;
            Host.RunFrames(1);
            return World.Weapon(InventorySlot.GearStandard).ItemDataBlock;
        }
    }
}
