using System.Collections.Generic;
using CUCoreLib.Helpers;
using CUCoreLib.Registries;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace NewDescents {
    /// <summary>
    /// The layer fork on the vanilla autosave panel. This class draws two banner buttons
    /// beside the panel's action row and a line naming the chosen layer, and owns the generic
    /// mechanics around them: placement, sizing, text, buttons, cleanup. Which layers are on
    /// offer and what a click means live in <see cref="LayerRouting"/>, and the artwork in
    /// <c>images/RouteArt</c>.
    ///
    /// Every panel part — plate, border strips, label — is held in a
    /// <see cref="RectTransform"/> and moved through <c>anchoredPosition</c>/<c>sizeDelta</c>
    /// directly. Every step that writes a value checks the old values first, so a settled
    /// panel rebuilds no geometry and will not jitter.
    /// </summary>
    internal static class LayerChoiceUI
    {
        private const string ChosenKey = "layerrouteselected";

        /// <summary>
        /// The chosen line; <c>{0}</c> is replaced by the layer name wrapped in
        /// <see cref="NameOpen"/> and <see cref="NameClose"/>.
        /// </summary>
        private const string ChosenText = "Chosen: {0}";
        private const string NameOpen = "<color=#1004FF>";
        private const string NameClose = "</color>";

        /// <summary>
        /// The typeface the panel prefers. The loaded fonts are searched at panel build and
        /// retried until one appears; a warning is logged once when none is found.
        /// </summary>
        private const string RetroFontName = "Retro Gaming";

        private const string VanillaBannerFormat = "images.RouteArt.layer{0}.png";
        private const string ToxicBanner = "images.ToxicCaverns.savebanner.png";
        private const string VisceraeBanner = "images.Viscerae.savebanner.png";

        private const float DesignAspect = 2.367f;
        private const float CutRun = 1.5f;
        private const float CutMax = 0.85f;
        private const float ChevronShare = 0.42f;
        private const float StrokeShare = 0.07f;
        private const float InsetShare = 0.06f;
        private const float PadShare = 0.03f;
        private const float Diagonal = 0.70710677f;
        private const float BorderShare = 0.014f;
        private const float BorderMin = 2f;
        private const float BorderMax = 3f;
        private const float RowShare = 1.6f;
        private const float ScreenShare = 0.32f;
        private const float SizeScale = 1.15f;
        private const float GapUnits = 0.15f;

        private static WorldGeneration owner;
        private static GameObject savePanel;
        private static Button template;
        private static RectTransform root;
        private static RectTransform panelRect;
        private static RectTransform canvasRect;
        private static Choice first;
        private static Choice second;
        private static TMP_Text chosen;
        private static Sprite plate;
        private static readonly Dictionary<string, Sprite> banners = new();
        private static readonly Vector3[] Corners = new Vector3[4];
        private static readonly List<Button> actions = new();
        private static Color ink = Color.white;
        private static TMP_FontAsset retro;
        private static bool retroReported;
        private static float baseSize = 16f;
        private static bool panelWasOpen;
        private static int displayedSlot = -1;
        private static int displayedOption = -1;

        private class Choice
        {
            internal Button button;
            internal Image face;
            internal BannerShape cut;
            internal readonly RectTransform[] arms = new RectTransform[2];
            internal readonly RectTransform[] border = new RectTransform[4];
            internal TMP_Text label;
        }

        /// <summary>
        /// Installs the panel strings on CUCoreLib's "other" locale table under keys of our own.
        /// </summary>
        internal static void RegisterLocale() {
            LocaleRegistry.Register("other", ChosenKey, ChosenText);
            LocaleRegistry.Register("other", "customlayertitle6", "Toxic Caverns");
            LocaleRegistry.Register("other", "customlayertitle7", "Viscerae");
        }

        /// <summary>
        /// One visible panel per world and save panel: a change of either drops the old
        /// instance so nothing bleeds across. The panel hides whenever no fork is pending.
        /// </summary>
        internal static void Update(WorldGeneration world) {
            if (LayerRouting.Demo)
                return;
            if (world == null || world.savePanel == null) {
                Clear();
                return;
            }
            // `savePanel` can be replaced while `world` stays the same, so the action list
            // tracks the panel, not the world it was collected from.
            if (owner != world || savePanel != world.savePanel) {
                Clear();
                owner = world;
                savePanel = world.savePanel;
                // Inactive buttons are included. A button qualifies only through a persistent
                // (inspector-wired) onClick call, because Calls reads persistent listeners only.
                foreach (var button in savePanel.GetComponentsInChildren<Button>(true)) {
                    var cont = Calls(button, "ContinueRun");
                    if (!cont && !Calls(button, "SaveAndExit"))
                        continue;
                    actions.Add(button);
                    // A ContinueRun button is preferred as the template; without one, the first
                    // SaveAndExit button is used. Both kinds are kept as actions.
                    if (template == null || cont)
                        template = button;
                }
            }
            if (!LayerRouting.IsAuthority) {
                Hide();
                return;
            }
            // Prepare runs once per opening, on the closed-to-open edge. panelWasOpen is updated
            // before the slot check, so a fork with no slot does not repeat it.
            var open = savePanel.activeSelf;
            if (open && !panelWasOpen)
                LayerRouting.Prepare(world, 1);
            panelWasOpen = open;
            var slot = open ? LayerRouting.ForkSlot : -1;
            // Hide resets displayedSlot, so the next visible frame dresses and paints both plates
            // again.
            if (slot < 0) { Hide(); return; }
            // A failed Create leaves root null, so the next Update tries again.
            if (root == null && !Create())
                return;
            SetText(first.label, LayerRouting.OptionLabel(0));
            SetText(second.label, LayerRouting.OptionLabel(1));
            SetText(chosen, ChosenLine());
            // Art and colours are redone only when the fork slot or the selection changes. The
            // captions above and Layout below run on every call but write only on change.
            if (slot != displayedSlot || LayerRouting.SelectedOption != displayedOption) {
                displayedSlot = slot;
                displayedOption = LayerRouting.SelectedOption;
                Dress(first, LayerRouting.OptionLocation(0), false);
                Dress(second, LayerRouting.OptionLocation(1), true);
                Paint(first, displayedOption == 0);
                Paint(second, displayedOption == 1);
                Bounds(canvasRect);
                Actions();
            }
            Layout();
            SetActive(root.gameObject, true);
        }

        internal static void Clear() {
            if (root != null) {
                // Destroy takes effect at the end of the frame, so deactivating first hides the
                // panel in this frame.
                root.gameObject.SetActive(false);
                Object.Destroy(root.gameObject);
            }
            // The plate sprite, banner cache, font, ink and baseSize survive Clear and are reused
            // by the next build.
            owner = null; savePanel = null; template = null; root = null;
            canvasRect = null; panelRect = null; first = null; second = null; chosen = null;
            actions.Clear();
            displayedSlot = -1; displayedOption = -1; panelWasOpen = false;
        }

        private static void Hide() {
            displayedSlot = -1;
            if (root != null && root.gameObject.activeSelf)
                root.gameObject.SetActive(false);
        }

        private static bool Calls(Button button, string method) {
            var events = button.onClick;
            for (var i = 0; i < events.GetPersistentEventCount(); ++i)
                if (events.GetPersistentMethodName(i) == method)
                    return true;
            return false;
        }

        /// <summary>
        /// Only the literal "{0}" is replaced, so a locale string without it shows no layer name.
        /// </summary>
        private static string ChosenLine()
            => LocaleRegistry.Get(ChosenKey, ChosenText)
                .Replace("{0}", NameOpen + LayerRouting.OptionLabel(LayerRouting.SelectedOption) + NameClose);

        /// <summary>
        /// Builds the panel on the root canvas: two clones of the vanilla action button, each
        /// carrying a layer banner, its border, chevrons and the name, plus the chosen line.
        /// A failed build retries on the next refresh.
        /// </summary>
        private static bool Create() {
            if (template == null)
                return false;
            panelRect = savePanel.transform as RectTransform;
            var parent = savePanel.GetComponentInParent<Canvas>();
            var label = template.GetComponentInChildren<TMP_Text>(true)
                        ?? parent?.GetComponentInChildren<TMP_Text>(true);
            if (label == null || panelRect == null || parent == null)
                return false;
            canvasRect = parent.rootCanvas.transform as RectTransform;
            if (canvasRect == null)
                return false;
            var font = RetroFont();
            baseSize = Mathf.Max(1f, label.fontSize) * SizeScale;
            ink = label.color;
            // The vanilla button's own sprite is the fallback plate.
            var image = template.GetComponent<Image>();
            if (image != null)
                plate = image.sprite;

            root = new GameObject("LayerChoiceUI", typeof(RectTransform))
                .GetComponent<RectTransform>();
            // Inactive while wiring, then revealed by the next refresh.
            root.gameObject.SetActive(false);
            // root stretches over the canvas with zero offsets, so its rect matches the canvas and
            // Bounds measures everything from the canvas's bottom-left corner.
            root.SetParent(canvasRect, false);
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = Vector2.zero;
            root.offsetMax = Vector2.zero;
            root.pivot = new Vector2(0.5f, 0.5f);
            root.localScale = Vector3.one;

            first = Build(0, false, font, label);
            second = Build(1, true, font, label);
            chosen = Line("Chosen", root, font, label, false);
            return true;
        }

        private static Choice Build(int option, bool mirror, TMP_FontAsset font, TMP_Text donor) {
            var choice = new Choice();
            var clone = Object.Instantiate(template, root, false);
            clone.name = mirror ? "OptionSecond" : "OptionFirst";
            choice.button = clone;
            // A fresh event drops the cloned persistent ContinueRun/SaveAndExit call, so a plate
            // only chooses its option.
            clone.onClick = new Button.ButtonClickedEvent();
            clone.onClick.AddListener(() => Choose(option));

            // Text is drawn by the plugin. Strip the clone's localizers and tooltips so a
            // refresh cannot overwrite the panel's text.
            foreach (var localizer in clone.GetComponentsInChildren<UILocalizer>(true)) {
                // Destroy is deferred, so disabling the component stops it acting for the rest of
                // this frame.
                localizer.enabled = false;
                Object.Destroy(localizer);
            }
            foreach (var tip in clone.GetComponentsInChildren<UITooltip>(true)) {
                tip.enabled = false;
                Object.Destroy(tip);
            }
            // Every child is placed explicitly below: disable the clone's child images and its
            // size fitter. The panel draws its own faces and stroke.
            foreach (var image in clone.GetComponentsInChildren<Image>(true))
                if (image.transform != clone.transform)
                    image.enabled = false;
            var fit = clone.GetComponent<ContentSizeFitter>();
            if (fit != null) fit.enabled = false;
            var navigation = clone.navigation;
            navigation.mode = Navigation.Mode.Automatic;
            clone.navigation = navigation;

            var slot = (RectTransform)clone.transform;
            slot.localScale = Vector3.one;
            slot.localRotation = Quaternion.identity;
            Anchor(slot);
            choice.face = clone.GetComponent<Image>();
            if (choice.face != null) {
                choice.face.type = Image.Type.Simple;
                choice.cut = choice.face.gameObject.AddComponent<BannerShape>();
                choice.cut.Mirror = mirror;
            }
            // Creation order is draw order: the borders sit under the label and the chevrons on
            // top.
            for (var side = 0; side < 4; ++side)
                choice.border[side] = Face("Border" + side, clone.transform);
            choice.label = Line("Label", clone.transform, font, donor, true);
            choice.label.enableAutoSizing = true;
            for (var side = 0; side < 2; ++side)
                choice.arms[side] = Face("Chevron" + side, clone.transform);
            clone.gameObject.SetActive(true);
            return choice;
        }

        /// <summary>
        /// A bare stroke or arm: it draws whatever colour is currently set, so a
        /// selection repaint is a colour write and nothing else.
        /// </summary>
        private static RectTransform Face(string name, Transform slot) {
            var rect = new GameObject(name, typeof(RectTransform), typeof(Image))
                .GetComponent<RectTransform>();
            rect.SetParent(slot, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            var image = rect.GetComponent<Image>();
            // Paint recolours the border strips; the chevron arms keep this white.
            image.color = Color.white;
            image.raycastTarget = false;
            return rect;
        }

        /// <summary>
        /// One caption: the donor label's colour at the panel's size, shadowed.
        /// </summary>
        private static TMP_Text Line(string name, Transform slot, TMP_FontAsset font, TMP_Text donor,
                                     bool centre) {
            var rect = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI))
                .GetComponent<RectTransform>();
            rect.SetParent(slot, false);
            if (centre) {
                rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.pivot = new Vector2(0.5f, 0.5f);
            } else
                Anchor(rect);
            var tmp = rect.GetComponent<TextMeshProUGUI>();
            if (font != null)
                tmp.font = font;
            tmp.fontSize = baseSize;
            tmp.fontStyle = FontStyles.Normal;
            tmp.color = donor.color;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.enableWordWrapping = true;
            tmp.enableAutoSizing = false;
            tmp.raycastTarget = false;
            var shadow = rect.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.8f);
            // The offset is 8% of the base size, at least one unit. A base of 18.4 gives about
            // 1.47 right and down.
            shadow.effectDistance = new Vector2(Mathf.Max(1f, baseSize * 0.08f),
                -Mathf.Max(1f, baseSize * 0.08f));
            return tmp;
        }

        private static TMP_FontAsset RetroFont() {
            if (retro != null)
                return retro;
            // Fonts are matched by name prefix, first among font assets and then among fonts used
            // by loaded texts. Once found, the font is kept for every later build.
            foreach (var loaded in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                if (loaded != null && loaded.name.StartsWith(RetroFontName)) {
                    retro = loaded;
                    break;
                }
            foreach (var loaded in Resources.FindObjectsOfTypeAll<TMP_Text>())
                if (retro == null && loaded != null && loaded.font != null
                    && loaded.font.name.StartsWith(RetroFontName))
                    retro = loaded.font;
            if (retro == null && !retroReported) {
                retroReported = true;
                Plugin.Logger.LogWarning($"No '{RetroFontName}' TMP font is loaded yet; the"
                                         + " layer choice panel wears the HUD font until one is."
                                         + " Retried every time the panel builds.");
            }
            return retro;
        }

        private static void Choose(int option) {
            // Clicks count only while the panel is shown and the fork slot is still the one drawn,
            // so a click left over from a changed fork is dropped.
            if (root == null || !root.gameObject.activeInHierarchy
                || !LayerRouting.IsAuthority || displayedSlot < 0
                || LayerRouting.ForkSlot != displayedSlot)
                return;
            LayerRouting.Choose(displayedSlot, option);
        }

        private static void Dress(Choice choice, LayerRouting.Location? location, bool mirror) {
            var sprite = location == null ? null : Art(location.Value);
            if (sprite == null)
                sprite = plate;
            if (choice.face == null)
                return;
            if (choice.face.sprite != sprite)
                choice.face.sprite = sprite;
            choice.cut.Mirror = mirror;
            choice.face.SetVerticesDirty();
        }

        private static Sprite Art(LayerRouting.Location location) {
            // Vanilla layers pick their banner by depth. Every biome other than Vanilla and Toxic
            // gets the Viscerae banner.
            var asset = location.Biome switch {
                LayerRouting.Biome.Vanilla => string.Format(VanillaBannerFormat, location.Depth),
                LayerRouting.Biome.Toxic => ToxicBanner,
                _                        => VisceraeBanner,
            };
            if (banners.TryGetValue(asset, out var cached))
                return cached;
            var sprite = AssetLoader.LoadUISprite(asset, typeof(LayerChoiceUI).Assembly);
            // Whatever the loader returns, null included, is cached. Each asset is loaded at most
            // once, and a missing banner falls back to plate every time.
            banners[asset] = sprite;
            return sprite;
        }

        /// <summary>
        /// Repaints the whole group each time: every colour state of the button is derived
        /// from this choice's own shade, and the border strips follow the normal colour.
        /// </summary>
        private static void Paint(Choice choice, bool on) {
            var value = on ? 1f : 0.55f;
            var colors = choice.button.colors;
            colors.normalColor = Plate(value);
            // Highlight never darkens. A dimmed plate (0.55) lifts to 0.85 on hover and a selected
            // one stays at 1; pressed goes to 0.75, or stays at 0.55.
            colors.highlightedColor = Plate(Mathf.Max(value, 0.85f));
            colors.pressedColor = Plate(Mathf.Min(value, 0.75f));
            colors.selectedColor = colors.normalColor;
            colors.disabledColor = Plate(0.5f);
            choice.button.colors = colors;
            choice.label.color = Fade(ink, on ? 1f : 0.72f);
            foreach (var strip in choice.border) {
                var image = strip == null ? null : strip.GetComponent<Image>();
                // The strips follow the normal colour only, so they do not change on hover or
                // press.
                if (image != null && image.color != colors.normalColor)
                    image.color = colors.normalColor;
            }
        }

        private static Color Plate(float value) => new(value, value, value, 1f);

        private static Color Fade(Color color, float value)
            => new(color.r * value, color.g * value, color.b * value, color.a);

        /// <summary>
        /// The banners sit either side of the save panel's action row, capped by the row's
        /// own size and the screen edges; the chosen line hangs below the row.
        /// </summary>
        private static void Layout() {
            var screen = Bounds(canvasRect);
            var button = Bounds((RectTransform)template.transform);
            var unit = Mathf.Max(button.width, button.height);
            var gap = Mathf.Max(4f, unit * GapUnits);
            // For example, a 200 × 50 button gives unit 200, a gap of 30, and a caption size of
            // max(44, baseSize) clamped to 28.
            var size = Mathf.Clamp(Mathf.Max(unit * 0.22f, baseSize), 12f, 28f);
            Size(first.label, size);
            Size(second.label, size);
            Size(chosen, size);

            var row = Actions();
            Seat(first, false, row, screen, gap, unit);
            Seat(second, true, row, screen, gap, unit);
            // The line is at least the row's width or five units wide, but never wider than the
            // screen less a gap on each side.
            var width = Mathf.Min(screen.width - gap * 2f, Mathf.Max(row.width, unit * 5f));
            var lineHeight = Height(chosen, width);
            // y is the line's top edge, half a gap below the row. It is raised when needed so the
            // bottom keeps a gap above the screen edge.
            var y = Mathf.Max(row.yMin - gap * 0.5f, screen.yMin + lineHeight + gap);
            Place(chosen.rectTransform,
                  new Vector2(row.center.x - width * 0.5f, y), new Vector2(width, lineHeight));
        }

        private static void Seat(Choice choice, bool mirror, Rect row, Rect screen, float gap,
                                 float unit) {
            var aspect = DesignAspect;
            var side = mirror ? screen.xMax - row.xMax - gap : row.xMin - screen.xMin - gap;
            // This is twice the shorter distance from the row's centre to the screen top or
            // bottom, less a gap, so a plate centred on the row cannot cross either edge.
            var below = Mathf.Min(screen.yMax - row.center.y, row.center.y - screen.yMin) * 2f - gap;
            // The plate height is the smallest of four limits. For a row 50 tall, a screen
            // 1080 tall, 400 free at the side and 900 below: min(80, 345.6, 900, 400 / 2.367 ≈
            // 169) = 80, so width = 80 × 2.367 ≈ 189.
            var height = Mathf.Min(Mathf.Min(row.height * RowShare, screen.height * ScreenShare),
                                 Mathf.Min(below, side / aspect));
            var width = height * aspect;
            // When there is too little room beside the row, only this plate is hidden. The
            // SetActive below shows it again once it fits.
            if (width < unit * 1.1f) {
                SetActive(choice.button.gameObject, false);
                return;
            }
            // The slant's horizontal run as a share of the plate width. With these constants,
            // CutRun / DesignAspect = 1.5 / 2.367 ≈ 0.634, which is under CutMax 0.85, so the top
            // edge loses about 63% of its width.
            var cutShare = Mathf.Min(CutMax, CutRun / aspect);
            var x = mirror ? row.xMax + gap : row.xMin - gap - width;
            SetActive(choice.button.gameObject, true);
            var changed = Place((RectTransform)choice.button.transform,
                                new Vector2(x, row.center.y + height * 0.5f), new Vector2(width, height));
            // BannerShape builds its quad from the rect, so a moved or resized plate needs its
            // mesh rebuilt even when Shear is unchanged.
            if (choice.cut != null && (changed || choice.cut.Shear != cutShare)) {
                choice.cut.Shear = cutShare;
                choice.face.SetVerticesDirty();
            }

            // Arms: two rotated strokes forming a chevron near the plate's outer end.
            var span = Mathf.Min(height * ChevronShare, width * 0.22f);
            // This is the arm length whose horizontal and vertical extent is span at 45°: span /
            // cos 45°, about 1.414 × span.
            var armLength = span / Diagonal;
            var weight = Mathf.Max(2f, height * StrokeShare);
            var inset = width * InsetShare;
            var tipX = mirror ? width * 0.5f - inset : -width * 0.5f + inset;
            for (var edge = 0; edge < 2; ++edge) {
                // The first plate's arms sit at ±45°, forming a chevron that points left from its
                // tip at tipX. The mirrored plate uses ±135° and points right.
                var angle = (mirror ? 135f : 45f) * (edge == 0 ? 1f : -1f);
                var chevron = choice.arms[edge];
                // The stroke's centre sits half its length along its own direction from the tip.
                var direction = new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad),
                                            Mathf.Sin(angle * Mathf.Deg2Rad));
                Centre(chevron, new Vector2(tipX + direction.x * armLength * 0.5f,
                                            direction.y * armLength * 0.5f), new Vector2(armLength, weight));
                Spin(chevron, angle);
            }

            var edgeWidth = Mathf.Clamp(unit * BorderShare, BorderMin, BorderMax);
            // sign is +1 when the cut is on the right (first plate) and −1 when it is on the left
            // (mirrored). All x values here are relative to the plate centre, because the children
            // are centre-anchored.
            var sign = mirror ? -1f : 1f;
            var step = width * cutShare;
            var half = height * 0.5f;
            var innerX = -sign * width * 0.5f;
            var outerX = sign * width * 0.5f;
            // slantX is where the top edge meets the slant. It must match BannerShape's cut, which
            // is width × Clamp01(Shear), and Shear is set to cutShare, so step and the mesh cut are
            // the same distance.
            var slantX = outerX - sign * step;
            // The border strips trace the quad BannerShape draws: 0 is the straight side away from
            // the cut, 1 the bottom, 2 the top up to where the slant begins, and 3 the slant. Each
            // strip lies outside its edge and runs edgeWidth past the corners so the joints
            // overlap.
            Centre(choice.border[0], new Vector2(innerX - sign * edgeWidth * 0.5f, 0f),
                   new Vector2(edgeWidth, height + edgeWidth * 2f));
            Centre(choice.border[1], new Vector2(0f, -half - edgeWidth * 0.5f),
                   new Vector2(width + edgeWidth * 2f, edgeWidth));
            var topLeft = innerX - sign * edgeWidth;
            Centre(choice.border[2], new Vector2((topLeft + slantX) * 0.5f, half + edgeWidth * 0.5f),
                   new Vector2(Mathf.Abs(slantX - topLeft), edgeWidth));
            var from = new Vector2(slantX, half);
            var to = new Vector2(outerX, -half);
            var slant = to - from;
            var length = slant.magnitude;
            // Unit normal to the slanted edge, pointing out of the plate. The edge runs (sign ×
            // step, −height), and (sign × height, step) is perpendicular to it with the same length,
            // so dividing by length normalises it. Max(1, …) keeps a collapsed plate from dividing
            // by zero.
            var normal = new Vector2(sign * height, step) / Mathf.Max(1f, length);
            Centre(choice.border[3], (from + to) * 0.5f + normal * edgeWidth * 0.5f,
                   new Vector2(length + edgeWidth * 2f, edgeWidth));
            Spin(choice.border[3], Mathf.Atan2(slant.y, slant.x) * Mathf.Rad2Deg);

            // The label keeps clear of the arms and of the slanted cut.
            var pad = width * PadShare;
            // The label span is measured from the plate's left edge. Unmirrored, it runs from past
            // the chevron to halfway into the slant on the right; mirrored, from halfway into the
            // slant on the left to just short of the chevron. Centre takes positions from the
            // plate centre, hence the − width × 0.5.
            var labelFrom = mirror ? width * cutShare * 0.5f : inset + span + pad;
            var labelTo = mirror ? width - inset - span - pad : width * (1f - cutShare * 0.5f);
            Centre(choice.label.rectTransform,
                   new Vector2((labelFrom + labelTo) * 0.5f - width * 0.5f, 0f),
                   new Vector2(Mathf.Max(unit * 0.5f, labelTo - labelFrom), height * 0.7f));
        }

        /// <summary>
        /// Sets the size of a label: the auto-size range for auto-sized labels, the font size
        /// otherwise.
        /// </summary>
        private static void Size(TMP_Text text, float size) {
            if (text.enableAutoSizing) {
                // Only the maximum is compared; the minimum always follows as half of it.
                if (text.fontSizeMax == size) return;
                text.fontSizeMax = size;
                text.fontSizeMin = size * 0.5f;
            } else if (text.fontSize != size) {
                text.fontSize = size;
            }
        }

        /// <summary>
        /// Preferred height at `width`, never below one and a half times the text's own size.
        /// </summary>
        private static float Height(TMP_Text text, float width) =>
            Mathf.Max(text.fontSize * 1.5f, text.GetPreferredValues(text.text, width, 0).y);

        private static Rect Actions() {
            // With no visible action button, the whole save panel stands in as the row.
            var rect = Bounds(panelRect);
            var any = false;
            foreach (var button in actions) {
                if (button == null || !button.gameObject.activeInHierarchy)
                    continue;
                var box = Bounds((RectTransform)button.transform);
                rect = any ? Rect.MinMaxRect(Mathf.Min(rect.xMin, box.xMin),
                                             Mathf.Min(rect.yMin, box.yMin),
                                             Mathf.Max(rect.xMax, box.xMax),
                                             Mathf.Max(rect.yMax, box.yMax))
                           : box;
                any = true;
            }
            return rect;
        }

        /// <summary>
        /// Bounding box of a rect in the panel root's own space, measured from its bottom-left
        /// corner, so every rect is compared in one coordinate set.
        /// </summary>
        private static Rect Bounds(RectTransform rect) {
            rect.GetWorldCorners(Corners);
            var low = Corner(Corners[0]);
            var high = low;
            for (var i = 1; i < Corners.Length; ++i) {
                var point = Corner(Corners[i]);
                low = Vector2.Min(low, point);
                high = Vector2.Max(high, point);
            }
            return Rect.MinMaxRect(low.x, low.y, high.x, high.y);
        }

        /// <summary>
        /// root's pivot is its centre, so adding half its size moves the origin to the bottom-left
        /// corner, where Anchor's anchors sit.
        /// </summary>
        private static Vector2 Corner(Vector3 world) {
            var point = (Vector2)root.InverseTransformPoint(world);
            return point + new Vector2(root.rect.width * 0.5f, root.rect.height * 0.5f);
        }

        private static void Anchor(RectTransform rect) {
            // With a bottom-left anchor and top-left pivot, anchoredPosition is the top-left
            // corner in Bounds coordinates.
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.pivot = new Vector2(0f, 1f);
        }

        /// <summary>
        /// Compares before assigning, so an unchanged rect is not marked dirty.
        /// </summary>
        private static bool Place(RectTransform rect, Vector2 position, Vector2 size) {
            // The return value tells Seat whether the banner mesh must be rebuilt.
            var moved = rect.anchoredPosition != position || rect.sizeDelta != size;
            if (moved) {
                rect.anchoredPosition = position;
                rect.sizeDelta = size;
            }
            return moved;
        }

        /// <summary>
        /// Reads before writing, so an identical angle does not dirty the transform.
        /// </summary>
        private static void Spin(RectTransform rect, float degrees) {
            // localEulerAngles reads back in the 0–360 range, so a negative angle is normalised
            // first. Otherwise the comparison below would not match and the transform would be
            // rewritten on every call.
            if (degrees < 0f)
                degrees += 360f;
            var angle = new Vector3(0f, 0f, degrees);
            if (rect.localEulerAngles != angle)
                rect.localEulerAngles = angle;
        }

        private static void Centre(RectTransform rect, Vector2 position, Vector2 size) {
            if (rect.anchoredPosition != position) rect.anchoredPosition = position;
            if (rect.sizeDelta != size) rect.sizeDelta = size;
        }

        private static void SetText(TMP_Text label, string value) {
            if (label.text != value) label.text = value;
        }

        private static void SetActive(GameObject obj, bool active) {
            if (obj.activeSelf != active) obj.SetActive(active);
        }

        /// <summary>
        /// Replaces the plate's mesh with a single quad whose top edge is cut by `Shear`
        /// (on the outer side, or the inner side when mirrored), mapping the sprite's
        /// centre-cropped texture rect across it.
        /// </summary>
        private class BannerShape : BaseMeshEffect {
            internal float Shear = 0.5f;
            internal bool Mirror;

            public override void ModifyMesh(VertexHelper helper) {
                if (!isActiveAndEnabled || graphic == null)
                    return;
                if (transform is not RectTransform rectTransform)
                    return;
                var rect = rectTransform.rect;
                // A zero-size rect leaves the helper untouched, so the Image's own mesh draws
                // until layout gives the plate a size.
                if (rect.width <= 0f || rect.height <= 0f)
                    return;
                // Crop the sprite's texture rect from the middle to the rect's own aspect.
                var image = graphic as Image;
                var texture = image != null && image.overrideSprite != null
                    ? image.overrideSprite.texture : null;
                var uv = texture == null ? new Rect(0f, 0f, 1f, 1f) : image.overrideSprite.textureRect;
                var rectAspect = rect.width / rect.height;
                var uvAspect = uv.width / uv.height;
                if (uvAspect > rectAspect) {
                    var keep = uv.height * rectAspect;
                    uv.x += (uv.width - keep) * 0.5f;
                    uv.width = keep;
                } else if (uvAspect < rectAspect) {
                    var keep = uv.width / rectAspect;
                    uv.y += (uv.height - keep) * 0.5f;
                    uv.height = keep;
                }
                // Without a texture, uv started as the unit rect and is already normalised.
                // Otherwise the pixel rect is divided down to 0–1 coordinates.
                var rectUv = texture == null ? uv
                    : new Rect(uv.x / texture.width, uv.y / texture.height,
                               uv.width / texture.width, uv.height / texture.height);
                // The cut removes this run from the top edge only; the bottom edge keeps the full
                // width.
                var cut = rect.width * Mathf.Clamp01(Shear);
                var a = new Vector2(rect.xMin, rect.yMin);
                var b = new Vector2(rect.xMax, rect.yMin);
                // Mirror moves the cut from the top-right corner to the top-left.
                var c = new Vector2(Mirror ? rect.xMin + cut : rect.xMin, rect.yMax);
                var d = new Vector2(Mirror ? rect.xMax : rect.xMax - cut, rect.yMax);
                // The Image's own vertices are discarded. The new ones are white, so Image.color
                // is not carried into this quad.
                helper.Clear();
                helper.AddVert(a, Color.white, Uv(rectUv, rect, a));
                helper.AddVert(c, Color.white, Uv(rectUv, rect, c));
                helper.AddVert(d, Color.white, Uv(rectUv, rect, d));
                helper.AddVert(b, Color.white, Uv(rectUv, rect, b));
                // The vertices go bottom-left, top-left, top-right, bottom-right, and the two
                // triangles share the 0–2 diagonal.
                helper.AddTriangle(0, 1, 2);
                helper.AddTriangle(2, 3, 0);
            }

            /// <summary>
            /// Each vertex samples the point where it sits in the full rect, so the slanted corner
            /// cuts away art instead of squeezing it.
            /// </summary>
            private static Vector2 Uv(Rect uv, Rect rect, Vector2 point) =>
                new(uv.x + (point.x - rect.xMin) / rect.width * uv.width,
                    uv.y + (point.y - rect.yMin) / rect.height * uv.height);
        }
    }
}
