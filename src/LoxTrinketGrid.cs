/*
 * Adds a three-slot trinket panel beside the player inventory for an opened lox, and keeps which
 * trinkets sit in those slots on the lox's ZDO rather than in the panel. OpenForLox records the
 * lox's view and container, builds the panel once through Create, repositions it, redraws the slot
 * icons from the ZDO and slides it in. All later slot reads and writes go through those two static
 * fields, so they refer to whichever lox was opened last. Items come in through
 * TryEquipFromInventory and leave through a right-click on a slot, which calls UnequipSlot; both
 * write the ZDO and then call UpdateSlots to redraw. LoxTrinketPanelAnimator, a component on the
 * inventory GUI object, slides the panel in and out, while HasEquippedTrinket and
 * HasAnyEquippedTrinket read the same slot keys directly from any lox.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine.EventSystems;
using System.Collections;
using Jotunn.Managers;
//Normal lox panel
namespace LoxSaddleBags
{
    /// <summary>
    /// Every member is static, so one panel, one slot array and one current lox are shared by all
    /// callers; opening another lox points the same panel at different ZDO state.
    /// </summary>
    public static class LoxTrinketGrid
    {
        /// <summary>
        /// Root object of the panel. It stays null until the first Create that gets a parent, and
        /// once it is set, Create returns early on every later call.
        /// </summary>
        private static GameObject _panel;
        /// <summary>
        /// Fetched from, or added to, the inventory GUI object in Create; Show and Hide fall back
        /// to plain SetActive only while this is null.
        /// </summary>
        private static LoxTrinketPanelAnimator _animator;
        /// <summary>
        /// Filled by CreateSlots so that entry i displays ZDO key suffix i; for example, slot 0
        /// shows "LoxTrinketSlot0". Entries stay null until Create runs, so UpdateSlots changes
        /// nothing before then.
        /// </summary>
        private static readonly GameObject[] _slots = new GameObject[SlotCount];

        /// <summary>
        /// Sets the length of _slots and bounds every slot loop, including the loops in
        /// HasEquippedTrinket and HasAnyEquippedTrinket that build their keys inline.
        /// </summary>
        private const int SlotCount = 3;

        /// <summary>
        /// The lox whose ZDO every slot read and write targets; set by OpenForLox.
        /// </summary>
        private static ZNetView _currentLoxView;
        /// <summary>
        /// Container of the opened lox, used only for reference comparison in IsValidTrinketSource
        /// and IsForContainer.
        /// </summary>
        private static Container _currentContainer;

        /// <summary>
        /// activeInHierarchy also requires every parent to be active. During a hide slide the panel
        /// stays active until HideRoutine ends, so IsOpen is still true while the panel moves away.
        /// </summary>
        public static bool IsOpen => _panel != null && _panel.activeInHierarchy;
        /// <summary>
        /// Builds the panel once under parent: size and position, animator, copied background,
        /// title and three slots. Later calls return at once, so layout changes made here only
        /// affect a newly created panel.
        /// </summary>
        public static void Create(Transform parent)
        {
            if (_panel != null)
                return;

            if (parent == null)
                return;

            _panel = new GameObject("LoxTrinkets", typeof(RectTransform));
            _panel.transform.SetParent(parent, false);

            RectTransform rectTransform = _panel.GetComponent<RectTransform>();

            // Top-left anchor and pivot.
            rectTransform.anchorMin = new Vector2(0f, 1f);
            rectTransform.anchorMax = new Vector2(0f, 1f);
            rectTransform.pivot = new Vector2(0f, 1f);
            // With point anchors, sizeDelta is the real size of 250 by 155. The top-left anchors
            // set above remain only if PositionNextToPlayerInventory returns early; otherwise it
            // replaces them with centre anchors.
            rectTransform.sizeDelta = new Vector2(250f, 155f);

            // Default base position near player panel.
            PositionNextToPlayerInventory(rectTransform, parent);

            // The animator lives on the inventory GUI object, not on the panel, so its coroutines
            // and the reparenting in PlayHide belong to that object. Looking it up before adding
            // keeps a single instance.
            _animator = InventoryGui.instance.gameObject.GetComponent<LoxTrinketPanelAnimator>();

            if (_animator == null)
            {
                _animator = InventoryGui.instance.gameObject.AddComponent<LoxTrinketPanelAnimator>();
            }

            // Initialize stores the current anchoredPosition as the shown position and immediately
            // moves the panel to the hidden one, so the panel is never seen at rest before the
            // first PlayShow.
            _animator.Initialize(
                _panel,
                rectTransform,
                rectTransform.anchoredPosition
            );

            //Copy vanilla bagground
            Image sourceBackground = null;

            if (InventoryGui.instance != null)
            {
                //go trough all Images in the player panel
                Image[] inventoryImages = InventoryGui.instance.GetComponentsInChildren<Image>(true);

                // The score is rect area. Because it starts at 0, the first image that passes
                // every filter wins, and a later one replaces it only with a strictly larger area;
                // for example, 300 by 200 (60000) beats 260 by 130 (33800).
                float bestScore = 0f;
                //find the image candidate on the player panel thats big and decorated
                foreach (Image image in inventoryImages)
                {
                    if (image == null || image.sprite == null)
                    {
                        continue;
                    }

                    RectTransform rectT = image.rectTransform;

                    if (rectT == null)
                    {
                        continue;
                    }
                    // The size test uses the rect as currently laid out, taken as absolute values.
                    float width = Mathf.Abs(rectT.rect.width);
                    float height = Mathf.Abs(rectT.rect.height);

                    // too small to be panel bg
                    if (width < 250f || height < 120f)
                    {
                        continue;
                    }


                    // Sliced images keep their border at a fixed thickness when stretched, which
                    // lets the copied frame fit a panel of a different size.
                    if (image.type != Image.Type.Sliced)
                    {
                        continue;
                    }

                    float area = width * height;

                    if (area > bestScore)
                    {
                        bestScore = area;
                        sourceBackground = image;
                    }
                }
            }

            //If we found the source build our own panel bg copy
            if (sourceBackground != null)
            {
                GameObject backgroundGO = new GameObject(
                    "Background",
                    typeof(RectTransform),
                    typeof(Image)
                );

                backgroundGO.transform.SetParent(_panel.transform, false);

                RectTransform backgroundRect =
                    backgroundGO.GetComponent<RectTransform>();

                // stretch across whole panel
                backgroundRect.anchorMin = Vector2.zero;
                backgroundRect.anchorMax = Vector2.one;
                backgroundRect.offsetMin = Vector2.zero;
                backgroundRect.offsetMax = Vector2.zero;

                Image backgroundImage = backgroundGO.GetComponent<Image>();

                // copy visual identity
                backgroundImage.sprite = sourceBackground.sprite;
                backgroundImage.material = sourceBackground.material;
                backgroundImage.color = sourceBackground.color;
                // Copying the type carries over the slicing, so the border keeps its thickness on
                // the 250 by 155 panel.
                backgroundImage.type = sourceBackground.type;
                backgroundImage.preserveAspect = sourceBackground.preserveAspect;
                backgroundImage.fillCenter = sourceBackground.fillCenter;

                // background should never block clicking
                backgroundImage.raycastTarget = false;

                //push behind all other panel elements
                backgroundGO.transform.SetAsFirstSibling();

                Debug.Log(
                    "[LoxSaddleBags] Vanilla panel background copied from: " +
                    sourceBackground.name
                );
            }
            else
            {
                Debug.LogWarning(
                    "[LoxSaddleBags] Vanilla panel background not found."
                );
            }

            //Copy title text
            TMP_Text sourceTitle = null;

            // Inactive children are searched too, and the first text whose lowercased name
            // contains "name" or "title" is taken, so the result depends on child order. The clone
            // keeps that text's font and style.
            foreach (TMP_Text text in InventoryGui.instance.GetComponentsInChildren<TMP_Text>(true))
            {
                string name = text.name.ToLowerInvariant();

                if (name.Contains("name") || name.Contains("title"))
                {
                    sourceTitle = text;
                    break;
                }
            }

            GameObject titleClone;

            if (sourceTitle != null)
            {
                // Instantiating with worldPositionStays false keeps the source's local layout,
                // which the anchor block below then overrides.
                titleClone = Object.Instantiate(
                    sourceTitle.gameObject,
                    _panel.transform,
                    false
                );
            }
            else
            {
                // fallback if no vanilla title found
                titleClone = new GameObject(
                    "Title",
                    typeof(RectTransform),
                    typeof(TextMeshProUGUI)
                );

                titleClone.transform.SetParent(_panel.transform, false);
            }
            // The rename gives the clone and the fallback the same name.
            titleClone.name = "Title";

            RectTransform titleRect = titleClone.GetComponent<RectTransform>();

            if (titleRect != null)
            {
                // top center
                titleRect.anchorMin = new Vector2(0.5f, 1f);
                titleRect.anchorMax = new Vector2(0.5f, 1f);
                titleRect.pivot = new Vector2(0.5f, 1f);

                // move slightly downward only a little
                titleRect.anchoredPosition = new Vector2(0f, -18f);

                // center width
                titleRect.sizeDelta = new Vector2(220f, 40f);
            }

            TMP_Text titleText = titleClone.GetComponent<TMP_Text>();

            if (titleText != null)
            {
                // The text always comes from the localization key, replacing whatever text a
                // cloned title carried.
                titleText.text = LocalizationManager.Instance.TryTranslate("$loxsaddle_ui_trinkets_title");
                titleText.alignment = TextAlignmentOptions.Center;
                titleText.textWrappingMode = TextWrappingModes.NoWrap;

                // prevent interaction issues
                titleText.raycastTarget = false;
            }

            // Ensure title appears above bg/slots
            titleClone.transform.SetAsLastSibling();
            // Slots are built only on this first Create, and their icons stay hidden until
            // UpdateSlots runs.
            CreateSlots();
        }

        // Places the Trinkets panel next to the top-right corner of the player inventory grid
        private static void PositionNextToPlayerInventory(RectTransform panelRect, Transform parent)
        {

            // If any piece is missing, or parent is not a RectTransform, this returns and leaves
            // the panel's current anchors and position as they are.
            if (panelRect == null || parent == null || InventoryGui.instance == null || InventoryGui.instance.m_playerGrid == null)
            {
                return;
            }

            RectTransform playerRect = InventoryGui.instance.m_playerGrid.GetComponent<RectTransform>();
            RectTransform localParentRect = parent as RectTransform;

            if (playerRect == null || localParentRect == null)
            {
                return;
            }

            Vector3[] playerInventoryCorners = new Vector3[4];
            // GetWorldCorners fills the array in the order bottom-left, top-left, top-right,
            // bottom-right, so index 2 is the top-right corner.
            playerRect.GetWorldCorners(playerInventoryCorners);
            // top-right corner of the player grid
            Vector3 topRight = playerInventoryCorners[2];

            // The corner is converted into the parent's local space, then offset by 110 right and
            // 10 up; for example, a local corner at (300, 200) gives anchoredPosition (410, 210)
            // with centre anchors and a top-left pivot.
            Vector3 localPosition = localParentRect.InverseTransformPoint(topRight);
            panelRect.anchorMin = new Vector2(0.5f, 0.5f);
            panelRect.anchorMax = new Vector2(0.5f, 0.5f);
            panelRect.pivot = new Vector2(0f, 1f);

            panelRect.anchoredPosition = new Vector2(
                localPosition.x + 110f,
                localPosition.y + 10f
            );
        }

        /// <summary>
        /// Points the grid at lox, builds or repositions the panel under parent, redraws the slots
        /// from that lox's ZDO and shows the panel. Parent serves both the first Create and every
        /// later reposition.
        /// </summary>
        public static void OpenForLox(Tameable lox, Container container, Transform parent)
        {

            if (lox == null)
                return;

            // Both fields are set before the validity check, so they point at this lox even when
            // the method returns early.
            _currentLoxView = lox.GetComponent<ZNetView>();
            _currentContainer = container;

            if (_currentLoxView == null || !_currentLoxView.IsValid())
                return;

            Create(parent);

            if (_panel != null)
            {
                RectTransform rect = _panel.GetComponent<RectTransform>();
                // The layout can differ between openings, so the position is worked out again each
                // time and handed to the animator as the shown position; Create only places the
                // panel on its first call. A hide still running has the panel under the animator,
                // so it goes back under its parent first.
                _panel.transform.SetParent(parent, false);
                PositionNextToPlayerInventory(rect, parent);
                if (_animator != null)
                {
                    // Re-initializing also snaps the panel to the new hidden position, which is
                    // where Show slides it in from.
                    _animator.Initialize(_panel, rect, rect.anchoredPosition);
                }
            }



            // Redrawing before Show makes the panel slide in already showing this lox's trinkets
            // rather than the previous lox's.
            UpdateSlots();

            Show();
        }
        // ZDO persistence

        private static string GetSlotKey(int index)
        {
            // Key for slot i; for example, index 2 gives "LoxTrinketSlot2". HasEquippedTrinket and
            // HasAnyEquippedTrinket build the same string inline, so all three must change
            // together.
            return "LoxTrinketSlot" + index;
        }
        private static string GetSlotCrafterIdKey(int index)
        {
            return "LoxTrinketCrafterID" + index;
        }

        private static string GetSlotCrafterNameKey(int index)
        {
            return "LoxTrinketCrafterName" + index;
        }
        /// <summary>
        /// Returns 0 when no valid lox is open or the key was never written; 0 with an empty name
        /// is also what ClearSlotCrafterData stores.
        /// </summary>
        private static long GetSlotCrafterID(int index)
        {
            if (_currentLoxView == null || !_currentLoxView.IsValid())
            {
                return 0;
            }

            ZDO zdo = _currentLoxView.GetZDO();

            return zdo.GetLong(
                GetSlotCrafterIdKey(index),
                0
            );
        }

        private static string GetSlotCrafterName(int index)
        {
            if (_currentLoxView == null || !_currentLoxView.IsValid())
            {
                return "";
            }

            ZDO zdo = _currentLoxView.GetZDO();

            return zdo.GetString(
                GetSlotCrafterNameKey(index),
                ""
            );
        }
        /// <summary>
        /// Unlike SetSlotItem, this does not claim ownership; the callers here run it after a
        /// SetSlotItem on the same slot, which does the claim.
        /// </summary>
        private static void SetSlotCrafterData(int index, long crafterID, string crafterName)
        {
            if (_currentLoxView == null || !_currentLoxView.IsValid())
            {
                return;
            }

            ZDO zdo = _currentLoxView.GetZDO();

            zdo.Set(
                GetSlotCrafterIdKey(index),
                crafterID
            );

            zdo.Set(
                GetSlotCrafterNameKey(index),
                crafterName ?? ""
            );
        }

        private static void ClearSlotCrafterData(int index)
        {
            SetSlotCrafterData(
                index,
                0,
                ""
            );
        }
        /// <summary>
        /// An empty string means an empty slot, both for a slot never written and for one cleared
        /// through SetSlotItem(index, "").
        /// </summary>
        private static string GetSlotItem(int index)
        {
            if (_currentLoxView == null || !_currentLoxView.IsValid())
                return "";

            return _currentLoxView.GetZDO().GetString(
                GetSlotKey(index),
                ""
            );
        }

        /// <summary>
        /// Writes prefabName into slot index and reports whether the ZDO now holds it. Callers
        /// treat false as "nothing changed" and stop, so this result decides whether items leave an
        /// inventory or go back to the player.
        /// </summary>
        private static bool SetSlotItem(int index, string prefabName)
        {
            if (_currentLoxView == null || !_currentLoxView.IsValid())
            {
                return false;
            }

            // Make sure this client owns the lox before writing ZDO state
            if (!_currentLoxView.IsOwner())
            {
                _currentLoxView.ClaimOwnership();
            }
            // If ownership was not acquired, do not even attempt ZDO setting
            if (!_currentLoxView.IsOwner())
            {
                Debug.LogWarning("[LoxSaddleBags] Could not claim lox ownership.");
                return false;
            }

            ZDO zdo = _currentLoxView.GetZDO();

            string key = GetSlotKey(index);

            zdo.Set(
                key,
                prefabName
            );

            // Reading the value back confirms the write took effect. With an empty prefabName the
            // comparison is against the default "", so clearing a slot counts as success.
            string check = zdo.GetString(
                key,
                ""
            );

            return check == prefabName;
        }

        /// <summary>
        /// Classifies an item by its drop prefab name; a null item, or one without a drop prefab,
        /// yields null, which matches none of the names.
        /// </summary>
        public static bool IsLoxTrinket(ItemDrop.ItemData item)
        {
            string prefabName = item?.m_dropPrefab?.name;
            return IsLoxTrinket(prefabName);
        }

        public static bool IsLoxTrinket(string prefabName)
        {
            // An exact, case-sensitive match against five prefab names; a new trinket must be
            // listed here before TryEquipFromInventory accepts it.
            return prefabName == "LoxTrinketOceanItem" ||
                   prefabName == "LoxTrinketMistlandsItem" ||
                   prefabName == "LoxTrinketUlvItem" ||
                   prefabName == "LoxTrinketAshlandsItem" ||
                   prefabName == "LoxTrinketTeleportItem";
        }

        /// <summary>
        /// Accepts only the local player's inventory or the inventory of the container passed to
        /// the last OpenForLox, both compared by reference.
        /// </summary>
        public static bool IsValidTrinketSource(Inventory inventory)
        {
            if (inventory == null)
                return false;

            // Player inventory
            if (Player.m_localPlayer != null &&
                inventory == Player.m_localPlayer.GetInventory())
            {
                return true;
            }

            // The currently opened lox container.
            if (_currentContainer != null &&
                    inventory == _currentContainer.GetInventory())
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Puts item from sourceInventory into the first free slot. It returns false only when the
        /// panel is closed, the item is not a trinket or there is no source, letting the caller
        /// handle the click itself. Every other outcome returns true after a message or redraw,
        /// including a duplicate, a full grid and a failed write.
        /// </summary>
        public static bool TryEquipFromInventory(
            ItemDrop.ItemData item,
            Inventory sourceInventory
        )
        {
            if (!IsOpen)
                return false;

            if (!IsLoxTrinket(item))
                return false;

            if (sourceInventory == null)
                return false;

            // IsLoxTrinket having matched a name guarantees that m_dropPrefab is non-null here.
            string prefabName = item.m_dropPrefab.name;
            // Prevent duplicates
            for (int i = 0; i < SlotCount; i++)
            {
                // The duplicate scan covers all slots before any write, so one prefab never fills
                // two slots, even when a lower slot is free.
                if (GetSlotItem(i) == prefabName)
                {
                    Player.m_localPlayer.Message(
                        MessageHud.MessageType.Center,
                        LocalizationManager.Instance.TryTranslate("$loxsaddle_msg_trinket_already_equipped")
                    );
                    return true;
                }
            }
            // Shift-click auto equip
            for (int i = 0; i < SlotCount; i++)
            {
                // Takes the lowest empty slot; for example, if slot 0 is filled and slots 1 and 2
                // are empty, the trinket goes into slot 1.
                if (!string.IsNullOrEmpty(GetSlotItem(i)))
                    continue;
                // Claim ownership before writing to ZDO
                if (!SetSlotItem(i, prefabName))
                {
                    // A failed write leaves the item in sourceInventory, and the redraw shows the
                    // ZDO as it stands.
                    UpdateSlots();
                    return true;
                }
                // Only the teleport trinket carries crafter identity into the slot. Other trinkets
                // zero it, so a binding left by an earlier teleport trinket in the same slot is
                // not read back later.
                if (prefabName == "LoxTrinketTeleportItem")
                {
                    SetSlotCrafterData(
                        i,
                        item.m_crafterID,
                        item.m_crafterName
                    );
                    Debug.Log(
                        "TELEPORT TRINKET BOUND: " +
                        $"crafterID={item.m_crafterID}, " +
                        $"crafterName={item.m_crafterName}"
                    );
                }
                else
                {
                    ClearSlotCrafterData(i);
                }

                // Removal comes after the ZDO writes, so the item leaves the inventory only once
                // the slot holds it.
                sourceInventory.RemoveOneItem(item);
                UpdateSlots();

                Player.m_localPlayer.Message(
                    MessageHud.MessageType.Center,
                    LocalizationManager.Instance.TryTranslate("$loxsaddle_msg_trinket_equipped")
                );

                return true;
            }

            // Reached only when all three slots hold other trinkets.
            Player.m_localPlayer.Message(
                MessageHud.MessageType.Center,
                LocalizationManager.Instance.TryTranslate("$loxsaddle_msg_no_free_trinket_slot")
            );

            return true;
        }

        /// <summary>
        /// Falls back to plain activation when there is no animator, and does nothing before Create
        /// has built a panel.
        /// </summary>
        public static void Show()
        {
            if (_panel == null)
                return;
            if (_animator != null)
            {
                _animator.PlayShow();
            }
            else
            {
                _panel.SetActive(true);
            }
        }

        /// <summary>
        /// Starts the slide-out; the panel is deactivated only at the end of HideRoutine.
        /// </summary>
        public static void Hide()
        {

            if (_panel == null)
                return;

            if (_animator != null)
            {
                _animator.PlayHide();
            }
            else
            {
                _panel.SetActive(false);
            }
        }

        /// <summary>
        /// Runs the same steps as Hide.
        /// </summary>
        public static void HideAnimated()
        {
            if (_panel == null)
                return;

            if (_animator != null)
            {
                _animator.PlayHide();
            }
            else
            {
                _panel.SetActive(false);
            }
        }



        public static void Update()
        {

        }

        /// <summary>
        /// Clones the player grid's element prefab for each slot so the slots match the inventory's
        /// look, then switches off the clone's child decorations; UpdateSlots later turns "icon"
        /// and "equiped" back on as needed.
        /// </summary>
        private static void CreateSlots()
        {

            InventoryGui inventoryGui = InventoryGui.instance;

            // Offsets are in panel space from the top-left: slot i sits at x = 20 + 72i and y =
            // -70, so slots 0, 1 and 2 land at x 20, 92 and 164.
            int startX = 20;
            int startY = 70;
            int spacingX = 72;

            for (int i = 0; i < SlotCount; i++)
            {

                GameObject slot = Object.Instantiate(
                    inventoryGui.m_playerGrid.m_elementPrefab,
                    _panel.transform,
                    false
                );

                slot.name = "Slot" + i;

                _slots[i] = slot;

                RectTransform rt = slot.GetComponent<RectTransform>();

                rt.anchorMin = new Vector2(0f, 1f);
                rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);

                rt.anchoredPosition = new Vector2(
                    startX + i * spacingX,
                    -startY
                );

                // Index ties the click back to ZDO key suffix i, which UnequipSlot reads.
                LoxTrinketSlotClick click = slot.AddComponent<LoxTrinketSlotClick>();
                click.Index = i;


                // Find returns null for a missing child and the ?. then skips it, so a prefab that
                // lacks any of these names still builds.
                slot.transform.Find("equiped")?.gameObject.SetActive(false);
                slot.transform.Find("queued")?.gameObject.SetActive(false);
                slot.transform.Find("icon")?.gameObject.SetActive(false);
                slot.transform.Find("amount")?.gameObject.SetActive(false);
                slot.transform.Find("durability")?.gameObject.SetActive(false);
                slot.transform.Find("binding")?.gameObject.SetActive(false);
                slot.transform.Find("quality")?.gameObject.SetActive(false);
                slot.transform.Find("selected")?.gameObject.SetActive(false);
                slot.transform.Find("noteleport")?.gameObject.SetActive(false);
                slot.transform.Find("foodicon")?.gameObject.SetActive(false);


            }
        }

        /// <summary>
        /// Compares by reference with the container from the last OpenForLox, and returns false
        /// whenever either one is null.
        /// </summary>
        public static bool IsForContainer(Container container)
        {
            return container != null &&
                   _currentContainer != null &&
                   container == _currentContainer;
        }

        /// <summary>
        /// Returns the trinket in slot index to the local player's inventory as a fresh stack of
        /// one. The slot is cleared before the item is added and restored if the add fails, so the
        /// trinket does not end up both in the slot and in the inventory.
        /// </summary>
        public static void UnequipSlot(int index)
        {
            string prefabName = GetSlotItem(index);

            //Capture trinket data before removing it

            long crafterID = GetSlotCrafterID(index);
            string crafterName = GetSlotCrafterName(index);

            if (string.IsNullOrEmpty(prefabName))
                return;

            GameObject prefab =
                ObjectDB.instance.GetItemPrefab(prefabName);

            if (prefab == null)
            {
                Player.m_localPlayer.Message(
                    MessageHud.MessageType.Center,
                    LocalizationManager.Instance.TryTranslate("$loxsaddle_msg_trinket_prefab_missing")
                );

                return;
            }

            ItemDrop itemDrop =
                prefab.GetComponent<ItemDrop>();

            if (itemDrop == null)
                return;

            // The clone starts from the prefab's own item data. Only the prefab name and crafter
            // data were stored, so every other per-item value comes from the prefab; only the
            // stack size and, for the teleport trinket, the crafter fields are set here.
            ItemDrop.ItemData clone =
                itemDrop.m_itemData.Clone();

            clone.m_stack = 1;

            // Applies the binding captured from the slot, so the returned teleport trinket carries
            // the same crafter ID and name it was equipped with.
            if (prefabName == "LoxTrinketTeleportItem")
            {
                clone.m_crafterID = crafterID;
                clone.m_crafterName = crafterName;
            }
            // Clear the slot first.
            if (!SetSlotItem(index, ""))
            {
                UpdateSlots();
                return;
            }
            // Crafter data is zeroed only after clearing the slot succeeded, so a failed clear
            // leaves both the slot and its binding untouched.
            ClearSlotCrafterData(index);
            // Try putting it into player inventory
            bool added =
                Player.m_localPlayer
                    .GetInventory()
                    .AddItem(clone);

            if (!added)
            {
                // Restore the already-cloned trinket AND its binding metadata.
                SetSlotItem(index, prefabName);

                // The binding is restored only for the teleport trinket, the only kind that stored
                // one.
                if (prefabName == "LoxTrinketTeleportItem")
                {
                    SetSlotCrafterData(
                        index,
                        crafterID,
                        crafterName
                    );
                }

                // Restore the slot before showing the message.
                UpdateSlots();

                Player.m_localPlayer.Message(
                    MessageHud.MessageType.Center,
                    LocalizationManager.Instance.TryTranslate("$loxsaddle_msg_inventory_full")
                );

                return;
            }

            // On success the slot stays empty and its crafter data stays zeroed.
            UpdateSlots();

            Player.m_localPlayer.Message(
                MessageHud.MessageType.Center,
                LocalizationManager.Instance.TryTranslate("$loxsaddle_msg_trinket_removed")
            );
        }

        /// <summary>
        /// Reads the slot keys directly from lox's own ZDO, regardless of which lox the panel has
        /// open, and needs no ownership because it only reads. Returns true when any slot holds
        /// exactly prefabName.
        /// </summary>
        public static bool HasEquippedTrinket(
            Tameable lox,
            string prefabName
        )
        {
            if (lox == null)
                return false;

            ZNetView nview =
                lox.GetComponent<ZNetView>();

            if (nview == null || !nview.IsValid())
                return false;

            ZDO zdo =
                nview.GetZDO();

            for (int i = 0; i < SlotCount; i++)
            {
                string key =
                    "LoxTrinketSlot" + i;

                string equipped =
                    zdo.GetString(key, "");

                if (equipped == prefabName)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true when at least one slot on lox holds a non-empty value; like
        /// HasEquippedTrinket, it ignores the panel's current lox.
        /// </summary>
        public static bool HasAnyEquippedTrinket(
            Tameable lox
        )
        {
            if (lox == null)
                return false;

            ZNetView nview =
                lox.GetComponent<ZNetView>();

            if (nview == null || !nview.IsValid())
                return false;

            ZDO zdo =
                nview.GetZDO();

            for (int i = 0; i < SlotCount; i++)
            {
                string key =
                    "LoxTrinketSlot" + i;

                string equipped =
                    zdo.GetString(key, "");

                if (!string.IsNullOrEmpty(equipped))
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Redraws every built slot from the current lox's ZDO. Each slot ends in one of two
        /// states: icon and equipped marker shown with the item's tooltip, or both hidden with the
        /// tooltip cleared. The hidden state covers an empty slot, an unknown prefab, and a prefab
        /// without an ItemDrop or without icons.
        /// </summary>
        public static void UpdateSlots()
        {
            for (int i = 0; i < SlotCount; i++)
            {
                if (_slots[i] == null)
                    continue;

                string prefabName = GetSlotItem(i);

                Transform iconT =
                    _slots[i].transform.Find("icon");

                Transform equipedT =
                    _slots[i].transform.Find("equiped");

                // A slot whose clone has no "icon" child, or no Image on it, is skipped untouched
                // and keeps whatever it showed before.
                if (iconT == null)
                    continue;

                Image iconImage =
                    iconT.GetComponent<Image>();

                if (iconImage == null)
                    continue;

                if (string.IsNullOrEmpty(prefabName))
                {
                    iconImage.enabled = false;
                    iconT.gameObject.SetActive(false);

                    if (equipedT != null)
                    {
                        equipedT.gameObject.SetActive(false);
                    }

                    ClearTooltip(_slots[i]);
                    continue;
                }

                GameObject prefab =
                    ObjectDB.instance.GetItemPrefab(prefabName);

                if (prefab == null)
                {
                    iconImage.enabled = false;
                    iconT.gameObject.SetActive(false);

                    if (equipedT != null)
                    {
                        equipedT.gameObject.SetActive(false);
                    }

                    ClearTooltip(_slots[i]);
                    continue;
                }

                ItemDrop itemDrop =
                    prefab.GetComponent<ItemDrop>();

                if (itemDrop == null ||
                    itemDrop.m_itemData.m_shared.m_icons == null ||
                    itemDrop.m_itemData.m_shared.m_icons.Length == 0)
                {
                    iconImage.enabled = false;
                    iconT.gameObject.SetActive(false);

                    if (equipedT != null)
                    {
                        equipedT.gameObject.SetActive(false);
                    }

                    ClearTooltip(_slots[i]);
                    continue;
                }

                // When an item defines several icons, the first is used.
                iconImage.sprite =
                    itemDrop.m_itemData.m_shared.m_icons[0];

                iconImage.enabled = true;

                iconT.gameObject.SetActive(true);

                if (equipedT != null)
                {
                    equipedT.gameObject.SetActive(true);
                }

                SetTooltip(
                    _slots[i],
                    itemDrop.m_itemData
                );
            }
        }

        /// <summary>
        /// Fills the slot's tooltip through reflection: the UITooltip type is looked up by name,
        /// and its m_topic and m_text fields receive the translated item name and description. A
        /// missing type or component logs an error and leaves the tooltip as it was, and a missing
        /// field is skipped by the ?. calls.
        /// </summary>
        private static void SetTooltip(GameObject slot, ItemDrop.ItemData item)
        {
            if (slot == null || item == null)
                return;

            // The type and fields are looked up again on every call, which means once per filled
            // slot on each redraw.
            System.Type tooltipType = AccessTools.TypeByName("UITooltip");

            if (tooltipType == null)
            {
                Debug.LogError("UITooltip type not found.");
                return;
            }

            Component tooltip = slot.GetComponent(tooltipType);

            if (tooltip == null)
            {
                Debug.LogError("UITooltip component not found on " + slot.name);
                return;
            }
            string itemName = LocalizationManager.Instance.TryTranslate(item.m_shared.m_name);
            string itemDesc = LocalizationManager.Instance.TryTranslate(item.m_shared.m_description);
            FieldInfo topicField = AccessTools.Field(tooltipType, "m_topic");
            FieldInfo textField = AccessTools.Field(tooltipType, "m_text");

            topicField?.SetValue(tooltip, itemName);
            textField?.SetValue(tooltip, itemDesc);
        }

        /// <summary>
        /// Follows the same reflection path as SetTooltip but writes empty strings, and returns
        /// silently without logging when the type or component is missing.
        /// </summary>
        private static void ClearTooltip(GameObject slot)
        {
            if (slot == null)
                return;

            System.Type tooltipType = AccessTools.TypeByName("UITooltip");

            if (tooltipType == null)
                return;

            Component tooltip = slot.GetComponent(tooltipType);

            if (tooltip == null)
                return;

            FieldInfo topicField = AccessTools.Field(tooltipType, "m_topic");
            FieldInfo textField = AccessTools.Field(tooltipType, "m_text");

            topicField?.SetValue(tooltip, "");
            textField?.SetValue(tooltip, "");
        }

        /// <summary>
        /// Logs t and its whole subtree, one line per transform, indented two spaces per depth
        /// level and marking transforms that carry an Image.
        /// </summary>
        private static void Print(Transform t, int depth)
        {
            Image image = t.GetComponent<Image>();

            if (image != null)
                Debug.Log(new string(' ', depth * 2) + t.name + " <-- Image");
            else
                Debug.Log(new string(' ', depth * 2) + t.name);

            foreach (Transform child in t)
                Print(child, depth + 1);
        }

    }
    //below is a slide animation for the lox trinkets panel

    public class LoxTrinketPanelAnimator : MonoBehaviour
    {
        /// <summary>
        /// Set by Initialize; PlayShow and PlayHide do nothing until both the panel and its rect
        /// are set.
        /// </summary>
        private GameObject _panel;
        private RectTransform _rectTransform;

        /// <summary>
        /// The parent the panel had at the latest Initialize. PlayShow and the end of HideRoutine
        /// move the panel back under it after PlayHide has moved it under this component's object.
        /// </summary>
        private Transform _originalParent;

        /// <summary>
        /// The shown position is where the panel rests. The hidden position is the panel height
        /// plus 80 above it; for example, shown y -40 with height 155 gives hidden y 195.
        /// </summary>
        private Vector2 _shownPosition;
        private Vector2 _hiddenPosition;
        /// <summary>
        /// Only one slide runs at a time: each Play method stops the running one first, and each
        /// routine clears this field when it finishes.
        /// </summary>
        private Coroutine _animation;

        /// <summary>
        /// Durations are seconds of unscaled time, so slides keep their speed when Time.timeScale
        /// is 0 or changed.
        /// </summary>
        private const float ShowDuration = 0.200f;
        private const float HideDuration = 0.200f;
        /// <summary>
        /// With a delay of 0, the wait loop in HideRoutine exits without yielding.
        /// </summary>
        private const float HideDelay = 0.000f;

        /// <summary>
        /// Records where and under which parent the panel rests, and snaps it to the hidden
        /// position. OpenForLox calls this on every opening, so both positions follow the latest
        /// layout.
        /// </summary>
        public void Initialize(
            GameObject panel,
            RectTransform rectTransform,
            Vector2 shownPosition
        )
        {
            _panel = panel;
            _rectTransform = rectTransform;
            _originalParent = panel.transform.parent;

            _shownPosition = shownPosition;

            // Start fully above the inventory screen
            _hiddenPosition = new Vector2(
                _shownPosition.x,
                _shownPosition.y + _rectTransform.rect.height + 80f
            );

            _rectTransform.anchoredPosition = _hiddenPosition;
        }

        /// <summary>
        /// Restarts the slide-in from the hidden position, even if a slide was halfway through. If
        /// an interrupted hide left the panel under this object, it first goes back to its original
        /// parent.
        /// </summary>
        public void PlayShow()
        {
            if (_panel == null || _rectTransform == null)
            {
                return;
            }

            if (_animation != null)
            {
                StopCoroutine(_animation);
                _animation = null;
            }

            if (_originalParent != null && _panel.transform.parent != _originalParent)
            {
                _panel.transform.SetParent(_originalParent, false);
            }

            _rectTransform.anchoredPosition = _hiddenPosition;
            _panel.SetActive(true);

            // The coroutine runs on this component, so the inventory GUI object it sits on must be
            // active for the slide to start.
            _animation = StartCoroutine(ShowRoutine());
        }

        private IEnumerator ShowRoutine()
        {
            // Wait one frame so the panel activates and lays out first.
            yield return null;

            // In case SetActive starts deeper in the Unity lifecycle.
            while (_panel != null && !_panel.activeInHierarchy)
            {
                yield return null;
            }

            if (_panel == null || _rectTransform == null)
            {
                _animation = null;
                yield break;
            }

            // Reassert position after layout/render setup
            _rectTransform.anchoredPosition = _hiddenPosition;

            float time = 0f;

            // Time advances before use, so the last frame can overshoot ShowDuration; Clamp01 and
            // the assignment after the loop pin the panel exactly at the shown position.
            while (time < ShowDuration)
            {
                time += Time.unscaledDeltaTime;

                // Smoothstep easing, t*t*(3-2t), maps 0.25 to 0.15625, 0.5 to 0.5 and 0.75 to
                // 0.84375, so the slide starts and ends slowly.
                float t = Mathf.Clamp01(time / ShowDuration);
                t = t * t * (3f - 2f * t);

                _rectTransform.anchoredPosition =
                    Vector2.Lerp(
                        _hiddenPosition,
                        _shownPosition,
                        t
                    );

                yield return null;
            }

            _rectTransform.anchoredPosition = _shownPosition;
            _animation = null;
        }

        /// <summary>
        /// Slides the panel upward by its height plus 80 from wherever it currently is, so a hide
        /// that interrupts a show starts from the midway point instead of jumping.
        /// </summary>
        public void PlayHide()
        {
            if (_panel == null || _rectTransform == null)
            {
                return;
            }

            if (_animation != null)
            {
                StopCoroutine(_animation);
                _animation = null;
            }
            // If this object has no RectTransform, the panel is simply hidden with no slide.
            RectTransform animatorRect =
                transform as RectTransform;

            if (animatorRect == null)
            {
                _panel.SetActive(false);
                return;
            }

            // Keep the panel visually in the same place
            // while reparenting it under the animator object.
            Vector3 currentWorldPosition =
                _rectTransform.position;
            // Passing true and writing the world position back keeps the panel in place on screen.
            // Under this object, its visibility no longer depends on the original parent staying
            // active. Its anchoredPosition is now in this object's space, which is why the hide
            // target is computed here instead of reusing _hiddenPosition.
            _panel.transform.SetParent(
                transform,
                true
            );
            _rectTransform.position =
                currentWorldPosition;

            Vector2 startPosition =
                _rectTransform.anchoredPosition;

            Vector2 hidePosition =
                new Vector2(
                    startPosition.x,
                    startPosition.y + _rectTransform.rect.height + 80f
                );

            _animation = StartCoroutine(
                HideRoutine(
                    startPosition,
                    hidePosition
                )
            );
        }

        private IEnumerator HideRoutine(
            Vector2 startPosition,
            Vector2 hidePosition
        )
        {
            float delayTime = 0f;

            while (delayTime < HideDelay)
            {
                delayTime += Time.unscaledDeltaTime;
                yield return null;
            }
            // Covers the panel or rect being destroyed while the delay ran.
            if (_panel == null || _rectTransform == null)
            {
                _animation = null;
                yield break;
            }

            float time = 0f;

            while (time < HideDuration)
            {
                time += Time.unscaledDeltaTime;

                // Uses the same easing and overshoot handling as ShowRoutine.
                float t = Mathf.Clamp01(time / HideDuration);
                t = t * t * (3f - 2f * t);

                _rectTransform.anchoredPosition =
                    Vector2.Lerp(
                        startPosition,
                        hidePosition,
                        t
                    );

                yield return null;
            }

            // Leaves the panel inactive, back under its original parent and at the stored hidden
            // position, which is the state PlayShow slides in from.
            _rectTransform.anchoredPosition = hidePosition;
            _animation = null;
            _panel.SetActive(false);

            if (_originalParent != null)
            {
                _panel.transform.SetParent(
                    _originalParent,
                    false
                );
                _rectTransform.anchoredPosition = _hiddenPosition;
            }
        }
    }

    /// <summary>
    /// Added by CreateSlots to each slot clone; a right-click unequips that slot, and every other
    /// button is ignored.
    /// </summary>
    public class LoxTrinketSlotClick : MonoBehaviour, IPointerClickHandler
    {
        public int Index;

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Right)
                return;

            LoxTrinketGrid.UnequipSlot(Index);
        }
    }
}
