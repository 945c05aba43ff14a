/*
 * Builds the game world every test in the "World" collection shares: a temp folder holding a
 * pre-written config, console output captured as the log, the plug-in loaded and the game started
 * with both players equipped. Helpers reset that state between tests, fetch weapons, holders, gear
 * datablocks and popup rows, and press rows by their text. Turning off parallel runs keeps tests
 * from touching the shared world at once.
 */
using System;
using System.IO;
using System.Linq;
using CellMenu;
using GameData;
using Gear;
using GameHost;
using Player;
using SelectableScopes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelectableScopes.Tests
{
    // One loaded world for every test: the plug-in's state is static and Harmony patches are process-wide.
    public sealed class World
    {
        /// <summary>
        /// Holds everything written to the console since the world was built, so load-time lines
        /// stay readable in every later test.
        /// </summary>
        private static readonly StringWriter Output = new StringWriter();

        public World()
        {
            // A fresh folder named with a GUID keeps config files from other runs out.
            Folder = Path.Combine(Path.GetTempPath(), "SelectableScopes.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            // Written before the load: a weapon section, an unknown saved sight and a saved alignment.
            File.WriteAllText(ConfigFile,
                "[PistolSemi]\nSight = Sight_Holo\n\n[DMRSemi]\nSight = NoSuchSight\n\n" +
                "[Alignment]\nSpecial 304 Sight_3 Scope Vertical = 0.04\nSpecial 304 Sight_3 Scope Forward = 0.065\n");
            // Output is redirected before the load so the plug-in's load messages are captured.
            Console.SetOut(TextWriter.Synchronized(Output));
            Host.LoadPlugin<Plugin>(Folder);
            Host.StartGame();
            // The other agent gets a PistolSemi so tests can check that a foreign backpack and
            // holder are left alone.
            Host.Equip(Host.OtherAgent, InventorySlot.GearStandard, "PistolSemi");
            Host.Equip(Host.LocalAgent, InventorySlot.GearStandard, "SMGAuto");
            Host.OpenLobby();
            Reset();
        }

        public string Folder { get; }

        public string ConfigFile => Path.Combine(Folder, "SelectableScopes.cfg");

        public static string Log => Output.ToString();

        public string Config => File.ReadAllText(ConfigFile);

        // Back to the lobby with SMGAuto and RevolverHEL on their own sights, the primary wielded and no popup.
        public void Reset()
        {
            GameStateManager.CurrentStateName = eGameStateName.Lobby;
            FocusStateManager.CurrentState = eFocusState.FPS;
            CellSettingsApply.CrosshairOpacity = 1f;
            // Tests may disable the plug-in, change opacity or leave a choice set, so each is put
            // back here.
            Plugin.Enabled.Value = true;
            ScopeChoices.Set(InventorySlot.GearStandard, "Default");
            ScopeChoices.Set(InventorySlot.GearSpecial, "Default");
            Host.LocalBar.m_popupVisible = false;
            Host.Equip(Host.LocalAgent, InventorySlot.GearStandard, "SMGAuto");
            Host.Equip(Host.LocalAgent, InventorySlot.GearSpecial, "RevolverHEL");
            Host.LocalAgent.Inventory.Wield(InventorySlot.GearStandard);
            // The page refresh reapplies weapon sections, and three frames let the re-equip
            // settle.
            Host.Page.UpdatePageData();
            Host.LocalAgent.FPItemHolder.m_currentState = FPItemStateName.Idle;
            Host.RunFrames(3);
        }

        public static ItemEquippable Weapon(InventorySlot slot) => PlayerBackpackManager.GetLocalItem(slot).Instance;

        public static GearPartHolder Holder(InventorySlot slot) => Weapon(slot).GearPartHolder;

        /// <summary>
        /// First throws when no block has that name.
        /// </summary>
        public static PlayerOfflineGearDataBlock Gear(string name) => PlayerOfflineGearDataBlock.GetAllBlocks().First(b => b.name == name);

        public static CM_ScrollWindow Popup => Host.LocalBar.m_popupScrollWindow;

        public static string[] Rows() => Popup.ContentItems.Select(Host.Label).ToArray();

        /// <summary>
        /// Fails the test, naming the text, when Host.Press reports that no row was pressed.
        /// </summary>
        public static void Press(string text) => Assert.True(Host.Press(text), "no row shows " + text);
    }

    [CollectionDefinition("World")]
    public sealed class WorldCollection : ICollectionFixture<World>
    {
    }
}
