// Stand-in for the game's CellMenu lobby: loadout page, player lobby bars, scroll items, scroll window and info box.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameData;
using Gear;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using SNetwork;
using TMPro;
using UnityEngine;

namespace CellMenu
{
    public class iScrollWindowContent : Il2CppObjectBase
    {
        public iScrollWindowContent(System.IntPtr pointer) : base(pointer)
        {
        }
    }

    public class RectTransformComp : MonoBehaviour
    {
        public bool IsSetup { get; private set; }

        public void Setup()
        {
            IsSetup = true;
        }

        public Vector2 GetPosition() => ((RectTransform)transform).anchoredPosition;

        public void SetPosition(Vector2 position)
        {
            ((RectTransform)transform).anchoredPosition = position;
        }
    }

    public class CM_ScrollBar : MonoBehaviour
    {
        public bool Visible { get; set; }

        public float HandlePosition { get; private set; }

        public void SetHandlePosition(float position, float windowHeight)
        {
            HandlePosition = position;
        }
    }

    public class CM_LobbyScrollItem : MonoBehaviour
    {
        private Il2CppSystem.Action<int> onBtnPress;

        public TextMeshPro m_nameText;
        public TextMeshPro m_subTitleText;
        public TextMeshPro m_descText;
        public SpriteRenderer m_emptyIcon;
        public SpriteRenderer m_icon;
        public BoxCollider2D m_collider;
        public Collider2D m_slotCollider;
        public bool m_inIntro;
        public bool m_useInfoPopup;
        public bool m_useHover;
        public bool m_alphaSpriteOnHover;
        public bool m_alphaTextOnHover;
        public float m_textAlphaOut;
        public float m_textAlphaOver;
        public Il2CppStructArray<Color> m_textColorOrg = new Il2CppStructArray<Color>(3L);
        public Il2CppStructArray<Color> m_textColorOver = new Il2CppStructArray<Color>(3L);
        public Il2CppStructArray<Color> m_textColorOut = new Il2CppStructArray<Color>(3L);
        public Il2CppSystem.Action<int, bool> OnBtnHoverChanged;

        public int Index { get; set; }

        public bool InView { get; set; }

        public bool IsSelected { get; set; }

        public bool IsDimmed { get; set; }

        public bool ButtonEnabled { get; private set; }

        public bool IsEmpty { get; private set; }

        public bool PopupLayer { get; private set; }

        public Vector2 PosYStartEnd { get; set; }

        public Transform TextMeshRoot { get; set; }

        public CM_PlayerLobbyBar ParentBar { get; private set; }

        public void SetOnBtnPressCallback(Il2CppSystem.Action<int> callback)
        {
            onBtnPress = callback;
        }

        public void SetButtonEnabled(bool enabled)
        {
            ButtonEnabled = enabled;
        }

        public void SetEmpty(bool empty)
        {
            IsEmpty = empty;
        }

        public void StopIntro()
        {
            m_inIntro = false;
        }

        public void SetVisible(bool visible)
        {
            gameObject.SetActive(visible);
        }

        public void SetupFromLobby(Transform root, CM_PlayerLobbyBar bar, bool inIntro)
        {
            ParentBar = bar;
            m_inIntro = inIntro;
        }

        public void ForcePopupLayer(bool popup, GameObject layerRoot)
        {
            PopupLayer = popup;
        }

        public Vector2 GetSize()
        {
            Rect area = ((RectTransform)transform).rect;
            return new Vector2(area.width, area.height);
        }

        public void UpdateSizesAndOffsets()
        {
            PosYStartEnd = new Vector2(PosYStartEnd.x, PosYStartEnd.x + GetSize().y);
        }

        // A click on the item; an item that is hidden or not enabled takes none.
        public bool OnBtnPress()
        {
            if (!ButtonEnabled || !gameObject.activeInHierarchy || onBtnPress == null)
            {
                return false;
            }
            onBtnPress.Invoke(Index);
            return true;
        }

        public void OnHover(bool over)
        {
            OnBtnHoverChanged?.Invoke(Index, over);
        }
    }

    public class CM_ScrollWindowInfoBox : MonoBehaviour
    {
        public TextMeshPro m_infoMainTitleText;
        public TextMeshPro m_infoSubTitleText;
        public TextMeshPro m_infoDescriptionText;
        public GameObject m_infoAcceptButton;
        public GameObject m_infoRejectButton;

        public void SetInfoBox(string title, string subTitle, string description, string acceptText, string rejectText, Sprite icon)
        {
            m_infoMainTitleText.text = title;
            m_infoSubTitleText.text = subTitle;
            m_infoDescriptionText.text = description;
            m_infoAcceptButton.SetActive(!string.IsNullOrEmpty(acceptText));
            m_infoRejectButton.SetActive(!string.IsNullOrEmpty(rejectText));
        }
    }

    // Keeps its headers and content items in order and lays the items out from the top.
    public class CM_ScrollWindow : MonoBehaviour
    {
        private readonly List<string> headerTitles = new List<string>();
        private readonly List<int> headerKeys = new List<int>();
        private readonly List<Il2CppSystem.Action<int>> headerCallbacks = new List<Il2CppSystem.Action<int>>();
        private readonly List<CM_LobbyScrollItem> items = new List<CM_LobbyScrollItem>();

