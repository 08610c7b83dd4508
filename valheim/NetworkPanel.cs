/*
 * Builds and runs a code-made uGUI side panel under the inventory's player panel. It appears only
 * while an eligible container is open, the classic-panel option is off and no build has failed.
 * Each frame, Update picks the visible container and builds the panel once per InventoryGui
 * instance. It resets per-chest state on a switch, then places and sizes the panel. It refreshes
 * on a one-second timer or whenever GlobalItemTags.Revision changes. Refresh reads role and lock,
 * gathers tags from in-range storage chests and from this chest's items, then fills either the
 * storage section or the three input tabs. Edits call ChestConfig or GlobalItemTags setters and
 * then RefreshSoon, so the next frame redraws. Chip grids and the tag list are rebuilt only when a
 * joined key string changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace StorageNetwork
{
    /// <summary>
    /// An in-game panel anchored to the right edge of the inventory.
    ///
    /// Everything here is a plain Unity uGUI object built in code; there is no asset bundle to
    /// ship or load.
    /// </summary>
    internal class NetworkPanel : MonoBehaviour
    {
        /// <summary>
        /// When true, the next UpdatePlacement recomputes the horizontal offset. It starts true,
        /// and ResetFor sets it again on every chest switch, so the scan of neighbouring rects runs
        /// once per chest rather than every frame.
        /// </summary>
        private bool _offsetDirty = true;

        /// <summary>
        /// Set while a text field is focused. The inventory hotkeys listen for this, so typing in
        /// the panel can't also open the map or the crafting menu.
        /// </summary>
        internal static bool IsTyping { get; private set; }

        /// <summary>
        /// The InventoryGui instance that _root was built under. EnsureBuilt compares it with
        /// InventoryGui.instance and rebuilds the whole panel when they differ.
        /// </summary>
        private InventoryGui _builtFor;
        private RectTransform _root;
        /// <summary>
        /// Panel width computed once in Build. It is reused for the panel size and as the fallback
        /// width in FitChipCells.
        /// </summary>
        private float _width;

        /// <summary>
        /// Container the panel currently shows, or null while hidden. When the visible container
        /// differs from it, Update calls ResetFor.
        /// </summary>
        private Container _current;
        /// <summary>
        /// Unscaled time at which Update next calls Refresh. Refresh pushes it one second ahead,
        /// and RefreshSoon sets it to zero so the refresh happens on the very next frame.
        /// </summary>
        private float _nextRefresh;
        /// <summary>
        /// GlobalItemTags.Revision as seen by the last Refresh. A mismatch forces a refresh, so
        /// global tag edits show without waiting for the timer.
        /// </summary>
        private int _seenRevision = -1;

        // ---- view -----------------------------------------------------------

        private enum Tab { Overview, ItemTags, Range }

        /// <summary>
        /// Not reset by ResetFor, so the chosen tab carries over between chests. Build reapplies it
        /// through SetTab after a rebuild.
        /// </summary>
        private Tab _tab = Tab.Overview;

        /// <summary>
        /// Refresh compares index i with (int)role, so the order None, Input, Storage must follow
        /// ChestRole's numeric order.
        /// </summary>
        private Button[] _roleButtons;
        private Button _lockButton;
        private Image _lockIcon;

        private GameObject _noneSection;
        private GameObject _storageSection;
        private GameObject _inputSection;

        /// <summary>
        /// Every text field the panel creates. Update scans it to set IsTyping, and Unfocus
        /// deactivates any focused entry. A field left out of this list would not block hotkeys
        /// while typing.
        /// </summary>
        private readonly List<TMP_InputField> _inputs = new List<TMP_InputField>();

        // Input section
        private TMP_Text _info;
        /// <summary>
        /// Both arrays are indexed by (int)Tab in SetTab, so their order must match the Tab enum:
        /// Overview, ItemTags, Range.
        /// </summary>
        private Button[] _tabButtons;
        private GameObject[] _tabPages;

        // Overview tab
        private TMP_InputField _ovSearch;
        private Button _ovSort;
        /// <summary>
        /// False sorts the overview by display name. True sorts by count, highest first, with ties
        /// broken by name.
        /// </summary>
        private bool _ovByCount;
        private RectTransform _ovContent;
        private TMP_Text _ovEmpty;
        private TMP_Text _ovHover;
        private TMP_Text _ovFooter;
        private Button _ovStop;
        /// <summary>
        /// Pool of slot widgets. RefreshOverviewSlots only ever adds to it and hides the surplus
        /// slots; it never destroys them.
        /// </summary>
        private readonly List<UiKit.Slot> _slots = new List<UiKit.Slot>();
        /// <summary>
        /// Case-insensitive lookup from prefab to overview entry, used for hover text. It is
        /// rebuilt from _overview on each RefreshOverviewSlots; a duplicate prefab keeps the last
        /// entry.
        /// </summary>
        private readonly Dictionary<string, SortService.OverviewEntry> _ovByPrefab = new Dictionary<string, SortService.OverviewEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Latest snapshot from SortService.BuildOverview. It is replaced on each Refresh of an
        /// input chest and also used to resolve which chests to flash.
        /// </summary>
        private List<SortService.OverviewEntry> _overview = new List<SortService.OverviewEntry>();

        // Item tags tab
        private TMP_Text _tagStatus;
        private TMP_InputField _tagSearch;
        private RectTransform _tagList;
        /// <summary>
        /// Signature of the tag list currently on screen. RebuildTagList skips work when the new
        /// signature is equal, and ResetFor nulls it to force a rebuild.
        /// </summary>
        private string _tagListKey;
        private GameObject _editor;
        private TMP_Text _editorTitle;
        private TMP_Text _editorPreview;
        private TMP_InputField _editorTags;
        private RectTransform _editorChips;
        /// <summary>
        /// Same role as _tagListKey, for the editor's chip grid.
        /// </summary>
        private string _editorChipsKey;
        /// <summary>
        /// Prefab open in the item tag editor. While it is null, Save and Reset return early and
        /// UpdateEditorState does nothing.
        /// </summary>
        private string _selectedPrefab;

        /// <summary>
        /// Sorted, case-insensitive union of all globally used item tags and the tags of storage
        /// chests in range. Refresh computes it, and the storage and editor chip grids draw from
        /// it.
        /// </summary>
        private List<string> _nearbyTags = new List<string>();
        /// <summary>
        /// Sorted union of the default tags of the distinct items inside the current chest.
        /// </summary>
        private List<string> _contentTags = new List<string>();
        /// <summary>
        /// One pair per distinct prefab in the current chest: the key is the prefab and the value
        /// is the display name, sorted by display name.
        /// </summary>
        private List<KeyValuePair<string, string>> _chestItems = new List<KeyValuePair<string, string>>();

        // Range tab
        private TMP_Text _rangeCurrent;
        private TMP_Text _rangeValue;
        private TMP_Text _rangeChange;
        private TMP_Text _confirmText;
        private Slider _rangeSlider;
        private Button _rangeSave;
        private Button _rangeDefault;
        private GameObject _rangeButtons;
        private GameObject _rangeConfirm;
        /// <summary>
        /// Range being edited before it is saved. SetPendingRange rounds and clamps it, while
        /// TryApplyRange and CommitRange assign it directly.
        /// </summary>
        private float _pendingRange;
        /// <summary>
        /// Storage targets lying between the pending range and the current range when the pending
        /// range is lower. The confirmation text lists them, and the flash button uses them.
        /// </summary>
        private List<SortService.Target> _dropped = new List<SortService.Target>();
        private int _gained;
        /// <summary>
        /// Remembers whether the confirmation came from "Use default", so that "Lower range"
        /// commits with the default flag.
        /// </summary>
        private bool _confirmIsDefault;

        // Storage section
        private TMP_Text _storageInfo;
        private TMP_InputField _storageTags;
        private RectTransform _storageChips;
        private string _storageChipsKey;

        // ---- lifecycle ------------------------------------------------------

        private void Update()
        {
            // The classic-panel option or an earlier build failure makes container null, which
            // keeps the panel hidden.
            Container container = Plugin.ClassicPanel.Value || Failed ? null : VisibleContainer();
            if (container == null)
            {
                Hide();
                return;
            }

            if (!EnsureBuilt()) return;

            if (container != _current) ResetFor(container);

            // Activated only after ResetFor has filled the panel for the new chest.
            if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);
            UpdatePlacement();

            if (_seenRevision != GlobalItemTags.Revision || Time.unscaledTime >= _nextRefresh) Refresh();
            // Runs every frame because the flashing count can change independently of Refresh.
            UpdateFooter();

            // Recomputed every frame, so IsTyping drops as soon as focus leaves a field. Escape
            // while typing only clears focus here.
            IsTyping = _inputs.Any(i => i != null && i.isFocused);
            if (IsTyping && Input.GetKeyDown(KeyCode.Escape)) Unfocus();
        }

        private void Hide()
        {
            // Clearing _current means reopening the same chest still goes through ResetFor.
            IsTyping = false;
            _current = null;
            if (_root != null && _root.gameObject.activeSelf)
            {
                Unfocus();
                _root.gameObject.SetActive(false);
            }
        }

        private void Unfocus()
        {
            foreach (var input in _inputs)
                if (input != null && input.isFocused) input.DeactivateInputField();

            // Clearing the EventSystem selection as well keeps a button or field from holding
            // keyboard focus after the panel closes.
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
            IsTyping = false;
        }

        /// <summary>
        /// Returns null unless the window setting is on, a local player exists, the inventory is
        /// visible, Patches.CurrentContainer returns a container and ChestConfig.IsEligible accepts
        /// it.
        /// </summary>
        private static Container VisibleContainer()
        {
            if (!Plugin.ShowWindow.Value || Player.m_localPlayer == null) return null;
            if (InventoryGui.instance == null || !InventoryGui.IsVisible()) return null;

            Container container = Patches.CurrentContainer(InventoryGui.instance);
            if (container == null || !ChestConfig.IsEligible(container)) return null;

            return container;
        }

        // ---- build ----------------------------------------------------------

        /// <summary>Set once if building ever throws, so the plugin can fall back to the classic panel.</summary>
        internal static bool Failed { get; private set; }

        private bool EnsureBuilt()
        {
            // Rebuilds whenever InventoryGui.instance is not the instance the panel was built for.
            // The cleared lists held widgets of the destroyed root, so they must be emptied before
            // Build repopulates them.
            if (_root != null && _builtFor == InventoryGui.instance) return true;

            if (_root != null) Destroy(_root.gameObject);
            _root = null;
            _inputs.Clear();
            _slots.Clear();
            _current = null;

            try
            {
                Build(InventoryGui.instance);
                _builtFor = InventoryGui.instance;
                return true;
            }
            catch (Exception ex)
            {
                // A failed build is logged once, Failed is set, and any half-built root is
                // destroyed. Failed is never cleared here.
                Plugin.Log.LogError("Could not build the in-game Storage Network panel; using the classic panel instead.\n" + ex);
                Failed = true;
                if (_root != null) Destroy(_root.gameObject);
                _root = null;
                return false;
            }
        }

        private void UpdatePlacement()
        {
            InventoryGui gui = InventoryGui.instance;

            // The horizontal offset is recomputed whenever the panel switches to another chest.
            if (_offsetDirty)
            {
                _offsetDirty = false;
                _root.anchoredPosition = new Vector2(ComputeOffsetX(gui), 0f);
            }

            // Keep the panel level with the inventory plus the chest grid.
            float height = 620f;
            if (gui.m_container != null && gui.m_container.gameObject.activeInHierarchy)
            {
                Vector3[] ip = new Vector3[4];
                Vector3[] cp = new Vector3[4];
                gui.m_player.GetWorldCorners(ip);   // 0 bl, 1 tl, 2 tr, 3 br
                gui.m_container.GetWorldCorners(cp);
                float top = gui.m_player.InverseTransformPoint(ip[1]).y;
                float bottom = gui.m_player.InverseTransformPoint(cp[0]).y;
                if (top - bottom > 100f) height = top - bottom;
            }
            height = Mathf.Max(height, 560f);

            Vector2 size = new Vector2(_width, height);
            // sizeDelta is assigned only when the value changes.
            if (_root.sizeDelta != size) _root.sizeDelta = size;
        }

        /// <summary>
        /// How far this panel has to be pushed right so it never covers the vanilla chest grid or
        /// the equipment column, measured in the inventory player panel's own (local) space.
        /// </summary>
        private float ComputeOffsetX(InventoryGui gui)
        {
            // The panel is anchored at the player panel's right edge, so anchoredPosition.x is
            // measured from playerRight. That is why the result subtracts it.
            float playerRight = gui.m_player.rect.xMax;
            float right = playerRight;

            Vector3[] corners = new Vector3[4];
            void Scan(RectTransform parent)
            {
                if (parent == null || !parent.gameObject.activeInHierarchy) return;
                // Only active descendants are scanned. The panel's own rects are skipped, so it
                // never pushes itself further right.
                foreach (RectTransform rt in parent.GetComponentsInChildren<RectTransform>(false))
                {
                    if (rt == _root || rt.IsChildOf(_root)) continue;
                    rt.GetWorldCorners(corners); // 0 bl, 1 tl, 2 tr, 3 br
                    float r = gui.m_player.InverseTransformPoint(corners[2]).x;
                    // Keeps the furthest right edge that stays within 220 units past playerRight.
                    // For example, with playerRight 400, an equipment edge at 520 and a stray rect
                    // at 700, right becomes 520 and the method returns 130. With nothing past 400,
                    // it returns 10.
                    if (r > right && r < playerRight + 220f) right = r; // ignore anything far away
                }
            }

            Scan(gui.m_player);
            Scan(gui.m_container);

            return (right - playerRight) + 10f;
        }

        private void ResetFor(Container c)
        {
            // Marks the offset for recomputation. The rest of the method drops the previous
            // chest's selection, searches, cached keys and pending confirmation, then loads this
            // chest's tags and range and refreshes immediately.
            _offsetDirty = true;
            _current = c;
            Unfocus();
            _selectedPrefab = null;
            _editor.SetActive(false);
            _storageTags.text = string.Join(", ", ChestConfig.GetTags(c).ToArray());
            _ovSearch.text = "";
            _tagSearch.text = "";
            // Nulling all three keys forces the list and chip grids to rebuild for the new chest,
            // even if the key strings match.
            _tagListKey = null;
            _storageChipsKey = null;
            _editorChipsKey = null;
            _pendingRange = ChestConfig.GetRange(c);
            _rangeConfirm.SetActive(false);
            _nextRefresh = 0f;
            Refresh();
        }

        /// <summary>
        /// Used both for the width calculation and for the overview grid's column count, so the two
        /// stay in step.
        /// </summary>
        private const int Columns = 6;
        private const float Gap = 4f;

        private void Build(InventoryGui gui)
        {
            UiKit.Init(gui);
            // The 40 matches the layout's 20 + 20 horizontal padding. With a 64-wide slot the
            // width is 384 + 20 + 12 + 40 = 456.
            _width = Columns * UiKit.SlotSize.x + (Columns - 1) * Gap + 12f + 40f;

            GameObject go = UiKit.NewUi("StorageNetworkPanel", gui.m_player);
            go.AddComponent<NetworkPanelMarker>();
            _root = (RectTransform)go.transform;
            // A top-right anchor with a top-left pivot places the panel's left edge at the player
            // panel's right edge. The 14 offset lasts only until the first UpdatePlacement
            // replaces it.
            _root.anchorMin = _root.anchorMax = new Vector2(1f, 1f);
            _root.pivot = new Vector2(0f, 1f);
            _root.anchoredPosition = new Vector2(14f, 0f);
            _root.sizeDelta = new Vector2(_width, 620f);
            // raycastTarget makes the background catch pointer events, so clicks on empty panel
            // space don't reach UI behind it.
            UiKit.Panel(go, new Color(0.29f, 0.2f, 0.14f, 0.97f)).raycastTarget = true;

            var layout = go.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(20, 20, 16, 20);
            layout.spacing = 8f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            Transform header = UiKit.Row(_root, height: 34f, gap: 6f).transform;
            UiKit.Layout(UiKit.NewUi("Spacer", header), -1f, 34f, -1f, -1f, -1f);
            UiKit.Layout(UiKit.Label(header, "STORAGE NETWORK", 26f, UiKit.Orange, true, TextAlignmentOptions.Center), -1f, -1f, 1f, -1f, -1f);
            _lockButton = UiKit.IconButton(header, UiKit.LockSprite(false), 34f, ToggleLock, out _lockIcon);

            Transform roleRow = UiKit.Row(_root, height: 30f, gap: 4f).transform;
            _roleButtons = new[]
            {
                UiKit.MakeButton(roleRow, "None", () => SetRole(ChestRole.None), w: -1f, h: 30f, size: 16f),
                UiKit.MakeButton(roleRow, "Input", () => SetRole(ChestRole.Input), w: -1f, h: 30f, size: 16f),
                UiKit.MakeButton(roleRow, "Storage", () => SetRole(ChestRole.Storage), w: -1f, h: 30f, size: 16f),
            };

            UiKit.Divider(_root);
            BuildNoneSection();
            BuildStorageSection();
            BuildInputSection();

            // Built inactive; Update activates it after ResetFor has filled it for the current
            // chest.
            go.SetActive(false);
        }

        private void BuildNoneSection()
        {
            _noneSection = UiKit.Column(_root, gap: 8f, name: "None");
            UiKit.Layout(_noneSection, -1f, -1f, -1f, 1f, -1f);
            UiKit.Label(_noneSection.transform,
                "<color=#FFB04A>Input</color>: dump items here. They're sent to matching storage chests when you close it.\n\n" +
                "<color=#FFB04A>Storage</color>: receives items whose tags match this chest's tags.",
                17f, UiKit.TextColor, false, TextAlignmentOptions.Left);
        }

        private void BuildStorageSection()
        {
            _storageSection = UiKit.Column(_root, gap: 8f, name: "Storage");
            UiKit.Layout(_storageSection, -1f, -1f, -1f, 1f, -1f);
            Transform storage = _storageSection.transform;

            _storageInfo = UiKit.Label(storage, "", 15f, UiKit.Muted, false, TextAlignmentOptions.Left);
            UiKit.Label(storage, "Chest tags (comma separated)", 18f, UiKit.Orange, false, TextAlignmentOptions.Left);
            _storageTags = UiKit.MakeInput(storage, "e.g. PlainsFood, PlainsMobDrops", 34f);
            _inputs.Add(_storageTags);

            Transform row = UiKit.Row(storage, height: 34f, gap: 6f).transform;
            UiKit.MakeButton(row, "Apply", () =>
            {
                // After saving, the field is rewritten from the stored tags, so it shows the
                // stored result rather than the raw typed text.
                ChestConfig.SetTags(_current, TagDatabase.ParseList(_storageTags.text));
                _storageTags.text = string.Join(", ", ChestConfig.GetTags(_current).ToArray());
                Unfocus();
                RefreshSoon();
            }, w: -1f, h: 34f, size: 17f);
            UiKit.MakeButton(row, "Revert", () =>
            {
                // Revert discards unsaved typing by reloading the stored tags.
                _storageTags.text = string.Join(", ", ChestConfig.GetTags(_current).ToArray());
                Unfocus();
            }, w: -1f, h: 34f, size: 17f);

            UiKit.Label(storage,
                "Tip: '" + Plugin.OverflowTag.Value + "' makes this an overflow chest. " +
                "An item's prefab name (e.g. BlackMetalScrap) as a tag targets that exact item. Click a tag below to add it.",
                14f, UiKit.Muted, false, TextAlignmentOptions.Left);

            _storageChips = UiKit.MakeScroll(storage, 120f, out _, stepHeight: 64f);
            AddChipGrid(_storageChips);
        }

        private void BuildInputSection()
        {
            _inputSection = UiKit.Column(_root, gap: 8f, name: "Input");
            UiKit.Layout(_inputSection, -1f, -1f, -1f, 1f, -1f);
            Transform input = _inputSection.transform;

            Transform header = UiKit.Row(input, height: 30f, gap: 6f).transform;
            _info = UiKit.Label(header, "", 16f, UiKit.TextColor, false, TextAlignmentOptions.Left);
            _info.alignment = TextAlignmentOptions.MidlineLeft;
            UiKit.Layout(_info, -1f, -1f, 1f, -1f, -1f);
            // Runs the input chest's sort for real (preview: false), then forces a refresh so
            // counts update on the next frame.
            UiKit.StyleAction(UiKit.MakeButton(header, "Sort now", () =>
            {
                SortService.SortInput(_current, preview: false);
                RefreshSoon();
            }, w: 120f, h: 30f, size: 16f));

            Transform tabRow = UiKit.Row(input, height: 30f, gap: 4f).transform;
            _tabButtons = new[]
            {
                UiKit.MakeButton(tabRow, "Overview", () => SetTab(Tab.Overview), w: -1f, h: 30f, size: 16f),
                UiKit.MakeButton(tabRow, "Item tags", () => SetTab(Tab.ItemTags), w: -1f, h: 30f, size: 16f),
                UiKit.MakeButton(tabRow, "Range", () => SetTab(Tab.Range), w: -1f, h: 30f, size: 16f),
            };

            _tabPages = new[] { BuildOverviewPage(input), BuildItemTagsPage(input), BuildRangePage(input) };
            // Reapplies the remembered tab, so a rebuilt panel opens on the tab that was last
            // chosen.
            SetTab(_tab);
        }

        private GameObject BuildOverviewPage(Transform parent)
        {
            GameObject page = UiKit.Column(parent, gap: 6f, name: "Overview");
            UiKit.Layout(page, -1f, -1f, -1f, 1f, -1f);
            Transform body = page.transform;

            Transform searchRow = UiKit.Row(body, height: 34f, gap: 6f).transform;
            _ovSearch = UiKit.MakeInput(searchRow, "Search items", 34f);
            // Re-filters the existing snapshot on each keystroke without asking SortService for a
            // new overview.
            _ovSearch.onValueChanged.AddListener(_ => RefreshOverviewSlots());
            _inputs.Add(_ovSearch);
            _ovSort = UiKit.MakeButton(searchRow, "By name", () =>
            {
                // Flipping the flag also relabels the button and re-sorts at once.
                _ovByCount = !_ovByCount;
                UiKit.SetButtonText(_ovSort, _ovByCount ? "By count" : "By name");
                RefreshOverviewSlots();
            }, w: 110f, h: 34f, size: 15f);

            _ovContent = UiKit.MakeScroll(body, 140f, out _, stepHeight: UiKit.SlotSize.y + 4f);
            var grid = _ovContent.gameObject.AddComponent<GridLayoutGroup>();
            grid.cellSize = UiKit.SlotSize;
            grid.spacing = new Vector2(Gap, Gap);
            grid.padding = new RectOffset(2, 2, 2, 2);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            // A fixed column count equal to Columns keeps the grid matching the width computed in
            // Build.
            grid.constraintCount = Columns;

            _ovEmpty = UiKit.Label(body, "", 15f, UiKit.Muted, false, TextAlignmentOptions.Left);
            _ovHover = UiKit.Label(body, " ", 15f, UiKit.TextColor, false, TextAlignmentOptions.Left);
            UiKit.Layout(_ovHover, 20f, -1f, -1f, -1f, -1f);

            Transform footer = UiKit.Row(body, height: 34f, gap: 6f).transform;
            _ovFooter = UiKit.Label(footer, "", 14f, UiKit.Muted, false, TextAlignmentOptions.Left);
            _ovFooter.alignment = TextAlignmentOptions.MidlineLeft;
            UiKit.Layout(_ovFooter, -1f, -1f, 1f, -1f, -1f);
            _ovStop = UiKit.MakeButton(footer, "Stop", () =>
            {
                // Stops all flashing and clears the highlighted slots right away, instead of
                // waiting for the footer to notice.
                FlashManager.Clear();
                UpdateSlotSelection();
            }, w: 80f, h: 34f, size: 15f);

            return page;
        }

        private GameObject BuildItemTagsPage(Transform parent)
        {
            GameObject page = UiKit.Column(parent, gap: 6f, name: "ItemTags");
            UiKit.Layout(page, -1f, -1f, -1f, 1f, -1f);
            Transform body = page.transform;

            _tagStatus = UiKit.Label(body, "", 14f, UiKit.Warn, false, TextAlignmentOptions.Left);
            _tagSearch = UiKit.MakeInput(body, "Search all items (2+ letters)", 34f);
            // Rebuilds the tag list on every keystroke; RebuildTagList itself decides between the
            // chest's items and a search of all items.
            _tagSearch.onValueChanged.AddListener(_ => RebuildTagList());
            _inputs.Add(_tagSearch);

            _tagList = UiKit.MakeScroll(body, 110f, out _, stepHeight: 90f);
            var list = _tagList.gameObject.AddComponent<VerticalLayoutGroup>();
            list.spacing = 2f;
            list.childControlWidth = true;
            list.childControlHeight = true;
            list.childForceExpandWidth = true;
            list.childForceExpandHeight = false;

            _editor = UiKit.Column(body, gap: 6f, name: "Editor");
            Transform editor = _editor.transform;
            _editorTitle = UiKit.Label(editor, "", 20f, UiKit.Orange, true, TextAlignmentOptions.Left);
            _editorTags = UiKit.MakeInput(editor, "Tags, comma separated", 34f);
            _inputs.Add(_editorTags);

            Transform row = UiKit.Row(editor, height: 34f, gap: 6f).transform;
            UiKit.MakeButton(row, "Save", () =>
            {
                // Does nothing until GlobalItemTags reports Ready and an item is selected. Saving
                // then refreshes only the editor's title, preview and chips.
                if (!GlobalItemTags.Ready || _selectedPrefab == null) return;
                GlobalItemTags.Set(_selectedPrefab, TagDatabase.ParseList(_editorTags.text));
                Unfocus();
                UpdateEditorState();
            }, w: -1f, h: 34f, size: 17f);
            UiKit.MakeButton(row, "Reset to defaults", () =>
            {
                if (!GlobalItemTags.Ready || _selectedPrefab == null) return;
                // Passing null to Set, then reselecting, reloads the field from the tags
                // ResolveTags now returns for that item.
                GlobalItemTags.Set(_selectedPrefab, null);
                SelectItem(_selectedPrefab);
            }, w: -1f, h: 34f, size: 17f);

            UiKit.Label(editor, "Item tags apply to every input chest in this world and replace the item's default tags.",
                13f, UiKit.Muted, false, TextAlignmentOptions.Left);

            GameObject chips = UiKit.NewUi("Chips", editor);
            _editorChips = (RectTransform)chips.transform;
            AddChipGrid(_editorChips);

            _editorPreview = UiKit.Label(editor, "", 15f, UiKit.TextColor, false, TextAlignmentOptions.Left);
            _editor.SetActive(false);

            return page;
        }

        private GameObject BuildRangePage(Transform parent)
        {
            GameObject page = UiKit.Column(parent, gap: 8f, name: "Range");
            UiKit.Layout(page, -1f, -1f, -1f, 1f, -1f);
            Transform body = page.transform;

            _rangeCurrent = UiKit.Label(body, "", 19f, UiKit.Orange, false, TextAlignmentOptions.Left);

            Transform row = UiKit.Row(body, height: 34f, gap: 6f).transform;
            // The - and + buttons step by one meter; SetPendingRange rounds and clamps the result.
            UiKit.MakeButton(row, "-", () => SetPendingRange(_pendingRange - 1f), w: 38f, h: 34f, size: 20f);
            _rangeSlider = UiKit.MakeSlider(row, ChestConfig.MinRange, ChestConfig.MaxRange, v => SetPendingRange(v));
            // When no slider is created, a flexible spacer takes its place so the buttons and
            // value label keep their layout.
            if (_rangeSlider == null) UiKit.Layout(UiKit.NewUi("Spacer", row), -1f, -1f, 1f, -1f, -1f);
            UiKit.MakeButton(row, "+", () => SetPendingRange(_pendingRange + 1f), w: 38f, h: 34f, size: 20f);
            _rangeValue = UiKit.Label(row, "", 19f, UiKit.Orange, false, TextAlignmentOptions.MidlineRight);
            UiKit.Layout(_rangeValue, -1f, 64f, -1f, -1f, -1f);

            _rangeChange = UiKit.Label(body, " ", 15f, UiKit.Muted, false, TextAlignmentOptions.Left);

            _rangeButtons = UiKit.Row(body, height: 36f, gap: 6f);
            _rangeSave = UiKit.MakeButton(_rangeButtons.transform, "Save range", () => TryApplyRange(_pendingRange, false), w: -1f, h: 34f, size: 17f);
            // Both buttons go through TryApplyRange; "Use default" passes DefaultRange as the
            // target and sets the default flag.
            _rangeDefault = UiKit.MakeButton(_rangeButtons.transform, "Use default", () => TryApplyRange(ChestConfig.DefaultRange, true), w: -1f, h: 34f, size: 17f);

            _rangeConfirm = UiKit.Column(body, gap: 8f, name: "Confirm");
            _rangeConfirm.GetComponent<VerticalLayoutGroup>().padding = new RectOffset(12, 12, 10, 12);
            _rangeConfirm.AddComponent<Image>().color = new Color(0.08f, 0.05f, 0.03f, 0.85f);
            UiKit.Layout(UiKit.Label(_rangeConfirm.transform, "Lower the range?", 22f, UiKit.Orange, true, TextAlignmentOptions.Center), 28f, -1f, -1f, -1f, -1f);
            _confirmText = UiKit.Label(_rangeConfirm.transform, "", 15f, UiKit.TextColor, false, TextAlignmentOptions.Left);

            Transform confirmRow = UiKit.Row(_rangeConfirm.transform, height: 34f, gap: 6f).transform;
            // Commits the pending range shown in the confirmation, along with the remembered
            // default flag.
            UiKit.MakeButton(confirmRow, "Lower range", () => CommitRange(_pendingRange, _confirmIsDefault), w: -1f, h: 34f, size: 16f);
            UiKit.MakeButton(confirmRow, "Cancel", () =>
            {
                _rangeConfirm.SetActive(false);
                // Cancel hides the confirmation and resets the pending value to the stored range.
                SetPendingRange(ChestConfig.GetRange(_current));
            }, w: -1f, h: 34f, size: 16f);
            UiKit.MakeButton(_rangeConfirm.transform, "Make these chests flash", () =>
            {
                var ids = new List<ZDOID>();
                // Only dropped chests for which ChestConfig.TryGetId yields an id are flashed; no
                // prefab selection is passed.
                foreach (var t in _dropped)
                    if (ChestConfig.TryGetId(t.Container, out ZDOID id)) ids.Add(id);
                FlashManager.Set(null, ids);
            }, w: -1f, h: 32f, size: 15f);
            _rangeConfirm.SetActive(false);

            UiKit.Label(body, $"Storage chests within this distance of the input chest belong to its network ({ChestConfig.MinRange:0}–{ChestConfig.MaxRange:0} m).",
                14f, UiKit.Muted, false, TextAlignmentOptions.Left);

            return page;
        }

        private static void AddChipGrid(RectTransform content)
        {
            var grid = content.gameObject.AddComponent<GridLayoutGroup>();
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = 3;
            grid.spacing = new Vector2(4f, 4f);
            grid.padding = new RectOffset(2, 2, 2, 2);
            // 128 is only an initial cell width; FitChipCells resizes the cells to the real width
            // before each rebuild.
            grid.cellSize = new Vector2(128f, 28f);
        }

        private void FitChipCells(RectTransform content)
        {
            var grid = content.GetComponent<GridLayoutGroup>();
            float width = content.rect.width;
            // Before layout runs the rect can be near zero wide, so anything under 60 falls back
            // to the panel width minus 60.
            if (width < 60f) width = _width - 60f;
            // Subtracts 4 for the left and right padding and 8 for the two 4-unit gaps. For
            // example, width 400 gives floor(388 / 3) = 129.
            grid.cellSize = new Vector2(Mathf.Floor((width - 4f - 8f) / 3f), 28f);
        }

        private void ToggleLock()
        {
            if (_current == null) return;
            ChestConfig.SetLocked(_current, !ChestConfig.IsLocked(_current));
            RefreshSoon();
        }

        private void SetRole(ChestRole role)
        {
            // If ChestConfig.SetRole refuses the change, nothing refreshes. On success the pending
            // range is reloaded for the new role.
            if (_current == null || !ChestConfig.SetRole(_current, role)) return;
            _pendingRange = ChestConfig.GetRange(_current);
            RefreshSoon();
        }

        // ---- live refresh ---------------------------------------------------

        private void SetTab(Tab tab)
        {
            // Shows only the page whose index equals (int)tab and styles its button to match.
            _tab = tab;
            for (int i = 0; i < _tabPages.Length; i++) _tabPages[i].SetActive(i == (int)tab);
            for (int i = 0; i < _tabButtons.Length; i++) UiKit.SetActiveStyle(_tabButtons[i], i == (int)tab);
            Unfocus();

            // Entering the Range tab drops any open confirmation and any unsaved pending value
            // from an earlier visit.
            if (_current != null && tab == Tab.Range)
            {
                _rangeConfirm.SetActive(false);
                SetPendingRange(ChestConfig.GetRange(_current));
            }
        }

        /// <summary>
        /// Defers the refresh to the next Update instead of running Refresh inside a button
        /// callback.
        /// </summary>
        private void RefreshSoon() => _nextRefresh = 0f;

        private void Refresh()
        {
            // The timer and revision are recorded before the null check, so even an early return
            // waits a full second.
            _nextRefresh = Time.unscaledTime + 1f;
            _seenRevision = GlobalItemTags.Revision;
            if (_current == null) return;

            // MigrateLegacy runs before any role or tag is read for this chest.
            GlobalItemTags.MigrateLegacy(_current);

            ChestRole role = ChestConfig.GetRole(_current);
            bool locked = ChestConfig.IsLocked(_current);

            for (int i = 0; i < _roleButtons.Length; i++)
            {
                UiKit.SetActiveStyle(_roleButtons[i], i == (int)role);
                // A locked chest's role can still be changed back to what it already is, but not to a new one.
                _roleButtons[i].interactable = !locked || i == (int)role;
            }

            _lockIcon.sprite = UiKit.LockSprite(locked);
            _lockIcon.color = locked ? UiKit.Orange : new Color(UiKit.Muted.r, UiKit.Muted.g, UiKit.Muted.b, 0.75f);

            _noneSection.SetActive(role == ChestRole.None);
            _storageSection.SetActive(role == ChestRole.Storage);
            _inputSection.SetActive(role == ChestRole.Input);

            // An input chest scans its own range. Storage and unassigned chests scan the default
            // range when counting neighbours and gathering tags.
            float range = role == ChestRole.Input ? ChestConfig.GetRange(_current) : ChestConfig.DefaultRange;
            var tags = TagDatabase.NewSet();
            tags.UnionWith(GlobalItemTags.AllUsedTags());

            int storage = 0;
            foreach (Container c in ContainerTracker.InRange(_current.transform.position, range))
            {
                // Counts only other chests whose role is Storage; their tags join the suggestion
                // set.
                if (c == _current || ChestConfig.GetRole(c) != ChestRole.Storage) continue;
                storage++;
                tags.UnionWith(ChestConfig.GetTags(c));
            }
            _nearbyTags = tags.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();

            var prefabs = TagDatabase.NewSet();
            var dflt = TagDatabase.NewSet();
            _chestItems = new List<KeyValuePair<string, string>>();
            var inv = _current.GetInventory();
            if (inv != null)
            {
                foreach (var it in inv.GetAllItems())
                {
                    string p = TagDatabase.PrefabName(it);
                    // The set skips later stacks of the same prefab, so each item appears once
                    // with the display name of its first stack.
                    if (!prefabs.Add(p)) continue;
                    _chestItems.Add(new KeyValuePair<string, string>(p, TagDatabase.DisplayName(it)));
                    dflt.UnionWith(TagDatabase.GetDefaultTags(p));
                }
            }
            _chestItems.Sort((a, b) => string.Compare(a.Value, b.Value, StringComparison.OrdinalIgnoreCase));

            _contentTags = dflt.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();

            if (role == ChestRole.Storage)
            {
                RefreshStorage();
                return;
            }
            // An unassigned chest stops here, after the shared tag and item data has been
            // gathered.
            if (role != ChestRole.Input) return;

            // Pluralises by count: 1 gives "1 storage chest" and 3 gives "3 storage chests".
            _info.text = $"{storage} storage chest{(storage == 1 ? "" : "s")} within <color=#FFB04A>{range:0} m</color>";

            _overview = SortService.BuildOverview(_current);
            RefreshOverviewSlots();
            RefreshItemTags();
            RefreshRange();
        }

        private void RefreshStorage()
        {
            int inputs = SortService.InputsCovering(_current);
            _storageInfo.text = inputs == 0
                ? "Not in range of any input chest."
                : $"Part of {inputs} input chest network{(inputs == 1 ? "" : "s")}.";

            // Suggestions take up to 30 nearby tags followed by up to 60 content tags, with
            // duplicates removed case-insensitively. A tag found in both lists stays in its nearby
            // position.
            var tags = _nearbyTags.Take(30).Concat(_contentTags.Take(60)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            RebuildChips(_storageChips, tags, ref _storageChipsKey, tag =>
            {
                // Clicking a chip only edits the text field; nothing is stored until Apply.
                _storageTags.text = AddTag(_storageTags.text, tag);
            });
        }

        private void RebuildChips(RectTransform content, List<string> tags, ref string key, Action<string> onPick)
        {
            // The key is the tags joined with "|". When it equals the stored key, the buttons
            // already on screen are left untouched.
            string k = string.Join("|", tags.ToArray());
            if (k == key) return;
            key = k;

            FitChipCells(content);
            UiKit.Clear(content);
            foreach (string tag in tags)
            {
                string captured = tag;
                UiKit.FlatButton(content, tag, () => onPick(captured), h: 28f, size: 14f, align: TextAlignmentOptions.Center);
            }
        }

        private static string AddTag(string buffer, string tag)
        {
            var list = TagDatabase.ParseList(buffer);
            // Appends the tag only if the parsed list doesn't already hold it case-insensitively,
            // so clicking a chip twice adds it once.
            if (!list.Contains(tag, StringComparer.OrdinalIgnoreCase)) list.Add(tag);
            return string.Join(", ", list.ToArray());
        }

        private void RefreshOverviewSlots()
        {
            if (_ovContent == null) return;

            _ovByPrefab.Clear();
            foreach (var e in _overview) _ovByPrefab[e.Prefab] = e;

            string filter = _ovSearch.text.Trim();
            IEnumerable<SortService.OverviewEntry> entries = _overview;
            // The search matches a case-insensitive substring of either the display name or the
            // prefab name.
            if (filter.Length > 0)
                entries = entries.Where(e => e.Display.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
                                          || e.Prefab.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);

            entries = _ovByCount
                ? entries.OrderByDescending(e => e.Count).ThenBy(e => e.Display, StringComparer.OrdinalIgnoreCase)
                : entries.OrderBy(e => e.Display, StringComparer.OrdinalIgnoreCase);
            var list = entries.ToList();

            // Grows the pool until every filtered entry has a slot.
            while (_slots.Count < list.Count)
            {
                var slot = UiKit.MakeSlot(_ovContent);
                slot.Clicked = OnSlotClicked;
                slot.Hovered = OnSlotHovered;
                _slots.Add(slot);
            }

            for (int i = 0; i < _slots.Count; i++)
            {
                var slot = _slots[i];
                // Surplus slots are hidden rather than destroyed.
                if (i >= list.Count) { slot.gameObject.SetActive(false); continue; }

                SortService.OverviewEntry e = list[i];
                slot.gameObject.SetActive(true);
                slot.Prefab = e.Prefab;

                if (slot.Icon != null)
                {
                    ItemDrop.ItemData d = TagDatabase.FindItemData(e.Prefab);
                    // If no item data or icon is found, the icon image is disabled instead of
                    // showing a stale sprite.
                    Sprite s = d?.GetIcon();
                    slot.Icon.sprite = s;
                    slot.Icon.enabled = s != null;
                }
                if (slot.Amount != null) slot.Amount.text = e.Count.ToString();
                // The corner shows how many chests hold the item, such as "x3".
                if (slot.Corner != null) slot.Corner.text = "x" + e.Chests.Count;

                slot.SetSelected(FlashManager.IsSelected(e.Prefab));
            }

            // An empty snapshot takes priority over a failed search. The label is hidden whenever
            // there is no message.
            _ovEmpty.text = _overview.Count == 0 ? "The storage chests in this network are empty."
                          : list.Count == 0 ? "No items match your search."
                          : "";
            _ovEmpty.gameObject.SetActive(_ovEmpty.text.Length > 0);
        }

        private void UpdateSlotSelection()
        {
            // Hidden slots are skipped; they get their state when RefreshOverviewSlots reuses
            // them.
            foreach (var slot in _slots)
                if (slot.gameObject.activeSelf) slot.SetSelected(FlashManager.IsSelected(slot.Prefab));
        }

        private void OnSlotHovered(UiKit.Slot slot, bool enter)
        {
            // Leaving a slot, or a prefab missing from the lookup, resets the line to a single
            // space.
            if (!enter || slot.Prefab == null || !_ovByPrefab.TryGetValue(slot.Prefab, out SortService.OverviewEntry e))
            {
                _ovHover.text = " ";
                return;
            }
            int n = e.Chests.Count;
            _ovHover.text = $"<color=#FFB04A>{e.Display}</color>: {e.Count:N0} in {n} chest{(n == 1 ? "" : "s")}";
        }

        private void OnSlotClicked(UiKit.Slot slot, bool additive)
        {
            string prefab = slot.Prefab;
            if (prefab == null) return;

            var selection = new HashSet<string>(FlashManager.SelectedPrefabs, StringComparer.OrdinalIgnoreCase);
            // A Ctrl-click toggles the item in the selection. A plain click on the only selected
            // item clears the selection, and any other plain click selects just that item. For
            // example, with {Wood} selected, clicking Wood clears it, and Ctrl-clicking Stone
            // gives {Wood, Stone}.
            if (additive)
            {
                if (!selection.Remove(prefab)) selection.Add(prefab);
            }
            else if (selection.Count == 1 && selection.Contains(prefab))
            {
                selection.Clear();
            }
            else
            {
                selection.Clear();
                selection.Add(prefab);
            }

            // Resolve which chests still hold the selection (the snapshot may be up to a second old).
            var chests = new HashSet<ZDOID>();
            foreach (var e in _overview)
                if (selection.Contains(e.Prefab)) chests.UnionWith(e.Chests);

            // An empty selection clears flashing. Otherwise the chests holding any selected prefab
            // in the snapshot are flashed.
            if (selection.Count == 0) FlashManager.Clear(); else FlashManager.Set(selection, chests);
            UpdateSlotSelection();
        }

        private void UpdateFooter()
        {
            // Skipped until the overview exists and while the input section is hidden.
            if (_ovFooter == null || !_inputSection.activeSelf) return;

            int flashing = FlashManager.FlashingCount;
            string text = flashing > 0
                ? $"{flashing} chest{(flashing == 1 ? " is" : "s are")} flashing until opened."
                : "Click an item to make its chests flash. Ctrl+Click to select several.";

            // The text changes when the flashing count changes, so the slot highlights are
            // resynced only then, such as after a flashing chest is opened.
            if (_ovFooter.text != text)
            {
                _ovFooter.text = text;
                UpdateSlotSelection();
            }
            // The Stop button is shown only while chests are flashing.
            if (_ovStop.gameObject.activeSelf != flashing > 0) _ovStop.gameObject.SetActive(flashing > 0);
        }

        // ---- item tags ------------------------------------------------------

        private void RefreshItemTags()
        {
            string status = GlobalItemTags.StatusText;
            _tagStatus.text = status ?? "";
            // A null status hides the warning label.
            _tagStatus.gameObject.SetActive(status != null);

            RebuildTagList();
            // The editor is refreshed only when an item is selected.
            if (_selectedPrefab != null) UpdateEditorState();
        }

        private void RebuildTagList()
        {
            string query = _tagSearch.text.Trim();
            List<KeyValuePair<string, string>> entries;
            string header;

            // Two or more characters search every item. Fewer characters show the current chest's
            // items instead.
            if (query.Length >= 2)
            {
                entries = new List<KeyValuePair<string, string>>();
                foreach (ItemDrop d in TagDatabase.AllItems())
                {
                    string prefab = d.gameObject.name;
                    string disp = TagDatabase.DisplayName(d.m_itemData);
                    if (prefab.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0 &&
                        disp.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    entries.Add(new KeyValuePair<string, string>(prefab, disp));
                    // The search stops at 60 matches in the order AllItems yields them, and only
                    // then sorts by name. The list holds the first 60 found, not the first 60
                    // alphabetically.
                    if (entries.Count >= 60) break;
                }
                entries.Sort((a, b) => string.Compare(a.Value, b.Value, StringComparison.OrdinalIgnoreCase));
                header = entries.Count == 0 ? "No items found." : null;
            }
            else
            {
                entries = _chestItems;
                header = entries.Count == 0 ? "This chest is empty. Search to tag any item." : "In this chest:";
            }

            // The key covers the query, the selection and the listed prefabs, so selecting another
            // item rebuilds the list to move the highlight.
            string key = query + "#" + _selectedPrefab + "#" + string.Join("|", entries.Select(r => r.Key).ToArray());
            if (key == _tagListKey) return;
            _tagListKey = key;

            UiKit.Clear(_tagList);
            if (header != null) UiKit.Layout(UiKit.Label(_tagList, header, 14f, UiKit.Muted, false, TextAlignmentOptions.Left), 22f, -1f, -1f, -1f, -1f);

            foreach (var row in entries)
            {
                string prefab = row.Key;
                // The selected row's name is drawn in orange, and every row shows its prefab in a
                // smaller muted colour after the name.
                bool selected = string.Equals(prefab, _selectedPrefab, StringComparison.OrdinalIgnoreCase);
                string text = (selected ? "<color=#FFB04A>" : "") + row.Value + (selected ? "</color>" : "")
                              + "  <color=#A8987E><size=80%>" + prefab + "</size></color>";
                UiKit.FlatButton(_tagList, text, () => SelectItem(prefab), h: 28f, size: 15f, align: TextAlignmentOptions.MidlineLeft);
            }
        }

        private void SelectItem(string prefab)
        {
            _selectedPrefab = prefab;

            SortService.ItemTags resolved = SortService.ResolveTags(prefab);
            // If the item has its own global entry, its user tags are shown; otherwise its
            // defaults are. Either way they are sorted case-insensitively.
            var shown = GlobalItemTags.TryGet(prefab, out _) ? resolved.User : resolved.Defaults;
            _editorTags.text = string.Join(", ", shown.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray());

            _editor.SetActive(true);
            Unfocus();
            UpdateEditorState();
            // Rebuilding the list after the selection changes moves the orange highlight to the
            // new row.
            RebuildTagList();
        }

        private void UpdateEditorState()
        {
            if (_selectedPrefab == null) return;

            ItemDrop.ItemData data = TagDatabase.FindItemData(_selectedPrefab);
            string disp = data != null ? TagDatabase.DisplayName(data) : _selectedPrefab;
            // The title marks whether the item currently uses custom or default tags.
            bool custom = GlobalItemTags.TryGet(_selectedPrefab, out _);
            _editorTitle.text = disp + (custom ? "  <size=65%><color=#CDB898>custom tags</color></size>"
                                                : "  <size=65%><color=#CDB898>default tags</color></size>");
            _editorPreview.text = SortService.Preview(_current, _selectedPrefab);

            // Editor chips offer the first 12 nearby tags, appended to the field through AddTag.
            RebuildChips(_editorChips, _nearbyTags.Take(12).ToList(), ref _editorChipsKey, tag =>
            {
                _editorTags.text = AddTag(_editorTags.text, tag);
            });
        }

        // ---- range ----------------------------------------------------------

        private void RefreshRange()
        {
            float current = ChestConfig.GetRange(_current);
            bool custom = ChestConfig.HasCustomRange(_current);

            _rangeCurrent.text = $"Current range: {current:0} m" + (custom ? "" : "  <size=75%><color=#CDB898>(default)</color></size>");
            UiKit.SetButtonText(_rangeDefault, $"Use default ({ChestConfig.DefaultRange:0} m)");
            // "Use default" is enabled only while the chest has a custom range.
            _rangeDefault.interactable = custom;

            UpdateRangePreview();
        }

        private void SetPendingRange(float value)
        {
            // Rounds to whole meters, then clamps. For example, 12.6 becomes 13, and anything
            // above MaxRange becomes MaxRange. Any change closes an open confirmation.
            _pendingRange = Mathf.Clamp(Mathf.Round(value), ChestConfig.MinRange, ChestConfig.MaxRange);
            if (_rangeConfirm.activeSelf) _rangeConfirm.SetActive(false);
            UpdateRangePreview();
        }

        private void UpdateRangePreview()
        {
            if (_current == null) return;
            float current = ChestConfig.GetRange(_current);

            // SetValueWithoutNotify keeps the slider from calling SetPendingRange back.
            if (_rangeSlider != null) _rangeSlider.SetValueWithoutNotify(_pendingRange);
            _rangeValue.text = $"{_pendingRange:0} m";

            // Chests are looked up only in the band between the two ranges: dropped ones when
            // lowering, the count of gained ones when raising.
            _dropped = _pendingRange < current ? SortService.StorageBetween(_current, _pendingRange, current) : new List<SortService.Target>();
            _gained = _pendingRange > current ? SortService.StorageBetween(_current, current, _pendingRange).Count : 0;

            if (_pendingRange < current)
            {
                _rangeChange.color = _dropped.Count > 0 ? UiKit.Warn : UiKit.Muted;
                _rangeChange.text = _dropped.Count == 0
                    ? "No storage chests would leave the network."
                    : $"{_dropped.Count} storage chest{(_dropped.Count == 1 ? "" : "s")} would leave the network.";
            }
            else if (_pendingRange > current)
            {
                _rangeChange.color = UiKit.Muted;
                _rangeChange.text = _gained == 0
                    ? "No extra storage chests in that range."
                    : $"{_gained} more storage chest{(_gained == 1 ? "" : "s")} would join the network.";
            }
            else
            {
                _rangeChange.text = " ";
            }

            // Saving is enabled only when the pending value differs from the stored range by more
            // than 0.01.
            _rangeSave.interactable = Mathf.Abs(_pendingRange - current) > 0.01f;
            // The save buttons hide while the confirmation is open.
            _rangeButtons.SetActive(!_rangeConfirm.activeSelf);
        }

        private void TryApplyRange(float target, bool isDefault)
        {
            float current = ChestConfig.GetRange(_current);
            // Recomputing the preview first keeps _dropped in step with this target before
            // deciding.
            _pendingRange = target;
            UpdateRangePreview();

            // Lowering the range asks for confirmation only if at least one storage chest would
            // drop out. Otherwise it commits at once.
            if (target < current - 0.01f && _dropped.Count > 0)
            {
                _confirmIsDefault = isDefault;
                var sb = new StringBuilder();
                sb.Append($"Going from {current:0} m to {target:0} m removes {_dropped.Count} storage chest{(_dropped.Count == 1 ? "" : "s")} from this network:\n");
                foreach (var t in _dropped.Take(6)) sb.Append("  • ").Append(t.Label()).Append('\n');
                // At most six chests are named. For example, 9 dropped chests list six, then "…and
                // 3 more".
                if (_dropped.Count > 6) sb.Append($"  …and {_dropped.Count - 6} more\n");
                sb.Append("Their items stay where they are, but this input chest won't send anything there anymore.");

                _confirmText.text = sb.ToString();
                _rangeConfirm.SetActive(true);
                _rangeButtons.SetActive(false);
                return;
            }

            CommitRange(target, isDefault);
        }

        private void CommitRange(float target, bool isDefault)
        {
            // With the default flag, 0 is stored instead of the number. The pending value is then
            // read back from GetRange, so the editor shows the effective range.
            ChestConfig.SetRange(_current, isDefault ? 0f : target);
            _rangeConfirm.SetActive(false);
            _pendingRange = ChestConfig.GetRange(_current);
            // RefreshSoon updates the chest count on the next frame, while RefreshRange updates
            // this tab's labels immediately.
            RefreshSoon();
            RefreshRange();
        }
    }
}
