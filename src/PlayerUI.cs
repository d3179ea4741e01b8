/*
 * Runs the local player's on-screen interface: portrait bars and stat texts, inventory and
 * equipment slots, item tooltip windows, chat, and a sprite cursor snapped to the pixel-perfect
 * reference resolution. PlayerUIHandler calls Setup with the player object, and until then Update
 * does nothing. After setup, Update refreshes the stats and handles window keys, chat entry,
 * tooltip timing, the drag icon, the cursor and slot clicks every frame. Hover and drag state sits
 * in public fields that other code sets. The UI turns clicks and drops into inventory commands on
 * PlayerInventory, and it redraws slots when the handler forwards new data.
 */
using Mirror;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.U2D;

public class PlayerUI : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    #region References
    /// <summary>
    /// The first child holds the visible UI. Start hides it, and Setup shows it once a player is
    /// attached.
    /// </summary>
    private GameObject container;
    private GameObject player;

    [Header("Cursor")]
    [SerializeField] private GameObject cursor;
    [SerializeField] private Sprite reticleSprite;
    [SerializeField] private Sprite overUISprite;
    [SerializeField] private Sprite dragSprite;

    private Canvas canvas;
    /// <summary>
    /// Set only at the end of Setup. While it is false, Update does nothing, because the player
    /// components it reads are not yet assigned.
    /// </summary>
    private bool active;

    private PlayerStats playerStats;
    private PlayerName playerName;
    private PlayerInventory playerInv;
    public PlayerStats PlayerStats => playerStats;

    private PlayerUIHandler uiHandler;
    private bool showInventoryItemWindow;
    private bool showPlayerItemWindow;
    /// <summary>
    /// Whenever its sprite is non-null, ProcessWindowControl draws that sprite at the cursor. Its
    /// slot and draggedFrom fields give the source of a drag and drop.
    /// </summary>
    public DraggingItem currentDraggingItem;
    public bool chatEnabled = true;

    #region PlayerPortraits

    [Header("PlayerPortrait")]
    [SerializeField] private Image mpBar;
    [SerializeField] private Image hpBar;
    [SerializeField] private Image xpBar;
    [SerializeField] private TextMeshProUGUI mpBarText;
    [SerializeField] private TextMeshProUGUI hpBarText;
    [SerializeField] private TextMeshProUGUI xpBarText;

    [SerializeField] private Image playerPortrait;
    [SerializeField] private Image classIcon;
    [SerializeField] private TextMeshProUGUI levelText;
    [SerializeField] private TextMeshProUGUI playerNameText;

    #endregion

    #region Inventory

    [Header("Inventory")]
    [SerializeField] private UIWindow inventoryUIWindow;

    [SerializeField] private TextMeshProUGUI goldCoinsText;
    [SerializeField] private TextMeshProUGUI silverCoinsText;
    [SerializeField] private TextMeshProUGUI copperCoinsText;

    [SerializeField] private GameObject inventorySlot;
    [SerializeField] private GridLayoutGroup inventorySlots;

    /// <summary>
    /// Keyed by slot number and refilled by RedrawInventory. RedrawSlot and RedrawOverSlot look
    /// items up here by that number.
    /// </summary>
    private Dictionary<int, InventorySlot> spawnedInventorySlots = new Dictionary<int, InventorySlot>();
    [SerializeField] private ItemWindow inventoryItemWindow;
    [SerializeField] private InventoryScaling inventoryScaling;

    #endregion

    [Header("Chat")]
    #region Chat
    [SerializeField] private Chat chat;
    [SerializeField] private GameObject chatMessagesParent;
    [SerializeField] private GameObject chatMessagePrefab;
    [SerializeField] private TMP_InputField chatInput;
    [SerializeField] private CanvasGroup chatWindowGroup;
    #endregion

    #region PlayerWindow

    [Header("PlayerWindow")]
    [SerializeField] private UIWindow playerUIWindow;
    #region Stats
    [SerializeField] private TextMeshProUGUI atkText;
    [SerializeField] private TextMeshProUGUI strText;
    [SerializeField] private TextMeshProUGUI dexText;
    [SerializeField] private TextMeshProUGUI defText;
    [SerializeField] private TextMeshProUGUI agiText;
    [SerializeField] private TextMeshProUGUI conText;
    [SerializeField] private TextMeshProUGUI wisText;
    [SerializeField] private TextMeshProUGUI intText;
    [SerializeField] private TextMeshProUGUI hpText;
    [SerializeField] private TextMeshProUGUI mpText;
    [SerializeField] private TextMeshProUGUI xpText;

    [SerializeField] private Image hpFill;
    [SerializeField] private Image mpFill;
    [SerializeField] private Image xpFill;
    #endregion

    #region Equipment
    [SerializeField] private InventorySlot headSlot;
    [SerializeField] private InventorySlot neckSlot;
    [SerializeField] private InventorySlot bodySlot;
    [SerializeField] private InventorySlot weaponSlot;
    [SerializeField] private InventorySlot offhandSlot;
    [SerializeField] private InventorySlot legSlot;
    [SerializeField] private InventorySlot feetSlot;
    [SerializeField] private ItemWindow playerItemWindow;
    #endregion

    #endregion

    #region Misc

    [Header("Misc")]
    [SerializeField] private ItemDragDisplay draggingItemDisplay;
    /// <summary>
    /// These four fields are the public hover and drag state. They are read by RedrawOverSlot,
    /// AttemptDragAndDrop and the click handling, and ToggleWindow clears overSlot.
    /// </summary>
    public bool overSlot;
    public int slotOverIndex;
    public DraggingItem.WindowType overType;
    public bool doingDrag;

    Dictionary<DraggingItem.WindowType, ItemWindow> itemWindows;
    Dictionary<DraggingItem.WindowType, UIWindow> uiWindows;

    /// <summary>
    /// These three maps are built in Setup. For each window type they give the tooltip window, the
    /// main window, and the key that toggles it.
    /// </summary>
    private Dictionary<KeyCode, DraggingItem.WindowType> windowKeys;
    private float timeAtItemWindowHide;
    private bool lastChatFocus;

    public float doubleClickTime;
    /// <summary>
    /// Two left-clicks on the same slot within this many seconds count as a double-click.
    /// </summary>
    private float doubleClickInterval = 0.2f;
    public int doubleClickSlot;
    private Vector2 lastMouse;
    public Vector2 cursorPosition;

    PixelPerfectCamera ppCam;
    /// <summary>
    /// Index of the oldest of the four chat messages on screen. Scrolling up raises it.
    /// </summary>
    public int chatBaseLine;
    #endregion

    #endregion

    #region Setup

    private void Start()
    {
        container = transform.GetChild(0).gameObject;
        container.SetActive(false);
    }

    /// <summary>
    /// The order matters: canvas must be fetched before its world camera is used to find the
    /// PixelPerfectCamera. The Chat event subscription is what makes later messages trigger
    /// RedrawChat.
    /// </summary>
    public void Setup(GameObject player )
    {
        playerStats = player.GetComponent<PlayerStats>();
        playerName = player.GetComponent<PlayerName>();
        playerInv = player.GetComponent<PlayerInventory>();
        uiHandler = player.GetComponent<PlayerUIHandler>();
        canvas = GetComponent<Canvas>();
        chat = GameObject.FindObjectOfType<Chat>();
        chat.OnMessageReceived += OnMessageReceived;
        ppCam = canvas.worldCamera.GetComponent<PixelPerfectCamera>();

        // The system cursor is hidden because ProcessWindowControl moves the cursor GameObject to
        // the pointer position instead.
        Cursor.visible = false;

        this.player = player;
        container.SetActive(true);

        itemWindows = new Dictionary<DraggingItem.WindowType, ItemWindow>
        {
            { DraggingItem.WindowType.Inventory, inventoryItemWindow},
            { DraggingItem.WindowType.Player, playerItemWindow},
        };

        uiWindows = new Dictionary<DraggingItem.WindowType, UIWindow>
        {
            { DraggingItem.WindowType.Inventory, inventoryUIWindow},
            { DraggingItem.WindowType.Player, playerUIWindow},
        };

        windowKeys = new Dictionary<KeyCode, DraggingItem.WindowType>
        {
            { KeyCode.I, DraggingItem.WindowType.Inventory},
            { KeyCode.P, DraggingItem.WindowType.Player },
        };


        active = true;
    }
    #endregion

    #region Update
    void Update()
    {
        if (!active)
            return;

        ProcessStats();

        ProcessWindowControl();
    }
    #endregion

    #region ProcessMethods

    private void ProcessStats()
    {
        // The numerator is cast to float first so that integer stats divide fractionally: 30 of 50
        // MP gives 0.6 rather than 0.
        float mpPercent = (float)playerStats.currentMp / playerStats.maxMp;
        float hpPercent = (float)playerStats.currentHp / playerStats.maxHp;
        float xpPercent = (float)playerStats.currentXp / playerStats.LevelXP;

        //Player portrait display
        mpBar.fillAmount = mpPercent;
        hpBar.fillAmount = hpPercent;
        xpBar.fillAmount = xpPercent;

        levelText.SetText(playerStats.currentLevel.ToString());
        playerNameText.SetText(playerName.playerName);

        mpBarText.SetText(playerStats.currentMp.ToString());
        hpBarText.SetText(playerStats.currentHp.ToString());
        xpBarText.SetText(playerStats.currentXp.ToString());

        //Player window control
        atkText.SetText("ATK: ");
        defText.SetText("DEF: ");
        strText.SetText("STR: " + playerStats.strength);
        dexText.SetText("DEX: " + playerStats.dexterity);
        agiText.SetText("AGI: " + playerStats.agility);
        conText.SetText("CON: " + playerStats.constitution);
        wisText.SetText("WIS: " + playerStats.wisdom);
        intText.SetText("INT: " + playerStats.intelligence);
        hpText.SetText(string.Format("{0}/{1}", playerStats.currentHp, playerStats.maxHp));
        mpText.SetText(string.Format("{0}/{1}", playerStats.currentMp, playerStats.maxMp));
        xpText.SetText(string.Format("{0}/{1}", playerStats.currentXp, playerStats.LevelXP));

        hpFill.fillAmount = hpPercent;
        mpFill.fillAmount = mpPercent;
        xpFill.fillAmount = xpPercent;
    }

    /// <summary>
    /// Polled each frame after ProcessStats. It covers window keys, chat entry, tooltip show and
    /// hide, the drag sprite, cursor placement and slot clicks, and at the end it syncs state to
    /// uiHandler.
    /// </summary>
    private void ProcessWindowControl()
    {
        foreach (KeyValuePair<KeyCode, DraggingItem.WindowType> k in windowKeys)
        {
            if (Input.GetKeyDown(k.Key) && !chatInput.isFocused)
            {
                ToggleWindow(k.Value);
            }
        }
       
        // lastChatFocus is the focus state recorded at the end of the previous frame, so only one
        // of these two Return branches can run per press. If chat was unfocused, Return opens the
        // chat panel and focuses the input; if it was focused, Return sends the message.
        if (Input.GetKeyDown(KeyCode.Return) && lastChatFocus == false)
        {
            SlideAwayChat slideAway = GetComponentInChildren<SlideAwayChat>();
            if (slideAway.open == false)
            {
                slideAway.Slide();
            }
            EventSystem.current.SetSelectedGameObject(chatInput.gameObject);
        }

        if (Input.GetKeyDown(KeyCode.Return) && lastChatFocus == true)
        {
            EventSystem.current.SetSelectedGameObject(null);
            SendChatMessage();
        }

        
        // A tooltip stays drawn while showWindow is set. After HideItemDisplay it is hidden only
        // once 0.5 s have passed, so hovering a new item within that time re-shows it without a
        // gap.
        foreach(KeyValuePair<DraggingItem.WindowType, ItemWindow> w in itemWindows)
        {
            if (w.Value.showWindow)
                w.Value.ShowWindow();
            else
            {
                if (Time.time - w.Value.timeAtHide > 0.5f)
                {
                    w.Value.HideWindow();
                }
            }
        }

        if (currentDraggingItem.sprite != null)
        {
            draggingItemDisplay.SetSprite(currentDraggingItem.sprite);
            draggingItemDisplay.UpdatePosition(cursorPosition);
        }
        else
        {
            draggingItemDisplay.SetSprite(null);
        }

        // Without a PixelPerfectCamera, everything below is skipped for the frame: cursor
        // placement, chat fade, slot clicks and the uiHandler sync.
        if(!ppCam)
            return;

        Camera c = canvas.worldCamera;

        // The viewport position runs 0..1 and is scaled to the reference resolution, then rounded
        // to whole pixels. For example, viewport (0.5, 0.25) at a 320x180 reference gives anchored
        // position (160, 45).
        cursorPosition = c.ScreenToViewportPoint(Input.mousePosition);
        cursorPosition *= new Vector2(ppCam.refResolutionX, ppCam.refResolutionY);
        float x = Mathf.Round(cursorPosition.x);
        float y = Mathf.Round(cursorPosition.y);
        cursorPosition = new Vector2(x, y);
        cursor.GetComponent<RectTransform>().anchoredPosition = cursorPosition;
        
        if(chatInput.isFocused == true)
        {
            chatWindowGroup.alpha = 1;
        }
        else
        {
            chatWindowGroup.alpha = 0.7f;
        }


        if (overSlot)
        {
            // A right-click equips or unequips the hovered slot at once. A left-click needs a
            // second click on the same slot to do the same.
            if (Input.GetMouseButtonDown(1))
            {
                //Try and equip or deequip whatever we are mousing over
                playerInv.CmdEquipDeEquipItem(slotOverIndex, overType);
            }

            if (Input.GetMouseButtonDown(0))
            {
                // A first click at t=10.00 records the time and slot. A second click on that slot
                // at t=10.15 is 0.15 s later, within 0.2 s, so it sends the equip command. A click
                // on a different slot starts a new pair instead.
                if (Time.time - doubleClickTime <= doubleClickInterval && doubleClickSlot == slotOverIndex)
                {
                    playerInv.CmdEquipDeEquipItem(slotOverIndex, overType);
                }
                else
                {
                    doubleClickTime = Time.time;
                    doubleClickSlot = slotOverIndex;
                }
            }
        }

        // These values are mirrored to the handler so that other code reading uiHandler sees the
        // drag state and the chat focus as of this frame.
        uiHandler.draggingItem = doingDrag;
        lastChatFocus = chatInput.isFocused;

    }

    #region MouseInteraction

    /// <summary>
    /// uiHandler is null before Setup, so pointer events that arrive earlier change neither the
    /// flag nor the cursor.
    /// </summary>
    public void OnPointerEnter(PointerEventData eventData)
    {
        if (uiHandler != null)
        {
            uiHandler.overUI = true;
            ChangeCursor(overUISprite);
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (uiHandler != null)
        {
            uiHandler.overUI = false;
            ChangeCursor(reticleSprite);
        }
    }

    /// <summary>
    /// Draws an immediate-mode button that hides the system cursor again.
    /// </summary>
    private void OnGUI()
    {
        if (GUI.Button(new Rect(0, 100, 100, 100), "Hide Cursor"))
        {
            Cursor.visible = false;
        }
    }

    public void ChangeCursor(Sprite newCursorSprite)
    {
        cursor.GetComponentInChildren<Image>().sprite = newCursorSprite;
        // The sprite child is offset by the sprite's bounds centre times 16. A centre of (0.5,
        // -0.5) moves it to (8, -8).
        cursor.transform.GetChild(0).localPosition = newCursorSprite.bounds.center * 16;
    }

    public void ShowDragIcon()
    {
        ChangeCursor(dragSprite);
    }

    public void HideDragIcon()
    {
        ChangeCursor(overUISprite);
    }

    #endregion
    #endregion

    #region Public Methods

    #region Inventory

    /// <summary>
    /// Splits a total of copper into three denominations of 100 each. For 123456: copper 56,
    /// remainder 1234; silver 34, remainder 12; gold 12.
    /// </summary>
    internal void RedrawCoins(int coins)
    {
        int copperCoins = coins % 100;
        coins = (coins - copperCoins) / 100;
        int silverCoins = coins % 100;
        coins = (coins - silverCoins) / 100;
        int goldCoins = coins % 100;

        copperCoinsText.SetText(copperCoins.ToString());
        silverCoinsText.SetText(silverCoins.ToString());
        goldCoinsText.SetText(goldCoins.ToString());
    }

    /// <summary>
    /// Destroy takes effect at the end of the frame, so the old slots still exist while the new
    /// ones are added. newInv is indexed by position, not by Key, and must have at least `slots`
    /// entries.
    /// </summary>
    internal void RedrawInventory(int slots, List<KeyValuePair<int, Item>> newInv)
    {
        //delete all of the inventory slots 
        foreach (Transform t in inventorySlots.transform)
        {
            Destroy(t.gameObject);
        }

        for (int i = 0; i < slots; i++)
        {
            InventorySlot slot = Instantiate(inventorySlot, inventorySlots.transform).GetComponent<InventorySlot>();
            slot.slotNumber = i;
            slot.UpdateDisplay(newInv[i].Value);
            spawnedInventorySlots[i] = slot;
        }

        // The window is resized to fit the new slot count once every slot exists.
        inventoryScaling.ResizeWindow(slots);
    }

    //Gets called when you mouse over a new slot
    public void RedrawOverSlot()
    {
        if (!overSlot)
            return;

        Item currentItem;

        switch (overType)
        {
            case DraggingItem.WindowType.Inventory:
                currentItem = spawnedInventorySlots[slotOverIndex].currentItem;
                break;
            case DraggingItem.WindowType.Player:
                currentItem = GetEquipped(slotOverIndex);
                break;
            default:
                currentItem = new Item();
                break;
        }


        if (currentItem.isItem)
        {
            itemWindows[overType].ShowItem(currentItem);
            itemWindows[overType].showWindow = true;

        }

    }

    /// <summary>
    /// Unlike RedrawOverSlot, this shows the given item without checking isItem.
    /// </summary>
    public void DisplayItem(Item item, DraggingItem.WindowType type)
    {
        itemWindows[type].ShowItem(item);
        itemWindows[type].showWindow = true;
    }

    /// <summary>
    /// The time is recorded so that ProcessWindowControl waits 0.5 s before actually hiding the
    /// tooltip.
    /// </summary>
    public void HideItemDisplay(DraggingItem.WindowType type)
    {
        itemWindows[type].showWindow = false;
        itemWindows[type].timeAtHide = Time.time;
    }

    internal void RedrawSlot(int index, Item newItem)
    {
        spawnedInventorySlots[index].UpdateDisplay(newItem);
    }

    /// <summary>
    /// Equipment indices map to slots as follows: 0 head, 1 neck, 2 offhand, 3 body, 4 weapon, 5
    /// feet, 6 legs. RedrawEquipped uses the same mapping, so the two must be changed together. Any
    /// other index yields a new Item.
    /// </summary>
    private Item GetEquipped(int index)
    {
        switch (index)
        {
            case 0:
                return headSlot.currentItem;
            case 1:
                return neckSlot.currentItem;
            case 2:
                return offhandSlot.currentItem;
            case 3:
                return bodySlot.currentItem;
            case 4:
                return weaponSlot.currentItem;
            case 5:
                return feetSlot.currentItem;
            case 6:
                return legSlot.currentItem;
            default:
                return new Item();
        }
    }

    internal void RedrawEquipped(int index, Item newItem)
    {
        switch (index)
        {
            case 0:
                headSlot.UpdateDisplay(newItem);
                break;
            case 1:
                neckSlot.UpdateDisplay(newItem);
                break;
            case 2:
                offhandSlot.UpdateDisplay(newItem);
                break;
            case 3:
                bodySlot.UpdateDisplay(newItem);
                break;
            case 4:
                weaponSlot.UpdateDisplay(newItem);
                break;
            case 5:
                feetSlot.UpdateDisplay(newItem);
                break;
            case 6:
                legSlot.UpdateDisplay(newItem);
                break;
            default:
                return;
        }
    }

    /// <summary>
    /// The cursor is raised after the window so that it stays drawn above whichever window was
    /// brought forward.
    /// </summary>
    public void BringToFront(UIWindow window)
    {
        window.transform.SetAsLastSibling();
        cursor.transform.SetAsLastSibling();
    }

    #region Inventory

    /// <summary>
    /// Each entry's Key is passed as the equipment index, unlike RedrawInventory, which uses list
    /// position.
    /// </summary>
    public void RedrawAllEquipped(List<KeyValuePair<int, Item>> newInv)
    {
        for (int i = 0; i < newInv.Count; i++)
        {
            RedrawEquipped(newInv[i].Key, newInv[i].Value);
        }
    }
    #endregion

    /// <summary>
    /// A swap command is sent only when a drag is in progress and the pointer is over a slot. The
    /// return value tells the caller whether the drop was used.
    /// </summary>
    internal bool AttemptDragAndDrop()
    {
        if (overSlot && doingDrag)
        {
            playerInv.CmdSwapInventorySlot(currentDraggingItem.slot, slotOverIndex, currentDraggingItem.draggedFrom, overType);
            return true;
        }
        return false;
    }
    #endregion

    #region Windows

    public void ToggleWindow(DraggingItem.WindowType type)
    {
        UIWindow window = uiWindows[type];
        if(window.showWindow)
        {
            window.HideWindow();
            // Closing the window whose slot is hovered clears overSlot, so later clicks and drops
            // are not sent to a slot that is no longer shown.
            if(type == overType)
            {
                overSlot = false;
            }
        }
        else
        {
            window.ShowWindow();
        }
    }

    /// <summary>
    /// The string overloads parse a WindowType name, and names that fail to parse are ignored.
    /// </summary>
    public void HideWindow(string windowType)
    {
        if(Enum.TryParse(windowType, out DraggingItem.WindowType type))
        {
            HideWindow(type);
        }
    }

    public void ToggleWindow(string windowType)
    {
        if (Enum.TryParse(windowType, out DraggingItem.WindowType type))
        {
            ToggleWindow(type);
        }
    }

    public void HideWindow(DraggingItem.WindowType type)
    {
        UIWindow window = uiWindows[type];
        window.HideWindow();
    }
    #endregion  

    #region Chat

    private void OnMessageReceived(Chat.ChatMessage m)
    {
        RedrawChat();
    }

    public void ScrollChatUp()
    {
        // Scrolling up shows older lines. RedrawChat clamps the value, so repeated scrolling
        // cannot leave the message range.
        chatBaseLine++;
        RedrawChat();
    }

    public void ScrollChatDown()
    {
        chatBaseLine--;
        RedrawChat();
    }

    /// <summary>
    /// Rebuilds up to four lines starting at chatBaseLine. With ten messages, the base line is kept
    /// in 0..6; with two, the clamp gives -2, and the i &gt;= 0 check then skips the negative
    /// indices and shows messages 0 and 1.
    /// </summary>
    private void RedrawChat()
    {

        chatBaseLine = Mathf.Clamp(chatBaseLine, 0, chat.messages.Count - 4);
        foreach(Transform t in chatMessagesParent.transform)
        {
            Destroy(t.gameObject);
        }

        for(int i = chatBaseLine; i < chatBaseLine + 4; i++)
        {
            if (chat.messages.Count > i && i >= 0)
            {
                Chat.ChatMessage m = chat.messages[i];
                ChatMessageHandler handler = Instantiate(chatMessagePrefab, chatMessagesParent.transform).GetComponent<ChatMessageHandler>();
                handler.SetMessage(m);
            }
        }
    }

    public void SendChatMessage()
    {
        chat.SendMessage(chatInput.text);
        // The input is cleared after sending so the next Return starts with an empty message.
        chatInput.text = "";
    }

    /// <summary>
    /// This flag and the one set in EndEditText let code reading uiHandler tell when the player is
    /// typing.
    /// </summary>
    public void BeginEditText()
    {
        uiHandler.editingText = true;
    }

    public void EndEditText()
    {
        uiHandler.editingText = false;
    }

    #endregion
    #endregion
}