        public float m_infoBoxWidth;
        public float m_posOffset;
        public float m_posStart;
        public float m_contentContainerHeight;
        public float m_windowHeight;
        public CM_ScrollBar m_scrollBar;
        public RectTransformComp m_contentContainer;

        public CM_ScrollWindowInfoBox InfoBox { get; private set; }

        public bool IsVisible { get; private set; }

        public bool PopupLayer { get; private set; }

        public int SelectedHeader { get; private set; } = -1;

        public IReadOnlyList<string> Headers => headerTitles;

        public IReadOnlyList<CM_LobbyScrollItem> ContentItems => items;

        public Transform Parent { get; private set; }

        public void Setup(Transform parent)
        {
            Parent = parent;
        }

        public void SetVisible(bool visible)
        {
            IsVisible = visible;
        }

        public void ForcePopupLayer(bool popup)
        {
            PopupLayer = popup;
        }

        public void SetSize(Vector2 size)
        {
            ((RectTransform)transform).sizeDelta = size;
            m_windowHeight = size.y;
        }

        public void SetPosition(Vector2 position)
        {
            ((RectTransform)transform).anchoredPosition = position;
        }

        public void ResetHeaders()
        {
            headerTitles.Clear();
            headerKeys.Clear();
            headerCallbacks.Clear();
            SelectedHeader = -1;
        }

        public void AddHeader(string title, int key, Il2CppSystem.Action<int> onSelect)
        {
            headerTitles.Add(title);
            headerKeys.Add(key);
            headerCallbacks.Add(onSelect);
        }

        public void SelectHeader(int key)
        {
            SelectedHeader = key;
        }

        // A click on a header runs its callback with its key.
        public bool PressHeader(string title)
        {
            EndFrame();
            int index = headerTitles.IndexOf(title);
            if (index < 0)
            {
                return false;
            }
            SelectHeader(headerKeys[index]);
            headerCallbacks[index]?.Invoke(headerKeys[index]);
            return true;
        }

        public void RespawnInfoBoxFromPrefab(GameObject prefab)
        {
            if (InfoBox != null)
            {
                Destroy(InfoBox.gameObject);
            }
            GameObject box = Instantiate(prefab, transform);
            box.SetActive(true);
            InfoBox = box.GetComponent<CM_ScrollWindowInfoBox>();
        }

        public void SetContentItems(Il2CppSystem.Collections.Generic.List<iScrollWindowContent> contents, float posOffset)
        {
            items.Clear();
            float y = 0f;
            foreach (iScrollWindowContent content in contents)
            {
                var item = Il2CppObjectBase.FromPointer(content.Pointer) as CM_LobbyScrollItem;
                if (item == null)
                {
                    continue;
                }
                item.Index = items.Count;
                items.Add(item);
                item.transform.SetParent(m_contentContainer.transform, false);
                float height = Mathf.Max(item.PosYStartEnd.y - item.PosYStartEnd.x, item.GetSize().y);
                item.transform.localPosition = new Vector3(0f, -y, 0f);
                item.PosYStartEnd = new Vector2(y, y + height);
                y += height;
            }
            m_contentContainerHeight = y;
            m_posOffset = posOffset;
            m_scrollBar.Visible = y > m_windowHeight;
        }

        // An item counts as shown while any of it lies inside the window at the current offset.
        public void UpdateContentItemVisibility()
        {
            foreach (CM_LobbyScrollItem item in items)
            {
                if (item != null)
                {
                    item.InView = item.PosYStartEnd.y > m_posOffset && item.PosYStartEnd.x < m_posOffset + m_windowHeight;
                }
            }
        }
    }

    public class CM_InventorySlotItem : MonoBehaviour
    {
        public bool m_isWeaponPicker;
        public InventorySlot m_slot;
        public GearIDRange m_gearID;
        public CM_PlayerLobbyBar m_parentBar;
        public uint m_lastGearIDChecksum;
        public SpriteRenderer m_icon;

        public bool IsPicked { get; set; }

        // Shows the range it is given, with the rendered sprite for that range when there is one.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadData(GearIDRange idRange, bool clickable, bool isPicker)
        {
            m_gearID = idRange;
            m_isWeaponPicker = isPicker;
            uint checksum = idRange.GetChecksum();
            if (checksum == m_lastGearIDChecksum)
            {
                return;
            }
            m_lastGearIDChecksum = checksum;
            GearIconRendering.TryGetGearIconSprite(checksum, out Sprite sprite);
            m_icon.sprite = sprite;
        }

        // The picked weapon is equipped and shown in the bar's slot.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PickWeapon(SNet_Player player)
        {
            IsPicked = true;
            if (player == null || player.IsLocal)
            {
                PlayerBackpackManager.EquipLocalGearAsync(m_slot, m_gearID, null);
            }
            CM_InventorySlotItem shown = m_parentBar != null ? m_parentBar.SlotItem(m_slot) : null;
            if (shown != null && shown != this)
            {
                shown.LoadData(m_gearID, true, false);
            }
        }
    }

