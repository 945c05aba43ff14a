// Stand-in for the host program: what BepInEx and the game do around the plug-in (data, players, lobby, frames, input).
using System;
using System.IO;
using System.Linq;
using BepInEx;
using CellMenu;
using GameData;
using Gear;
using GTFO.API;
using Localization;
using Player;
using SNetwork;
using TMPro;
using UnityEngine;

namespace GameHost
{
    public static class Host
    {
        public static SNet_Player LocalPlayer { get; private set; }

        public static SNet_Player OtherPlayer { get; private set; }

        public static PlayerAgent LocalAgent { get; private set; }

        public static PlayerAgent OtherAgent { get; private set; }

        public static CM_PageLoadout Page { get; private set; }

        public static CM_PlayerLobbyBar LocalBar { get; private set; }

        public static CM_PlayerLobbyBar OtherBar { get; private set; }

        // BepInEx's part: the config folder, then the plug-in created and loaded.
        public static T LoadPlugin<T>(string configFolder) where T : BepInEx.Unity.IL2CPP.BasePlugin, new()
        {
            Paths.ConfigPath = configFolder;
            Directory.CreateDirectory(configFolder);
            var plugin = new T();
            plugin.Load();
            return plugin;
        }

        // The game's start: data loaded, the world's managers made, then the assets-loaded event.
        public static void StartGame(string dataFile = null)
        {
            GameDataLoader.Load(dataFile ?? Path.Combine(AppContext.BaseDirectory, "gamedata.json"));
            GuiManager.Current = new GuiManager();
            GuiManager.CrosshairLayer = new CrosshairGuiLayer();
            FocusStateManager.Current = new FocusStateManager();
            GearIconRendering.Current = new GearIconRendering();
            LocalPlayer = new SNet_Player("Local", true);
            OtherPlayer = new SNet_Player("Other", false);
            LocalAgent = NewAgent(LocalPlayer);
            OtherAgent = NewAgent(OtherPlayer);
            PlayerBackpackManager.LocalBackpack = LocalAgent.Backpack;
            EventAPI.InvokeAssetsLoaded();
        }

        // Equips a gear block's weapon the way the game does: a range read from the block's GearJSON.
        public static void Equip(PlayerAgent agent, InventorySlot slot, string gearName)
        {
            PlayerOfflineGearDataBlock block = PlayerOfflineGearDataBlock.GetAllBlocks().First(b => b.name == gearName);
            var range = new GearIDRange(block.GearJSON);
            if (agent.Backpack.IsLocal)
            {
                PlayerBackpackManager.EquipLocalGearAsync(slot, range, null);
            }
            else
            {
                agent.Backpack.SpawnAndEquipGearAsync(slot, range, null);
            }
        }

        // The lobby for both players: page, bars, slot items, then the bar and page set-up calls.
        public static void OpenLobby()
        {
            GameStateManager.CurrentStateName = eGameStateName.Lobby;
            var pageObject = new GameObject("CM_PageLoadout", typeof(RectTransform), typeof(CM_PageLoadout));
            Page = pageObject.GetComponent<CM_PageLoadout>();
            CM_PageLoadout.Current = Page;
            var align = new GameObject("PopupAlign", typeof(RectTransform));
            align.transform.SetParent(pageObject.transform, false);
            align.transform.localPosition = new Vector3(-400f, 300f, 0f);
            Page.m_popupAlign = align.transform;
            LocalBar = LobbyBuilder.BuildBar(Page, LocalAgent, 0);
            OtherBar = LobbyBuilder.BuildBar(Page, OtherAgent, 1);
            foreach (CM_PlayerLobbyBar bar in new[] { LocalBar, OtherBar })
            {
                bar.SetupFromPage(Page, bar.m_playerSlotIndex);
                bar.SpawnPlayerModel();
            }
            Page.UpdatePageData();
        }

        // One frame: what was destroyed since the last one is ended, updates run in the game's order, then what
        // was destroyed during the frame is ended.
        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                UnityEngine.Object.EndFrame();
                Time.NextFrame();
                foreach (GearPartHolder holder in UnityEngine.Object.FindObjectsOfType<GearPartHolder>().ToArray())
                {
                    holder.Update();
                }
                foreach (BulletWeapon weapon in UnityEngine.Object.FindObjectsOfType<BulletWeapon>().ToArray())
                {
                    weapon.Update();
                }
                foreach (CM_PlayerLobbyBar bar in UnityEngine.Object.FindObjectsOfType<CM_PlayerLobbyBar>().ToArray())
                {
                    bar.Update();
                }
                foreach (LocalizedText localizer in UnityEngine.Object.FindObjectsOfType<LocalizedText>().ToArray())
                {
                    localizer.UpdateText();
                }
                if (PlayerManager.TryGetLocalPlayerAgent(out PlayerAgent local))
                {
                    local.FPItemHolder.UpdateGUI();
                }
                GuiManager.CrosshairLayer?.AfterCameraUpdate();
                GearIconRendering.Current?.Tick();
                UnityEngine.Object.EndFrame();
            }
        }

        // The lobby row, button or card whose label's first line reads the text (or starts with it and a space).
        // A click comes after the frame that drew the list, so what was destroyed before it is gone.
        public static CM_LobbyScrollItem FindItem(string text)
        {
            UnityEngine.Object.EndFrame();
            return UnityEngine.Object.FindObjectsOfType<CM_LobbyScrollItem>().ToArray().FirstOrDefault(i => Shows(i, text));
        }

        public static bool Press(string text)
        {
            CM_LobbyScrollItem item = FindItem(text);
            return item != null && item.OnBtnPress();
        }

        public static bool Hover(string text, bool over)
        {
            CM_LobbyScrollItem item = FindItem(text);
            item?.OnHover(over);
            return item != null;
        }

        public static string Label(CM_LobbyScrollItem item)
        {
            TextMeshPro label = item.GetComponentsInChildren<TextMeshPro>(false).FirstOrDefault(t => t.enabled && !string.IsNullOrEmpty(t.text));
            return label != null ? label.text : string.Empty;
        }

        private static bool Shows(CM_LobbyScrollItem item, string text)
        {
            string line = Label(item).Split('\n')[0];
            return line == text || line.StartsWith(text + " ", StringComparison.Ordinal);
        }

        private static PlayerAgent NewAgent(SNet_Player player)
        {
            var agentObject = new GameObject("PlayerAgent " + player.NickName, typeof(Transform), typeof(PlayerAgent));
            PlayerAgent agent = agentObject.GetComponent<PlayerAgent>();
            agent.Owner = player;
            agent.IsLocallyOwned = player.IsLocal;
            agent.FPItemHolder = new FirstPersonItemHolder(agent);
            agent.Inventory = new PlayerInventory(agent);
            new PlayerBackpack(agent, player.IsLocal);
            PlayerManager.Agents.Add(agent);
            return agent;
        }
    }
}
