/*
 * Covers the SCOPES button the plug-in adds to the local lobby bar and the popup it opens:
 * placement beside the weapons header and clothes button, hiding and showing with the bar's intro,
 * release of a destroyed bar's entry, the popup's rows and hover info, and which header it opens
 * on in a level. Control rows carry their value after four spaces and sight rows their detail
 * after a newline. Buttons finds the plug-in's buttons by object name and Span measures a rect's
 * horizontal world extent.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using CellMenu;
using GameHost;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using UnityEngine;
using Xunit;

namespace SelectableScopes.Tests
{
    [Collection("World")]
    public sealed class LobbyTests
    {
        /// <summary>
        /// The six fixed rows above the sights, compared without the value after each label.
        /// </summary>
        private static readonly string[] ControlRows = { "Scope up", "Scope down", "Scope forward", "Scope backward", "Save alignment", "Reset alignment" };

        public LobbyTests(World world)
        {
            world.Reset();
        }

        [Fact]
        public void ScopesButton_SitsRightOfWeaponsClearOfTheClothesButtonOnTheLocalBarOnly()
        {
            Host.RunFrames(2);
            CM_LobbyScrollItem[] buttons = Buttons(Host.LocalBar);
            // Exactly one button exists on the local bar, counting inactive children too.
            Assert.Single(buttons);
            CM_LobbyScrollItem button = buttons[0];
            Assert.True(button.gameObject.activeInHierarchy);
            Assert.Equal("SCOPES", Host.Label(button));
            Span(button.GetComponent<RectTransform>(), out float left, out float right);
            TMPro.TextMeshPro header = Host.LocalBar.m_weaponsHeaderText;
            header.ForceMeshUpdate();
            // ForceMeshUpdate refreshes the header's text bounds, and the button's left edge must
            // lie past their right edge.
            Assert.True(left > header.transform.TransformPoint(header.textBounds.max).x);
            Span(Host.LocalBar.m_clothesButton.GetComponent<RectTransform>(), out float clothesLeft, out float clothesRight);
            // The button lies wholly right or wholly left of the clothes button.
            Assert.True(left >= clothesRight || right <= clothesLeft);
            Assert.DoesNotContain(Buttons(Host.OtherBar), b => b.gameObject.activeInHierarchy);

            Host.LocalBar.PrepareForIntro();
            // The button follows the bar: hidden by PrepareForIntro and shown again by
            // SpawnPlayerModel.
            Assert.False(button.gameObject.activeInHierarchy);
            Host.LocalBar.SpawnPlayerModel();
            Assert.True(button.gameObject.activeInHierarchy);
        }

        [Fact]
        public void ScopesButton_OfADestroyedBarIsReleasedOnTheNextFrame()
        {
            CM_PlayerLobbyBar bar = LobbyBuilder.BuildBar(Host.Page, Host.LocalAgent, 2);
            bar.SetupFromPage(Host.Page, 2);
            // Buttons is private static state of ScopeLoadoutCategory, read by reflection and
            // keyed by the bar's native pointer.
            IDictionary buttons = (IDictionary)typeof(ScopeLoadoutCategory).GetField("Buttons", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.True(buttons.Contains(bar.Pointer));
            Host.Page.m_playerLobbyBars.Remove(bar);
            Object.Destroy(bar.gameObject);
            Host.RunFrames(1);
            Assert.False(buttons.Contains(bar.Pointer));
        }

        [Fact]
        public void Popup_ListsHeadersControlsDefaultAndSightsAndDescribesTheHoveredSight()
        {
            World.Press("SCOPES");
            Assert.Equal(new[] { "PRIMARY", "SPECIAL" }, World.Popup.Headers);
            string[] rows = World.Rows();
            Assert.Equal(ControlRows, rows.Take(6).Select(r => r.Split("    ")[0]));
            // After Default, which carries SELECTED, sight rows are sorted by display name, list
            // weapon names after a dash and end in an FOV or No zoom; the second "Default" row is
            // the Default#16 datablock and the two "Reflex Sight" rows are ids 14 and 15.
            Assert.Equal(new[]
            {
                "Default    SELECTED\nKeeps the sight on the weapon",
                "Default\nFOV 42",
                "Holo Sight\nFOV 48",
                "Hunter Scope\nFOV 12.5",
                "ID 13\nFOV 38",
                "IronSights 7 B — Burst SMG\nNo zoom",
                "Red Dot Mk2 — Mastiff Revolver, Sidearm P2\nFOV 50",
                "Reflex Sight\nFOV 55",
                "Reflex Sight\nFOV 52.5",
                "Sight 2 — Ranger Carbine, Sidearm P1 +1\nFOV 45",
                "Sight 5 — Marksman DMR\nFOV 18",
                "Sight 10\nFOV 30",
            }, rows.Skip(6));

            Assert.True(Host.Hover("Sight 10", true));
            CM_ScrollWindowInfoBox box = World.Popup.InfoBox;
            Assert.Equal("Sight 10", box.m_infoMainTitleText.text);
            Assert.Contains("Datablock: Sight_10", box.m_infoDescriptionText.text);
            Assert.Contains("Primary weapon: Vanguard SMG", box.m_infoDescriptionText.text);
            Host.Hover("Sight 10", false);
            // Leaving the row returns the info box to the selected entry, Default.
            Assert.Equal("Default", box.m_infoMainTitleText.text);
        }

        [Fact]
        public void Popup_SpecialHeaderRedrawsForTheSpecialSlot()
        {
            World.Press("SCOPES");
            Assert.True(World.Popup.PressHeader("SPECIAL"));
            Assert.Equal(1, World.Popup.SelectedHeader);
            Assert.Contains("align it on the equipped special weapon", World.Popup.InfoBox.m_infoDescriptionText.text);
        }

        [Fact]
        public void Popup_InALevelOpensOnTheWieldedSlotAndRealignsWhenTheMenuIsReopened()
        {
            GameStateManager.CurrentStateName = eGameStateName.InLevel;
            Host.LocalAgent.Inventory.Wield(InventorySlot.GearSpecial);
            World.Press("SCOPES");
            // In a level the popup opens on the wielded special slot, header index 1.
            Assert.Equal(1, World.Popup.SelectedHeader);

            FocusStateManager.ExitMenu();
            Host.RunFrames(1);
            Host.LocalAgent.Inventory.Wield(InventorySlot.GearStandard);
            FocusStateManager.ToggleMenu();
            // Reopening the menu after wielding the primary moves the selection back to index 0
            // within two frames.
            Host.RunFrames(2);
            Assert.Equal(0, World.Popup.SelectedHeader);
            Assert.Contains("align it on the equipped primary weapon", World.Popup.InfoBox.m_infoDescriptionText.text);
        }

        private static CM_LobbyScrollItem[] Buttons(CM_PlayerLobbyBar bar)
        {
            return bar.GetComponentsInChildren<CM_LobbyScrollItem>(true).Where(i => i.name == "SelectableScopes.Button").ToArray();
        }

        private static void Span(RectTransform rect, out float left, out float right)
        {
            // GetWorldCorners fills a four-element array, so the native struct array is created
            // with length 4.
            var corners = new Il2CppStructArray<Vector3>(4L);
            rect.GetWorldCorners(corners);
            left = corners.Min(c => c.x);
            right = corners.Max(c => c.x);
        }
    }
}
