/*
 * Checks what the plug-in load and the sight catalog leave behind: the Harmony patches, the
 * Enabled switch, the lobby and per-weapon config sections, the list of selectable sights and how
 * weapon sections rewrite each offline gear's JSON. Most asserts read log lines and config written
 * while World loaded the plug-in over its pre-written PistolSemi, DMRSemi and alignment entries.
 * Tests that change a weapon section restore it in finally, since the world is shared.
 */
using System.Linq;
using System.Reflection;
using CellMenu;
using GameHost;
using HarmonyLib;
using Player;
using SelectableScopes;
using Xunit;

namespace SelectableScopes.Tests
{
    [Collection("World")]
    public sealed class LoadAndCatalogTests
    {
        private readonly World world;

        public LoadAndCatalogTests(World world)
        {
            this.world = world;
            world.Reset();
        }

        [Fact]
        public void Load_AppliesEveryPatchClassAndBindsTheSwitch()
        {
            // Counts only methods whose patch owners include the plug-in's Harmony id, so other
            // patches in the process leave the total of 22 unchanged.
            MethodBase[] patched = Harmony.GetAllPatchedMethods()
                .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid)).ToArray();
            Assert.Equal(22, patched.Length);
            Assert.Contains(patched, m => m.Name == nameof(CM_PlayerLobbyBar.ShowWeaponSelectionPopup));
            Assert.True(Plugin.Enabled.Value);
            Assert.Contains("[General]", world.Config);
            Assert.Contains("Enabled = True", world.Config);
            Assert.Contains("Selectable Scopes loaded.", World.Log);
        }

        [Fact]
        public void Catalog_WritesLobbyAndOneSectionPerWeaponWithTheUsableSights()
        {
            string config = world.Config;
            // Eleven sights match the eleven names after Default in the acceptable-values line
            // below.
            Assert.Contains("Selectable Scopes catalog: 11 sights, 10 weapons.", World.Log);
            Assert.Contains("[Lobby]", config);
            Assert.Contains("Primary Sight = ", config);
            Assert.Contains("Special Sight = ", config);
            foreach (string section in new[] { "SMGAuto", "PistolSemi", "PistolSemi_303", "RevolverHEL", "DMRSemi", "ShotgunSemi", "HELGun", "SMGBurst", "PDWAuto", "CarbineAuto" })
            {
                Assert.Contains("[" + section + "]", config);
            }
            Assert.DoesNotContain("[Tool]", config);
            // Names are in plain string order, so Sight_10 comes before Sight_2, with Default
            // first as the keep-the-weapon's-own choice.
            Assert.Contains("# Acceptable values: Default, Default#16, ID_13, IronSights_7_B, Sight_10, Sight_2, Sight_3, Sight_5, Sight_Holo, Sight_Hunter, Sight_Reflex, Sight_Reflex#15\n", config);
            Assert.Contains("Default alignment for Mastiff Revolver: scope vertical -0.0500, scope forward +0.0650.", World.Log);
        }

        [Fact]
        public void Catalog_WarnsAboutAnUnknownSavedSightAndFallsBackToDefault()
        {
            Assert.Contains("Unknown sight 'NoSuchSight' for DMRSemi. Leaving that weapon unchanged.", World.Log);
            // The unknown value is replaced by Default in memory and is not written back to the
            // file.
            Assert.Equal("Default", ScopeCatalog.Weapons[305].Value);
            Assert.DoesNotContain("NoSuchSight\n", world.Config);
        }

        [Fact]
        public void CatalogNames_LeaveOutFrontIronsAndUnusableSightsAndRenameDuplicates()
        {
            Assert.DoesNotContain("IronSights_7_F", ScopeCatalog.SightNames);
            Assert.Contains("IronSights_7_B", ScopeCatalog.SightNames);
            // Two datablocks share the name Sight_Reflex: the first keeps it and the second, id
            // 15, gets "#15"; id 16 likewise becomes Default#16 so it cannot clash with the
            // Default choice.
            Assert.Equal(14u, ScopeCatalog.Sights["Sight_Reflex"]);
            Assert.Equal(15u, ScopeCatalog.Sights["Sight_Reflex#15"]);
            Assert.Equal(16u, ScopeCatalog.Sights["Default#16"]);
            Assert.Equal(13u, ScopeCatalog.Sights["ID_13"]);
            Assert.Equal("Default", ScopeCatalog.SightNames[0]);
            // The expected results cover a #id suffix, capitals, spaces and a _Copy suffix.
            Assert.True(ScopeCatalog.IsUnusableScope("Sight_11"));
            Assert.True(ScopeCatalog.IsUnusableScope("IronSights_11#57"));
            Assert.True(ScopeCatalog.IsUnusableScope("IRON SIGHTS 2B_Copy"));
            Assert.False(ScopeCatalog.IsUnusableScope("Sight_2"));
        }

        [Fact]
        public void WeaponSection_SetBeforeTheStartRewritesThatWeaponsGearJson()
        {
            Assert.True(GearJsonEditor.TryGetComponentValue(World.Gear("PistolSemi").GearJSON, 21, out long sight));
            // The pre-written "Sight = Sight_Holo" shows up as sight component 21 set to 17.
            Assert.Equal(17, sight);
            Assert.Contains("PistolSemi sight set to Sight_Holo.", World.Log);
        }

        [Fact]
        public void WeaponSection_ChangedIsAppliedOnAPageRefreshAndDefaultLeavesTheJson()
        {
            string helGun = World.Gear("HELGun").GearJSON;
            try
            {
                ScopeCatalog.Weapons[305].Value = "Sight_10";
                // A page refresh is what applies a changed weapon section.
                Host.Page.UpdatePageData();
                Assert.True(GearJsonEditor.TryGetComponentValue(World.Gear("DMRSemi").GearJSON, 21, out long sight));
                Assert.Equal(10, sight);
                // HELGun's section is still Default, so its JSON stays the same string.
                Assert.Equal(helGun, World.Gear("HELGun").GearJSON);
            }
            finally
            {
                ScopeCatalog.Weapons[305].Value = "Default";
            }
        }

        [Fact]
        public void WeaponSection_IsNotAppliedWhileDisabled()
        {
            string carbine = World.Gear("CarbineAuto").GearJSON;
            try
            {
                // With Enabled false the changed section is not applied on refresh.
                Plugin.Enabled.Value = false;
                ScopeCatalog.Weapons[310].Value = "Sight_5";
                Host.Page.UpdatePageData();
                Assert.Equal(carbine, World.Gear("CarbineAuto").GearJSON);
            }
            finally
            {
                ScopeCatalog.Weapons[310].Value = "Default";
                Plugin.Enabled.Value = true;
            }
        }
    }
}
