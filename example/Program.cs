// The example host: BepInEx's part and the game's, driving the plug-in on the stand-ins in stubs/.
using System;
using System.IO;
using CellMenu;
using GameHost;
using Player;

if (args.Length < 1)
{
    Console.WriteLine("usage: dotnet run --project example -- <config folder>");
    return 1;
}

string folder = Path.GetFullPath(args[0]);

// BepInEx: the config folder, then the plug-in created and loaded.
Host.LoadPlugin<SelectableScopes.Plugin>(folder);

// The game: data loaded and assets-loaded raised, then the lobby with a primary and a special equipped.
Host.StartGame();
Host.Equip(Host.LocalAgent, InventorySlot.GearStandard, "SMGAuto");
Host.Equip(Host.LocalAgent, InventorySlot.GearSpecial, "RevolverHEL");
Host.Equip(Host.OtherAgent, InventorySlot.GearStandard, "PistolSemi");
Host.LocalAgent.Inventory.Wield(InventorySlot.GearStandard);
Host.OpenLobby();
Host.RunFrames(10);

// The player presses SCOPES, looks at the popup, hovers a sight and picks it.
Step("Press SCOPES");
Host.Press("SCOPES");
CM_ScrollWindow popup = Host.LocalBar.m_popupScrollWindow;
Console.WriteLine("Headers: " + string.Join(", ", popup.Headers));
foreach (CM_LobbyScrollItem row in popup.ContentItems)
{
    Console.WriteLine("  | " + Host.Label(row).Replace("\n", " / "));
}
Step("Hover Sight 10");
Host.Hover("Sight 10", true);
Console.WriteLine(popup.InfoBox.m_infoDescriptionText.text);
Step("Fire 23 rounds, then press Sight 10");
PlayerBackpackManager.GetLocalItem(InventorySlot.GearStandard).Instance.SetCurrentClip(7);
Host.Press("Sight 10");
Host.RunFrames(120);

// Nudge the sight up twice and save the alignment.
Step("Press Scope up twice, then Save alignment");
Host.Press("Scope up");
Host.Press("Scope up");
Host.RunFrames(1);
Console.WriteLine("Rows: " + Host.Label(Host.FindItem("Scope up")) + " | " + Host.Label(Host.FindItem("Save alignment")));
BackpackItem primary = PlayerBackpackManager.GetLocalItem(InventorySlot.GearStandard);
Console.WriteLine("Sight part local position: " + primary.Instance.GetComponent<Gear.GearPartHolder>().SightPart.transform.localPosition);
Host.Press("Save alignment");
Host.RunFrames(2);

// The special gets Sight 5; its revolver barrel opens during a reload and the sight rides it.
Step("SPECIAL header, press Sight 5, reload the revolver");
popup.PressHeader("SPECIAL");
Host.Press("Sight 5");
Host.LocalAgent.Inventory.Wield(InventorySlot.GearSpecial);
Host.RunFrames(5);
ItemEquippable revolver = PlayerBackpackManager.GetLocalItem(InventorySlot.GearSpecial).Instance;
revolver.IsReloading = true;
Host.RunFrames(6);
revolver.IsReloading = false;
Host.RunFrames(6);

// In a level, the primary back on its own sight, then aiming the weapon whose own sight is Sight_11.
Step("PRIMARY header, press Default; in a level, aiming the Sight_11 shotgun");
popup.PressHeader("PRIMARY");
Host.Press("Default");
GameStateManager.CurrentStateName = eGameStateName.InLevel;
FocusStateManager.CurrentState = eFocusState.FPS_ADS;
Host.Equip(Host.LocalAgent, InventorySlot.GearStandard, "ShotgunSemi");
Host.LocalAgent.Inventory.Wield(InventorySlot.GearStandard);
Host.LocalAgent.FPItemHolder.m_currentState = FPItemStateName.ADS_Idle;
Host.RunFrames(3);
Console.WriteLine("Crosshair shown while aiming: " + GuiManager.CrosshairLayer.IsShowing);

Step("Config file");
Console.WriteLine(File.ReadAllText(Path.Combine(folder, "SelectableScopes.cfg")));
return 0;

static void Step(string title)
{
    Console.WriteLine();
    Console.WriteLine("== " + title + " ==");
}
