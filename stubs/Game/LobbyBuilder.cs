// Stand-in for the game's lobby scene: the objects and prefabs a player lobby bar is built from.
using CellMenu;
using Localization;
using Player;
using TMPro;
using UnityEngine;

namespace GameHost
{
    public static class LobbyBuilder
    {
        public static CM_PlayerLobbyBar BuildBar(CM_PageLoadout page, PlayerAgent agent, int slotIndex)
        {
            GameObject barObject = Node("CM_PlayerLobbyBar " + slotIndex, page.transform, new Vector3(slotIndex * 600f, 0f, 0f), new Vector2(560f, 500f), typeof(CM_PlayerLobbyBar));
            CM_PlayerLobbyBar bar = barObject.GetComponent<CM_PlayerLobbyBar>();
            bar.m_player = agent.Owner;
            bar.m_agent = agent;
            bar.m_weaponsHeaderText = Text("WeaponsHeader", barObject.transform, new Vector3(-100f, 200f, 0f), new Vector2(240f, 30f), "WEAPONS", 2001);
            bar.m_clothesButton = Item("ClothesButton", barObject.transform, new Vector3(-80f, 200f, 0f), new Vector2(120f, 30f), "COSMETICS");
            bar.m_clothesButton.gameObject.AddComponent<RectTransformComp>();
            bar.m_popupHolder = Node("PopupHolder", barObject.transform, Vector3.zero, new Vector2(1600f, 800f)).transform;
            bar.m_popupHolder.gameObject.SetActive(false);
            bar.m_popupItemHolder = Node("PopupItemHolder", barObject.transform, Vector3.zero, new Vector2(400f, 400f)).transform;
            bar.m_popupScrollWindowAlign_Right = Node("AlignRight", barObject.transform, new Vector3(300f, 0f, 0f), Vector2.zero).transform;
            bar.m_popupScrollWindowAlign_Left = Node("AlignLeft", barObject.transform, new Vector3(-300f, 0f, 0f), Vector2.zero).transform;
            bar.NewSlotItem(barObject.transform, InventorySlot.GearStandard);
            bar.NewSlotItem(barObject.transform, InventorySlot.GearSpecial);

            // Prefabs sit under an inactive holder, out of the scene's searches.
            Transform prefabs = Node("Prefabs", barObject.transform, Vector3.zero, Vector2.zero).transform;
            prefabs.gameObject.SetActive(false);
            bar.m_clothesCardPrefab = Item("ClothesCard", prefabs, Vector3.zero, new Vector2(600f, 60f), "CARD").gameObject;
            bar.m_popupScrollWindowPrefab = ScrollWindow(prefabs);
            bar.m_popupInfoBoxWeaponPrefab = InfoBox(prefabs);
            return bar;
        }

        private static GameObject Node(string name, Transform parent, Vector3 position, Vector2 size, params System.Type[] components)
        {
            var types = new System.Type[components.Length + 1];
            types[0] = typeof(RectTransform);
            components.CopyTo(types, 1);
            var node = new GameObject(name, types);
            var rect = (RectTransform)node.transform;
            rect.SetParent(parent, false);
            rect.localPosition = position;
            rect.sizeDelta = size;
            return node;
        }

        // A text; with a text id it carries a localizer, as the game's lobby prefabs do.
        private static TextMeshPro Text(string name, Transform parent, Vector3 position, Vector2 size, string text, uint textId)
        {
            TextMeshPro label = Node(name, parent, position, size, typeof(TextMeshPro)).GetComponent<TextMeshPro>();
            label.text = text;
            label.alignment = TextAlignmentOptions.MidlineLeft;
            if (textId != 0)
            {
                label.gameObject.AddComponent<LocalizedText>().TextId = textId;
            }
            return label;
        }

        private static CM_LobbyScrollItem Item(string name, Transform parent, Vector3 position, Vector2 size, string text)
        {
            GameObject node = Node(name, parent, position, size, typeof(CM_LobbyScrollItem), typeof(BoxCollider2D), typeof(BoxCollider2D));
            CM_LobbyScrollItem item = node.GetComponent<CM_LobbyScrollItem>();
            BoxCollider2D[] colliders = node.GetComponentsInChildren<BoxCollider2D>(true);
            item.m_collider = colliders[0];
            item.m_slotCollider = colliders[1];
            Node("Background", node.transform, Vector3.zero, size, typeof(SpriteRenderer));
            item.m_nameText = Text("Name", node.transform, Vector3.zero, size, text, text == "COSMETICS" ? 2002u : 2003u);
            item.m_subTitleText = Text("SubTitle", node.transform, new Vector3(0f, -12f, 0f), size, string.Empty, 2004);
            item.m_descText = Text("Description", node.transform, new Vector3(0f, -24f, 0f), size, "Description", 2005);
            item.m_emptyIcon = Node("EmptyIcon", node.transform, Vector3.zero, new Vector2(40f, 40f), typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
            item.m_icon = Node("Icon", node.transform, Vector3.zero, new Vector2(40f, 40f), typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
            item.m_textColorOrg[0] = new Color(0.05f, 0.05f, 0.05f, 0.5f);
            item.m_textColorOver[0] = new Color(1f, 1f, 1f, 0.4f);
            item.SetButtonEnabled(true);
            return item;
        }

        private static GameObject ScrollWindow(Transform parent)
        {
            GameObject window = Node("PopupScrollWindow", parent, Vector3.zero, new Vector2(1600f, 760f), typeof(CM_ScrollWindow));
            CM_ScrollWindow scroll = window.GetComponent<CM_ScrollWindow>();
            scroll.m_scrollBar = Node("ScrollBar", window.transform, new Vector3(780f, 0f, 0f), new Vector2(20f, 760f), typeof(CM_ScrollBar)).GetComponent<CM_ScrollBar>();
            scroll.m_contentContainer = Node("Content", window.transform, Vector3.zero, new Vector2(900f, 760f), typeof(RectTransformComp)).GetComponent<RectTransformComp>();
            return window;
        }

        private static GameObject InfoBox(Transform parent)
        {
            GameObject box = Node("InfoBox", parent, new Vector3(500f, 0f, 0f), new Vector2(600f, 700f), typeof(CM_ScrollWindowInfoBox));
            CM_ScrollWindowInfoBox info = box.GetComponent<CM_ScrollWindowInfoBox>();
            info.m_infoMainTitleText = Text("Title", box.transform, new Vector3(0f, 300f, 0f), new Vector2(580f, 40f), string.Empty, 0);
            info.m_infoSubTitleText = Text("SubTitle", box.transform, new Vector3(0f, 260f, 0f), new Vector2(580f, 30f), string.Empty, 0);
            info.m_infoDescriptionText = Text("Description", box.transform, Vector3.zero, new Vector2(580f, 500f), string.Empty, 0);
            Text("Footer", box.transform, new Vector3(0f, -320f, 0f), new Vector2(580f, 30f), "FOOTER", 0);
            info.m_infoAcceptButton = Node("AcceptButton", box.transform, new Vector3(-100f, -340f, 0f), new Vector2(150f, 40f)).gameObject;
            info.m_infoRejectButton = Node("RejectButton", box.transform, new Vector3(100f, -340f, 0f), new Vector2(150f, 40f)).gameObject;
            return box;
        }
    }
}
