/*
 * Builds and runs a full-screen map picker overlay made entirely in code. BuildCanvas creates the
 * canvas, header, masked grid, footer buttons and toast once, and RebuildCards fills the grid with
 * one card per catalog entry each time Open runs. Update runs every frame in a fixed order:
 * pending post-close actions, level-change detection, the hotkey, input and animation while open,
 * then the toast fade. The selected index into cards is the choice; the host stores it on confirm
 * and clients mirror the host every frame. Closing keeps input blocked for 0.15 s and only then
 * runs the queued start action.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace MapSelector
{
    // The map selector. A custom uGUI window showing the map artwork; it opens before a
    // standard game starts and from the menus, lobby and shop through the hotkey.
    public class MapSelectorUI : MonoBehaviour
    {
        /// <summary>
        /// Points at whichever instance ran Awake most recently; the static Toast helper reaches
        /// the live UI through it.
        /// </summary>
        public static MapSelectorUI Instance;

        /// <summary>
        /// Start is the pre-game window opened through OpenForStart, which runs a start action on
        /// confirm. Browse is the hotkey view, which only stores the choice and shows a toast.
        /// </summary>
        enum OpenMode { Start, Browse }

        // Fixed design values. The canvas scaler takes the UI scale into account, so
        // raising it makes everything bigger; these only shape the proportions.
        const float Border = 5f;            // dark gap between the orange rim and the artwork
        /// <summary>
        /// Height of the name strip under each card's artwork. Layout adds it to the 16:9 image
        /// height, so a 408-wide card is 229.5 + 60 = 289.5 tall.
        /// </summary>
        const float LabelH = 60f;           // per-thumbnail name strip at the bottom
        /// <summary>
        /// Gaps between cards in canvas units. Layout uses them both when choosing the column count
        /// and when placing each card.
        /// </summary>
        const float GapX = 36f;
        const float GapY = 26f;

        // Grid spacing and how it scales is owned by Layout(): the card size follows the
        // available band, then columns fill it. These are limits, not sizes.
        const float MaxCardW = 540f;        // one or two maps shouldn't be huge
        // Below this a card is too small to read; the grid scrolls instead.
        const float MinCardW = 280f;

        // Chrome metrics: header and footer are kept clear of the card grid.
        const float HeaderH = 200f;
        /// <summary>
        /// BuildCanvas uses these as GridArea's top and bottom insets, and Layout subtracts them
        /// again, so the band Layout fills matches the masked grid rect.
        /// </summary>
        const float FooterH = 190f;
        /// <summary>
        /// Also serves as the wheel scroll step in HandleMouse and as the horizontal inset of the
        /// header texts and the hint line.
        /// </summary>
        const float SidePad = 90f;          // clear margin so a card's rim is never clipped

        /// <summary>
        /// One Card per catalog entry in display order. selected, hover, lastClickIndex and all the
        /// grid math are indices into this list.
        /// </summary>
        readonly List<Card> cards = new List<Card>();

        Canvas canvas;
        CanvasScaler scaler;
        RectTransform rootRect;
        /// <summary>
        /// The full-screen background image that parents every selector element except the toast;
        /// activating it shows the window.
        /// </summary>
        GameObject overlay;

        RectTransform gridArea;             // masked region holding the cards
        /// <summary>
        /// PositionContent moves this up by scroll, and cards are anchored to its top-left corner.
        /// </summary>
        RectTransform gridContent;          // scrolled inside it
        TextMeshProUGUI titleText, subtitleText, noteText;
        TextMeshProUGUI footerCaption, footerName, hintText;
        UiButton confirmButton, backButton;
        /// <summary>
        /// The selector's own pointer. It is created in BuildCanvas and driven here only through
        /// OnOpen, Tick and Hide.
        /// </summary>
        GameCursor gameCursor;

        GameObject toastObj;
        TextMeshProUGUI toastText;
        CanvasGroup toastGroup;
        TMP_FontAsset font;

        bool isOpen;
        OpenMode mode;
        string roleLabel = "";
        /// <summary>
        /// Start action passed to OpenForStart, held until Close decides whether to queue it.
        /// </summary>
        Action pendingStart;
        /// <summary>
        /// True in single player and for the multiplayer host. It gates moving the selection, hover
        /// feedback, writing the choice and the footer caption.
        /// </summary>
        bool canEdit;
        /// <summary>
        /// Index into cards; it is 0 after Open when the current choice is empty or not found.
        /// </summary>
        int selected;
        /// <summary>
        /// -1 means the pointer is over no card.
        /// </summary>
        int hover = -1;
        /// <summary>
        /// Distance in canvas units that the content is pushed up, kept within 0..scrollMax.
        /// scrollMax is content height minus band height, and 0 when everything fits.
        /// </summary>
        float scroll;
        float scrollMax;
        /// <summary>
        /// Root size at the last Layout; TickOpen compares it every frame and relayouts when it
        /// differs.
        /// </summary>
        Vector2 lastLayoutSize;
        /// <summary>
        /// Column count chosen by Layout; MoveSelection steps by it for up and down moves.
        /// </summary>
        int cols = 1;
        /// <summary>
        /// Card index and unscaled time of the previous click, used for the 0.35 s double-click
        /// test.
        /// </summary>
        int lastClickIndex = -1;
        float lastClickTime;
        /// <summary>
        /// Frame that Open ran on. TickOpen skips input on that frame so the key or click that
        /// opened the window isn't read a second time.
        /// </summary>
        int openedFrame = -1;
        /// <summary>
        /// Unscaled time when a close finishes settling, or -1 when none is pending. TickRelease
        /// acts on it, and TickHotkey won't reopen before it passes.
        /// </summary>
        float releaseAt = -1f;

        /// <summary>
        /// Level seen on the previous frame, so TickLevelChange can detect a change.
        /// </summary>
        Level lastLevel;
        /// <summary>
        /// Seconds left until a held stick repeats its move.
        /// </summary>
        float navRepeat;
        /// <summary>
        /// Stick direction from the previous frame, used to tell a new tilt from a held one.
        /// </summary>
        Vector2 lastStick;

        // Code to run once input is released. Used on confirm to start the game, so the
        // still-held confirm input doesn't reach the menu underneath.
        Action afterRelease;

        /// <summary>
        /// Latest message sent through Toast before the UI existed; Start shows it. Only one is
        /// kept, so a newer message replaces an older one.
        /// </summary>
        static string queuedToast;
        /// <summary>
        /// Unscaled time at which the toast hides; TickToast fades it out over the last 0.5 s.
        /// </summary>
        float toastUntil;

        // Colours (kept close to the vanilla menu: near-black panels, orange accents,
        // dark idle / bright hover)
        static readonly Color BgColor     = new Color(0.025f, 0.025f, 0.030f, 0.95f);
        static readonly Color Accent      = new Color(1.00f, 0.60f, 0.08f, 1f);
        static readonly Color TextMain    = new Color(0.96f, 0.96f, 0.96f, 1f);
        static readonly Color TextDim     = new Color(0.62f, 0.62f, 0.66f, 1f);
        static readonly Color FrameIdle   = new Color(0.20f, 0.20f, 0.22f, 1f);
        static readonly Color FrameHover  = new Color(0.72f, 0.72f, 0.75f, 1f);
        static readonly Color CardBg      = new Color(0.08f, 0.08f, 0.09f, 1f);
        static readonly Color ButtonIdle  = new Color(0.14f, 0.14f, 0.16f, 1f);
        static readonly Color ButtonHover = new Color(0.24f, 0.24f, 0.27f, 1f);

        /// <summary>
        /// Handles to one thumbnail's parts. MakeCard builds them, Layout sizes them, and
        /// AnimateCards restyles them every frame.
        /// </summary>
        class Card
        {
            public MapEntry Entry;
            public RectTransform Rect;          // whole thumbnail (label included)
            public RectTransform ImageArea;     // rim + viewport, positioned above the label
            public Image Frame;                 // outer rim - changes with selection
            public RectTransform Viewport;      // artwork area inside the frame
            /// <summary>
            /// Black overlay on the art. AnimateCards eases its alpha toward 0 when selected, 0.12
            /// on hover and 0.42 when idle.
            /// </summary>
            public Image Shade;
            public TextMeshProUGUI Label;
            /// <summary>
            /// Badge shown when this entry's id equals CurrentChoiceId, whatever card is
            /// highlighted.
            /// </summary>
            public GameObject ActiveTag;
            /// <summary>
            /// One Image per sprite in the entry's Layers, stacked in order; left empty for the
            /// Random card.
            /// </summary>
            public List<Image> Layers = new List<Image>();
            /// <summary>
            /// Current animated scale, eased toward its target each frame instead of jumping.
            /// </summary>
            public float Scale = 1f;
        }

        /// <summary>
        /// Holder for a footer button. It has no Button component, so HandleMouse hit-tests Rect
        /// and recolours Bg itself.
        /// </summary>
        class UiButton
        {
            public RectTransform Rect;
            public Image Bg;
            public TextMeshProUGUI Label;
            /// <summary>
            /// When true, HandleMouse uses the accent colour pair instead of the grey pair;
            /// RefreshTexts sets it true.
            /// </summary>
            public bool Primary;
        }

        void Awake()
        {
            Instance = this;
        }

        void Start()
        {
            // The canvas is built here rather than in Awake; Open also builds it if it is still
            // missing.
            BuildCanvas();
            // A toast raised before the toast object existed is shown once it does.
            if (queuedToast != null)
            {
                ShowToast(queuedToast);
                queuedToast = null;
            }
        }

        void Update()
        {
            // Order matters. TickRelease runs first so a start queued by Close fires before
            // anything else. TickHotkey runs before TickOpen, so a window opened by the hotkey
            // gets a TickOpen on the same frame, with input skipped through openedFrame.
            try
            {
                TickRelease();
                TickLevelChange();
                TickHotkey();
                if (isOpen) TickOpen();
                TickToast();
            }
            catch (Exception e)
            {
                // An exception from any tick is logged, and an open window is then closed without
                // confirming, so the overlay doesn't stay up after an error.
                Plugin.Log.LogError("Map Selector UI error: " + e);
                if (isOpen) Close(false);
            }
        }

        // ---------------- public entry points ----------------

        public static void Toast(string msg)
        {
            // Every message is logged. If the UI or its toast isn't built yet, the message is
            // queued for Start instead of shown.
            Plugin.Log.LogInfo("[toast] " + msg);
            if (Instance != null && Instance.toastObj != null) Instance.ShowToast(msg);
            else queuedToast = msg;
        }

        // Called before a standard game starts.
        public void OpenForStart(string role, Action onStart)
        {
            // role replaces only the computed label; edit rights are still computed. onStart runs
            // after a confirm, once the close has settled.
            Open(OpenMode.Start, role, onStart);
        }

        /// <summary>
        /// Each open rebuilds all cards from the catalog as it is at that moment. A window that is
        /// already open is first closed without confirming.
        /// </summary>
        void Open(OpenMode m, string role, Action onStart)
        {
            if (canvas == null) BuildCanvas();
            if (isOpen) Close(false);

            mode = m;
            pendingStart = onStart;
            // Role is computed before cards and texts because canEdit decides which id
            // CurrentChoiceId returns and what RefreshTexts writes.
            ComputeRole(role);
            ApplyFont();
            RebuildCards();

            // Select the current choice if it is available; otherwise fall back to Random.
            string current = CurrentChoiceId();
            // A saved id with no matching card leaves selected at 0 and passes that id to
            // RefreshTexts for the not-installed note. An empty id also selects 0, but with no
            // note.
            selected = 0;
            bool unavailable = false;
            if (!String.IsNullOrEmpty(current))
            {
                int idx = IndexOf(current);
                if (idx >= 0) selected = idx;
                else unavailable = true;
            }
            hover = -1;
            scroll = 0f;
            lastLayoutSize = Vector2.zero;

            RefreshTexts(unavailable ? current : null);
            overlay.SetActive(true);
            isOpen = true;
            openedFrame = Time.frameCount;

            // Forces rect updates now, so Layout reads the real root size on the first frame
            // rather than a stale one.
            Canvas.ForceUpdateCanvases();
            Layout();
            lastLayoutSize = rootRect.rect.size;
            // One styling pass runs before the first shown frame, and it also moves the selected
            // card to the end of its sibling order.
            AnimateCards();
            RefreshFooter();
            PositionContent();

            // Raised here and lowered only by TickRelease after a close has settled.
            InputBlocker.Active = true;
            // Clearing these drops any start still queued from an earlier close that had not yet
            // settled.
            releaseAt = -1f;
            afterRelease = null;

            // The system cursor stays hidden; the selector draws its own.
            Cursor.visible = false;
            if (gameCursor != null) { gameCursor.OnOpen(); gameCursor.Tick(); }

            ClearEventSystemSelection();
            Sound(0);
            Plugin.Log.LogInfo("Map Selector opened (" + m + ", " + roleLabel + ", "
                + (cards.Count - 1) + " maps).");
        }

        void Close(bool confirmed)
        {
            // Repeated calls are ignored, so several close paths in one frame can't queue twice.
            if (!isOpen) return;
            isOpen = false;
            overlay.SetActive(false);
            if (gameCursor != null) gameCursor.Hide();

            Action next = null;
            if (confirmed)
            {
                // Only an editor with a valid index writes the choice; a client confirming in
                // Browse mode just closes.
                if (canEdit && selected >= 0 && selected < cards.Count)
                    MapSelection.SelectedId = cards[selected].Entry.Id;

                // Start mode hands the start action to TickRelease. Browse mode only reports the
                // new choice in a toast, and only when this player can edit.
                if (mode == OpenMode.Start)
                    next = pendingStart;
                else if (canEdit)
                    Toast("Map set to: " + cards[selected].Entry.DisplayName);
            }
            // Cleared on cancel as well, so backing out never starts the game later.
            pendingStart = null;

            // Input stays blocked for a moment (and starts run afterwards) so the
            // still-held Escape / Enter / click doesn't reach anything underneath.
            releaseAt = Time.unscaledTime + 0.15f;
            // A second close before the delay ends overwrites both values, so only the latest
            // action is kept.
            afterRelease = next;
        }

        void TickRelease()
        {
            // Does nothing until a close has been scheduled and its 0.15 s have passed.
            if (releaseAt < 0f || Time.unscaledTime < releaseAt) return;
            releaseAt = -1f;
            // The blocker is lowered only if the window is still closed at that point.
            if (!isOpen) InputBlocker.Active = false;

            // The action is taken out of the field before it runs, so an action that opens or
            // closes the selector starts from a clear state.
            Action a = afterRelease;
            afterRelease = null;
            if (a != null) a();
        }

        // A new level has been entered - close the selector.
        void TickLevelChange()
        {
            // Compares level references each frame. Any change, including from null to a level,
            // closes an open window without confirming.
            RunManager rm = RunManager.instance;
            Level lvl = rm != null ? rm.levelCurrent : null;
            if (lvl == lastLevel) return;
            lastLevel = lvl;
            if (isOpen) Close(false);
        }

        // The hotkey opens the browse view in the menus, lobby and shop, and closes it again.
        void TickHotkey()
        {
            Keyboard kb = Keyboard.current;
            if (kb == null) return;

            Key key = Plugin.KeyOpenSelector.Value;
            if (key == Key.None) return;
            KeyControl ctrl;
            // Indexing the keyboard with a key it has no control for may throw; that case is
            // treated as no hotkey.
            try { ctrl = kb[key]; } catch { return; }
            if (ctrl == null || !ctrl.wasPressedThisFrame) return;

            // While open, the hotkey closes only the browse view. In Start mode the press is
            // swallowed, so the pre-game window can't be dismissed this way.
            if (isOpen)
            {
                if (mode == OpenMode.Browse)
                {
                    Sound(2);
                    Close(false);
                }
                return;
            }

            if (releaseAt >= 0f) return;               // a close is still settling
            // Outside the menus, lobby and shop the hotkey does nothing.
            if (!InSelectableContext()) return;
            Open(OpenMode.Browse, null, null);
        }

        // ---------------- per-frame ----------------

        void TickOpen()
        {
            // The game recaptures the cursor; unlock it every frame.
            try { SemiFunc.CursorUnlock(0.25f); } catch { }
            // Cursor state is reapplied every frame while open, and the selector draws its own
            // pointer through gameCursor.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = false;
            if (gameCursor != null) gameCursor.Tick();
            ClearEventSystemSelection();

            // In Browse mode the role is recomputed every frame, so gaining or losing host rights
            // updates the texts while open. Start mode keeps the label passed to OpenForStart.
            if (mode == OpenMode.Browse)
            {
                bool was = canEdit;
                ComputeRole(null);
                if (was != canEdit) RefreshTexts(null);
            }

            // A client follows the host's map choice so changes show up live.
            if (!canEdit)
            {
                string choice;
                // Clients track the host. An unknown id, or no host choice at all, falls back to
                // the first card.
                int idx = MapSync.TryGetHostChoice(out choice) ? IndexOf(choice) : 0;
                if (idx < 0) idx = 0;
                if (idx != selected) selected = idx;
            }

            // Maximised/minimised/restored: recompute the board (and its scroll extent).
            Vector2 size = rootRect.rect.size;
            // Exact Vector2 comparison. Any change in the root rect, such as a window resize,
            // relayouts the grid and reclamps scroll.
            if (size != lastLayoutSize)
            {
                Layout();
                lastLayoutSize = size;
            }

            if (Time.frameCount != openedFrame)        // not the frame Open() ran on
            {
                HandleKeyboardAndGamepad();
                // Input may have closed the window, and the rest of the frame would then style a
                // hidden overlay, so the method stops here.
                if (!isOpen) return;
                HandleMouse();
                if (!isOpen) return;
            }

            // Styling and positioning run after input so a selection change shows on the same
            // frame.
            AnimateCards();
            RefreshFooter();
            PositionContent();
        }

        void HandleKeyboardAndGamepad()
        {
            Keyboard kb = Keyboard.current;
            Gamepad pad = Gamepad.current;

            // dx and dy are -1, 0 or 1, and dy is positive downward to match card index order.
            int dx = 0, dy = 0;
            bool confirm = false, back = false;

            if (kb != null)
            {
                // Within one device a later check wins, so left and right pressed together give
                // right. Any d-pad or stick move overrides the keyboard.
                if (kb.leftArrowKey.wasPressedThisFrame || kb.aKey.wasPressedThisFrame) dx = -1;
                if (kb.rightArrowKey.wasPressedThisFrame || kb.dKey.wasPressedThisFrame) dx = 1;
                if (kb.upArrowKey.wasPressedThisFrame || kb.wKey.wasPressedThisFrame) dy = -1;
                if (kb.downArrowKey.wasPressedThisFrame || kb.sKey.wasPressedThisFrame) dy = 1;
                if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame
                    || kb.spaceKey.wasPressedThisFrame) confirm = true;
                if (kb.escapeKey.wasPressedThisFrame || kb.backspaceKey.wasPressedThisFrame) back = true;
            }

            if (pad != null)
            {
                if (pad.dpad.left.wasPressedThisFrame) dx = -1;
                if (pad.dpad.right.wasPressedThisFrame) dx = 1;
                if (pad.dpad.up.wasPressedThisFrame) dy = -1;
                if (pad.dpad.down.wasPressedThisFrame) dy = 1;

                Vector2 stick = pad.leftStick.ReadValue();
                Vector2 stickDir = Vector2.zero;
                // The stick needs more than 0.6 deflection. The horizontal axis wins when both
                // axes pass, so diagonals move sideways. y is negated because stick up is positive
                // while moving up the grid is -1.
                if (Mathf.Abs(stick.x) > 0.6f) stickDir.x = Mathf.Sign(stick.x);
                else if (Mathf.Abs(stick.y) > 0.6f) stickDir.y = -Mathf.Sign(stick.y);

                if (stickDir != Vector2.zero)
                {
                    // Tilting right moves once immediately, waits 0.40 s, then repeats every 0.15
                    // s while held, and a new direction moves at once. Releasing resets lastStick
                    // to zero, so the next tilt counts as new.
                    navRepeat -= Time.unscaledDeltaTime;
                    if (stickDir != lastStick || navRepeat <= 0f)
                    {
                        dx = (int)stickDir.x;
                        dy = (int)stickDir.y;
                        navRepeat = (stickDir != lastStick) ? 0.40f : 0.15f;
                    }
                }
                lastStick = stickDir;

                if (pad.buttonSouth.wasPressedThisFrame || pad.startButton.wasPressedThisFrame) confirm = true;
                if (pad.buttonEast.wasPressedThisFrame) back = true;
            }

            // Back is checked before confirm, and both come before movement, so one frame performs
            // at most one action.
            if (back)
            {
                Sound(2);
                Close(false);
                return;
            }
            if (confirm) { Confirm(); return; }

            // Clients can't move the selection; their selected card follows the host instead.
            if ((dx != 0 || dy != 0) && canEdit) MoveSelection(dx, dy);
        }

        void MoveSelection(int dx, int dy)
        {
            int count = cards.Count;
            if (count == 0) return;

            int idx = selected;
            // Horizontal moves walk the flat index, so right at the end of a row goes to the first
            // card of the next row and stops at the last card.
            if (dx != 0) idx = Mathf.Clamp(idx + dx, 0, count - 1);
            if (dy != 0)
            {
                // With 7 cards in 4 columns, down from index 3 gives 7, which is past the end.
                // lastRowStart is 4 and 3 < 4, so the move lands on 6. Down from 5 stays at 5, and
                // up from row 0 goes negative and is ignored.
                int next = idx + dy * cols;
                if (next >= count && dy > 0)
                {
                    // Down into a short final row goes to its last card.
                    int lastRowStart = ((count - 1) / cols) * cols;
                    next = idx < lastRowStart ? count - 1 : idx;
                }
                if (next >= 0 && next < count) idx = next;
            }

            if (idx != selected)
            {
                selected = idx;
                Sound(1);
                // Scrolls just enough to keep the new card inside the masked grid.
                EnsureVisible(selected);
            }
        }

        void HandleMouse()
        {
            Mouse mouse = Mouse.current;
            if (mouse == null) return;

            // Screen pixels. With a screen-space overlay canvas the hit tests below need no
            // camera, so none is passed.
            Vector2 pos = mouse.position.ReadValue();

            // Scroll wheel moves a fixed step per notch.
            float wheel = mouse.scroll.ReadValue().y;
            if (Mathf.Abs(wheel) > 0.01f && scrollMax > 0f)
            {
                // Each wheel reading moves by SidePad (90 canvas units) in the wheel's direction,
                // whatever its size, and scrolling down raises scroll.
                scroll = Mathf.Clamp(scroll - Mathf.Sign(wheel) * SidePad, 0f, scrollMax);
            }

            int found = -1;
            // Cards are hit only inside the grid's mask, so a card scrolled under the header or
            // footer can't be hovered or clicked.
            if (RectTransformUtility.RectangleContainsScreenPoint(gridArea, pos))
            {
                // When rects overlap, the first hit in index order wins.
                for (int i = 0; i < cards.Count; i++)
                {
                    if (RectTransformUtility.RectangleContainsScreenPoint(cards[i].Rect, pos))
                    {
                        found = i;
                        break;
                    }
                }
            }
            if (found != hover)
            {
                hover = found;
                // The hover sound plays when the pointer enters a card, never when it leaves one.
                if (hover >= 0 && canEdit) Sound(1);
            }

            // A hidden confirm button, as clients see in Browse mode, can't be hovered or clicked.
            bool overConfirm = confirmButton.Rect.gameObject.activeSelf
                && RectTransformUtility.RectangleContainsScreenPoint(confirmButton.Rect, pos);
            bool overBack = RectTransformUtility.RectangleContainsScreenPoint(backButton.Rect, pos);

            // A primary button brightens on hover by mixing 25% white into the accent; other
            // buttons switch between the two greys.
            confirmButton.Bg.color = confirmButton.Primary
                ? (overConfirm ? Color.Lerp(Accent, Color.white, 0.25f) : Accent)
                : (overConfirm ? ButtonHover : ButtonIdle);
            backButton.Bg.color = overBack ? ButtonHover : ButtonIdle;

            // Only presses act below; the hover updates above run every frame.
            if (!mouse.leftButton.wasPressedThisFrame) return;

            // Footer buttons take precedence over cards.
            if (overConfirm) { Confirm(); return; }
            if (overBack)
            {
                Sound(2);
                Close(false);
                return;
            }

            if (hover >= 0 && canEdit)
            {
                // A second click on the same card within 0.35 s of the first confirms. A click on
                // a different card starts a new pair.
                bool doubleClick = hover == lastClickIndex
                    && (Time.unscaledTime - lastClickTime) < 0.35f;
                lastClickIndex = hover;
                lastClickTime = Time.unscaledTime;

                if (hover != selected)
                {
                    selected = hover;
                    Sound(1);     // only on an actual change
                }
                // The first click of a double-click already selected the card, so Confirm uses it.
                if (doubleClick) Confirm();
            }
        }

        void Confirm()
        {
            // A client at the pre-game window can't start, so it gets the denied sound and the
            // window stays open. A client in Browse mode just closes.
            if (!canEdit && mode == OpenMode.Start)
            {
                Sound(3);
                return;
            }
            Sound(0);
            Close(true);
        }

        // ---------------- role & state ----------------

        void ComputeRole(string forcedRole)
        {
            // Defaults mean single-player host. If SemiFunc throws, values assigned before the
            // throw stay and isHost remains true.
            bool multiplayer = false;
            bool isHost = true;
            try
            {
                multiplayer = SemiFunc.IsMultiplayer();
                isHost = !multiplayer || SemiFunc.IsMasterClient();
            }
            catch { }
            canEdit = isHost;

            // A forced role sets only the label; canEdit has already been computed above.
            if (forcedRole != null) { roleLabel = forcedRole; return; }
            roleLabel = !multiplayer ? "Single Player"
                : isHost ? "Multiplayer - Host" : "Multiplayer - Client";
        }

        string CurrentChoiceId()
        {
            // Hosts and single player read their own saved id. Clients read the host's id, or an
            // empty string when none has been received.
            if (canEdit) return MapSelection.SelectedId;
            string hostId;
            return MapSync.TryGetHostChoice(out hostId) ? hostId : "";
        }

        // ---------------- text ----------------

        // `missingId` carries the saved map id when Open() fell back to Random because
        // that map isn't installed; otherwise it is null.
        void RefreshTexts(string missingId)
        {
            titleText.text = "SELECT MAP";

            string sub;
            // The subtitle tells the three cases apart by canEdit and by the Multiplayer prefix of
            // roleLabel.
            if (!canEdit)
                sub = roleLabel + "  |  Only the host can choose the map";
            else if (roleLabel.StartsWith("Multiplayer"))
                sub = roleLabel + "  |  Every player will be sent to this map";
            else
                sub = roleLabel + "  |  Choose the map for this run";
            subtitleText.text = sub;

            // Later assignments override earlier ones. A missing saved map outranks the client
            // status, which outranks the apply-mode text.
            string state = Plugin.Mode.Value == ApplyMode.EveryLevel
                ? "Applies to every level of the run"
                : "Applies to the first level of the run - later levels are random";
            if (!canEdit)
            {
                string hostId;
                state = MapSync.TryGetHostChoice(out hostId)
                    ? "Showing the host's choice"
                    : "The host is not using Map Selector - the map will be random";
            }
            if (missingId != null)
                state = "Your saved map \"" + MapCatalog.GetDisplayName(missingId)
                    + "\" is not installed - Random is selected";
            noteText.text = state;

            bool start = mode == OpenMode.Start;
            // Clients see a confirm button only in Start mode, where pressing it plays the denied
            // sound.
            confirmButton.Rect.gameObject.SetActive(canEdit || start);
            confirmButton.Label.text = start
                ? (roleLabel.StartsWith("Multiplayer") ? "START" : "START GAME")
                : "CONFIRM";
            confirmButton.Primary = true;
            backButton.Label.text = start ? "BACK" : "CLOSE";

            // Rich-text tags colour the key names. The hotkey hint appears only in Browse mode,
            // because the hotkey does nothing in Start mode.
            string key = Plugin.KeyOpenSelector.Value.ToString();
            hintText.text = canEdit
                ? "<color=#FFA51F>ARROWS / WASD</color> Move     <color=#FFA51F>ENTER</color> "
                    + (start ? "Start" : "Confirm")
                    + "     <color=#FFA51F>ESC</color> Back     <color=#FFA51F>MOUSE</color> Click to select, double-click to "
                    + (start ? "start" : "confirm")
                    + (start ? "" : "     <color=#FFA51F>" + key + "</color> Close")
                : "<color=#FFA51F>ESC</color> Close";
        }

        void RefreshFooter()
        {
            // Guards an empty card list, where selected 0 has no card.
            if (selected < 0 || selected >= cards.Count) return;
            MapEntry e = cards[selected].Entry;
            footerCaption.text = canEdit ? "SELECTED MAP" : "HOST'S MAP";
            // The smaller grey suffix uses TMP rich-text size and colour tags.
            footerName.text = e.IsRandom
                ? "Random  <size=60%><color=#9A9AA0>(vanilla rotation)</color></size>"
                : e.DisplayName;
        }

        // ---------------- cards ----------------

        void RebuildCards()
        {
            // Old card objects are destroyed and the list emptied before new cards are made.
            foreach (Card old in cards)
                if (old.Rect != null) Destroy(old.Rect.gameObject);
            cards.Clear();

            List<MapEntry> entries;
            try
            {
                // If the catalog throws, the grid still opens with a single Random entry, so the
                // window and its confirm path keep working.
                entries = MapCatalog.Build();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Building map list failed: " + e);
                entries = new List<MapEntry>();
                MapEntry random = new MapEntry();
                random.Id = MapCatalog.RandomId;
                random.DisplayName = "Random";
                entries.Add(random);
            }
            if (entries.Count <= 1)
                Plugin.Log.LogWarning("No maps found in RunManager.levels - only Random is available.");

            foreach (MapEntry entry in entries) cards.Add(MakeCard(entry));
        }

        Card MakeCard(MapEntry e)
        {
            Card card = new Card();
            card.Entry = e;
            // Cards anchor to the content's top-left with a centre pivot, so Layout's x and -y are
            // the card centre measured from that corner.
            card.Rect = NewRect("Card " + e.DisplayName, gridContent);
            card.Rect.anchorMin = card.Rect.anchorMax = new Vector2(0f, 1f);
            card.Rect.pivot = new Vector2(0.5f, 0.5f);

            // ImageArea spans the card's width from its top edge. Layout gives it the 16:9 image
            // height, leaving LabelH below for the name.
            card.ImageArea = NewRect("Frame", card.Rect);
            card.ImageArea.anchorMin = new Vector2(0f, 1f);
            card.ImageArea.anchorMax = new Vector2(1f, 1f);
            card.ImageArea.pivot = new Vector2(0.5f, 1f);
            card.Frame = card.ImageArea.gameObject.AddComponent<Image>();
            card.Frame.color = FrameIdle;
            card.Frame.raycastTarget = false;

            card.Viewport = NewRect("Viewport", card.ImageArea);
            // The Frame image shows only as a Border-wide rim around this inset viewport.
            Stretch(card.Viewport, Border);
            Image viewBg = card.Viewport.gameObject.AddComponent<Image>();
            viewBg.color = CardBg;
            viewBg.raycastTarget = false;
            // RectMask2D clips cover-fitted art that overflows the viewport.
            card.Viewport.gameObject.AddComponent<RectMask2D>();

            // The Random card gets a tinted glow, a large question mark and a caption instead of
            // artwork.
            if (e.IsRandom)
            {
                Image glow = NewImage("Glow", card.Viewport, new Color(Accent.r, Accent.g, Accent.b, 0.08f));
                Stretch(glow.rectTransform, 0f);
                // NewText writes "?" as text only for this name; every other text starts empty.
                TextMeshProUGUI mark = NewText("?", card.Viewport, 150f, Accent, TextAlignmentOptions.Center);
                Stretch(mark.rectTransform, 0f);
                mark.fontStyle = FontStyles.Bold;
                TextMeshProUGUI sub = NewText("Sub", card.Viewport, 22f, TextDim, TextAlignmentOptions.Bottom);
                Stretch(sub.rectTransform, 12f);
                sub.text = "A different map each level";
            }
            else
            {
                // Each sprite becomes a centred layer in list order, so later sprites draw over
                // earlier ones. Layout sizes them with CoverFit.
                foreach (Sprite sprite in e.Layers)
                {
                    Image layer = NewImage("Layer", card.Viewport, Color.white);
                    layer.sprite = sprite;
                    layer.preserveAspect = false;
                    layer.rectTransform.anchorMin = layer.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                    layer.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                    card.Layers.Add(layer);
                }
                // Without art, the map name fills the viewport.
                if (e.Layers.Count == 0)
                {
                    TextMeshProUGUI noArt = NewText("NoArt", card.Viewport, 40f, TextDim, TextAlignmentOptions.Center);
                    Stretch(noArt.rectTransform, 0f);
                    noArt.text = e.DisplayName.ToUpperInvariant();
                }
            }

            // Added after the art so it darkens every layer. Its 0.4 alpha is only a starting
            // point that AnimateCards then eases.
            card.Shade = NewImage("Shade", card.Viewport, new Color(0f, 0f, 0f, 0.4f));
            Stretch(card.Shade.rectTransform, 0f);

            // Added after the shade so the badge is never darkened; it sits 10 units in from the
            // viewport's top-left.
            Image tag = NewImage("ActiveTag", card.Viewport, Accent);
            RectTransform tagRect = tag.rectTransform;
            tagRect.anchorMin = tagRect.anchorMax = new Vector2(0f, 1f);
            tagRect.pivot = new Vector2(0f, 1f);
            tagRect.anchoredPosition = new Vector2(10f, -10f);
            tagRect.sizeDelta = new Vector2(112f, 32f);
            TextMeshProUGUI tagText = NewText("Text", tagRect, 20f, Color.black, TextAlignmentOptions.Center);
            Stretch(tagText.rectTransform, 0f);
            tagText.fontStyle = FontStyles.Bold;
            tagText.text = "ACTIVE";
            card.ActiveTag = tag.gameObject;

            // The name sits on the card rect itself, below ImageArea, in a LabelH-high strip along
            // the bottom.
            card.Label = NewText("Name", card.Rect, 30f, TextMain, TextAlignmentOptions.Center);
            RectTransform labelRect = card.Label.rectTransform;
            labelRect.anchorMin = new Vector2(0f, 0f);
            labelRect.anchorMax = new Vector2(1f, 0f);
            labelRect.pivot = new Vector2(0.5f, 0f);
            labelRect.anchoredPosition = Vector2.zero;
            labelRect.sizeDelta = new Vector2(0f, LabelH);
            card.Label.text = e.IsRandom ? "RANDOM" : e.DisplayName.ToUpperInvariant();
            card.Label.fontStyle = FontStyles.Bold;
            return card;
        }

        // ---------------- layout ----------------

        void Layout()
        {
            // The band is the grid area: root size minus the side pads and the header and footer.
            // Each dimension is at least 200 units, so a tiny window still yields a positive size.
            Vector2 size = rootRect.rect.size;
            float bandW = Mathf.Max(200f, size.x - 2f * SidePad);
            float bandH = Mathf.Max(200f, size.y - HeaderH - FooterH);
            int count = Mathf.Max(1, cards.Count);

            // Try every column count and keep the one giving the widest card.
            float cardW = -1f;
            int bestCols = 1;
            // Every column count from 1 to the card count is tried. Card width is the smallest of
            // what fits across, what fits down at 16:9 plus the label, and MaxCardW. A count must
            // beat the best by over half a unit, so near ties keep fewer columns.
            for (int c = 1; c <= count; c++)
            {
                int rows = (count + c - 1) / c;
                float byWidth = (bandW - (c - 1) * GapX) / c;
                float byHeight = (bandH - (rows - 1) * GapY) / rows;
                // Converts a row height into the width whose 16:9 image plus LabelH fills that
                // row.
                float fromHeight = (byHeight - LabelH) * 16f / 9f;
                float w = Mathf.Min(byWidth, Mathf.Min(fromHeight, MaxCardW));
                // With 7 cards in a 1740 x 690 band, 3 columns give about 271 and 4 columns give
                // 408 (limited by width). 5 give 319.2 and 7 about 218, so 4 columns at 408 win.
                if (w > cardW + 0.5f)
                {
                    cardW = w;
                    bestCols = c;
                }
            }
            // When even the best width is under MinCardW, columns are set by width alone and extra
            // rows scroll. A 1740 band fits floor(1776 / 316) = 5 columns of 319.2.
            if (cardW < MinCardW)
            {
                bestCols = Mathf.Max(1, Mathf.FloorToInt((bandW + GapX) / (MinCardW + GapX)));
                cardW = Mathf.Min(MaxCardW, (bandW - (bestCols - 1) * GapX) / bestCols);
            }
            cols = bestCols;

            float imageH = cardW * 9f / 16f;
            float cardH = imageH + LabelH;
            int rowCount = (count + cols - 1) / cols;
            float contentH = rowCount * cardH + (rowCount - 1) * GapY;
            // In the 7-card case, 2 rows of 289.5 plus a 26 gap give 605, which is under 690.
            // scrollMax is therefore 0, and the grid is centred with top = 42.5.
            scrollMax = Mathf.Max(0f, contentH - bandH);
            scroll = Mathf.Clamp(scroll, 0f, scrollMax);
            // Content that scrolls starts at the top; content that fits is centred vertically.
            float top = scrollMax > 0f ? 0f : (bandH - contentH) * 0.5f;

            for (int i = 0; i < cards.Count; i++)
            {
                Card card = cards[i];
                int row = i / cols;
                int col = i % cols;
                // A short last row is centred on its own. Three cards of 408 make a row 1296 wide,
                // so it starts 222 in from the band's left edge.
                int inRow = Mathf.Min(cols, count - row * cols);
                float rowW = inRow * cardW + (inRow - 1) * GapX;
                float left = (bandW - rowW) * 0.5f;
                float x = left + col * (cardW + GapX) + cardW * 0.5f;
                float y = top + row * (cardH + GapY) + cardH * 0.5f;

                card.Rect.sizeDelta = new Vector2(cardW, cardH);
                card.Rect.anchoredPosition = new Vector2(x, -y);
                card.ImageArea.sizeDelta = new Vector2(0f, imageH);
                card.ImageArea.anchoredPosition = Vector2.zero;
                // Name size is 6.2% of card width, kept within 20..32, so a 408 card gets about
                // 25.3.
                card.Label.fontSize = Mathf.Clamp(cardW * 0.062f, 20f, 32f);

                // Layers fill the viewport inside the rim, so a Border is removed from each side.
                float viewW = cardW - 2f * Border;
                float viewH = imageH - 2f * Border;
                foreach (Image layer in card.Layers) CoverFit(layer, viewW, viewH);
            }
            // Keeps the selected card visible after the sizes and scroll limit have changed.
            EnsureVisible(selected);
        }

        // Scales the image so it covers the viewport, cropping the overflow.
        static void CoverFit(Image img, float viewW, float viewH)
        {
            Sprite sprite = img.sprite;
            // Missing sprites, empty viewports or zero-size sprite rects leave the layer as it is,
            // which avoids dividing by zero.
            if (sprite == null || viewW <= 0f || viewH <= 0f) return;
            float w = sprite.rect.width;
            float h = sprite.rect.height;
            if (w <= 0f || h <= 0f) return;
            // The larger ratio wins, so the image covers both sides of the viewport. A 1920 x 1080
            // sprite in a 398 x 219.5 viewport scales by 0.2073 to 398 x 223.9, and the mask crops
            // 4.4 units of height.
            float s = Mathf.Max(viewW / w, viewH / h);
            img.rectTransform.sizeDelta = new Vector2(w * s, h * s);
            img.rectTransform.anchoredPosition = Vector2.zero;
        }

        void EnsureVisible(int index)
        {
            // There is nothing to scroll when all content fits or the index is out of range.
            if (scrollMax <= 0f || index < 0 || index >= cards.Count) return;
            float viewH = gridArea.rect.height;
            RectTransform r = cards[index].Rect;
            // Card y is the negated centre, so these are the card's top and bottom edges in
            // content space; the animated scale is not included.
            float top = -r.anchoredPosition.y - r.sizeDelta.y * 0.5f;
            float bottom = top + r.sizeDelta.y;
            // Scrolls up to show a card above the view, or down until its bottom edge meets the
            // view's bottom. A card already visible leaves scroll unchanged.
            if (top - scroll < 0f) scroll = top;
            else if (bottom - scroll > viewH) scroll = bottom - viewH;
            scroll = Mathf.Clamp(scroll, 0f, scrollMax);
        }

        void PositionContent()
        {
            // Content is anchored to the grid's top, so a positive y pushes it up by scroll units.
            gridContent.anchoredPosition = new Vector2(0f, scroll);
        }

        void AnimateCards()
        {
            string activeId = CurrentChoiceId();
            // Frame-rate independent easing. At 60 fps t is about 0.21 per frame, so scale and
            // shade close about 97% of the gap in a quarter second.
            float t = 1f - Mathf.Exp(-Time.unscaledDeltaTime * 14f);
            for (int i = 0; i < cards.Count; i++)
            {
                Card card = cards[i];
                bool isSelected = i == selected;
                // Hover effects show only for editors, since clients can't pick a card.
                bool isHover = i == hover && canEdit;

                // Selected cards grow to 104.5% and hovered ones to 102%.
                float target = isSelected ? 1.045f : isHover ? 1.02f : 1f;
                card.Scale = Mathf.Lerp(card.Scale, target, t);
                card.Rect.localScale = new Vector3(card.Scale, card.Scale, 1f);

                card.Frame.color = isSelected ? Accent : isHover ? FrameHover : FrameIdle;
                Color shade = card.Shade.color;
                shade.a = Mathf.Lerp(shade.a, isSelected ? 0f : isHover ? 0.12f : 0.42f, t);
                card.Shade.color = shade;
                card.Label.color = isSelected ? Accent : isHover ? TextMain : TextDim;
                // The badge marks the stored choice, which can differ from the highlighted card
                // until a confirm.
                card.ActiveTag.SetActive(card.Entry.Id == activeId);

                // Moving the selected card last among its siblings draws it above neighbours it
                // overlaps while enlarged.
                if (isSelected) card.Rect.SetAsLastSibling();
            }
        }

        // ---------------- toast ----------------

        void ShowToast(string msg)
        {
            // Refreshes the font first, since a toast can appear long after the canvas was built.
            ApplyFont();
            toastText.text = msg;
            toastObj.SetActive(true);
            // Each new toast replaces the previous text and restarts the 3.5 s timer.
            toastUntil = Time.unscaledTime + 3.5f;
        }

        void TickToast()
        {
            if (toastObj == null || !toastObj.activeSelf) return;
            float left = toastUntil - Time.unscaledTime;
            // Alpha stays at 1 until the last 0.5 s, then falls linearly; 0.25 s left gives 0.5.
            toastGroup.alpha = Mathf.Clamp01(left / 0.5f);
            if (left <= 0f) toastObj.SetActive(false);
        }

        // ---------------- helpers ----------------

        // Main menu, lobby menu, lobby and shop.
        static bool InSelectableContext()
        {
            RunManager rm = RunManager.instance;
            // With no run manager or no current level the hotkey is ignored.
            if (rm == null || rm.levelCurrent == null) return false;
            Level lvl = rm.levelCurrent;
            // The splash screen is ruled out before the menu checks.
            if (lvl == rm.levelSplashScreen) return false;
            if (lvl == rm.levelMainMenu || lvl == rm.levelLobbyMenu || lvl == rm.levelLobby) return true;
            // levelShop is a collection of levels, and any of them counts as the shop.
            return rm.levelShop != null && rm.levelShop.Contains(lvl);
        }

        int IndexOf(string id)
        {
            // A null id is compared as an empty string, and the first match wins.
            for (int i = 0; i < cards.Count; i++)
                if (cards[i].Entry.Id == (id ?? "")) return i;
            return -1;
        }

        static void ClearEventSystemSelection()
        {
            EventSystem es = EventSystem.current;
            // Deselects any UI element so submit and navigation events have no selected object to
            // act on.
            if (es != null && es.currentSelectedGameObject != null)
                es.SetSelectedGameObject(null);
        }

        // 0 = confirm, 1 = hover, 2 = back, 3 = denied
        static void Sound(int kind)
        {
            // Sound errors are swallowed so the selector keeps working without menu audio. Values
            // other than 1, 2 and 3 play the confirm click.
            try
            {
                MenuManager mm = MenuManager.instance;
                if (mm == null) return;
                switch (kind)
                {
                    case 1:
                        mm.MenuEffectHover(1f, 1f);
                        break;
                    case 2:
                        mm.MenuEffectClick(MenuManager.MenuClickEffectType.Deny, null, 1f, 1f, true, false);
                        break;
                    case 3:
                        mm.MenuEffectClick(MenuManager.MenuClickEffectType.Dud, null, 1f, 1f, true, false);
                        break;
                    default:
                        mm.MenuEffectClick(MenuManager.MenuClickEffectType.Confirm, null, 1f, 1f, true, false);
                        break;
                }
            }
            catch { }
        }

        // ---------------- construction ----------------

        void BuildCanvas()
        {
            // Built once; later calls return at once.
            if (canvas != null) return;

            GameObject root = new GameObject("MapSelectorCanvas");
            root.transform.SetParent(transform, false);
            canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // The high sorting order draws this overlay canvas above overlay canvases with lower
            // orders.
            canvas.sortingOrder = 32000;
            scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            float uiScale = Mathf.Clamp(Plugin.UiScale.Value, 0.6f, 1.6f);
            // A smaller reference resolution enlarges the UI. At scale 1.25 the reference is 1536
            // x 864, and 864 units then fill the screen height.
            scaler.referenceResolution = new Vector2(1920f / uiScale, 1080f / uiScale);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // Matching height fully keeps the canvas 1080 / uiScale units tall, while its width
            // follows the screen's aspect ratio.
            scaler.matchWidthOrHeight = 1f;
            root.AddComponent<GraphicRaycaster>();
            rootRect = root.transform as RectTransform;

            // The font is looked up before any text is created, so NewText can apply it directly.
            ApplyFontLookup();

            Image bg = NewImage("Overlay", rootRect, BgColor);
            // This is the only raycast target in the window, so pointer raycasts stop at the
            // overlay. Cards and buttons are hit-tested by hand in HandleMouse.
            bg.raycastTarget = true;
            Stretch(bg.rectTransform, 0f);
            overlay = bg.gameObject;
            RectTransform panel = bg.rectTransform;

            // Header
            titleText = NewText("Title", panel, 72f, TextMain, TextAlignmentOptions.Top);
            TopBand(titleText.rectTransform, 46f, 84f);
            titleText.fontStyle = FontStyles.Bold;
            titleText.characterSpacing = 6f;

            Image accent = NewImage("Accent", panel, Accent);
            accent.rectTransform.anchorMin = accent.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            accent.rectTransform.pivot = new Vector2(0.5f, 1f);
            accent.rectTransform.sizeDelta = new Vector2(220f, 4f);
            // Accent underline 132 units below the top, between the title band (46..130) and the
            // subtitle (from 142).
            accent.rectTransform.anchoredPosition = new Vector2(0f, -132f);

            subtitleText = NewText("Subtitle", panel, 26f, TextMain, TextAlignmentOptions.Top);
            TopBand(subtitleText.rectTransform, 142f, 32f);
            noteText = NewText("Note", panel, 20f, TextDim, TextAlignmentOptions.Top);
            TopBand(noteText.rectTransform, 172f, 26f);
            titleText.overflowMode = TextOverflowModes.Overflow;
            subtitleText.overflowMode = TextOverflowModes.Overflow;
            noteText.overflowMode = TextOverflowModes.Overflow;

            // Grid
            gridArea = NewRect("GridArea", panel);
            gridArea.anchorMin = Vector2.zero;
            gridArea.anchorMax = Vector2.one;
            // These offsets match the band Layout computes: SidePad on each side, FooterH below
            // and HeaderH above.
            gridArea.offsetMin = new Vector2(SidePad, FooterH);
            gridArea.offsetMax = new Vector2(-SidePad, -HeaderH);
            gridArea.gameObject.AddComponent<RectMask2D>();

            gridContent = NewRect("Content", gridArea);
            gridContent.anchorMin = new Vector2(0f, 1f);
            gridContent.anchorMax = new Vector2(1f, 1f);
            gridContent.pivot = new Vector2(0.5f, 1f);
            // Content has zero height. Cards are placed downward from its top edge past its
            // bounds, and the grid's mask clips them.
            gridContent.sizeDelta = new Vector2(0f, 0f);

            // Footer
            Image footerBar = NewImage("FooterBar", panel, new Color(0f, 0f, 0f, 0.45f));
            RectTransform footer = footerBar.rectTransform;
            footer.anchorMin = new Vector2(0f, 0f);
            footer.anchorMax = new Vector2(1f, 0f);
            footer.pivot = new Vector2(0.5f, 0f);
            // The footer bar is 150 high, 40 less than FooterH, which leaves a gap between it and
            // the grid.
            footer.sizeDelta = new Vector2(0f, 150f);
            footer.anchoredPosition = Vector2.zero;

            Image footerLine = NewImage("FooterLine", footer, new Color(1f, 1f, 1f, 0.08f));
            footerLine.rectTransform.anchorMin = new Vector2(0f, 1f);
            footerLine.rectTransform.anchorMax = new Vector2(1f, 1f);
            footerLine.rectTransform.pivot = new Vector2(0.5f, 1f);
            footerLine.rectTransform.sizeDelta = new Vector2(0f, 2f);

            footerCaption = NewText("Caption", footer, 20f, TextDim, TextAlignmentOptions.TopLeft);
            // The right inset of 584 plus SidePad keeps the texts 40 units clear of both buttons,
            // whose left edge is 634 from the right.
            LeftBand(footerCaption.rectTransform, 22f, 28f, 584f);
            footerCaption.characterSpacing = 4f;

            footerName = NewText("Name", footer, 46f, Accent, TextAlignmentOptions.TopLeft);
            LeftBand(footerName.rectTransform, 50f, 60f, 584f);
            footerName.fontStyle = FontStyles.Bold;
            // Long names shrink from 46 down to 26 before the ellipsis applies.
            footerName.enableAutoSizing = true;
            footerName.fontSizeMin = 26f;
            footerName.fontSizeMax = 46f;

            confirmButton = NewButton("Confirm", footer, new Vector2(-SidePad, -30f), new Vector2(300f, 76f));
            // Back sits 24 units left of Confirm: 90 pad + 300 width + 24 = 414.
            backButton = NewButton("Back", footer, new Vector2(-414f, -30f), new Vector2(220f, 76f));

            hintText = NewText("Hint", footer, 19f, TextDim, TextAlignmentOptions.Bottom);
            hintText.rectTransform.anchorMin = new Vector2(0f, 0f);
            hintText.rectTransform.anchorMax = new Vector2(1f, 0f);
            hintText.rectTransform.pivot = new Vector2(0.5f, 0f);
            hintText.rectTransform.sizeDelta = new Vector2(-2f * SidePad, 28f);
            hintText.rectTransform.anchoredPosition = new Vector2(0f, 12f);
            hintText.richText = true;

            overlay.SetActive(false);
            gameCursor = new GameCursor(rootRect, canvas);

            // Toast (lives outside the overlay so it shows while the selector is closed)
            Image toastBg = NewImage("Toast", rootRect, new Color(0.05f, 0.05f, 0.06f, 0.92f));
            toastBg.raycastTarget = false;
            RectTransform toastRect = toastBg.rectTransform;
            toastRect.anchorMin = toastRect.anchorMax = new Vector2(0.5f, 0f);
            toastRect.pivot = new Vector2(0.5f, 0f);
            toastRect.anchoredPosition = new Vector2(0f, 210f);
            toastRect.sizeDelta = new Vector2(900f, 56f);

            Image toastLine = NewImage("Line", toastRect, Accent);
            toastLine.rectTransform.anchorMin = new Vector2(0f, 0f);
            toastLine.rectTransform.anchorMax = new Vector2(0f, 1f);
            toastLine.rectTransform.pivot = new Vector2(0f, 0.5f);
            toastLine.rectTransform.sizeDelta = new Vector2(6f, 0f);

            toastText = NewText("Text", toastRect, 22f, TextMain, TextAlignmentOptions.Center);
            Stretch(toastText.rectTransform, 8f);
            // The CanvasGroup fades the whole toast through its alpha and lets pointer events pass
            // through.
            toastGroup = toastBg.gameObject.AddComponent<CanvasGroup>();
            toastGroup.blocksRaycasts = false;
            toastGroup.interactable = false;
            toastObj = toastBg.gameObject;
            toastObj.SetActive(false);
        }

        /// <summary>
        /// Buttons anchor to the parent's top-right corner, and topRightOffset places the button's
        /// own top-right corner relative to it.
        /// </summary>
        UiButton NewButton(string name, RectTransform parent, Vector2 topRightOffset, Vector2 size)
        {
            UiButton button = new UiButton();
            Image bg = NewImage(name + "Button", parent, ButtonIdle);
            button.Bg = bg;
            button.Rect = bg.rectTransform;
            button.Rect.anchorMin = button.Rect.anchorMax = new Vector2(1f, 1f);
            button.Rect.pivot = new Vector2(1f, 1f);
            button.Rect.anchoredPosition = topRightOffset;
            button.Rect.sizeDelta = size;
            button.Label = NewText("Label", button.Rect, 30f, TextMain, TextAlignmentOptions.Center);
            Stretch(button.Label.rectTransform, 4f);
            button.Label.fontStyle = FontStyles.Bold;
            button.Label.characterSpacing = 3f;
            return button;
        }

        // Picks the font used most by the game's own scene texts; falls back to TMP's default.
        void ApplyFontLookup()
        {
            try
            {
                // Counts how many scene texts use each font.
                Dictionary<TMP_FontAsset, int> counts = new Dictionary<TMP_FontAsset, int>();
                foreach (TextMeshProUGUI t in Resources.FindObjectsOfTypeAll<TextMeshProUGUI>())
                {
                    if (t == null || t.font == null) continue;
                    // Skips texts outside a valid scene, such as prefab or asset copies returned
                    // by FindObjectsOfTypeAll. The selector's own texts are skipped too, so its
                    // choice doesn't count itself.
                    if (!t.gameObject.scene.IsValid() || t.transform.IsChildOf(transform)) continue;
                    int n;
                    // TryGetValue leaves n at 0 for a font seen for the first time.
                    counts.TryGetValue(t.font, out n);
                    counts[t.font] = n + 1;
                }

                TMP_FontAsset best = null;
                int bestCount = 0;
                foreach (KeyValuePair<TMP_FontAsset, int> pair in counts)
                {
                    // The strict comparison keeps the first of equally common fonts in dictionary
                    // order.
                    if (pair.Value > bestCount)
                    {
                        best = pair.Key;
                        bestCount = pair.Value;
                    }
                }
                // If nothing is found the previously chosen font stays; the TMP default is used
                // only when no font was ever found.
                if (best != null) font = best;
            }
            catch { }

            if (font == null) font = TMP_Settings.defaultFontAsset;
        }

        void ApplyFont()
        {
            TMP_FontAsset previous = font;
            ApplyFontLookup();

            // Existing texts, inactive ones included, are switched only when the lookup returns a
            // different font.
            if (font == null || font == previous) return;
            TextMeshProUGUI[] all = GetComponentsInChildren<TextMeshProUGUI>(true);
            foreach (TextMeshProUGUI t in all) t.font = font;
        }

        static RectTransform NewRect(string name, Transform parent)
        {
            // The object is created with a RectTransform and parented without keeping world
            // position, so local layout values apply as set.
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go.transform as RectTransform;
        }

        static Image NewImage(string name, Transform parent, Color color)
        {
            RectTransform rt = NewRect(name, parent);
            Image img = rt.gameObject.AddComponent<Image>();
            img.color = color;
            // Images ignore raycasts by default, and callers opt in where needed.
            img.raycastTarget = false;
            return img;
        }

        TextMeshProUGUI NewText(string name, Transform parent, float size, Color color, TextAlignmentOptions align)
        {
            RectTransform rt = NewRect(name, parent);
            TextMeshProUGUI t = rt.gameObject.AddComponent<TextMeshProUGUI>();
            // The game's font once found; ApplyFont may replace it.
            if (font != null) t.font = font;
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            t.raycastTarget = false;
            t.richText = true;
            // No wrapping plus ellipsis overflow cuts long strings on one line, unless a caller
            // changes the mode.
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Ellipsis;
            t.text = name == "?" ? "?" : "";
            return t;
        }

        static void Stretch(RectTransform r, float inset)
        {
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            // An inset of 0 fills the parent exactly; a positive inset shrinks all four sides by
            // the same amount.
            r.offsetMin = new Vector2(inset, inset);
            r.offsetMax = new Vector2(-inset, -inset);
        }

        // Full-width band below the top edge, inside the side padding.
        static void TopBand(RectTransform r, float top, float height)
        {
            r.anchorMin = new Vector2(0f, 1f);
            r.anchorMax = new Vector2(1f, 1f);
            r.pivot = new Vector2(0.5f, 1f);
            // top is measured down from the parent's top edge, and the negative width in sizeDelta
            // removes SidePad on both sides.
            r.anchoredPosition = new Vector2(0f, -top);
            r.sizeDelta = new Vector2(-2f * SidePad, height);
        }

        // Left-aligned band; the right inset leaves room for the footer buttons.
        static void LeftBand(RectTransform r, float top, float height, float rightInset)
        {
            r.anchorMin = new Vector2(0f, 1f);
            r.anchorMax = new Vector2(1f, 1f);
            r.pivot = new Vector2(0f, 1f);
            // The offsets pin the left edge at SidePad and the right edge at SidePad + rightInset
            // from the right. Vertically the band spans from top to top + height below the
            // parent's top edge.
            r.offsetMin = new Vector2(SidePad, -top - height);
            r.offsetMax = new Vector2(-(SidePad + rightInset), -top);
        }
    }
}
