/*
 * Builds the mod's UI widgets from parts borrowed from the game's inventory window. Init must run
 * first: it records the fonts, chooses the panel backdrop, stores the button, slider and slot
 * templates in static fields, and reads the slot size. Every factory method after that reads this
 * shared static state. Clone copies a template under a hidden holder, strips its scripts and then
 * moves it to the caller's parent. The layout helpers size widgets inside layout groups, and the
 * nested StepScroll and Slot behaviours turn pointer events into content movement or caller
 * callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace StorageNetwork
{
    // Everything is built from parts the game itself already uses: the
    // NorseBold / Averia TextMeshPro fonts, the background the inventory window
    // draws (or a configured or built-in wood panel sprite), and clones of the
    // inventory's take-all button, one of its sliders and its slot prefab, with
    // the game's own scripts removed.
    internal static class UiKit
    {
        /// <summary>
        /// Shared palette: Orange marks active or selected state (button labels, the input caret,
        /// the slot glow), TextColor is the default label colour, and Muted is used for secondary
        /// text such as placeholders and slot corners.
        /// </summary>
        internal static readonly Color Orange = new Color(1f, 0.69f, 0.29f);
        internal static readonly Color TextColor = new Color(0.93f, 0.87f, 0.76f);
        internal static readonly Color Muted = new Color(0.80f, 0.72f, 0.60f);
        internal static readonly Color Warn = new Color(1f, 0.68f, 0.56f);

        /// <summary>
        /// Both fonts are set by Init, and Norse falls back to Body when no matching font is found.
        /// </summary>
        internal static TMP_FontAsset Norse;
        internal static TMP_FontAsset Body;
        /// <summary>
        /// Wood and the _wood fields below form one set that Panel copies onto a new Image; Init
        /// and FindInventoryBackdrop always write them together.
        /// </summary>
        internal static Sprite Wood;
        private static Image.Type _woodType = Image.Type.Sliced;
        private static Color _woodColor = Color.white;
        private static float _woodPpu = 1f;
        /// <summary>
        /// Non-null only when the copied inventory image used a material other than its default.
        /// </summary>
        private static Material _woodMaterial;
        internal static Sprite Field;
        /// <summary>
        /// Templates taken from the inventory GUI by Init; they stay null until Init has run.
        /// </summary>
        private static GameObject _button;
        private static GameObject _slider;
        private static GameObject _slot;
        /// <summary>
        /// Inactive, scene-independent parent that fresh clones sit under while their scripts are
        /// removed.
        /// </summary>
        private static GameObject _holder;
        /// <summary>
        /// Defaults to 64x64 and is replaced by the slot prefab's size when that prefab is larger
        /// than 10 in both axes.
        /// </summary>
        internal static Vector2 SlotSize = new Vector2(64f, 64f);

        /// <summary>
        /// Must run before any factory method. It throws when no font, button template or slot
        /// template can be found, and each run resets the fonts and backdrop so nothing carries
        /// over from an earlier GUI.
        /// </summary>
        internal static void Init(InventoryGui gui)
        {
            Body = null;
            Norse = null;
            // Includes inactive children, so hidden tabs and dialogs of the inventory window also
            // count as font sources.
            foreach (var t in gui.GetComponentsInChildren<TMP_Text>(true))
            {
                if (t == null || t.font == null)
                {
                    continue;
                }
                // Fonts are matched by a case-insensitive substring of the asset name, and the
                // first match for each font wins.
                string fname = t.font.name.ToLowerInvariant();
                if (Norse == null && fname.Contains("norse"))
                {
                    Norse = t.font;
                }
                if (Body == null && fname.Contains("averia"))
                {
                    Body = t.font;
                }
            }
            if (Body == null)
            {
                // Fallback: any font the existing texts use
                var any = gui.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => t != null && t.font != null);
                if (any != null)
                {
                    Body = any.font;
                }
            }
            // Norse only stays null here if Body is null too, and that case throws just below.
            if (Norse == null)
            {
                Norse = Body;
            }
            if (Body == null)
            {
                throw new Exception("No TextMeshPro font found in the inventory GUI");
            }

            // Indexes every loaded sprite by name, including ones no scene object uses. When names
            // repeat, the first sprite found is kept.
            var sprites = new Dictionary<string, Sprite>();
            foreach (var s in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                if (s != null && !sprites.ContainsKey(s.name))
                {
                    sprites[s.name] = s;
                }
            }
            // Panel backdrop precedence: the config (built-in sprite name), then a
            // sprite copied from the inventory window, then a built-in fallback,
            // then a plain colour.
            Wood = null;
            _woodMaterial = null;
            // The config value is trimmed, and an empty value means no override.
            string backdropSprite = Plugin.BackdropSprite.Value.Trim();
            if (backdropSprite.Length > 0 && sprites.TryGetValue(backdropSprite, out Sprite backdrop))
            {
                Wood = backdrop;
                // Nine-slicing needs a sprite border, so a borderless sprite is drawn as Simple.
                _woodType = Wood.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
                _woodColor = Color.white;
                _woodPpu = 1f;
                Plugin.Log.LogInfo("Panel backdrop: using sprite '" + backdropSprite + "' from the config");
            }
            else
            {
                if (backdropSprite.Length > 0)
                {
                    Plugin.Log.LogWarning("Panel backdrop: sprite '" + backdropSprite + "' from the config was not found");
                }
                // May leave Wood null, and then the built-in fallback below applies.
                FindInventoryBackdrop(gui);
            }
            if (Wood == null)
            {
                // Tries the built-in panel sprites in order. If none exists, Wood stays null and
                // Panel draws the caller's plain fallback colour.
                Wood = FindSprite(
                    sprites, "woodpanel_playerinventory", "woodpanel_settings", "woodpanel_trophys");
                _woodType = Wood != null && Wood.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
                // The built-in sprite is tinted darker instead of being drawn at full white.
                _woodColor = new Color(0.62f, 0.58f, 0.55f, 1f);
                _woodPpu = 1f;
                Plugin.Log.LogInfo("Panel backdrop: inventory background not found, using "
                    + (Wood != null ? Wood.name : "a plain colour"));
            }
            // May be null, in which case MakeInput uses a translucent black fill.
            Field = FindSprite(sprites, "text_field", "InputField");
            _button = gui.m_takeAllButton != null ? gui.m_takeAllButton.gameObject : null;
            // Takes the first slider anywhere in the GUI. If there is none, MakeSlider returns
            // null instead of throwing.
            var slider = gui.GetComponentsInChildren<Slider>(true).FirstOrDefault(x => x != null);
            _slider = slider != null ? slider.gameObject : null;
            _slot = gui.m_playerGrid != null ? gui.m_playerGrid.m_elementPrefab : null;
            if (_button == null)
            {
                throw new Exception("Inventory button template not found");
            }
            if (_slot == null)
            {
                throw new Exception("Inventory slot template not found");
            }
            var sr = _slot.GetComponent<RectTransform>();
            // Example: a 70x70 prefab sets SlotSize to 70x70, while a prefab sized 0x0 by a layout
            // group keeps the 64x64 default.
            if (sr != null && sr.sizeDelta.x > 10f && sr.sizeDelta.y > 10f)
            {
                SlotSize = sr.sizeDelta;
            }
        }

        // Copies the look of the player's inventory panel: every visible, opaque
        // image of the inventory window that covers most of the player panel is
        // scored, and the best one's sprite, type, colour and material become our
        // panel's background.
        private static void FindInventoryBackdrop(InventoryGui gui)
        {
            // Without the player panel there is no reference rectangle, so Wood stays null.
            if (gui.m_player == null)
            {
                return;
            }
            // All comparisons are made in world space against the player panel's rectangle. The
            // area is floored at 1 so the divisions below never divide by zero.
            Rect screen = WorldRect(gui.m_player);
            float screenArea = Mathf.Max(1f, screen.width * screen.height);
            var candidates = new List<KeyValuePair<float, Image>>();
            foreach (var img in gui.GetComponentsInChildren<Image>(true))
            {
                // Only images that are actually drawn and mostly opaque are considered (alpha of
                // at least 0.6).
                if (img == null || img.sprite == null || !img.enabled || !img.gameObject.activeInHierarchy || img.color.a < 0.6f)
                {
                    continue;
                }
                // Never copy our own look - that is what we are replacing
                if (img.GetComponentInParent<NetworkPanelMarker>() != null)
                {
                    continue;
                }
                // Item slot images inside the player grid would match the panel's position, so
                // they are skipped.
                if (gui.m_playerGrid != null && img.transform.IsChildOf(gui.m_playerGrid.transform))
                {
                    continue;
                }
                Rect r = WorldRect(img.rectTransform);
                float area = r.width * r.height;
                // Images larger than 2.5 times the panel, such as full-screen backgrounds, are
                // skipped.
                if (area > screenArea * 2.5f)
                {
                    continue;
                }
                // Overlap with the player panel
                float overlap = Mathf.Min(r.xMax, screen.xMax) - Mathf.Max(r.xMin, screen.xMin);
                float overlapY = Mathf.Min(r.yMax, screen.yMax) - Mathf.Max(r.yMin, screen.yMin);
                if (overlap <= 0f || overlapY <= 0f)
                {
                    continue;
                }
                // cover is the fraction of the player panel that the image overlaps, and at least
                // 60% is required.
                float cover = overlap * overlapY / screenArea;
                if (cover < 0.6f)
                {
                    continue;
                }
                // Ranked by cover, less a penalty for a size unlike the panel's;
                // darken, shadow and mask images are pushed down
                float score = cover - Mathf.Abs(area / screenArea - 1f) * 0.25f;
                // Example: an image covering the whole panel with 1.2 times its area scores 1 -
                // 0.2 * 0.25 = 0.95. The same image with "shadow" in its name scores -0.05.
                string all = (img.name + " " + img.sprite.name).ToLowerInvariant();
                if (all.Contains("darken") || all.Contains("shadow") || all.Contains("mask"))
                {
                    score -= 1f;
                }
                candidates.Add(new KeyValuePair<float, Image>(score, img));
            }
            // Sorted highest score first. The top five are logged so a user can pick a
            // BackdropSprite name.
            candidates.Sort((a, b) => b.Key.CompareTo(a.Key));
            foreach (var c in candidates.Take(5))
            {
                Plugin.Log.LogInfo(string.Format(
                    "Panel backdrop candidate: '{0}' sprite '{1}' score {2:0.00}",
                    c.Value.name, c.Value.sprite.name, c.Key));
            }
            if (candidates.Count == 0)
            {
                return;
            }
            // The best candidate wins even when its score has been pushed below zero by a penalty.
            Image src = candidates[0].Value;
            Wood = src.sprite;
            _woodType = src.type;
            _woodColor = src.color;
            _woodPpu = src.pixelsPerUnitMultiplier;
            // Some backgrounds pair their sprite with their own material
            _woodMaterial = src.material != src.defaultMaterial ? src.material : null;
            Plugin.Log.LogInfo("Panel backdrop: copied '" + src.name + "' (sprite '"
                + src.sprite.name + "'). Set BackdropSprite in the config to override.");
        }

        /// <summary>
        /// Corner 0 is bottom-left and corner 2 is top-right, so the rectangle spans those two
        /// world-space corners.
        /// </summary>
        private static Rect WorldRect(RectTransform rt)
        {
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            return Rect.MinMaxRect(c[0].x, c[0].y, c[2].x, c[2].y);
        }

        /// <summary>
        /// Returns the sprite for the first name present in the index, or null if none of the names
        /// is present.
        /// </summary>
        private static Sprite FindSprite(Dictionary<string, Sprite> sprites, params string[] names)
        {
            foreach (string n in names)
            {
                if (sprites.TryGetValue(n, out Sprite s))
                {
                    return s;
                }
            }
            return null;
        }

        /// <summary>
        /// The new object takes its parent's layer so it is drawn and raycast like its siblings.
        /// SetParent with false keeps the fresh local values instead of preserving a world
        /// position.
        /// </summary>
        internal static GameObject NewUi(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// Fills the parent with the given insets. offsetMax is negated so positive right and top
        /// values move inward; for example Stretch(rt, 10, 10, 4, 4) leaves 10 on each side and 4
        /// above and below.
        /// </summary>
        internal static void Stretch(RectTransform rt, float left = 0, float right = 0, float top = 0, float bottom = 0)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(left, bottom);
            rt.offsetMax = new Vector2(-right, -top);
        }

        /// <summary>
        /// Any negative argument leaves that property untouched. The element is fetched or added,
        /// so repeated calls adjust the same LayoutElement.
        /// </summary>
        internal static LayoutElement Layout(GameObject go, float prefH = -1f, float prefW = -1f,
            float flexW = -1f, float flexH = -1f, float minH = -1f)
        {
            var le = go.GetComponent<LayoutElement>();
            if (le == null)
            {
                le = go.AddComponent<LayoutElement>();
            }
            // A preferred height also sets the minimum height, unless minH is given, and sets
            // flexible height to zero, unless flexH is given, so fixed-height rows do not grow.
            if (prefH >= 0)
            {
                le.preferredHeight = prefH;
                le.minHeight = minH >= 0 ? minH : prefH;
                if (flexH < 0)
                {
                    le.flexibleHeight = 0f;
                }
            }
            else if (minH >= 0)
            {
                le.minHeight = minH;
            }
            if (prefW >= 0)
            {
                // A preferred width is also used as the minimum width, so the layout cannot
                // squeeze the element narrower.
                le.preferredWidth = prefW;
                le.minWidth = prefW;
            }
            if (flexW >= 0)
            {
                le.flexibleWidth = flexW;
            }
            if (flexH >= 0)
            {
                le.flexibleHeight = flexH;
            }
            return le;
        }

        internal static LayoutElement Layout(Component c, float prefH = -1f, float prefW = -1f,
            float flexW = -1f, float flexH = -1f, float minH = -1f)
        {
            return Layout(c.gameObject, prefH, prefW, flexW, flexH, minH);
        }

        /// <summary>
        /// Children are stretched to the column's width and take their heights from their own
        /// layout elements, without being forced to expand vertically.
        /// </summary>
        internal static GameObject Column(Transform parent, float gap = 8f, string name = "Column")
        {
            var go = NewUi(name, parent);
            var g = go.AddComponent<VerticalLayoutGroup>();
            g.spacing = gap;
            g.childControlWidth = true;
            g.childControlHeight = true;
            g.childForceExpandWidth = true;
            g.childForceExpandHeight = false;
            return go;
        }

        /// <summary>
        /// The row's own height is fixed through Layout. Children fill that height and keep their
        /// own widths, aligned to the left.
        /// </summary>
        internal static GameObject Row(Transform parent, float height, float gap = 6f)
        {
            var go = NewUi("Row", parent);
            var g = go.AddComponent<HorizontalLayoutGroup>();
            g.spacing = gap;
            g.childAlignment = TextAnchor.MiddleLeft;
            g.childControlWidth = true;
            g.childControlHeight = true;
            g.childForceExpandWidth = false;
            g.childForceExpandHeight = true;
            Layout(go, height);
            return go;
        }

        /// <summary>
        /// Created inactive and only activated once font, size, colour and text are set, so the
        /// component first enables already configured. raycastTarget is off so clicks pass through
        /// to the button or slot beneath the text.
        /// </summary>
        internal static TextMeshProUGUI Label(Transform parent, string text, float size, Color color,
            bool norse = false, TextAlignmentOptions align = TextAlignmentOptions.Left)
        {
            var go = NewUi("Text", parent);
            go.SetActive(false);
            var t = go.AddComponent<TextMeshProUGUI>();
            t.font = norse ? Norse : Body;
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            t.richText = true;
            t.textWrappingMode = TextWrappingModes.Normal;
            t.raycastTarget = false;
            t.text = text;
            go.SetActive(true);
            return t;
        }

        /// <summary>
        /// Adds the backdrop Image to the given object, or the fallback colour when Init found no
        /// backdrop sprite.
        /// </summary>
        internal static Image Panel(GameObject go, Color fallback)
        {
            var img = go.AddComponent<Image>();
            if (Wood != null)
            {
                img.sprite = Wood;
                img.type = _woodType;
                img.color = _woodColor;
                img.pixelsPerUnitMultiplier = _woodPpu;
                if (_woodMaterial != null)
                {
                    img.material = _woodMaterial;
                }
            }
            else
            {
                img.color = fallback;
            }
            return img;
        }

        /// <summary>
        /// The template is instantiated under the inactive holder, so the game's scripts on the
        /// copy are never woken before they are removed. DestroyImmediate removes them at once
        /// instead of at the end of the frame.
        /// </summary>
        private static GameObject Clone(GameObject template, Transform parent, params string[] keepScripts)
        {
            if (_holder == null)
            {
                // Created on first use and marked DontDestroyOnLoad, so it survives scene loads.
                _holder = new GameObject("StorageNetwork_Templates");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            var go = UnityEngine.Object.Instantiate(template, _holder.transform, false);
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null)
                {
                    continue;
                }
                var t = mb.GetType();
                // Removes MonoBehaviours from any assembly whose name starts with "assembly_",
                // unless the type name is listed in keepScripts.
                if (t.Assembly.GetName().Name.StartsWith("assembly_", StringComparison.OrdinalIgnoreCase)
                    && Array.IndexOf(keepScripts, t.Name) < 0)
                {
                    UnityEngine.Object.DestroyImmediate(mb);
                }
            }
            // Content size fitters are removed so the caller's layout alone decides the clone's
            // size.
            foreach (var f in go.GetComponentsInChildren<ContentSizeFitter>(true))
            {
                UnityEngine.Object.DestroyImmediate(f);
            }
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            // Only activated after being moved out of the holder, so it wakes already stripped.
            go.SetActive(true);
            return go;
        }

        /// <summary>
        /// One cached sprite for each padlock state, built by LockSprite on first request.
        /// </summary>
        private static Sprite _lockClosed;
        private static Sprite _lockOpen;

        // The take-all button, cleaned: only its click sound script is kept, and
        // the click listeners are replaced so we decide what a click does
        internal static Button MakeButton(Transform parent, string text, Action onClick, float w = -1f,
            float h = 34f, float size = 17f)
        {
            // ButtonSfx is the one game script kept on the clone.
            var go = Clone(_button, parent, "ButtonSfx");
            go.name = "SN_Button";
            // Hide the key hints the template carries
            foreach (Transform tr in go.GetComponentsInChildren<Transform>(true))
            {
                // The root itself is skipped even if its name contains "hint".
                if (tr != go.transform && tr.name.IndexOf("hint", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    tr.gameObject.SetActive(false);
                }
            }
            // If the template has no Button, one is added so the rest of the method still works.
            var btn = go.GetComponent<Button>();
            if (btn == null)
            {
                btn = go.AddComponent<Button>();
            }
            // A fresh event drops every listener the template carried, so only the caller's action
            // runs.
            btn.onClick = new Button.ButtonClickedEvent();
            btn.onClick.AddListener(() => onClick());
            btn.interactable = true;

            // The text is single-line and ends in an ellipsis when it does not fit.
            var label = ButtonLabel(btn);
            if (label != null)
            {
                label.gameObject.SetActive(true);
                label.text = text;
                label.fontSize = size;
                label.textWrappingMode = TextWrappingModes.NoWrap;
                label.overflowMode = TextOverflowModes.Ellipsis;
                label.color = TextColor;
            }
            // The height is fixed. A positive w fixes the width, otherwise the button has no
            // preferred width, a zero minimum and flexible width 1, so it shares the row with its
            // siblings.
            var le = Layout(go, h);
            le.flexibleHeight = 0f;
            if (w > 0f)
            {
                le.preferredWidth = w;
                le.minWidth = w;
                le.flexibleWidth = 0f;
            }
            else
            {
                le.preferredWidth = -1f;
                le.minWidth = 0f;
                le.flexibleWidth = 1f;
            }
            return btn;
        }

        // Restyled to read as action buttons: the clone's plate is replaced by a
        // solid wood fill with a dark border, the label goes bold and light, and the
        // hover/press shading is set.
        internal static void StyleAction(Button b)
        {
            // Sprite too, so only the plain fill remains
            if (b.image != null)
            {
                b.image.sprite = null;
                b.image.color = new Color(0.62f, 0.39f, 0.14f, 1f);
                // An existing Outline is reused, so styling the same button twice does not stack
                // borders.
                var ring = b.image.gameObject.GetComponent<Outline>();
                if (ring == null)
                {
                    ring = b.image.gameObject.AddComponent<Outline>();
                }
                ring.effectColor = new Color(0.12f, 0.07f, 0.03f, 0.9f);
                ring.effectDistance = new Vector2(2f, -2f);
            }
            // Button tints multiply the image colour. A highlight above 1 brightens the wood on
            // hover and the pressed colour darkens it.
            var cb = b.colors;
            cb.normalColor = Color.white;
            cb.highlightedColor = new Color(1.15f, 1.10f, 1.00f, 1f);
            cb.pressedColor = new Color(0.8f, 0.7f, 0.6f, 1f);
            cb.selectedColor = Color.white;
            b.colors = cb;
            var label = ButtonLabel(b);
            if (label != null)
            {
                label.color = new Color(1f, 0.95f, 0.86f);
                label.fontStyle = FontStyles.Bold;
            }
        }

        // A white padlock, closed or open, drawn into a 64x64 texture and cached
        // after the first build.
        internal static Sprite LockSprite(bool closed)
        {
            // Each state is built only once and then served from its cache field.
            if (closed && _lockClosed != null)
            {
                return _lockClosed;
            }
            if (!closed && _lockOpen != null)
            {
                return _lockOpen;
            }
            // Each of the 64x64 pixels is sampled 16 times (4x4) against the padlock shape, and
            // the share of hits becomes the alpha of a white pixel.
            const int n = 64;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            // HideAndDontSave keeps the generated texture out of the hierarchy and out of scene
            // saves and unloads.
            tex.hideFlags = HideFlags.HideAndDontSave;
            var pixels = new Color32[n * n];
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    // 4x4 coverage per pixel, on a 32-unit grid
                    int hits = 0;
                    for (int sy = 0; sy < 4; sy++)
                    {
                        for (int sx = 0; sx < 4; sx++)
                        {
                            float px = x + (sx + 0.5f) / 4f;
                            float py = y + (sy + 0.5f) / 4f;
                            // Maps texture coordinates onto the 32-unit grid InPadlock uses (half
                            // a unit per pixel). Example: pixel x = 10 with sx = 0 gives px =
                            // 10.125 and ux = 5.0625.
                            float ux = px * 32f / n;
                            float uy = py * 32f / n;
                            if (InPadlock(ux, uy, closed))
                            {
                                hits++;
                            }
                        }
                    }
                    // All 16 hits give alpha 255 and 8 hits give 127, because of integer division.
                    uint a = (uint)(hits * 255 / 16);
                    pixels[y * n + x] = new Color32(255, 255, 255, (byte)a);
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            // Pivot at the centre and 100 pixels per unit. The texture's row 0 is the bottom row,
            // so larger y on the grid is higher in the image.
            var s = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
            s.name = closed ? "SN_LockClosed" : "SN_LockOpen";
            if (closed) _lockClosed = s; else _lockOpen = s;
            return s;
        }

        // The padlock on a 32-unit grid: a rounded plate with a keyhole, and a
        // shackle that sits higher, with its left leg out, when open
        private static bool InPadlock(float x, float y, bool closed)
        {
            // The plate spans x 5 to 27 and y 2 to 17 on the grid.
            const float top = 2f, bottom = 17f;
            // Plate
            if (x >= 5f && x <= 27f && y >= top && y <= bottom)
            {
                // Rounded corners: a point counts when it lies within radius 3 (9 = 3 squared) of
                // the inner rectangle x 8 to 24, y 5 to 14. Example: the corner point (5, 2) is at
                // squared distance 18, so it is cut away.
                float cx = Mathf.Clamp(x, 8f, 24f);
                float cy = Mathf.Clamp(y, 5f, 14f);
                bool round = (x - cx) * (x - cx) + (y - cy) * (y - cy) <= 9f;
                // keyhole: round drop above a slot
                bool keyhole = (x - 16f) * (x - 16f) + (y - 11f) * (y - 11f) < 4.8f
                    || (Mathf.Abs(x - 16f) < 1f && y > 5.5f && y < 11f);
                if (round && !keyhole)
                {
                    return true;
                }
            }
            // Shackle: a band over the top, its legs into the plate
            float shackleTop = closed ? 17f : 21f;
            float r = Mathf.Sqrt((x - 16f) * (x - 16f) + (y - shackleTop) * (y - shackleTop));
            if (y >= shackleTop && r >= 5.5f && r <= 8.5f)
            {
                return true;
            }
            // When closed, both legs reach down to y 15 inside the plate. When open, the right leg
            // still reaches 15, but the left leg stops at 18.5, which leaves a gap above the plate
            // top at 17.
            bool left = x >= 7.5f && x <= 10.5f && y <= shackleTop
                && y >= (closed ? 15f : (shackleTop - 2.5f));
            bool right = x >= 21.5f && x <= 24.5f && y <= shackleTop && y >= 15f;
            return left || right;
        }

        /// <summary>
        /// The button tint multiplies the icon colour, so the icon is slightly dimmed at rest and
        /// full white on hover. The icon Image is returned so the caller can swap its sprite later,
        /// and the button is laid out as a size-by-size square.
        /// </summary>
        internal static Button IconButton(Transform parent, Sprite sprite, float size, Action onClick, out Image icon)
        {
            var go = NewUi("SN_IconButton", parent);
            // No plate, no Outline: the icon itself is the button's graphic
            icon = go.AddComponent<Image>();
            icon.sprite = sprite;
            icon.preserveAspect = true;
            icon.raycastTarget = true;
            var btn = go.AddComponent<Button>();
            btn.targetGraphic = icon;
            var cb = btn.colors;
            cb.normalColor = new Color(0.85f, 0.85f, 0.85f, 1f);
            cb.highlightedColor = Color.white;
            cb.pressedColor = new Color(0.7f, 0.7f, 0.7f, 1f);
            cb.selectedColor = cb.normalColor;
            btn.colors = cb;
            btn.onClick.AddListener(() => onClick());
            Layout(go, size, size);
            return btn;
        }

        /// <summary>
        /// Draws a 2-unit dark line. A 1-unit faint light strip hangs just below its bottom edge,
        /// because the strip's pivot is its top and it is anchored to the line's bottom.
        /// </summary>
        internal static void Divider(Transform parent)
        {
            var go = NewUi("SN_Divider", parent);
            var img = go.AddComponent<Image>();
            img.color = new Color(0.10f, 0.06f, 0.03f, 0.85f);
            img.raycastTarget = false;
            var hi = NewUi("Highlight", go.transform);
            var hrt = (RectTransform)hi.transform;
            hrt.anchorMin = new Vector2(0, 0);
            hrt.anchorMax = new Vector2(1, 0);
            hrt.pivot = new Vector2(0.5f, 1f);
            hrt.sizeDelta = new Vector2(0, 1f);
            hrt.anchoredPosition = Vector2.zero;
            var hiImg = hi.AddComponent<Image>();
            hiImg.color = new Color(1f, 0.85f, 0.60f, 0.15f);
            hiImg.raycastTarget = false;
            Layout(go, 2f);
        }

        /// <summary>
        /// A text that is a direct child of the button is preferred. Otherwise the first text found
        /// in hierarchy order is returned, inactive ones included, or null if there is none.
        /// </summary>
        internal static TMP_Text ButtonLabel(Button b)
        {
            TMP_Text first = null;
            foreach (var t in b.GetComponentsInChildren<TMP_Text>(true))
            {
                if (t.transform.parent == b.transform)
                {
                    return t;
                }
                if (first == null)
                {
                    first = t;
                }
            }
            return first;
        }

        internal static void SetButtonText(Button b, string text)
        {
            var t = ButtonLabel(b);
            if (t != null)
            {
                t.text = text;
            }
        }

        /// <summary>
        /// The active button gets an orange bold label and an untinted plate, while inactive ones
        /// get normal text and a grey tint.
        /// </summary>
        internal static void SetActiveStyle(Button b, bool active)
        {
            var t = ButtonLabel(b);
            if (t != null)
            {
                t.color = active ? Orange : TextColor;
                t.fontStyle = active ? FontStyles.Bold : FontStyles.Normal;
            }
            if (b.image != null)
            {
                b.image.color = active ? Color.white : new Color(0.72f, 0.72f, 0.72f, 1f);
            }
        }

        // A slider cloned from the inventory window, cleaned: the game's scripts
        // are stripped and the value callback is ours.
        internal static Slider MakeSlider(Transform parent, float min, float max, Action<float> onChange)
        {
            // Returns null when Init found no slider or when the clone has no Slider component. In
            // the second case the clone is destroyed at the end of the frame.
            if (_slider == null)
            {
                return null;
            }
            var go = Clone(_slider, parent);
            go.name = "SN_Slider";
            var s = go.GetComponent<Slider>();
            if (s == null)
            {
                UnityEngine.Object.Destroy(go);
                return null;
            }
            // A fresh event drops the template's listeners. wholeNumbers makes the slider move in
            // integer steps between min and max.
            s.onValueChanged = new Slider.SliderEvent();
            s.wholeNumbers = true;
            s.minValue = min;
            s.maxValue = max;
            s.onValueChanged.AddListener(v => onChange(v));
            s.interactable = true;
            Layout(go, 26f, flexW: 1f);
            return s;
        }

        // A flat, clickable strip with a dark fill and a single-line label.
        internal static Button FlatButton(Transform parent, string text, Action onClick,
            float h = 28f, float size = 15f, TextAlignmentOptions align = TextAlignmentOptions.Center)
        {
            // The button tint multiplies this dark fill, so the strip is dimmer at rest and full
            // strength on hover.
            var go = NewUi("SN_Flat", parent);
            var img = go.AddComponent<Image>();
            img.color = new Color(0.30f, 0.21f, 0.13f, 0.85f);
            var btn = go.AddComponent<Button>();
            btn.targetGraphic = img;
            var cb = btn.colors;
            cb.normalColor = new Color(0.75f, 0.75f, 0.75f, 1f);
            cb.highlightedColor = Color.white;
            cb.pressedColor = new Color(0.9f, 0.8f, 0.6f, 1f);
            cb.selectedColor = cb.normalColor;
            btn.colors = cb;
            btn.onClick.AddListener(() => onClick());
            var l = Label(go.transform, text, size, TextColor, false, align);
            l.textWrappingMode = TextWrappingModes.NoWrap;
            l.overflowMode = TextOverflowModes.Ellipsis;
            // The label fills the strip with 8 units of horizontal padding. The label ignores
            // raycasts, so the strip's Image receives the clicks.
            Stretch(l.rectTransform, 8f, 8f, 0f, 0f);
            Layout(go, h, flexW: 1f);
            return btn;
        }

        // Built by hand, and kept inactive until all its parts are in place, since
        // TMP_InputField needs its textViewport, text component and placeholder
        // set up before it wakes.
        internal static TMP_InputField MakeInput(Transform parent, string placeholder, float height = 34f)
        {
            var go = NewUi("SN_Input", parent);
            go.SetActive(false);
            var img = go.AddComponent<Image>();
            if (Field != null)
            {
                img.sprite = Field;
                img.type = Field.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
                img.color = Color.white;
            }
            else
            {
                img.color = new Color(0f, 0f, 0f, 0.5f);
            }

            // The text area is inset from the field's edges, and RectMask2D clips text that
            // scrolls past it.
            var area = NewUi("TextArea", go.transform);
            Stretch((RectTransform)area.transform, 10f, 10f, 4f, 4f);
            area.AddComponent<RectMask2D>();

            // The placeholder is Muted at 70% alpha and in italics, so it reads differently from
            // typed text.
            var ph = Label(area.transform, placeholder, 16f,
                new Color(Muted.r, Muted.g, Muted.b, 0.7f));
            ph.fontStyle = FontStyles.Italic;
            ph.textWrappingMode = TextWrappingModes.NoWrap;
            ph.alignment = TextAlignmentOptions.MidlineLeft;
            Stretch(ph.rectTransform);

            var text = Label(area.transform, "", 16f, TextColor);
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.alignment = TextAlignmentOptions.MidlineLeft;
            Stretch(text.rectTransform);

            // Added while the object is still inactive, and every reference it needs is assigned
            // before the SetActive(true) call below.
            var input = go.AddComponent<TMP_InputField>();
            input.textViewport = (RectTransform)area.transform;
            input.textComponent = text;
            input.placeholder = ph;
            input.targetGraphic = img;
            input.lineType = TMP_InputField.LineType.SingleLine;
            input.fontAsset = Body;
            input.pointSize = 16;
            // customCaretColor must be true or the orange caretColor is ignored.
            input.customCaretColor = true;
            input.caretColor = Orange;
            input.selectionColor = new Color(Orange.r, Orange.g, Orange.b, 0.35f);
            Layout(go, height, flexW: 1f);
            go.SetActive(true);
            return input;
        }

        // A darkened viewport + content the caller fills with rows. The mouse wheel
        // moves the content in fixed steps through StepScroll; the ScrollRect's own
        // wheel and inertia are switched off.
        internal static RectTransform MakeScroll(Transform parent, float minHeight,
            out ScrollRect scroll, float stepHeight = 60f)
        {
            var go = NewUi("SN_Scroll", parent);
            var img = go.AddComponent<Image>();
            img.color = new Color(0, 0, 0, 0.28f);
            scroll = go.AddComponent<ScrollRect>();
            var area = NewUi("Viewport", go.transform);
            var rt = (RectTransform)area.transform;
            Stretch(rt, 4f, 4f, 4f, 4f);
            area.AddComponent<RectMask2D>();
            var content = NewUi("Content", area.transform);
            var crt = (RectTransform)content.transform;
            // Content is pinned to the viewport's top and gets its height from the
            // ContentSizeFitter, so it grows with its rows. An anchoredPosition.y of 0 shows the
            // top.
            crt.anchorMin = new Vector2(0f, 1f);
            crt.anchorMax = new Vector2(1f, 1f);
            crt.pivot = new Vector2(0.5f, 1f);
            crt.anchoredPosition = Vector2.zero;
            crt.sizeDelta = Vector2.zero;
            var fitter = content.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll.viewport = rt;
            scroll.content = crt;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            // Stepped wheel scrolling only: the ScrollRect's own wheel and inertia stay off
            scroll.scrollSensitivity = 0f;
            scroll.inertia = false;
            var step = go.AddComponent<StepScroll>();
            step.Content = crt;
            step.Viewport = rt;
            step.Step = stepHeight;
            Layout(go, flexW: 1f, flexH: 1f, minH: minHeight);
            // The content transform is returned so callers can add rows to it directly.
            return crt;
        }

        // Mouse-wheel scrolling: each tick moves the content a fixed step and
        // clamps to the content's real height.
        internal class StepScroll : MonoBehaviour, UnityEngine.EventSystems.IScrollHandler
        {
            public RectTransform Content;
            public RectTransform Viewport;
            public float Step = 60f;

            /// <summary>
            /// Only the sign of the wheel delta counts, and each tick moves exactly one Step.
            /// </summary>
            public void OnScroll(UnityEngine.EventSystems.PointerEventData e)
            {
                if (Content == null || Viewport == null || Mathf.Approximately(e.scrollDelta.y, 0f))
                {
                    return;
                }
                // Example: content 500 high in a 200 viewport gives max 300. Scrolling down moves
                // y through 60, 120 and so on, stopping at 300, and scrolling up moves back toward
                // 0.
                float max = Mathf.Max(0f, Content.rect.height - Viewport.rect.height);
                var p = Content.anchoredPosition;
                p.y = Mathf.Clamp(p.y - Mathf.Sign(e.scrollDelta.y) * Step, 0f, max);
                Content.anchoredPosition = p;
            }
        }

        internal static void Clear(Transform t)
        {
            // Deactivate first: Destroy runs at end of frame, and an icon left
            // over from the previous rebuild would steal clicks meanwhile.
            for (int i = t.childCount - 1; i >= 0; i--)
            {
                var c = t.GetChild(i).gameObject;
                c.SetActive(false);
                UnityEngine.Object.Destroy(c);
            }
        }

        /// <summary>
        /// A clickable item cell whose references are set by MakeSlot. Clicks and hovers are
        /// reported through the Clicked and Hovered callbacks, along with the slot itself.
        /// </summary>
        internal class Slot : MonoBehaviour, UnityEngine.EventSystems.IPointerClickHandler, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler
        {
            public Image Icon;
            public TMP_Text Amount;
            public TMP_Text Corner;
            public GameObject Selected;
            public Outline Glow;
            public string Prefab;
            public Action<Slot, bool> Clicked;
            public Action<Slot, bool> Hovered;

            public void OnPointerClick(UnityEngine.EventSystems.PointerEventData e)
            {
                // Only left clicks are reported.
                if (e.button != UnityEngine.EventSystems.PointerEventData.InputButton.Left)
                {
                    return;
                }
                // Either Control key or either Command key counts as the modifier flag passed to
                // Clicked.
                bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
                    || Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);
                Clicked?.Invoke(this, ctrl);
            }

            /// <summary>
            /// Enter reports true and exit reports false, so a hover tooltip can be shown and
            /// hidden.
            /// </summary>
            public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData e) { Hovered?.Invoke(this, true); }
            public void OnPointerExit(UnityEngine.EventSystems.PointerEventData e) { Hovered?.Invoke(this, false); }

            /// <summary>
            /// Turns on or off both the game's selection frame (if the prefab has one) and the
            /// orange outline.
            /// </summary>
            public void SetSelected(bool on)
            {
                if (Selected != null)
                {
                    Selected.SetActive(on);
                }
                if (Glow != null)
                {
                    Glow.enabled = on;
                }
            }
        }

        // The inventory grid's slot prefab, cleaned: the game's scripts are
        // stripped and only the icon, amount and binding children stay visible.
        internal static Slot MakeSlot(Transform parent)
        {
            var go = Clone(_slot, parent);
            go.name = "SN_Slot";
            var slot = go.AddComponent<Slot>();
            // Only direct children are checked, and their names are compared in lower case.
            foreach (Transform child in go.transform)
            {
                string n = child.name.ToLowerInvariant();
                if (n == "icon")
                {
                    slot.Icon = child.GetComponent<Image>();
                }
                else if (n == "amount")
                {
                    slot.Amount = child.GetComponent<TMP_Text>();
                }
                else if (n == "binding")
                {
                    slot.Corner = child.GetComponent<TMP_Text>();
                }
                else if (n == "selected")
                {
                    slot.Selected = child.gameObject;
                }
                // The binding label stays as the slot's corner text
                bool keepVisual = n == "icon" || n == "amount" || n == "binding";
                child.gameObject.SetActive(keepVisual);
            }
            // If no child is named "icon", the first Image below the root is used as the icon
            // instead and switched on.
            if (slot.Icon == null)
            {
                foreach (Image img in go.GetComponentsInChildren<Image>(true))
                {
                    if (img.gameObject != go)
                    {
                        slot.Icon = img;
                        img.gameObject.SetActive(true);
                        break;
                    }
                }
            }
            // The root Image receives every click on the slot, because raycasts are switched off
            // on the icon and the texts below.
            var bg = go.GetComponent<Image>();
            if (bg == null)
            {
                bg = go.AddComponent<Image>();
                bg.color = new Color(0f, 0f, 0f, 0.3f);
            }
            bg.raycastTarget = true;
            // The orange outline starts disabled and is only switched on through SetSelected.
            slot.Glow = go.AddComponent<Outline>();
            slot.Glow.effectColor = Orange;
            slot.Glow.effectDistance = new Vector2(3f, -3f);
            slot.Glow.enabled = false;
            if (slot.Icon != null)
            {
                slot.Icon.raycastTarget = false;
            }
            if (slot.Amount != null)
            {
                slot.Amount.raycastTarget = false;
            }
            if (slot.Corner != null)
            {
                slot.Corner.raycastTarget = false;
                slot.Corner.color = Muted;
            }
            return slot;
        }
    }
}
