// Plain stand-in for RimWorld's IMGUI helpers (Widgets, Text, Mouse, TooltipHandler, QuickSearchWidget,
// Messages). Nothing is rendered: each call records what it would draw in UIRecord, and a click that a
// host queues with UIRecord.ClickAt reaches the first button drawn under that point.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public class DrawnItem
    {
        public string Kind;
        public Rect Rect;
        public string Text;
        public override string ToString() => $"{Kind} {Rect}: {Text}";
    }

    public static class UIRecord
    {
        public static readonly List<DrawnItem> Drawn = new List<DrawnItem>();
        public static readonly List<string> Messages = new List<string>();
        private static Vector2? pendingClick;
        private static readonly Stack<Vector2> offsets = new Stack<Vector2>();

        public static void ClickAt(Vector2 p) => pendingClick = p;
        public static string PendingTyped;
        public static void BeginFrame() { Drawn.Clear(); offsets.Clear(); }
        internal static Rect ToScreen(Rect r)
        {
            foreach (var o in offsets) { r.x += o.x; r.y += o.y; }
            return r;
        }
        internal static void PushOffset(Vector2 o) => offsets.Push(o);
        internal static void PopOffset() { if (offsets.Count > 0) offsets.Pop(); }
        internal static void Add(string kind, Rect r, string text) => Drawn.Add(new DrawnItem { Kind = kind, Rect = ToScreen(r), Text = text });
        internal static bool Clicked(Rect r)
        {
            if (pendingClick == null || !ToScreen(r).Contains(pendingClick.Value)) return false;
            pendingClick = null;
            return true;
        }
        internal static bool Over(Rect r) => pendingClick != null && ToScreen(r).Contains(pendingClick.Value);
    }

    public static class GenUI
    {
        public static Rect ContractedBy(this Rect r, float margin) => new Rect(r.x + margin, r.y + margin, r.width - 2f * margin, r.height - 2f * margin);
        public static Rect ExpandedBy(this Rect r, float margin) => r.ContractedBy(-margin);
    }

    public static class Text
    {
        public static GameFont Font = GameFont.Small;
        public static TextAnchor Anchor = TextAnchor.UpperLeft;
        /// <summary>
        /// Width is a fixed 6, 7 or 10 units per character by font ("Hello" in Small gives 35),
        /// unlike RimWorld, which measures the glyphs of the font.
        /// </summary>
        public static Vector2 CalcSize(string text) => new Vector2((text ?? "").Length * (Font == GameFont.Tiny ? 6f : Font == GameFont.Small ? 7f : 10f), LineHeight);
        public static float LineHeight => Font == GameFont.Tiny ? 18f : Font == GameFont.Small ? 22f : 30f;
    }

    /// <summary>Sets font, anchor and colour for a using block and restores them after.</summary>
    public struct TextBlock : IDisposable
    {
        private readonly GameFont font;
        private readonly TextAnchor anchor;
        private readonly Color color;
        public TextBlock(GameFont newFont) : this(newFont, Text.Anchor, GUI.color) { }
        public TextBlock(GameFont newFont, TextAnchor newAnchor) : this(newFont, newAnchor, GUI.color) { }
        public TextBlock(GameFont newFont, TextAnchor newAnchor, Color newColor)
        {
            font = Text.Font; anchor = Text.Anchor; color = GUI.color;
            Text.Font = newFont; Text.Anchor = newAnchor; GUI.color = newColor;
        }
        public void Dispose() { Text.Font = font; Text.Anchor = anchor; GUI.color = color; }
    }

    public static class Mouse
    {
        /// <summary>
        /// True only while a queued click lies in the rect, unlike RimWorld, which tests where the
        /// cursor is.
        /// </summary>
        public static bool IsOver(Rect rect) => UIRecord.Over(rect);
    }

    public static class TooltipHandler
    {
        public static void TipRegion(Rect rect, string tip) => UIRecord.Add("Tip", rect, tip);
        /// <summary>
        /// Records nothing in this stub, unlike the string overload and unlike RimWorld, which
        /// shows the getter's text on hover.
        /// </summary>
        public static void TipRegion(Rect rect, Func<string> textGetter, int uniqueId) { }
    }

    public static class Widgets
    {
        public static void Label(Rect rect, string label) => UIRecord.Add("Label", rect, label);
        public static void DrawBoxSolid(Rect rect, Color color) { }
        public static void DrawAtlas(Rect rect, Texture2D atlas) { }
        public static void DrawLineHorizontal(float x, float y, float length, Color color) { }
        public static void ThingIcon(Rect rect, ThingDef thingDef, ThingDef stuffDef = null, object thingStyleDef = null, float scale = 1f, Color? color = null, int? graphicIndexOverride = null)
            => UIRecord.Add("Icon", rect, thingDef?.label);

        public static bool ButtonInvisible(Rect butRect, bool doMouseoverSound = true) => UIRecord.Clicked(butRect);

        public static bool ButtonText(Rect rect, string label, bool drawBackground = true, bool doMouseoverSound = true, bool active = true)
        {
            UIRecord.Add("Button", rect, label);
            return active && UIRecord.Clicked(rect);
        }

        public static void CheckboxLabeled(Rect rect, string label, ref bool checkOn)
        {
            if (UIRecord.Clicked(rect)) checkOn = !checkOn;
            UIRecord.Add("Checkbox", rect, label + ": " + (checkOn ? "on" : "off"));
        }

        public static void TextFieldNumeric<T>(Rect rect, ref T val, ref string buffer, float min = 0f, float max = 1e9f) where T : struct
        {
            UIRecord.Add("Field", rect, buffer ?? val.ToString());
            if (buffer != null && float.TryParse(buffer, out float f))
                val = (T)Convert.ChangeType(Mathf.Clamp(f, min, max), typeof(T));
        }

        /// <summary>
        /// Only shifts later rects by the scroll offset; nothing is clipped to outRect and no
        /// scrollbar takes input, unlike RimWorld.
        /// </summary>
        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect, bool showScrollbars = true)
            => UIRecord.PushOffset(new Vector2(outRect.x - scrollPosition.x, outRect.y - scrollPosition.y));

        public static void EndScrollView() => UIRecord.PopOffset();
    }

    public class QuickSearchFilter
    {
        private string text = "";
        public string Text { get => text; set => text = value ?? ""; }
        public bool Active => text.Length > 0;
        public bool Matches(string value) => !Active || (value ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public class QuickSearchWidget
    {
        public readonly QuickSearchFilter filter = new QuickSearchFilter();
        public bool noResultsMatched;
        private string shownText = "";

        /// <summary>Fires onFilterChange when the filter text differs from the one last drawn.</summary>
        public void OnGUI(Rect rect, Action onFilterChange = null)
        {
            if (UIRecord.PendingTyped != null) { filter.Text = UIRecord.PendingTyped; UIRecord.PendingTyped = null; }
            UIRecord.Add("Search", rect, filter.Text);
            if (filter.Text == shownText) return;
            shownText = filter.Text;
            onFilterChange?.Invoke();
        }

        public void Reset() { filter.Text = ""; }
    }

    public class MessageTypeDef : Def { }

    public static class Messages
    {
        /// <summary>
        /// Only the text is kept here, and the message type is ignored, unlike RimWorld, which
        /// shows the message on screen.
        /// </summary>
        public static void Message(string text, MessageTypeDef def, bool historical = true) => UIRecord.Messages.Add(text);
        public static void Message(string text, LookTargets lookTargets, MessageTypeDef def, bool historical = true) => UIRecord.Messages.Add(text);
    }

    public class LookTargets
    {
        public LookTargets(Thing t) { }
        public static implicit operator LookTargets(Thing t) => new LookTargets(t);
    }
}