    public class CM_PageLoadout : MonoBehaviour
    {
        public static CM_PageLoadout Current { get; set; }

        public Transform m_popupAlign;

        public List<CM_PlayerLobbyBar> m_playerLobbyBars = new List<CM_PlayerLobbyBar>();

        // Shows each player's equipped gear in the bars.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdatePageData()
        {
            foreach (CM_PlayerLobbyBar bar in m_playerLobbyBars)
            {
                if (bar != null)
                {
                    bar.UpdateSlotItems();
                }
            }
        }
    }

    public class CM_PlayerLobbyBar : MonoBehaviour
    {
        public SNet_Player m_player;
        public PlayerAgent m_agent;
        public CM_PageLoadout m_parentPage;
        public int m_playerSlotIndex;
        public CM_LobbyScrollItem m_clothesButton;
        public TextMeshPro m_weaponsHeaderText;
        public GameObject m_clothesCardPrefab;
        public GameObject m_popupScrollWindowPrefab;
        public GameObject m_popupInfoBoxWeaponPrefab;
        public CM_ScrollWindow m_popupScrollWindow;
        public bool m_popupVisible;
        public Transform m_popupHolder;
        public Transform m_popupItemHolder;
        public Transform m_popupScrollWindowAlign_Right;
        public Transform m_popupScrollWindowAlign_Left;
        public List<CM_InventorySlotItem> m_inventorySlotItems = new List<CM_InventorySlotItem>();

        public bool IsSelected { get; private set; }

        public bool ModelSpawned { get; private set; }

        public CM_InventorySlotItem SlotItem(InventorySlot slot) => m_inventorySlotItems.Find(i => i != null && i.m_slot == slot && !i.m_isWeaponPicker);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetupFromPage(CM_PageLoadout page, int slotIndex)
        {
            m_parentPage = page;
            m_playerSlotIndex = slotIndex;
            if (!page.m_playerLobbyBars.Contains(this))
            {
                page.m_playerLobbyBars.Add(this);
            }
            m_clothesButton.gameObject.SetActive(true);
            UpdateSlotItems();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PrepareForIntro()
        {
            ModelSpawned = false;
            m_clothesButton.gameObject.SetActive(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnPlayerModel()
        {
            ModelSpawned = true;
            m_clothesButton.gameObject.SetActive(true);
        }

        // The popup holder follows whether a popup is up.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (m_popupHolder != null && m_popupHolder.gameObject.activeSelf != m_popupVisible)
            {
                m_popupHolder.gameObject.SetActive(m_popupVisible);
            }
        }

        // Lists the weapons that fit the slot as picker items in the popup.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowWeaponSelectionPopup(InventorySlot slot)
        {
            foreach (CM_InventorySlotItem old in m_inventorySlotItems.FindAll(i => i != null && i.m_isWeaponPicker))
            {
                m_inventorySlotItems.Remove(old);
                Destroy(old.gameObject);
            }
            foreach (PlayerOfflineGearDataBlock block in PlayerOfflineGearDataBlock.GetAllBlocks())
            {
                var range = new GearIDRange(block.GearJSON);
                GearCategoryDataBlock category = GearCategoryDataBlock.GetBlock(range.GetCompID(eGearComponent.CategoryDataBlockID));
                ItemDataBlock item = category != null ? ItemDataBlock.GetBlock(category.BaseItem) : null;
                if (item == null || item.inventorySlot != slot)
                {
                    continue;
                }
                CM_InventorySlotItem picker = NewSlotItem(m_popupItemHolder, slot);
                picker.m_isWeaponPicker = true;
                picker.LoadData(range, true, true);
            }
            m_popupVisible = true;
            ShowPopup();
        }

        public CM_InventorySlotItem NewSlotItem(Transform parent, InventorySlot slot)
        {
            var go = new GameObject("InventorySlotItem " + slot, typeof(RectTransform), typeof(CM_InventorySlotItem), typeof(SpriteRenderer));
            go.transform.SetParent(parent, false);
            CM_InventorySlotItem slotItem = go.GetComponent<CM_InventorySlotItem>();
            slotItem.m_icon = go.GetComponent<SpriteRenderer>();
            slotItem.m_slot = slot;
            slotItem.m_parentBar = this;
            m_inventorySlotItems.Add(slotItem);
            return slotItem;
        }

        public void UpdateSlotItems()
        {
            PlayerBackpack backpack = m_agent != null ? m_agent.Backpack : null;
            foreach (CM_InventorySlotItem slotItem in m_inventorySlotItems)
            {
                BackpackItem item = backpack != null && slotItem != null && !slotItem.m_isWeaponPicker ? backpack.GetItem(slotItem.m_slot) : null;
                if (item != null)
                {
                    slotItem.LoadData(item.GearIDRange, true, false);
                }
            }
        }

        public void Select()
        {
            IsSelected = true;
        }

        public void ShowPopup()
        {
            m_popupVisible = true;
            if (m_popupHolder != null)
            {
                m_popupHolder.gameObject.SetActive(true);
            }
        }

        public void HidePopup()
        {
            m_popupVisible = false;
        }
    }
}
