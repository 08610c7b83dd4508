/*
 * Draws a draggable, resizable window that lists the stock reachable through one terminal, either
 * as a whole or for one chosen server, and lets the player drop a chosen amount of one item type.
 * Each frame starts by refreshing a cache. The refresh merges stacks into entries keyed by thing
 * def and stuff, sorts them, derives category tabs, filters the visible list and formats header
 * stats and labels. Drawing then runs from the header, server tabs, category tabs, search and
 * sort, and the item list (rows or cards) down to the action bar, reading only those cached
 * values. Tab, sort, favourite and take actions change selection state and call InvalidateCache,
 * so the next frame rebuilds. The cache also rebuilds when the terminal's index version, network
 * presence or search text changes.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace StorageNetwork
{
    public class Window_StorageTerminal : Window
    {
        /// <summary>
        /// Fixed colours shared by every drawing method, with darker and lighter shades of panel,
        /// accent and text colours for idle, hover and active states.
        /// </summary>
        private static class Pal
        {
            public static readonly Color BgDark     = new Color(0.094f, 0.106f, 0.129f);
            public static readonly Color PanelBg    = new Color(0.132f, 0.148f, 0.178f);
            public static readonly Color PanelHi    = new Color(0.166f, 0.186f, 0.222f);
            public static readonly Color Border     = new Color(0.232f, 0.256f, 0.302f);
            public static readonly Color Accent     = new Color(0.439f, 0.604f, 0.718f);
            public static readonly Color AccentDim  = new Color(0.290f, 0.402f, 0.482f);
            public static readonly Color AccentDeep = new Color(0.176f, 0.250f, 0.312f);
            public static readonly Color TextBright = new Color(0.912f, 0.930f, 0.950f);
            public static readonly Color TextDim    = new Color(0.624f, 0.664f, 0.712f);
            public static readonly Color TextMuted  = new Color(0.420f, 0.452f, 0.502f);
            /// <summary>
            /// Nearly transparent white, drawn over a row to lighten it on hover rather than
            /// replacing its colour.
            /// </summary>
            public static readonly Color RowHover   = new Color(1f, 1f, 1f, 0.045f);
            public static readonly Color Warn       = new Color(0.862f, 0.620f, 0.360f);
        }

        /// <summary>
        /// Cached atlas textures for rounded panels; they stay null when the asset is not found,
        /// which RoundRect treats as a cue to draw square boxes instead.
        /// </summary>
        private static Texture2D _texRound;
        private static Texture2D _texRoundLine;

        /// <summary>
        /// Loads the fill atlas on first use; passing false to ContentFinder makes a missing asset
        /// return null without reporting an error, so the lookup repeats on later calls until it
        /// succeeds.
        /// </summary>
        private static Texture2D TexRound
        {
            get
            {
                if (_texRound == null)
                {
                    _texRound = ContentFinder<Texture2D>.Get("UI/RoundFill", false);
                }
                return _texRound;
            }
        }

        private static Texture2D TexRoundLine
        {
            get
            {
                if (_texRoundLine == null)
                {
                    _texRoundLine = ContentFinder<Texture2D>.Get("UI/RoundOutline", false);
                }
                return _texRoundLine;
            }
        }

        /// <summary>
        /// Tints the atlas through GUI.color and restores the previous colour afterwards, so the
        /// caller's colour is untouched; without the texture it falls back to a plain solid box.
        /// </summary>
        private static void RoundRect(Rect r, Color fill)
        {
            Texture2D tex = TexRound;
            if (tex == null)
            {
                Widgets.DrawBoxSolid(r, fill);
                return;
            }
            Color prev = GUI.color;
            GUI.color = fill;
            Widgets.DrawAtlas(r, tex);
            GUI.color = prev;
        }

        /// <summary>
        /// Draws the fill, then the outline atlas tinted with the outline colour; if only the
        /// outline texture is missing the shape is drawn filled with no border.
        /// </summary>
        private static void RoundRect(Rect r, Color fill, Color outline)
        {
            RoundRect(r, fill);
            Texture2D tex = TexRoundLine;
            if (tex == null)
            {
                return;
            }
            Color prev = GUI.color;
            GUI.color = outline;
            Widgets.DrawAtlas(r, tex);
            GUI.color = prev;
        }

        /// <summary>
        /// Lower bound on the window size, applied to the window's resizer in PostOpen.
        /// </summary>
        public static readonly Vector2 MinWindowSize = new Vector2(640f, 520f);

        /// <summary>
        /// Layout sizes in pixels; the column widths are shared by DrawColumnHeader and DrawItemRow
        /// so header labels and row values line up.
        /// </summary>
        private const float WindowPad = 14f;
        private const float Gap = 10f;
        private const float GapSmall = 6f;
        private const float HeaderHeight = 54f;
        private const float TabRowHeight = 28f;
        private const float SearchRowHeight = 34f;
        private const float ActionBarHeight = 104f;
        private const float RowHeight = 34f;
        private const float ColHeaderHeight = 22f;
        private const float ChipHeight = 24f;
        /// <summary>
        /// Width kept free at the right of the header for the window's close X, so the stat chips
        /// do not sit under it.
        /// </summary>
        private const float CloseBtnReserve = 26f;
        private const float ColValueW = 88f;
        private const float ColMassW = 70f;
        private const float ColCountW = 84f;
        private const float StarW = 26f;
        private const float CardW = 96f;
        private const float CardH = 108f;
        private const float CardGap = 8f;

        private readonly Building_StorageTerminal terminal;
        private readonly QuickSearchWidget searchWidget = new QuickSearchWidget();

        private Vector2 scrollPosition;
        /// <summary>
        /// Signature of the last cache build; -1 marks it stale, and InvalidateCache sets it back
        /// to -1 to force a rebuild on the next frame.
        /// </summary>
        private int cachedContentHash = -1;
        /// <summary>
        /// All merged entries for the current server scope in sorted order, before category,
        /// favourite and search filtering.
        /// </summary>
        private List<AggregatedEntry> cachedEntries = new List<AggregatedEntry>();
        /// <summary>
        /// Search text used by the last rebuild, compared every frame because the search text is
        /// not part of the content hash.
        /// </summary>
        private string cachedSearch = "";

        private enum SortMode { Name, Quantity, MarketValue, Mass }
        /// <summary>
        /// Default order is by quantity, largest first.
        /// </summary>
        private SortMode sortMode = SortMode.Quantity;
        private bool sortDescending = true;

        /// <summary>
        /// Parallel lists: _serverTabLabels[i] is the caption for _serverTabs[i], and
        /// RebuildServerTabs refills both together.
        /// </summary>
        private readonly List<Building_StorageServer> _serverTabs = new List<Building_StorageServer>();
        private readonly List<string> _serverTabLabels = new List<string>();
        private readonly List<ThingCategoryDef> _categoryTabs = new List<ThingCategoryDef>();
        /// <summary>
        /// Null means the All tab, in which case stock and stats come from the terminal instead of
        /// one server.
        /// </summary>
        private Building_StorageServer selectedServer;
        private ThingCategoryDef selectedCategory;
        /// <summary>
        /// Favourites flag; the select methods keep selectedCategory null while it is set, so the
        /// two act as mutually exclusive tab choices.
        /// </summary>
        private bool favoritesTab;
        /// <summary>
        /// Filtered entries that are actually drawn; when no filter is active this is the same list
        /// object as cachedEntries, so it must not be modified in place.
        /// </summary>
        private List<AggregatedEntry> _visibleEntries;
        private string _cachedHeaderTitle;
        private string _statStacks = "0";
        private string _statItems = "0";
        private string _statMass = "0";
        private string _cachedSortLabel;
        private bool _headerWarn;

        /// <summary>
        /// The selection is the pair of def and stuff, matching the merge key, so two materials of
        /// the same def are separate selections.
        /// </summary>
        private ThingDef selectedDef;
        private ThingDef selectedStuff;
        /// <summary>
        /// Text behind the numeric field; every code path that sets takeAmount also rewrites this
        /// buffer so the field shows the new value.
        /// </summary>
        private string takeAmountBuffer = "1";
        private int takeAmount = 1;

        /// <summary>
        /// Sets up a window that does not pause the game and leaves the map usable: clicks outside
        /// pass through, the camera can move, Escape closes it and Enter does not.
        /// </summary>
        public Window_StorageTerminal(Building_StorageTerminal terminal)
        {
            this.terminal = terminal;
            forcePause = false;
            absorbInputAroundWindow = false;
            draggable = true;
            resizeable = true;
            doCloseX = true;
            doCloseButton = false;
            preventCameraMotion = false;
            closeOnAccept = false;
            closeOnCancel = true;
            soundAppear = SoundDefOf.CommsWindow_Open;
            soundClose = SoundDefOf.CommsWindow_Close;
        }

        public override Vector2 InitialSize => new Vector2(740f, 660f);

		/// <summary>
		/// Reads the base Window's non-public resizer field by reflection, creates a resizer when
		/// none exists yet, and sets its minimum size to MinWindowSize. Any reflection failure is
		/// caught and logged as a warning, and the window stays open with its default minimum.
		/// </summary>
		public override void PostOpen()
		{
			base.PostOpen();
			try
			{
				System.Reflection.FieldInfo rf = typeof(Window).GetField(
					"resizer",
					System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic
				);
				if (rf != null)
				{
					WindowResizer res = rf.GetValue(this) as WindowResizer;
					if (res == null)
					{
						res = new WindowResizer();
						rf.SetValue(this, res);
					}
					res.minWindowSize = MinWindowSize;
				}
			}
			catch (System.Exception ex)
			{
				Log.Warning("[StorageNetwork] Could not set minWindowSize: " + ex.Message);
			}
		}


        /// <summary>
        /// Wraps the real drawing in a profiler sample; the finally block ends the sample even if
        /// drawing throws.
        /// </summary>
        public override void DoWindowContents(Rect inRect)
        {
            long t0 = Profiler.StartSample();
            try { _DoWindowContents(inRect); }
            finally { Profiler.EndSample("Window.DoWindowContents", t0); }
        }

        /// <summary>
        /// Refreshes the cache before anything is drawn so every section reads the same build, then
        /// stacks sections top to bottom, advancing y by each height plus its gap.
        /// </summary>
        private void _DoWindowContents(Rect inRect)
        {
            RefreshCacheIfNeeded();

            // The backdrop is grown by the window padding so it also covers the margin around
            // inRect.
            Widgets.DrawBoxSolid(inRect.ExpandedBy(WindowPad), Pal.BgDark);
            float y = inRect.y;

            DrawHeader(new Rect(inRect.x, y, inRect.width, HeaderHeight));
            y += HeaderHeight + Gap;

            DrawServerTabs(new Rect(inRect.x, y, inRect.width, TabRowHeight));
            y += TabRowHeight + GapSmall;
            DrawCategoryTabs(new Rect(inRect.x, y, inRect.width, TabRowHeight));
            y += TabRowHeight + Gap;

            DrawSearchAndSort(new Rect(inRect.x, y, inRect.width, SearchRowHeight));
            y += SearchRowHeight + Gap;

            // The list takes whatever height is left above the action bar, but at least 80 pixels.
            // For example, with inRect from 0 to 600, y reaches 180 here, so the list gets 600 −
            // 180 − 104 − 10 = 306.
            float listHeight = Mathf.Max(80f, inRect.yMax - y - ActionBarHeight - Gap);
            DrawItemList(new Rect(inRect.x, y, inRect.width, listHeight));
            y += listHeight + Gap;
            DrawActionBar(new Rect(inRect.x, y, inRect.width, ActionBarHeight));
        }

        /// <summary>
        /// Chips are placed from the right edge leftwards through one shared cursor: mass first so
        /// it sits rightmost, then items, then stacks. The title gets the width left between the
        /// glyph and the last chip, at least 40 pixels, and takes the warning colour when the
        /// terminal has no network.
        /// </summary>
        private void DrawHeader(Rect rect)
        {
            RoundRect(rect, Pal.PanelHi, Pal.Accent);

            const float glyphS = 30f;
            Rect glyph = new Rect(rect.x + 12f, rect.y + (rect.height - glyphS) / 2f, glyphS, glyphS);
            DrawServerGlyph(glyph);

            float chipY = rect.y + (rect.height - ChipHeight) / 2f;
            float rightCursor = rect.xMax - 12f - CloseBtnReserve;
            DrawStatChip(ref rightCursor, chipY, "StorageNetwork_ChipMass".Translate(), _statMass + " " + "StorageNetwork_Kg".Translate().Resolve());
            DrawStatChip(ref rightCursor, chipY, "StorageNetwork_ChipItems".Translate(), _statItems);
            DrawStatChip(ref rightCursor, chipY, "StorageNetwork_ChipStacks".Translate(), _statStacks);

            float titleX = glyph.xMax + Gap;
            Rect titleRect = new Rect(titleX, rect.y, Mathf.Max(40f, rightCursor - titleX - Gap), rect.height);
            using (new TextBlock(GameFont.Medium, TextAnchor.MiddleLeft, _headerWarn ? Pal.Warn : Pal.TextBright))
            {
                Widgets.Label(titleRect, _cachedHeaderTitle ?? "");
            }
        }

        /// <summary>
        /// Draws three stacked bars inside a small rounded frame, each with a bright dot at its
        /// right end, inset 4 pixels on every side.
        /// </summary>
        private void DrawServerGlyph(Rect r)
        {
            RoundRect(r, Pal.PanelBg, Pal.Border);
            // With the 30-pixel glyph, segH is (30 − 8) / 3 ≈ 7.33, and each bar is drawn 2 pixels
            // shorter than its slot to leave a gap between bars.
            float segH = (r.height - 8f) / 3f;
            for (int i = 0; i < 3; i++)
            {
                Rect seg = new Rect(r.x + 4f, r.y + 4f + i * segH, r.width - 8f, segH - 2f);
                Widgets.DrawBoxSolid(seg, Pal.AccentDim);
                Widgets.DrawBoxSolid(new Rect(seg.xMax - 5f, seg.y + seg.height / 2f - 1.5f, 3f, 3f), Pal.Accent);
            }
        }

        /// <summary>
        /// Measures value and label in their own fonts and sizes the chip to fit both with padding.
        /// It draws the chip ending at xRight, then moves xRight 6 pixels left of the chip so the
        /// next call lands beside it. For example, a 30-pixel value and a 40-pixel label make a
        /// chip 9 + 30 + 5 + 40 + 9 = 93 pixels wide.
        /// </summary>
        private void DrawStatChip(ref float xRight, float y, string label, string value)
        {
            float valW;
            using (new TextBlock(GameFont.Small))
            {
                valW = Text.CalcSize(value).x;
            }
            float labW;
            using (new TextBlock(GameFont.Tiny))
            {
                labW = Text.CalcSize(label).x;
            }
            const float pad = 9f;
            float cw = pad + valW + 5f + labW + pad;
            float cx = xRight - cw;
            Rect chip = new Rect(cx, y, cw, ChipHeight);
            RoundRect(chip, Pal.PanelBg);

            Rect valRect = new Rect(chip.x + pad, chip.y, valW + 2f, chip.height);
            using (new TextBlock(GameFont.Small, TextAnchor.MiddleLeft, Pal.TextBright))
            {
                Widgets.Label(valRect, value);
            }
            Rect labRect = new Rect(valRect.x + valW + 5f, chip.y, labW + 4f, chip.height);
            using (new TextBlock(GameFont.Tiny, TextAnchor.MiddleLeft, Pal.TextMuted))
            {
                Widgets.Label(labRect, label);
            }

            xRight = cx - 6f;
        }

        /// <summary>
        /// The All tab is active while no server is chosen; server tabs follow in the order and
        /// with the captions built by RebuildServerTabs.
        /// </summary>
        private void DrawServerTabs(Rect rect)
        {
            float x = rect.x;
            if (DrawTab(ref x, rect.y, rect.height, "StorageNetwork_TabAll".Translate(), selectedServer == null))
            {
                SelectServer(null);
            }
            for (int i = 0; i < _serverTabs.Count; i++)
            {
                Building_StorageServer s = _serverTabs[i];
                if (DrawTab(ref x, rect.y, rect.height, _serverTabLabels[i], selectedServer == s))
                {
                    SelectServer(s);
                }
            }
        }

        /// <summary>
        /// All is active only when neither a category nor favourites is chosen, and a category tab
        /// shows as active only outside the favourites view.
        /// </summary>
        private void DrawCategoryTabs(Rect rect)
        {
            float x = rect.x;
            if (DrawTab(ref x, rect.y, rect.height, "StorageNetwork_TabAll".Translate(), selectedCategory == null && !favoritesTab))
            {
                SelectCategory(null);
            }
            if (DrawTab(ref x, rect.y, rect.height, "★ " + "StorageNetwork_TabFavorites".Translate(), favoritesTab))
            {
                SelectFavorites();
            }
            for (int i = 0; i < _categoryTabs.Count; i++)
            {
                ThingCategoryDef cat = _categoryTabs[i];
                if (DrawTab(ref x, rect.y, rect.height, cat.LabelCap, !favoritesTab && selectedCategory == cat))
                {
                    SelectCategory(cat);
                }
            }
        }

        /// <summary>
        /// Lays tabs left to right through the shared x cursor with a 4-pixel gap and returns true
        /// when clicked. Each tab is its text width plus 22 but never under 46, so a 60-pixel
        /// caption gives 82 and a 20-pixel caption gives 46.
        /// </summary>
        private bool DrawTab(ref float x, float y, float h, string label, bool active)
        {
            float w = Mathf.Max(46f, Text.CalcSize(label).x + 22f);
            Rect r = new Rect(x, y, w, h);
            x += w + 4f;
            bool hover = Mouse.IsOver(r);

            Color fill = active ? Pal.AccentDeep : (hover ? Pal.PanelHi : Pal.PanelBg);
            if (active)
            {
                RoundRect(r, fill, Pal.Accent);
            }
            else
            {
                RoundRect(r, fill);
            }

            using (new TextBlock(GameFont.Small, TextAnchor.MiddleCenter, active ? Pal.TextBright : Pal.TextDim))
            {
                Widgets.Label(r, label);
            }
            return Widgets.ButtonInvisible(r);
        }

        /// <summary>
        /// Clicking the current server does nothing; otherwise scroll resets and the cache is
        /// invalidated, since the server decides which stacks are read.
        /// </summary>
        private void SelectServer(Building_StorageServer s)
        {
            if (selectedServer == s)
            {
                return;
            }
            selectedServer = s;
            scrollPosition = Vector2.zero;
            InvalidateCache();
            SoundDefOf.Tick_Tiny.PlayOneShotOnCamera();
        }

        /// <summary>
        /// Picking a category also leaves the favourites view; clicking the already active category
        /// outside favourites does nothing.
        /// </summary>
        private void SelectCategory(ThingCategoryDef c)
        {
            if (selectedCategory == c && !favoritesTab)
            {
                return;
            }
            selectedCategory = c;
            favoritesTab = false;
            scrollPosition = Vector2.zero;
            InvalidateCache();
            SoundDefOf.Tick_Tiny.PlayOneShotOnCamera();
        }

        /// <summary>
        /// Switching to favourites clears the category so only the favourite filter applies.
        /// </summary>
        private void SelectFavorites()
        {
            if (favoritesTab)
            {
                return;
            }
            favoritesTab = true;
            selectedCategory = null;
            scrollPosition = Vector2.zero;
            InvalidateCache();
            SoundDefOf.Tick_Tiny.PlayOneShotOnCamera();
        }

        /// <summary>
        /// The search box fills the row left of a fixed 196-pixel sort button; the widget is handed
        /// InvalidateCache to call when its filter changes.
        /// </summary>
        private void DrawSearchAndSort(Rect rect)
        {
            const float sortWidth = 196f;
            Rect searchRect = new Rect(rect.x, rect.y, rect.width - sortWidth - 8f, rect.height);
            searchWidget.OnGUI(searchRect, InvalidateCache);

            Rect sortRect = new Rect(searchRect.xMax + 8f, rect.y, sortWidth, rect.height);
            if (DrawButton(sortRect, _cachedSortLabel ?? "", false))
            {
                List<FloatMenuOption> options = new List<FloatMenuOption>();
                foreach (SortMode m in System.Enum.GetValues(typeof(SortMode)))
                {
                    // Each option captures its own copy of the enum value for its closure. Picking
                    // the current mode flips the direction, and picking another mode switches to
                    // it, largest first.
                    SortMode captured = m;
                    options.Add(new FloatMenuOption(GetSortLabel(captured), () =>
                    {
                        if (sortMode == captured)
                        {
                            sortDescending = !sortDescending;
                        }
                        else
                        {
                            sortMode = captured;
                            sortDescending = true;
                        }
                        InvalidateCache();
                    }));
                }
                Find.WindowStack.Add(new FloatMenu(options));
            }
        }

        /// <summary>
        /// Falls back to the enum name for any value without a translation key.
        /// </summary>
        private string GetSortLabel(SortMode m)
        {
            return m switch
            {
                SortMode.Name => "StorageNetwork_SortName".Translate(),
                SortMode.Quantity => "StorageNetwork_SortQuantity".Translate(),
                SortMode.MarketValue => "StorageNetwork_SortValue".Translate(),
                SortMode.Mass => "StorageNetwork_SortMass".Translate(),
                _ => m.ToString()
            };
        }

        /// <summary>
        /// Disabled buttons draw muted and never report a click; accent buttons switch to dark text
        /// on the bright accent fill when hovered.
        /// </summary>
        private bool DrawButton(Rect r, string label, bool accent, bool enabled = true)
        {
            bool hover = enabled && Mouse.IsOver(r);

            Color fill;
            Color textColor;
            if (!enabled)
            {
                fill = Pal.PanelBg;
                textColor = Pal.TextMuted;
            }
            else if (accent)
            {
                fill = hover ? Pal.Accent : Pal.AccentDim;
                textColor = hover ? Pal.BgDark : Pal.TextBright;
            }
            else
            {
                fill = hover ? Pal.PanelHi : Pal.PanelBg;
                textColor = hover ? Pal.TextBright : Pal.TextDim;
            }

            RoundRect(r, fill, Pal.Border);
            using (new TextBlock(GameFont.Small, TextAnchor.MiddleCenter, textColor))
            {
                Widgets.Label(r, label);
            }
            return enabled && Widgets.ButtonInvisible(r);
        }

        /// <summary>
        /// Card layout is a stored setting of the favourites component; with no component instance
        /// the list falls back to rows.
        /// </summary>
        private static bool GridViewActive
        {
            get
            {
                SN_FavoritesComponent c = SN_FavoritesComponent.Instance;
                return c != null && c.GridView;
            }
        }

        /// <summary>
        /// Draws the filtered entries, or cachedEntries when no filtered list exists yet. An empty
        /// list shows a single message, chosen in this order: empty favourites, then nothing
        /// matching the search or category, then empty storage.
        /// </summary>
        private void DrawItemList(Rect rect)
        {
            RoundRect(rect, Pal.PanelBg, Pal.Border);
            Rect inner = rect.ContractedBy(4f);

            List<AggregatedEntry> visible = _visibleEntries ?? cachedEntries;
            if (visible.Count == 0)
            {
                string msg;
                if (favoritesTab)
                {
                    msg = "StorageNetwork_FavoritesEmpty".Translate();
                }
                else if (searchWidget.filter.Active || selectedCategory != null)
                {
                    msg = "StorageNetwork_NoMatch".Translate();
                }
                else
                {
                    msg = "StorageNetwork_Empty".Translate();
                }
                using (new TextBlock(GameFont.Small, TextAnchor.MiddleCenter, Pal.TextMuted))
                {
                    Widgets.Label(inner, msg);
                }
                return;
            }

            if (GridViewActive)
            {
                DrawCardGrid(inner, visible);
            }
            else
            {
                DrawRowList(inner, visible);
            }
        }

        /// <summary>
        /// Only rows near the scroll position are drawn, while the scroll view height still covers
        /// every entry at RowHeight each. The 16 pixels taken from the view width leave room for
        /// the vertical scroll bar.
        /// </summary>
        private void DrawRowList(Rect inner, List<AggregatedEntry> visible)
        {
            Rect headerRect = new Rect(inner.x, inner.y, inner.width, ColHeaderHeight);
            DrawColumnHeader(headerRect);
            Rect rowsOuter = new Rect(inner.x, headerRect.yMax, inner.width, inner.height - ColHeaderHeight);

            float viewH = visible.Count * RowHeight;
            Rect view = new Rect(0f, 0f, rowsOuter.width - 16f, viewH);

            Widgets.BeginScrollView(rowsOuter, ref scrollPosition, view);
            // One row above and three below the visible span act as margin. For example, scrolled
            // to 340 with a 340-pixel viewport, first is 340 / 34 − 1 = 9 and last is 9 + 10 + 3 =
            // 22, capped at the entry count.
            int first = Mathf.Max(0, (int)(scrollPosition.y / RowHeight) - 1);
            int last = Mathf.Min(visible.Count, first + (int)(rowsOuter.height / RowHeight) + 3);
            for (int i = first; i < last; i++)
            {
                Rect row = new Rect(0f, i * RowHeight, view.width, RowHeight);
                DrawItemRow(row, visible[i], i);
            }
            Widgets.EndScrollView();
        }

        /// <summary>
        /// Fits as many card columns as the width allows, centres the grid, and draws only card
        /// rows near the scroll position, in the same way as DrawRowList.
        /// </summary>
        private void DrawCardGrid(Rect inner, List<AggregatedEntry> visible)
        {
            const float cellH = CardH + CardGap;
            // Adding one CardGap covers there being one fewer gap than cards. For example, a
            // 600-pixel area gives (600 − 16 + 8) / 104 ≈ 5.69, so 5 columns, a 512-pixel grid and
            // a start offset of (584 − 512) / 2 = 36.
            int perRow = Mathf.Max(1, (int)((inner.width - 16f + CardGap) / (CardW + CardGap)));
            int rowCount = Mathf.CeilToInt((float)visible.Count / perRow);
            float viewH = rowCount * cellH;
            Rect view = new Rect(0f, 0f, inner.width - 16f, viewH);

            Widgets.BeginScrollView(inner, ref scrollPosition, view);
            float gridW = perRow * CardW + (perRow - 1) * CardGap;
            float startX = Mathf.Max(0f, (view.width - gridW) / 2f);
            int firstRow = Mathf.Max(0, (int)(scrollPosition.y / cellH) - 1);
            int lastRow = Mathf.Min(rowCount, firstRow + (int)(inner.height / cellH) + 3);
            for (int ri = firstRow; ri < lastRow; ri++)
            {
                for (int ci = 0; ci < perRow; ci++)
                {
                    int i = ri * perRow + ci;
                    // The last row can be partial, so the inner loop stops at the end of the list.
                    if (i >= visible.Count)
                    {
                        break;
                    }
                    Rect cell = new Rect(startX + ci * (CardW + CardGap), ri * cellH, CardW, CardH);
                    DrawItemCard(cell, visible[i], i);
                }
            }
            Widgets.EndScrollView();
        }

        /// <summary>
        /// Draws a card with icon, name, count and a star toggle in its top right corner; the star
        /// toggles the favourite and a click elsewhere selects the item.
        /// </summary>
        private void DrawItemCard(Rect rect, AggregatedEntry e, int index)
        {
            bool selected = selectedDef == e.def && selectedStuff == e.stuff;
            bool hover = Mouse.IsOver(rect);

            Color bg = selected ? Pal.AccentDeep : (hover ? Pal.PanelHi : Pal.PanelBg);
            RoundRect(rect, bg, selected ? Pal.Accent : Pal.Border);

            Rect iconRect = new Rect(rect.center.x - 23f, rect.y + 8f, 46f, 46f);
            Widgets.ThingIcon(iconRect, e.def, e.stuff, null, 1f);

            Rect nameRect = new Rect(rect.x + 3f, iconRect.yMax + 2f, rect.width - 6f, 30f);
            using (new TextBlock(GameFont.Tiny, TextAnchor.UpperCenter, selected ? Pal.TextBright : new Color(0.800f, 0.830f, 0.860f)))
            {
                Widgets.Label(nameRect, e.def.LabelCap);
            }
            Rect countRect = new Rect(rect.x + 3f, rect.yMax - 21f, rect.width - 6f, 18f);
            using (new TextBlock(GameFont.Small, TextAnchor.MiddleCenter, Pal.Accent))
            {
                Widgets.Label(countRect, e.countStr);
            }

            SN_FavoritesComponent favs = SN_FavoritesComponent.Instance;
            bool starred = favs != null && favs.IsFavorite(e.def);
            Rect starTip = new Rect(rect.xMax - 21f, rect.y + 3f, 18f, 18f);
            using (new TextBlock(GameFont.Small, TextAnchor.MiddleCenter, starred ? new Color(0.95f, 0.78f, 0.30f) : (hover ? Pal.TextDim : Pal.TextMuted)))
            {
                Widgets.Label(starTip, starred ? "★" : "☆");
            }
            // The tooltip ID is derived from the index so each card has its own tip, and the text
            // is built only when the tip is shown.
            TooltipHandler.TipRegion(rect, () => BuildRowTooltip(e), index * 17692351 + 0x7);

            // The star is tested before the whole card, and the card click is ignored when the
            // star was hit, so toggling a favourite does not also change the selection.
            bool starClicked = favs != null && Widgets.ButtonInvisible(starTip);
            if (starClicked)
            {
                favs.Toggle(e.def);
                InvalidateCache();
                SoundDefOf.Tick_Tiny.PlayOneShotOnCamera();
            }

            if (Widgets.ButtonInvisible(rect) && !starClicked)
            {
                selectedDef = e.def;
                selectedStuff = e.stuff;
                // Keeps the amount already entered unless the new item has less stock; for
                // example, 50 chosen and then an item with 20 in stock selected gives 20. The
                // lower bound of 1 is applied later in DrawActionBar.
                takeAmount = Mathf.Min(e.totalCount, takeAmount);
                takeAmountBuffer = takeAmount.ToString();
                SoundDefOf.Tick_Tiny.PlayOneShotOnCamera();
            }
        }

        /// <summary>
        /// Columns are measured from the right edge with the same widths as DrawItemRow, so a
        /// change to one must be mirrored in the other.
        /// </summary>
        private void DrawColumnHeader(Rect rect)
        {
            float valueX = rect.xMax - ColValueW;
            float massX = valueX - ColMassW;
            float countX = massX - ColCountW;
            float nameX = rect.x + StarW + 36f;
            using (new TextBlock(GameFont.Tiny, TextAnchor.MiddleLeft, Pal.TextMuted))
            {
                Widgets.Label(new Rect(nameX, rect.y, countX - nameX, rect.height), "StorageNetwork_ColName".Translate());
            }
            using (new TextBlock(GameFont.Tiny, TextAnchor.MiddleRight, Pal.TextMuted))
            {
                Widgets.Label(new Rect(countX, rect.y, 76f, rect.height), "StorageNetwork_ColCount".Translate());
                Widgets.Label(new Rect(massX, rect.y, 62f, rect.height), "StorageNetwork_ColMass".Translate());
                Widgets.Label(new Rect(valueX, rect.y, 80f, rect.height), "StorageNetwork_ColValue".Translate());
            }
            Widgets.DrawLineHorizontal(rect.x + 2f, rect.yMax - 1f, rect.width - 4f, Pal.Border);
        }

        /// <summary>
        /// Draws one row with a star toggle, icon and name, then right-aligned count, mass and
        /// value columns; a selected row gets a deep fill with an accent strip on its left edge.
        /// </summary>
        private void DrawItemRow(Rect rect, AggregatedEntry e, int index)
        {
            bool selected = selectedDef == e.def && selectedStuff == e.stuff;
            bool hover = Mouse.IsOver(rect);

            if (selected)
            {
                Widgets.DrawBoxSolid(rect, Pal.AccentDeep);
                Widgets.DrawBoxSolid(new Rect(rect.x, rect.y, 3f, rect.height), Pal.Accent);
            }
            else if (hover)
            {
                Widgets.DrawBoxSolid(rect, Pal.RowHover);
            }

            SN_FavoritesComponent favs = SN_FavoritesComponent.Instance;
            bool starred = favs != null && favs.IsFavorite(e.def);
            Rect starRect = new Rect(rect.x + 4f, rect.y, 20f, rect.height);
            Color starColor = starred ? new Color(0.95f, 0.78f, 0.30f) : (hover ? Pal.TextDim : Pal.TextMuted);
            using (new TextBlock(GameFont.Small, TextAnchor.MiddleCenter, starColor))
            {
                Widgets.Label(starRect, starred ? "★" : "☆");
            }
            // Toggling a favourite invalidates the cache so the favourites view adds or drops the
            // entry on the next frame.
            if (favs != null && Widgets.ButtonInvisible(starRect))
            {
                favs.Toggle(e.def);
                InvalidateCache();
                SoundDefOf.Tick_Tiny.PlayOneShotOnCamera();
            }

            float iconSize = rect.height - 8f;
            Rect iconBg = new Rect(rect.x + StarW + 2f, rect.y + 4f, iconSize, iconSize);
            Widgets.DrawBoxSolid(iconBg, Pal.BgDark);
            Widgets.ThingIcon(iconBg.ContractedBy(2f), e.def, e.stuff, null, 1f);

            float valueX = rect.xMax - ColValueW;
            float massX = valueX - ColMassW;
            float countX = massX - ColCountW;
            float nameX = iconBg.xMax + 8f;

            using (new TextBlock(GameFont.Small, TextAnchor.MiddleLeft, selected ? Pal.TextBright : new Color(0.800f, 0.830f, 0.860f)))
            {
                Widgets.Label(new Rect(nameX, rect.y, countX - nameX - 6f, rect.height), e.def.LabelCap);
            }
            using (new TextBlock(GameFont.Small, TextAnchor.MiddleRight, Pal.Accent))
            {
                Widgets.Label(new Rect(countX, rect.y, 76f, rect.height), e.countStr);
            }
            using (new TextBlock(GameFont.Small, TextAnchor.MiddleRight, Pal.TextDim))
            {
                Widgets.Label(new Rect(massX, rect.y, 62f, rect.height), e.massStr);
                Widgets.Label(new Rect(valueX, rect.y, 80f, rect.height), e.valueStr);
            }

            TooltipHandler.TipRegion(rect, () => BuildRowTooltip(e), index * 23984733);

            // The selection hit area starts after the star column, so a star click only toggles
            // the favourite.
            if (Widgets.ButtonInvisible(new Rect(rect.x + StarW, rect.y, rect.width - StarW, rect.height)))
            {
                selectedDef = e.def;
                selectedStuff = e.stuff;
                takeAmount = Mathf.Min(e.totalCount, takeAmount);
                takeAmountBuffer = takeAmount.ToString();
                SoundDefOf.Tick_Tiny.PlayOneShotOnCamera();
            }
        }

        /// <summary>
        /// Tooltip text is the capitalised label, a blank line, then the def's description.
        /// </summary>
        private string BuildRowTooltip(AggregatedEntry e)
        {
            return $"{e.def.LabelCap}\n\n{e.def.description}";
        }

        /// <summary>
        /// Shows the selected item with its stock and the take controls. Stock is looked up in
        /// cachedEntries rather than the visible list, so a selection survives search and category
        /// filters. It is dropped once the item leaves the current server scope or runs out.
        /// </summary>
        private void DrawActionBar(Rect rect)
        {
            RoundRect(rect, Pal.PanelHi, Pal.Accent);
            Rect inner = rect.ContractedBy(12f);

            if (selectedDef == null)
            {
                using (new TextBlock(GameFont.Small, TextAnchor.MiddleCenter, Pal.TextMuted))
                {
                    Widgets.Label(inner, "StorageNetwork_NoSelection".Translate());
                }
                return;
            }

            int availableCount = 0;
            for (int i = 0; i < cachedEntries.Count; i++)
            {
                if (cachedEntries[i].def == selectedDef && cachedEntries[i].stuff == selectedStuff)
                {
                    availableCount = cachedEntries[i].totalCount;
                    break;
                }
            }

            // Zero means the selection is no longer in the cache; clearing it here makes the next
            // frame show the no-selection prompt.
            if (availableCount == 0)
            {
                selectedDef = null;
                selectedStuff = null;
                return;
            }

            Rect selRow = new Rect(inner.x, inner.y, inner.width, 36f);
            Rect iconBg = new Rect(selRow.x, selRow.y + 1f, 34f, 34f);
            Widgets.DrawBoxSolid(iconBg, Pal.BgDark);
            Widgets.ThingIcon(iconBg.ContractedBy(3f), selectedDef, selectedStuff);

            const float availW = 150f;
            Rect nameRect = new Rect(iconBg.xMax + 8f, selRow.y, selRow.width - (iconBg.width + 8f) - availW, 36f);
            using (new TextBlock(GameFont.Small, TextAnchor.MiddleLeft, Pal.TextBright))
            {
                Widgets.Label(nameRect, selectedDef.LabelCap);
            }
            Rect availRect = new Rect(selRow.xMax - availW, selRow.y, availW, 36f);
            using (new TextBlock(GameFont.Small, TextAnchor.MiddleRight, Pal.TextDim))
            {
                Widgets.Label(availRect, "StorageNetwork_Available".Translate(availableCount.ToString("N0")));
            }

            Rect takeRow = new Rect(inner.x, selRow.yMax + 8f, inner.width, inner.yMax - selRow.yMax - 8f);
            float tx = takeRow.x;

            // Clamped every frame so the amount stays between 1 and the current stock, even after
            // the stock shrinks.
            takeAmount = Mathf.Clamp(takeAmount, 1, availableCount);

            Rect numBg = new Rect(tx, takeRow.y, 58f, takeRow.height);
            RoundRect(numBg, Pal.BgDark, Pal.Border);
            // The numeric field limits typed input to the range 1 through availableCount.
            Widgets.TextFieldNumeric(numBg.ContractedBy(2f), ref takeAmount, ref takeAmountBuffer, 1, availableCount);
            tx += 62f;

            // Step buttons move the amount by 1 or 10 within 1 and the stock, rewriting the buffer
            // each time so the field shows the change.
            if (DrawButton(new Rect(tx, takeRow.y, 38f, takeRow.height), "-10", false))
            {
                takeAmount = Mathf.Max(1, takeAmount - 10);
                takeAmountBuffer = takeAmount.ToString();
            }
            tx += 42f;
            if (DrawButton(new Rect(tx, takeRow.y, 38f, takeRow.height), "-1", false))
            {
                takeAmount = Mathf.Max(1, takeAmount - 1);
                takeAmountBuffer = takeAmount.ToString();
            }
            tx += 42f;
            if (DrawButton(new Rect(tx, takeRow.y, 38f, takeRow.height), "+1", false))
            {
                takeAmount = Mathf.Min(availableCount, takeAmount + 1);
                takeAmountBuffer = takeAmount.ToString();
            }
            tx += 42f;
            if (DrawButton(new Rect(tx, takeRow.y, 38f, takeRow.height), "+10", false))
            {
                takeAmount = Mathf.Min(availableCount, takeAmount + 10);
                takeAmountBuffer = takeAmount.ToString();
            }
            tx += 46f;

            // Sets the amount to one full stack of the def, or to the whole stock if that is
            // smaller; a stack limit of 75 with 40 stored gives 40.
            int stack = selectedDef.stackLimit;
            const float stackW = 66f;
            if (DrawButton(new Rect(tx, takeRow.y, stackW, takeRow.height), "StorageNetwork_Stack".Translate(stack), false))
            {
                takeAmount = Mathf.Min(availableCount, stack);
                takeAmountBuffer = takeAmount.ToString();
            }
            tx += stackW + 4f;

            const float allW = 50f;
            if (DrawButton(new Rect(tx, takeRow.y, allW, takeRow.height), "StorageNetwork_All".Translate(), false))
            {
                takeAmount = availableCount;
                takeAmountBuffer = takeAmount.ToString();
            }
            tx += allW + 8f;

            // The take button fills whatever width is left after the fixed-width controls.
            Rect takeRect = new Rect(tx, takeRow.y, takeRow.xMax - tx, takeRow.height);
            if (DrawButton(takeRect, "StorageNetwork_Take".Translate(), true))
            {
                DoTake();
            }
        }

        /// <summary>
        /// Asks the terminal to drop takeAmount of the selected def and stuff. A positive returned
        /// count posts a message pointing at the terminal and invalidates the cache. Zero or less
        /// posts a rejection message. The selection and amount are left as they are either way.
        /// </summary>
        private void DoTake()
        {
            if (selectedDef == null || takeAmount <= 0)
            {
                return;
            }

            // The message reports the count the terminal returns rather than the amount requested.
            int dropped = terminal.TryDropThing(selectedDef, selectedStuff, takeAmount);
            if (dropped > 0)
            {
                SoundDefOf.Tick_Low.PlayOneShotOnCamera();
                Messages.Message(
                    "StorageNetwork_Dropped".Translate(dropped, selectedDef.LabelCap),
                    new LookTargets(terminal),
                    MessageTypeDefOf.NeutralEvent,
                    historical: false);
                InvalidateCache();
            }
            else
            {
                Messages.Message(
                    "StorageNetwork_DropFailed".Translate(selectedDef.LabelCap),
                    MessageTypeDefOf.RejectInput,
                    historical: false);
            }
        }

        /// <summary>
        /// Setting the stored hash to -1 makes the next comparison in _RefreshCacheIfNeeded fail,
        /// so the next frame rebuilds.
        /// </summary>
        private void InvalidateCache()
        {
            cachedContentHash = -1;
        }

        private void RefreshCacheIfNeeded()
        {
            long t0 = Profiler.StartSample();
            try { _RefreshCacheIfNeeded(); }
            finally { Profiler.EndSample("Window.RefreshCacheIfNeeded", t0); }
        }

        /// <summary>
        /// Rebuilds every cached list and string only when the content hash or the search text
        /// differs from the last build. Order matters: the server is validated before stacks are
        /// read from it, and entries are sorted before category tabs and the visible list are
        /// derived from them. The stats use the same server scope as the entries.
        /// </summary>
        private void _RefreshCacheIfNeeded()
        {
            int hash = ComputeContentHash();
            string search = searchWidget.filter.Text ?? "";
            if (hash == cachedContentHash && search == cachedSearch)
            {
                return;
            }
            cachedContentHash = hash;
            cachedSearch = search;

            StorageNetwork network = terminal.Network;
            // A selected server that has despawned or left the network falls back to All before
            // anything is read from it.
            if (selectedServer != null)
            {
                if (network == null || !selectedServer.Spawned || !network.Servers.Contains(selectedServer))
                {
                    selectedServer = null;
                }
            }

            RebuildServerTabs(network);

            // Stacks merge by def and stuff, so the same item in different materials stays
            // separate, while stacks of identical items add up.
            Dictionary<(ThingDef, ThingDef), AggregatedEntry> aggregated = new Dictionary<(ThingDef, ThingDef), AggregatedEntry>();
            IEnumerable<ThingDef> defs = selectedServer != null ? selectedServer.GetDistinctDefs() : terminal.GetDistinctDefs();
            foreach (ThingDef def in defs)
            {
                List<Thing> stacks = selectedServer != null ? selectedServer.GetStacksByDef(def) : terminal.GetStacksByDef(def);
                for (int i = 0; i < stacks.Count; i++)
                {
                    Thing stack = stacks[i];
                    if (stack == null)
                    {
                        continue;
                    }
                    (ThingDef, ThingDef) key = (stack.def, stack.Stuff);
                    if (!aggregated.TryGetValue(key, out AggregatedEntry entry))
                    {
                        entry = new AggregatedEntry
                        {
                            def = stack.def,
                            stuff = stack.Stuff,
                            topCategory = TopLevelCategoryOf(stack.def)
                        };
                        aggregated[key] = entry;
                    }
                    entry.totalCount += stack.stackCount;
                    // Mass and market value are per-unit figures multiplied by stack size; three
                    // stacks of 10 at 0.5 kg each give a totalMass of 15.
                    entry.totalMass += stack.GetStatValue(StatDefOf.Mass, true) * stack.stackCount;
                    entry.totalValue += stack.MarketValue * stack.stackCount;
                }
            }

            cachedEntries = new List<AggregatedEntry>(aggregated.Values);
            for (int i = 0; i < cachedEntries.Count; i++)
            {
                AggregatedEntry e = cachedEntries[i];
                // Display strings are formatted once here, so drawing does no per-frame number
                // formatting.
                e.countStr = "×" + e.totalCount.ToString("N0");
                e.massStr = e.totalMass.ToString("F1");
                e.valueStr = e.totalValue.ToString("F0");
            }

            // Compares in ascending order, then negates the result for descending; the name sort
            // ignores case.
            cachedEntries.Sort((a, b) =>
            {
                int cmp = sortMode switch
                {
                    SortMode.Quantity => a.totalCount.CompareTo(b.totalCount),
                    SortMode.MarketValue => a.totalValue.CompareTo(b.totalValue),
                    SortMode.Mass => a.totalMass.CompareTo(b.totalMass),
                    _ => string.Compare(a.def.label, b.def.label, System.StringComparison.OrdinalIgnoreCase)
                };
                return sortDescending ? -cmp : cmp;
            });

            // Category tabs come from all cached entries, not the filtered ones, so tabs stay put
            // while a search hides their items. A chosen category that is missing from the new
            // tabs is cleared.
            RebuildCategoryTabs();
            if (selectedCategory != null && !_categoryTabs.Contains(selectedCategory))
            {
                selectedCategory = null;
            }

            BuildVisibleEntries();

            // Without a network the title gets a warning suffix and colour.
            bool netOk = network != null;
            _headerWarn = !netOk;
            _cachedHeaderTitle = netOk
                ? "StorageNetwork_TerminalTitle".Translate().ToString()
                : "StorageNetwork_TerminalTitle".Translate() + "  —  " + "StorageNetwork_HeaderNoNetwork".Translate();

            // Header stats come straight from the server or terminal totals, not from the merged
            // entries, so filters do not change them.
            int statStacks;
            int statItems;
            float statMass;
            if (selectedServer != null)
            {
                statStacks = selectedServer.GetStackCount();
                statItems = selectedServer.GetTotalCount();
                statMass = selectedServer.GetTotalMass();
            }
            else
            {
                statStacks = terminal.GetStackCount();
                statItems = terminal.GetTotalCount();
                statMass = terminal.GetTotalMass();
            }
            _statStacks = statStacks.ToString("N0");
            _statItems = statItems.ToString("N0");
            _statMass = statMass.ToString("F1");

            // The arrow shows the current direction next to the mode name.
            _cachedSortLabel = GetSortLabel(sortMode) + (sortDescending ? "   ↓" : "   ↑");
        }

        /// <summary>
        /// Collects the network's spawned servers and orders them by thingIDNumber, so tab order
        /// stays fixed between rebuilds. When a server type occurs more than once, each one gets
        /// its short label plus a running number. Two small servers and one large give the small
        /// label with 1 and 2, and the plain large label.
        /// </summary>
        private void RebuildServerTabs(StorageNetwork network)
        {
            _serverTabs.Clear();
            _serverTabLabels.Clear();
            if (network == null)
            {
                return;
            }

            foreach (Building_StorageServer s in network.Servers)
            {
                if (s == null || !s.Spawned)
                {
                    continue;
                }
                _serverTabs.Add(s);
            }

            _serverTabs.Sort((a, b) => a.thingIDNumber.CompareTo(b.thingIDNumber));

            Dictionary<string, int> typeCounts = new Dictionary<string, int>();
            foreach (Building_StorageServer s in _serverTabs)
            {
                typeCounts.TryGetValue(s.def.defName, out int c);
                typeCounts[s.def.defName] = c + 1;
            }

            Dictionary<string, int> typeIndex = new Dictionary<string, int>();
            foreach (Building_StorageServer s in _serverTabs)
            {
                string shortLabel = ServerShortLabel(s);
                if (typeCounts[s.def.defName] > 1)
                {
                    typeIndex.TryGetValue(s.def.defName, out int n);
                    typeIndex[s.def.defName] = n + 1;
                    _serverTabLabels.Add(shortLabel + " " + (n + 1));
                }
                else
                {
                    _serverTabLabels.Add(shortLabel);
                }
            }
        }

        /// <summary>
        /// Collects each distinct non-null top category among the entries and sorts them by label,
        /// ignoring case; entries without a category show only under All.
        /// </summary>
        private void RebuildCategoryTabs()
        {
            _categoryTabs.Clear();
            HashSet<ThingCategoryDef> seen = new HashSet<ThingCategoryDef>();
            for (int i = 0; i < cachedEntries.Count; i++)
            {
                ThingCategoryDef c = cachedEntries[i].topCategory;
                if (c != null && seen.Add(c))
                {
                    _categoryTabs.Add(c);
                }
            }
            _categoryTabs.Sort((a, b) => string.Compare(a.label, b.label, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// With no filter active, the visible list is cachedEntries itself. Otherwise an entry must
        /// pass every active filter: favourites, category and search. Favourites match by def only,
        /// so every material of a starred def shows. The no-results flag lets the search widget
        /// mark a search that matched nothing.
        /// </summary>
        private void BuildVisibleEntries()
        {
            bool searching = searchWidget.filter.Active;
            bool categorized = selectedCategory != null;

            bool favActive = favoritesTab;
            if (!searching && !categorized && !favActive)
            {
                _visibleEntries = cachedEntries;
            }
            else
            {
                // The favourites component is fetched only for the favourites view; if it is
                // missing, that view shows nothing.
                SN_FavoritesComponent favs = favActive ? SN_FavoritesComponent.Instance : null;
                List<AggregatedEntry> visible = new List<AggregatedEntry>(cachedEntries.Count);
                for (int i = 0; i < cachedEntries.Count; i++)
                {
                    AggregatedEntry e = cachedEntries[i];
                    if (favActive && (favs == null || !favs.IsFavorite(e.def)))
                    {
                        continue;
                    }
                    if (categorized && e.topCategory != selectedCategory)
                    {
                        continue;
                    }
                    if (searching && !searchWidget.filter.Matches(e.def.label))
                    {
                        continue;
                    }
                    visible.Add(e);
                }
                _visibleEntries = visible;
            }
            searchWidget.noResultsMatched = _visibleEntries.Count == 0 && searchWidget.filter.Active;
        }

        /// <summary>
        /// Walks up from the def's first category and stops one level below the root, where the
        /// parent has no parent of its own. For a chain root → A → B starting at B the result is A.
        /// A category directly under the root returns itself, and a def without categories returns
        /// null.
        /// </summary>
        private static ThingCategoryDef TopLevelCategoryOf(ThingDef def)
        {
            List<ThingCategoryDef> cats = def.thingCategories;
            if (cats == null || cats.Count == 0)
            {
                return null;
            }
            ThingCategoryDef cat = cats[0];
            while (cat.parent != null && cat.parent.parent != null)
            {
                cat = cat.parent;
            }
            return cat;
        }

        /// <summary>
        /// Maps known server def names to short translated captions and falls back to the def label
        /// with its first letter capitalised.
        /// </summary>
        private static string ServerShortLabel(Building_StorageServer s)
        {
            return s.def.defName switch
            {
                "SN_Server_Small" => "StorageNetwork_ServerShortSmall".Translate(),
                "SN_Server_Large" => "StorageNetwork_ServerShortLarge".Translate(),
                "SN_Server_XLarge" => "StorageNetwork_ServerShortXLarge".Translate(),
                "SN_FoodServer" => "StorageNetwork_ServerShortFood".Translate(),
                _ => s.def.label.CapitalizeFirst()
            };
        }

        private int ComputeContentHash()
        {
            long t0 = Profiler.StartSample();
            try { return _ComputeContentHash(); }
            finally { Profiler.EndSample("Window.ComputeContentHash", t0); }
        }

        /// <summary>
        /// Folds the index version, sort mode, sort direction and network presence into one int;
        /// unchecked lets the multiplications wrap instead of throwing. Server, category, favourite
        /// and take changes are not part of it and rely on InvalidateCache, while search changes
        /// rely on the separate text comparison.
        /// </summary>
        private int _ComputeContentHash()
        {
            unchecked
            {
                int hash = terminal.IndexVersion;
                hash = hash * 397 * 31 + (int)sortMode;
                hash = hash * 31 + (sortDescending ? 1 : 0);
                hash = hash * 31 + (terminal.Network != null ? 1 : 0);
                return hash;
            }
        }

        /// <summary>
        /// Resets the search widget when the window closes.
        /// </summary>
        public override void PreClose()
        {
            base.PreClose();
            searchWidget.Reset();
        }

        /// <summary>
        /// One merged list line holding totals over every stack that shares a def and stuff. It
        /// also carries the top category used by the tabs and the preformatted display strings.
        /// Because it is a class, the formatting loop updates entries in place inside the list.
        /// </summary>
        private class AggregatedEntry
        {
            public ThingDef def;
            public ThingDef stuff;
            public int totalCount;
            public float totalMass;
            public float totalValue;
            public ThingCategoryDef topCategory;
            public string countStr;
            public string massStr;
            public string valueStr;
        }
    }
}
