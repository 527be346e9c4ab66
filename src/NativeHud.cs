/*
 * Builds and drives a Unity UI overlay: a top-anchored panel holding a header of level, timer,
 * currency and upgrade pills, a grid of monster cards, a destroyed-item alert strip and hover
 * tooltips, all drawn with bitmap fonts and textures read from embedded resources. The constructor
 * builds the hierarchy hidden, and Configure copies the options into fields. Tick, called each
 * frame with the current time, probes the optional game-canvas rendering mode and refreshes
 * content from the shared NativeHudState about every 0.1 s, or at once on a level change. It then
 * runs per-frame animation, screen fitting, alert placement and tooltips in that order, reading
 * layout values such as layoutWidth and each tile's TargetPosition that the refresh left behind.
 * Dispose destroys the root object and every cached texture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

namespace OverlayHUD {
internal sealed class NativeHud : IDisposable {
    /// <summary>
    /// Columns and horizontal are provisional here: stripColumns still holds its default of 11 when
    /// the first width is computed, the panel is sized with that width, and RefreshHeader, first
    /// run from CreateHeader, recomputes layoutWidth from the header contents. Any failure while
    /// loading fonts or building objects runs Dispose and rethrows, so a half-built root and any
    /// textures already cached are destroyed.
    /// </summary>
    internal NativeHud(NativeHudState state, int columns, bool horizontal, Action<string> log = null) {
        this.state = state;
        logRenderingStatus = log;
        this.columns = columns;
        this.horizontal = horizontal;
        layoutWidth = NativeHudLayout.Width(horizontal, horizontal ? stripColumns : columns);
        try {
            teko = LoadFont("teko");
            roboto = LoadFont("roboto");
            robotoBold = LoadFont("roboto-bold");
            // The root carries its own overlay canvas and scaler and survives scene loads; sorting
            // order 30000 puts it above overlay canvases with lower orders.
            root = new GameObject("OverlayHUD.Native", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            UnityEngine.Object.DontDestroyOnLoad(root);
            Canvas canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 30000;
            scaler = root.GetComponent<CanvasScaler>();
            // Scaling with screen size and matching fully on height makes one canvas unit equal
            // Screen.height divided by the reference height; FitToScreen later rewrites the
            // reference resolution to apply the user scale.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 1f;
            // The panel is anchored and pivoted at its top center, so anchoredPosition.x is an
            // offset from screen center and y an offset down from the top edge; the height of 180
            // is replaced after the first refresh.
            panel = Rect("Panel", root.transform, 0f, 20f, layoutWidth, 180);
            panel.anchorMin = panel.anchorMax = new Vector2(.5f, 1f);
            panel.pivot = new Vector2(.5f, 1f);
            // All content fades through this one group, and it never blocks raycasts, so clicks
            // pass through to whatever lies beneath.
            visibilityGroup = panel.gameObject.AddComponent<CanvasGroup>();
            visibilityGroup.blocksRaycasts = false;
            visibilityGroup.interactable = false;
            CreateHeader();
            CreateAlerts();
            CreateTooltips();
            // The root starts inactive; Tick activates it only when the state is visible and the
            // HUD enabled.
            root.SetActive(false);
        } catch { Dispose(); throw; }
    }
    /// <summary>
    /// Creates an empty UI child positioned from the parent's top-left corner with y measured
    /// downward: x 10, y 20 gives anchoredPosition (10, -20). Copying the parent's layer means
    /// objects created while the root sits on the game canvas layer are also rendered by that
    /// canvas's camera.
    /// </summary>
    private static RectTransform Rect(string name, Transform parent, float x, float y, float w, float h) {
        RectTransform r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        r.SetParent(parent, false);
        r.gameObject.layer = parent.gameObject.layer;
        r.anchorMax = r.anchorMin = new Vector2(0f, 1f);
        r.pivot = new Vector2(0f, 1f);
        r.anchoredPosition = new Vector2(x, -y);
        r.sizeDelta = new Vector2(w, h);
        return r;
    }
    /// <summary>
    /// Adds a bitmap text label in the given atlas and size; it never intercepts the pointer.
    /// </summary>
    private static NativeBitmapText Text(Transform parent, NativeFontAtlas font, float size, float x, float y, float w, float h) {
        NativeBitmapText text = Rect("Text", parent, x, y, w, h).gameObject.AddComponent<NativeBitmapText>();
        text.Atlas = font; text.Size = size; text.raycastTarget = false; return text;
    }
    /// <summary>
    /// Maps a monster's tier to its border, glow and wave color: 1 green, 2 blue, 3 red, and null
    /// or any other value gold.
    /// </summary>
    private static Color TierColor(int? tier) {
        switch (tier) { case 1: return new Color32(76, 175, 80, 255); case 2: return new Color32(33, 150, 243, 255); case 3: return new Color32(244, 67, 54, 255); default: return new Color32(223, 184, 91, 255); }
    }
    /// <summary>
    /// Aspect of the area the HUD covers: the game HUD canvas rect while world-space rendering is
    /// active and its source is still valid, otherwise the screen, with each side floored at 1 so a
    /// zero-size window can't divide by zero.
    /// </summary>
    private float HudViewportAspect {
        get {
            if (!gameUIEffectsActive || !IsGameUIEffectsSourceReady()) return Mathf.Max(1, Screen.width) / (float)Mathf.Max(1, Screen.height);
            return gameUIEffectsSourceRect.rect.width / gameUIEffectsSourceRect.rect.height;
        }
    }
    /// <summary>
    /// Reference comparison: passing the same options instance again is a no-op, so mutating that
    /// instance in place only reaches settings read directly from options, not the fields copied
    /// below. Otherwise nextRefresh is zeroed so the next Tick rebuilds the layout at once.
    /// </summary>
    internal void Configure(NativeHudOptions settings) {
        if (options == settings) return;
        options = settings;
        nextRefresh = 0f;
        requestedScale = options.Scale;
        offsetX = options.OffsetX;
        offsetY = options.OffsetY;
        columns = options.Columns;
        horizontal = options.HorizontalLayout;
        stripColumns = options.HorizontalColumns;
        showHealth = options.ShowHealth;
        showRespawn = options.ShowRespawnTimer;
        showUpgrades = options.ShowUpgrades;
        showStrength = options.ShowStrength;
    }

    /// <summary>
    /// Runs every frame after Animate. It derives a scale from the user scale and the current panel
    /// size, then applies it through the scaler's reference resolution: scale 2 gives a 960 by 540
    /// reference, so with height matching each HUD unit covers twice as many pixels. virtualHeight
    /// and virtualScreenWidth are the screen size in those units.
    /// </summary>
    private void FitToScreen() {
        // Width in pixels the HUD area would have at the current screen height; on a
        // 1080-pixel-high 16:9 area this is 1920.
        int virtualWidth = Mathf.Max(1, Mathf.RoundToInt(Screen.height * HudViewportAspect));
        float scale = NativeHudLayout.FitScale(NativeHudLayout.ViewportScale(requestedScale, virtualWidth, Screen.height), virtualWidth, Screen.height, layoutWidth, panel.sizeDelta.y);
        scaler.referenceResolution = new Vector2(1920f / scale, 1080f / scale);
        float virtualHeight = 1080f / scale;
        float virtualScreenWidth = virtualHeight * HudViewportAspect;
        // Largest horizontal shift that keeps the panel 20 units from the screen edge: for a
        // 1920-unit-wide view and a 400-wide layout, (1920 - 400) / 2 - 20 = 740, so Left
        // alignment puts the panel's left edge at x 20.
        float viewportHalfWidth = Mathf.Max(0f, (virtualScreenWidth - layoutWidth) / 2f - 20f);
        float anchorX = options.Alignment == "Left" ? -viewportHalfWidth : options.Alignment == "Right" ? viewportHalfWidth : 0f;
        // The last term lowers the panel by up to 18 units as visibilityAlpha falls, so it rises
        // into place while fading in and sinks while fading out.
        panel.anchoredPosition = new Vector2(NativeHudLayout.ClampX(anchorX + offsetX, virtualScreenWidth, layoutWidth), -NativeHudLayout.ClampY(offsetY, virtualHeight, panel.sizeDelta.y) - 18 * (1f - visibilityAlpha));
        // Reapplied here because the reference resolution just changed and the world-space sizing
        // reads it.
        ApplyGameUIEffects();
    }
    /// <summary>
    /// Tick compares now directly with the state's start and respawn times and with tile
    /// timestamps, so all of them must come from one clock. Alerts advance before the hidden check,
    /// so their lifetime keeps running while the HUD is hidden.
    /// </summary>
    internal void Tick(float now) {
        UpdateGameUIEffects();
        UpdateAlerts(now);
        // Hidden or disabled skips the fade entirely: the root switches off at once, and zeroing
        // visibilityAlpha and nextRefresh makes the next show fade in from transparent and refresh
        // immediately.
        if (state.Hidden || !options.Enabled) { HideTooltips(); root.SetActive(false); visibilityAlpha = 0f; nextRefresh = 0f; return; }
        // Moves 1/0.28 per second toward the target, so a full fade takes 0.28 s; unscaled time
        // keeps it running when timeScale is 0.
        visibilityAlpha = options.Animations ? Mathf.MoveTowards(visibilityAlpha, state.Visible ? 1f : 0f, Time.unscaledDeltaTime / .28f) : state.Visible ? 1f : 0f;
        // While fading out the root stays active, but the state.Visible check below skips
        // refreshes, so the content freezes during the fade.
        if (!state.Visible && visibilityAlpha <= 0f) { HideTooltips(); root.SetActive(false); return; }
        // Reactivating clears nextRefresh so content is rebuilt in this same Tick rather than
        // showing stale tiles for up to 0.1 s.
        if (!root.activeSelf) { root.SetActive(true); nextRefresh = 0f; }
        visibilityGroup.alpha = visibilityAlpha;
        // Content refreshes at most every 0.1 s, except that a change of StartedAt forces it at
        // once.
        if (state.Visible && (now >= nextRefresh || !displayedLevelStart.Equals(state.StartedAt))) {
            nextRefresh = now + .1f;
            // A new level start discards every tile, so cards from the previous level don't carry
            // their positions or animation state over; Destroy takes effect at the end of the
            // frame, but the dictionary is cleared now.
            if (!displayedLevelStart.Equals(state.StartedAt)) {
                foreach (Tile tile in tiles.Values) UnityEngine.Object.Destroy(tile.Root.gameObject);
                tiles.Clear(); displayedLevelStart = state.StartedAt;
            }
            // RefreshHeader returns the y at which the monster grid begins: header height plus a
            // gap, or 0 when no header is shown.
            float monsterY = RefreshHeader(now);
            List<NativeHudState.Monster> visible = state.GetDisplayMonsters(now);
            visible.RemoveAll(monster => !options.ShouldDisplayMonster(monster));
            HashSet<int> ids = new HashSet<int>(); foreach (var m in visible) ids.Add(m.Id);
            // Keys are copied first because removing from a Dictionary while enumerating it
            // throws.
            foreach (int id in new List<int>(tiles.Keys)) if (!ids.Contains(id)) { UnityEngine.Object.Destroy(tiles[id].Root.gameObject); tiles.Remove(id); }
            int displayedColumns = horizontal ? stripColumns : columns;
            // Vertical distance between grid rows; it depends on tile size and on whether the
            // health bar is shown.
            float rowPitch = NativeHudLayout.MonsterRowPitch(options.MonsterSize, showHealth);
            for (int i = 0; i < visible.Count; i++) {
                var monster = visible[i];
                bool created = !tiles.TryGetValue(monster.Id, out Tile tile);
                if (created) tiles.Add(monster.Id, tile = CreateTile(now));
                // Width of the row holding monster i: the item count is the column count or the
                // items left from that row's first index, whichever is smaller. With 7 monsters, 3
                // columns and size 80, the first two rows are 3 × 90 - 10 = 260 wide and the last
                // row, holding item 6 alone, is 80.
                float rowSize = Mathf.Min(displayedColumns, visible.Count - i / displayedColumns * displayedColumns) * (options.MonsterSize + HeaderPillGap) - HeaderPillGap;
                // Left rows start at the 10-unit edge gap, Right rows end 10 units before
                // layoutWidth, and anything else is centered; continuing the example with
                // layoutWidth 280, the centered last row starts at (280 - 80) / 2 = 100.
                float rowStart = options.Alignment == "Left" ? HeaderPillGap : options.Alignment == "Right" ? layoutWidth - HeaderPillGap - rowSize : (layoutWidth - rowSize) / 2f;
                // The column, i % columns, times the pitch of size plus gap gives x; the row, i /
                // columns, times rowPitch gives the distance below the header.
                tile.TargetPosition = new Vector2(rowStart + i % displayedColumns * (options.MonsterSize + HeaderPillGap), -monsterY - i / displayedColumns * rowPitch);
                // Tiles are built at CardSize and scaled uniformly to the configured MonsterSize.
                tile.Root.localScale = Vector3.one * (options.MonsterSize / CardSize);
                // A new tile is placed directly in its slot; existing tiles keep Position and
                // glide toward TargetPosition in Animate.
                if (created) tile.Position = tile.TargetPosition;
                UpdateTile(tile, monster, now, created);
            }
            // Ceiling division: 7 monsters in 3 columns give 3 rows. The panel height set next is
            // what FitToScreen clamps and scales against.
            int rows = (visible.Count + displayedColumns - 1) / displayedColumns;
            panel.sizeDelta = new Vector2(layoutWidth, monsterY + rows * rowPitch);
        }
        // Animation, fitting and alert placement run every frame, between refreshes too, so motion
        // stays smooth while data updates every 0.1 s.
        AnimateHeader(Time.unscaledDeltaTime);
        Animate(now); FitToScreen(); PositionAlerts();
        // Tooltips are hidden for the duration of a fade-out.
        if (state.Visible) UpdateTooltips(); else HideTooltips();
    }

    /// <summary>
    /// The alert strip is a child of the panel, so it shares the panel's fade and hiding;
    /// RectMask2D clips labels to the strip's rectangle, and its own CanvasGroup fades it
    /// independently. PositionAlerts places and fills the three labels.
    /// </summary>
    private void CreateAlerts() {
        alertPanel = Fill("DestroyedItemAlert", panel, 0f, 0f, 0f, NativeAlertLayout.Height, HeaderColor(225, 70, 70, .17f), NativeAlertLayout.Radius).rectTransform;
        alertPanel.gameObject.AddComponent<RectMask2D>();
        alertGroup = alertPanel.gameObject.AddComponent<CanvasGroup>(); alertGroup.blocksRaycasts = false; alertGroup.interactable = false;
        Image("Burst", alertPanel, NativeAlertLayout.PaddingX, NativeAlertLayout.PaddingTop, NativeAlertLayout.FontSize, NativeAlertLayout.FontSize).texture = Texture("destruction-emoji.png");
        alertPlayer = CreateAlertText(HeaderColor(255, 154, 154));
        alertAction = CreateAlertText(HeaderColor(247, 251, 255, .72f));
        alertItem = CreateAlertText(HeaderColor(255, 154, 154));
        alertPanel.gameObject.SetActive(false);
    }
    /// <summary>
    /// NativeAlertLifetime picks the current alert from the state's last destroyed item, the option
    /// and the time; the strip shows only while an alert is current, and its opacity follows the
    /// alert's age and the animation setting.
    /// </summary>
    private void UpdateAlerts(double now) {
        alertLifetime.Update(state.LastDestroyedItem, options.ShowDestroyedItemAlerts, now);
        bool visible = alertLifetime.Current != null; alertPanel.gameObject.SetActive(visible);
        if (!visible) return;
        alertGroup.alpha = NativeAlertLayout.Opacity(now - alertLifetime.ShownAt, options.Animations);
    }
    /// <summary>
    /// Places the strip in whole-screen coordinates with the origin at the top-left and y downward,
    /// then converts the result back into the panel's local space.
    /// </summary>
    private void PositionAlerts() {
        if (alertLifetime.Current == null) return;
        // Moved last so it draws above the header pills and tiles created after it.
        alertPanel.SetAsLastSibling();
        // Screen size in canvas units: the scaler matches height, so the reference height is the
        // full screen height and the width follows from the aspect.
        float screenHeight = scaler.referenceResolution.y, screenWidth = screenHeight * HudViewportAspect;
        NativeHudState.DestroyedItemAlert alert = alertLifetime.Current;
        // All three labels share one font and size, so the player label's Measure serves for
        // measuring the whole line against the available width.
        NativeAlertLayout.Line line = NativeAlertLayout.BuildLine(alert.Player, options.Translate("разрушил", "destroyed"), alert.Item, NativeAlertLayout.AvailableWidth(screenWidth), alertPlayer.Measure);
        // Panel's left edge in screen units: with anchor x 0.5 on a 1920-unit screen,
        // anchoredPosition.x 0, width 400 and pivot 0.5, this is 960 - 200 = 760.
        float panelX = screenWidth * panel.anchorMin.x + panel.anchoredPosition.x - panel.pivot.x * panel.rect.width;
        // The same for y measured down from the top: the panel is anchored to the top edge, so
        // anchoredPosition.y -20 gives panelY 20.
        float panelY = screenHeight * (1f - panel.anchorMin.y) - panel.anchoredPosition.y - (1f - panel.pivot.y) * panel.rect.height;
        NativeAlertLayout.Placement placement = NativeAlertLayout.Place(line.Width, screenWidth, screenHeight, panelX, panelY, panel.rect.width, panel.rect.height, alertGroup.alpha);
        // Converted back to panel-relative terms: x subtracts the panel's left edge, and y is
        // negated because the strip hangs from the panel's top-left and positive y points up.
        alertPanel.anchoredPosition = new Vector2(placement.X - panelX, panelY - placement.Y);
        alertPanel.sizeDelta = new Vector2(placement.Width, placement.Height);
        SetAlertText(alertPlayer, line.Player, line.PlayerX, line.PlayerWidth);
        SetAlertText(alertAction, line.Action, line.ActionX, line.ActionWidth);
        SetAlertText(alertItem, line.Item, line.ItemX, line.ItemWidth);
    }
    /// <summary>
    /// Alert label with zero width; SetAlertText gives it a position and width each frame.
    /// </summary>
    private NativeBitmapText CreateAlertText(Color color) {
        NativeBitmapText text = Text(alertPanel, teko, NativeAlertLayout.FontSize, 0f, NativeAlertLayout.PaddingTop, 0f, NativeAlertLayout.FontSize); text.color = color; return text;
    }
    private static void SetAlertText(NativeBitmapText label, string value, float x, float width) {
        label.rectTransform.anchoredPosition = new Vector2(x, -NativeAlertLayout.PaddingTop); label.rectTransform.sizeDelta = new Vector2(width, NativeAlertLayout.FontSize); label.Value = value;
    }

    /// <summary>
    /// Resolves a monster name to an embedded portrait texture: null becomes new, the name is
    /// lowercased, plural and alternative names map to a single asset key, and a key with no
    /// embedded PNG falls back to new.png. The texture's name is later reused to find the matching
    /// glow texture.
    /// </summary>
    private Texture2D Icon(string name) {
        string key = (name ?? "new").ToLowerInvariant();
        switch (key) {
            case "peeper": case "peepers": key = "eye_monster"; break;
            case "bangers": key = "banger"; break;
            case "animals": key = "animal"; break;
            case "upscreams": key = "upscream"; break;
            case "bowties": key = "bowtie"; break;
            case "mentalists": key = "mentalist"; break;
            case "spewers": key = "spewer"; break;
            case "gnomes": key = "gnome"; break;
            case "chef": case "chefs": key = "chef_frog"; break;
            case "clown": key = "clown_beamer"; break;
            case "shadow child": key = "shadow_child"; break;
            case "apex predator": key = "apex_predator"; break;
            case "pony": key = "snatcher"; break;
        }
        return Texture(HasResource(key + ".png") ? key + ".png" : "new.png");
    }
    /// <summary>
    /// A font is a JSON glyph table plus a PNG atlas, both embedded; Index maps character code to
    /// glyph, and Dictionary.Add throws on a duplicate code, which aborts construction.
    /// </summary>
    private NativeFontAtlas LoadFont(string name) {
        NativeFontAtlas atlas = JsonConvert.DeserializeObject<NativeFontAtlas>(System.Text.Encoding.UTF8.GetString(Read(name + "-atlas.json")));
        atlas.Texture = Texture(name + "-atlas.png"); atlas.Index = new Dictionary<int, NativeGlyph>();
        foreach (var glyph in atlas.glyphs) atlas.Index.Add(glyph.code, glyph);
        return atlas;
    }
    /// <summary>
    /// Textures are decoded once per name and cached; every returned texture belongs to this cache
    /// and is destroyed in Dispose, so callers must not destroy it.
    /// </summary>
    private Texture2D Texture(string name) {
        if (textures.TryGetValue(name, out var cached)) return cached;
        // The 2 by 2 size is a placeholder that LoadImage replaces with the decoded image's size.
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
        try {
            // ImageConversion.LoadImage is found by reflection on the ImageConversionModule;
            // Type.GetType with throwOnError true throws if that module isn't loaded. The third
            // argument, true, marks the texture non-readable after upload.
            MethodInfo load = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule", true).GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
            // A failed decode throws; the catch below destroys the unfinished texture and
            // rethrows, so nothing is cached under that name.
            if (load == null || !(bool)load.Invoke(null, new object[] { texture, Read(name), true })) throw new InvalidDataException("Cannot decode native HUD asset " + name);
            // The name matters because tiles derive the glow asset name from the icon texture's
            // name.
            texture.name = name; texture.filterMode = FilterMode.Trilinear; texture.wrapMode = TextureWrapMode.Clamp; textures.Add(name, texture); return texture;
        } catch { UnityEngine.Object.Destroy(texture); throw; }
    }
    /// <summary>
    /// Embedded assets live under this prefix: teko-atlas.png is read from
    /// OverlayHUD.NativeAssets.teko-atlas.png.
    /// </summary>
    private static string ResourceName(string name) { return "OverlayHUD.NativeAssets." + name; }
    /// <summary>
    /// Checks that a resource exists without opening a stream; Icon uses it for its fallback.
    /// </summary>
    private static bool HasResource(string name) { return Assembly.GetExecutingAssembly().GetManifestResourceInfo(ResourceName(name)) != null; }
    /// <summary>
    /// Reads a whole embedded resource into a byte array, throwing FileNotFoundException when it is
    /// absent.
    /// </summary>
    internal static byte[] Read(string name) {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName(name)))
        using (MemoryStream output = new MemoryStream()) { if (stream == null) throw new FileNotFoundException("Missing native HUD resource " + name); stream.CopyTo(output); return output.ToArray(); }
    }
    /// <summary>
    /// Works when called from the constructor's catch: root may still be null, and textures holds
    /// only what finished loading. Destroying the root takes every child, tile and the tooltip with
    /// it.
    /// </summary>
    public void Dispose() {
        if (root != null) UnityEngine.Object.Destroy(root);
        foreach (var texture in textures.Values) UnityEngine.Object.Destroy(texture);
        textures.Clear();
    }

    /// <summary>
    /// With the option off, everything reverts to the overlay canvas, and nextGameUIEffectsRetry is
    /// zeroed so turning it back on probes at once. With it on, the game HUD canvas and overlay
    /// camera are looked up at most every 0.5 s of real time; between probes
    /// IsGameUIEffectsSourceReady still checks the cached references each frame and falls back as
    /// soon as one is destroyed or disabled.
    /// </summary>
    private void UpdateGameUIEffects() {
        if (root == null || scaler == null) return;
        if (!options.UseGameUIEffects) {
            RestoreScreenSpaceHud();
            gameUIEffectsSourceCanvas = null;
            gameUIEffectsSourceRect = null;
            gameUIEffectsCamera = null;
            nextGameUIEffectsRetry = 0f;
            LogGameUIEffectsStatus(GameUIEffectsStatus.Off);
            return;
        }
        float now = Time.realtimeSinceStartup;
        if (now >= nextGameUIEffectsRetry) {
            nextGameUIEffectsRetry = now + .5f;
            try {
                // The FieldInfo lookups are cached once found, but the instances are read again on
                // every probe because the objects behind them can be replaced.
                if (gameHudInstanceField == null) gameHudInstanceField = FindGameUIInstanceField("HUDCanvas");
                if (gameOverlayCameraInstanceField == null) gameOverlayCameraInstanceField = FindGameUIInstanceField("CameraOverlay");
                Component hud = gameHudInstanceField?.GetValue(null) as Component;
                Component overlay = gameOverlayCameraInstanceField?.GetValue(null) as Component;
                gameUIEffectsSourceCanvas = hud != null ? hud.GetComponent<Canvas>() : null;
                gameUIEffectsSourceRect = hud != null ? hud.transform as RectTransform : null;
                gameUIEffectsCamera = overlay != null ? overlay.GetComponent<Camera>() : null;
            } catch (Exception) {
                gameUIEffectsSourceCanvas = null;
                gameUIEffectsSourceRect = null;
                gameUIEffectsCamera = null;
            }
        }
        if (!IsGameUIEffectsSourceReady()) {
            RestoreScreenSpaceHud();
            LogGameUIEffectsStatus(GameUIEffectsStatus.Unavailable);
            return;
        }
        gameUIEffectsActive = true;
        ApplyGameUIEffects();
    }
    /// <summary>
    /// Scans every loaded assembly for a type with exactly this full name that derives from
    /// Component and has a public static field named instance; the first such field wins, and null
    /// means none was found, which the caller's ?. turns into a null instance.
    /// </summary>
    private static FieldInfo FindGameUIInstanceField(string typeName) {
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
            Type type = assembly.GetType(typeName, false);
            if (type == null || !typeof(Component).IsAssignableFrom(type)) continue;
            FieldInfo field = type.GetField("instance", BindingFlags.Static | BindingFlags.Public);
            if (field != null) return field;
        }
        return null;
    }
    /// <summary>
    /// World-space mode needs a live, non-empty HUD canvas and an active overlay camera that
    /// renders into a target texture and whose culling mask includes the canvas's layer; layer 5,
    /// for example, needs bit 32 set. Unity's overloaded null check makes destroyed objects fail
    /// here too.
    /// </summary>
    private bool IsGameUIEffectsSourceReady() {
        return gameUIEffectsSourceCanvas != null && gameUIEffectsSourceCanvas.isActiveAndEnabled &&
            gameUIEffectsSourceRect != null && gameUIEffectsSourceRect.rect.width > 0f && gameUIEffectsSourceRect.rect.height > 0f &&
            gameUIEffectsCamera != null && gameUIEffectsCamera.isActiveAndEnabled && gameUIEffectsCamera.targetTexture != null &&
            (gameUIEffectsCamera.cullingMask & (1 << gameUIEffectsSourceCanvas.gameObject.layer)) != 0;
    }
    /// <summary>
    /// Called from UpdateGameUIEffects and again from FitToScreen every frame. In fallback it
    /// restores the overlay canvas and sets scaleFactor to screen height over reference height.
    /// Otherwise it turns the root into a world-space canvas laid over the game's HUD canvas, so
    /// the game's overlay camera draws it into that camera's render texture.
    /// </summary>
    private void ApplyGameUIEffects() {
        if (root == null || scaler == null) return;
        if (!options.UseGameUIEffects || !gameUIEffectsActive || !IsGameUIEffectsSourceReady()) {
            RestoreScreenSpaceHud();
            root.GetComponent<Canvas>().scaleFactor = ScreenSpaceHudScale();
            LogGameUIEffectsStatus(options.UseGameUIEffects ? GameUIEffectsStatus.Unavailable : GameUIEffectsStatus.Off);
            return;
        }

        Canvas canvas = root.GetComponent<Canvas>();
        RectTransform rect = (RectTransform)root.transform;
        bool enteringWorldSpace = canvas.renderMode != RenderMode.WorldSpace;
        // The scaler is disabled while in world space; its reference resolution still holds the
        // logical height read below.
        scaler.enabled = false;
        canvas.renderMode = RenderMode.WorldSpace;
        canvas.worldCamera = gameUIEffectsCamera;
        canvas.overrideSorting = true;
        canvas.sortingLayerID = gameUIEffectsSourceCanvas.sortingLayerID;
        // Same sorting layer as the game HUD with an order one higher, so this canvas draws just
        // above it.
        canvas.sortingOrder = gameUIEffectsSourceCanvas.sortingOrder + 1;
        canvas.scaleFactor = 1f;

        // The canvas keeps the logical size the scaler would give on screen: the reference height,
        // by that height times the game canvas aspect.
        float logicalHeight = Mathf.Max(1f, scaler.referenceResolution.y);
        float logicalWidth = logicalHeight * HudViewportAspect;
        Rect sourceRect = gameUIEffectsSourceRect.rect;
        rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
        rect.pivot = new Vector2(.5f, .5f);
        rect.sizeDelta = new Vector2(logicalWidth, logicalHeight);
        // Centered on the game canvas and rotated with it.
        rect.position = gameUIEffectsSourceRect.TransformPoint(sourceRect.center);
        rect.rotation = gameUIEffectsSourceRect.rotation;
        // Scaling by source height over logical height maps the HUD's logical height onto the game
        // canvas: a 540-high source with logicalHeight 1080 gives 0.5 times the source's world
        // scale. The root has no parent, so its local scale is its world scale.
        rect.localScale = Vector3.Scale(gameUIEffectsSourceRect.lossyScale, new Vector3(sourceRect.height / logicalHeight, sourceRect.height / logicalHeight, 1f));

        int gameLayer = gameUIEffectsSourceCanvas.gameObject.layer;
        // The camera culls by layer, so the whole hierarchy moves onto the game canvas's layer;
        // the recursive walk runs only on entry or when the layer differs, and objects created
        // later inherit the layer through Rect.
        if (enteringWorldSpace || root.layer != gameLayer) SetGameUIEffectsLayer(rect, gameLayer);
        LogGameUIEffectsStatus(GameUIEffectsStatus.Active);
    }
    /// <summary>
    /// Does nothing unless world space is active, so calling it every frame in fallback is cheap.
    /// It resets the root to a full-screen overlay canvas on layer 0 at sorting order 30000 and
    /// re-enables the scaler.
    /// </summary>
    private void RestoreScreenSpaceHud() {
        if (!gameUIEffectsActive) return;
        gameUIEffectsActive = false;
        Canvas canvas = root.GetComponent<Canvas>();
        RectTransform rect = (RectTransform)root.transform;
        canvas.worldCamera = null;
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.overrideSorting = false;
        canvas.sortingLayerID = 0;
        canvas.sortingOrder = 30000;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(.5f, .5f);
        rect.anchoredPosition3D = Vector3.zero;
        rect.rotation = Quaternion.identity;
        rect.localScale = Vector3.one;
        SetGameUIEffectsLayer(rect, 0);
        scaler.enabled = true;
        canvas.scaleFactor = ScreenSpaceHudScale();
    }
    /// <summary>
    /// Pixels per canvas unit in overlay mode: a 1080-pixel screen with a 540 reference height
    /// gives 2; both values are floored at 1.
    /// </summary>
    private float ScreenSpaceHudScale() { return Mathf.Max(1, Screen.height) / Mathf.Max(1f, scaler.referenceResolution.y); }
    /// <summary>
    /// Sets the layer on a transform and, recursively, on all of its descendants.
    /// </summary>
    private static void SetGameUIEffectsLayer(Transform transform, int layer) {
        transform.gameObject.layer = layer;
        for (int i = 0; i < transform.childCount; i++) SetGameUIEffectsLayer(transform.GetChild(i), layer);
    }
    /// <summary>
    /// Logs only transitions. Off is the enum's first member and so the field's default, which
    /// means starting with the option off logs nothing.
    /// </summary>
    private void LogGameUIEffectsStatus(GameUIEffectsStatus status) {
        if (gameUIEffectsStatus == status) return;
        gameUIEffectsStatus = status;
        string message;
        switch (status) {
            case GameUIEffectsStatus.Active: message = "Native HUD game UI effects active: using the game's lower-resolution UI rendering; hover tooltips disabled."; break;
            case GameUIEffectsStatus.Unavailable: message = "Native HUD game UI effects unavailable: using the normal HUD; retrying every 0.5 seconds."; break;
            default: message = "Native HUD game UI effects disabled: using the normal HUD."; break;
        }
        logRenderingStatus?.Invoke(message);
    }

    private enum GameUIEffectsStatus { Off, Active, Unavailable }
    /// <summary>
    /// UpgradeKeys and UpgradeFiles are parallel arrays: entry i of each names the same upgrade's
    /// state key and icon file, and headerUpgradeItems uses the same index, stored in each item's
    /// Order.
    /// </summary>
    private static readonly string[] UpgradeKeys = {"strength","tumbleLaunch","range","sprintSpeed","tumbleWings","crouchRest","extraJump","tumbleClimb","health","stamina","mapPlayerCount","deathHeadBattery"};
    private static readonly string[] UpgradeFiles = {"Strength_Upgrade","Tumble_Launch_Upgrade","Range_Upgrade","Sprint_Speed_Upgrade","Tumble_Wings_Upgrade","Crouch_Rest_Upgrade","Extra_Jump_Upgrade","Tumble_Climb_Upgrade","Upgrade_Health_Albedo","Stamina_Upgrade","Upgrade_Map-Player-Count_Albedo","Death_Head_Battery_Upgrade"};
    /// <summary>
    /// Gap between upgrade pills and the padding after an upgrade number; HeaderPillGap spaces
    /// summary pills and monster tiles and forms the panel's 10-unit side padding.
    /// </summary>
    private const float HeaderUpgradeGap = 7.22f;
    private const float HeaderPillGap = 10f;
    private RectTransform headerPanel, headerSummaryPanel, headerUpgradePanel;
    private HeaderItem headerLevel, headerMap, headerLoss;
    private NativeBitmapText headerLevelCaption, headerLevelNumber, headerTimer;
    private readonly HeaderItem[] headerUpgradeItems = new HeaderItem[UpgradeKeys.Length];
    private RectTransform headerTimerSeparator;
    /// <summary>
    /// NaN differs from every set start, so the first visible Tick counts as a level change. Equals
    /// holds NaN equal to NaN, so an unset (NaN) start stays one level rather than a new one each Tick.
    /// </summary>
    private double displayedLevelStart = double.NaN;
    /// <summary>
    /// Builds the header once: a summary group holding the level and timer pill plus the map and
    /// loss pills, and an upgrade group with one hidden pill per UpgradeKeys entry. It runs before
    /// Configure, so upgrade sizes here come from default options; RefreshHeader, called at the end
    /// with the level start as now so the timer reads zero, resizes and places everything on each
    /// refresh.
    /// </summary>
    private void CreateHeader() {
        headerPanel = Rect("Header", panel, 0f, 0f, 0f, 0f);
        headerSummaryPanel = Rect("LevelAndCurrency", headerPanel, 0f, 0f, 0f, 0f);
        headerUpgradePanel = Rect("Upgrades", headerPanel, 0f, 0f, 0f, 0f);
        Color caption = HeaderColor(255, 178, 0);
        headerLevel = CreateHeaderPill("Level", headerSummaryPanel, 53f, HeaderColor(255, 178, 0, .16f), 6f);
        headerLevelCaption = CreateHeaderText(headerLevel.Root, 28f, "LEVEL", caption);
        headerLevelNumber = CreateHeaderText(headerLevel.Root, 48f, "0", caption);
        headerTimer = CreateHeaderText(headerLevel.Root, 32f, "00:00", HeaderColor(247, 251, 255));
        headerTimerSeparator = Rect("TimerSeparator", headerLevel.Root, 0f, 4f, 1f, 46f);
        Graphic separator = headerTimerSeparator.gameObject.AddComponent<RawImage>();
        separator.color = HeaderColor(255, 178, 0, .32f);
        separator.raycastTarget = false;
        headerMap = CreateHeaderCurrency("MapValue", "MAP", HeaderColor(45, 190, 115, .16f), HeaderColor(156, 255, 192));
        headerLoss = CreateHeaderCurrency("LostValue", "LOSS", HeaderColor(225, 70, 70, .17f), HeaderColor(255, 154, 154));
        for (int i = 0; i < UpgradeKeys.Length; i++) {
            Color foreground, background;
            HeaderUpgradeColors(UpgradeKeys[i], out foreground, out background);
            float size = Mathf.Clamp(options.UpgradeSize, 20f, 64f);
            HeaderItem item = CreateHeaderPill(UpgradeKeys[i], headerUpgradePanel, size, background, 5f);
            item.Order = i; item.TooltipKey = UpgradeKeys[i];
            // The mask clips icon and number to the pill, and showMaskGraphic keeps the pill's own
            // background drawn.
            item.Root.gameObject.AddComponent<Mask>().showMaskGraphic = true;
            item.Icon = Rect("Icon", item.Root, 0f, 0f, size * .82f, size).gameObject.AddComponent<RawImage>();
            item.Icon.texture = Texture("upgrade-" + UpgradeFiles[i] + ".png");
            item.Icon.raycastTarget = false;
            item.Number = CreateHeaderText(item.Root, size * .69f, "0", foreground);
            headerUpgradeItems[i] = item; item.Root.gameObject.SetActive(false);
        }
        RefreshHeader(state.StartedAt);
    }
    /// <summary>
    /// Recomputes every header pill's text, size and target position and returns where the monster
    /// grid starts. It also sets layoutWidth, which the grid, the panel and FitToScreen all use:
    /// the wider of the header and a full monster row, plus 10 units on each side.
    /// </summary>
    private float RefreshHeader(double now) {
        // Width of a full monster row: 5 columns of size 80 give 5 × 90 - 10 = 440; it is 0 when
        // monsters are hidden.
        float monsterWidth = options.ShowMonsters ? Math.Max(0f, (horizontal ? stripColumns : columns) * (options.MonsterSize + HeaderPillGap) - HeaderPillGap) : 0f;
        // In vertical layout, header rows wrap and pills shrink to the grid width; in horizontal
        // layout, or with no monsters, the width is unlimited.
        float availableWidth = horizontal || monsterWidth <= 0f ? float.PositiveInfinity : monsterWidth;
        RefreshHeaderLevel(now);
        List<HeaderItem> summaryItems = new List<HeaderItem>();
        if (headerLevel.Root.gameObject.activeSelf) { FitHeaderItem(headerLevel, availableWidth); summaryItems.Add(headerLevel); }
        RefreshHeaderCurrency(headerMap, state.MapValue, options.ShowMapValue, options.Translate("КАРТА", "MAP"), availableWidth, summaryItems);
        RefreshHeaderCurrency(headerLoss, state.LostValue, options.ShowLostValue, options.Translate("ПОТЕРЯ", "LOSS"), availableWidth, summaryItems);
        Vector2 summarySize = LayoutHeaderItems(headerSummaryPanel, summaryItems, availableWidth, HeaderPillGap, false);
        List<HeaderItem> upgradeItems = new List<HeaderItem>();
        float upgradeSize = Mathf.Clamp(options.UpgradeSize, 20f, 64f);
        foreach (HeaderItem item in headerUpgradeItems) {
            string key = UpgradeKeys[item.Order];
            state.Upgrades.TryGetValue(key, out int count);
            // An upgrade shows only with the option on, a count above zero and its key absent from
            // HiddenUpgrades; a null HiddenUpgrades hides none.
            bool visible = options.ShowUpgrades && count > 0 && !(options.HiddenUpgrades?.Contains(key) ?? false);
            // Clearing Positioned makes a pill snap to its slot when it reappears instead of
            // gliding from where it was last shown.
            item.Root.gameObject.SetActive(visible); if (!visible) { item.Positioned = false; continue; }
            item.Count = count; string value = count.ToString(CultureInfo.InvariantCulture);
            SetHeaderFont(item.Number, teko, upgradeSize * .69f);
            item.Number.Value = value;
            float iconWidth = upgradeSize * .82f, iconHeight = upgradeSize;
            if (item.Icon.texture != null) {
                // Fits the icon inside the 0.82-by-1 box while keeping its aspect: size 40 and a
                // 64 by 128 texture give scale min(32.8/64, 40/128) = 0.3125, so a 20 by 40 icon,
                // vertically centered.
                float iconScale = Math.Min(iconWidth / Math.Max(1, item.Icon.texture.width), upgradeSize / Math.Max(1, item.Icon.texture.height));
                iconWidth = item.Icon.texture.width * iconScale; iconHeight = item.Icon.texture.height * iconScale;
            }
            SetHeaderRect(item.Icon.rectTransform, 0f, (upgradeSize - iconHeight) / 2f, iconWidth, iconHeight);
            float numberWidth = item.Number.Measure(value);
            float textX = upgradeSize * .82f + 3f;
            SetHeaderRect(item.Number.rectTransform, textX, 0f, numberWidth, upgradeSize);
            // Pill width is the icon box, a 3-unit gap, the number and a trailing gap.
            item.Root.sizeDelta = new Vector2(textX + numberWidth + HeaderUpgradeGap, upgradeSize);
            FitHeaderItem(item, availableWidth); upgradeItems.Add(item);
        }
        // Highest count first, with ties kept in UpgradeKeys order.
        upgradeItems.Sort((left, right) => { int value = right.Count.CompareTo(left.Count); return value == 0 ? left.Order.CompareTo(right.Order) : value; });
        // UpgradeRows of 2 adds a forced break at the halfway point on top of width wrapping.
        Vector2 upgradePanelSize = LayoutHeaderItems(headerUpgradePanel, upgradeItems, availableWidth, HeaderUpgradeGap, options.UpgradeRows == 2);
        bool hasSummary = summaryItems.Count > 0, hasUpgrades = upgradeItems.Count > 0;
        headerSummaryPanel.gameObject.SetActive(hasSummary);
        headerUpgradePanel.gameObject.SetActive(hasUpgrades);
        float width, height;
        // Horizontal places summary and upgrades side by side, each vertically centered in the
        // taller one; vertical stacks them with a 6-unit gap, each aligned by Alignment within the
        // wider one.
        if (horizontal) {
            float groupGap = hasSummary && hasUpgrades ? HeaderPillGap : 0f;
            width = summarySize.x + groupGap + upgradePanelSize.x; height = Math.Max(summarySize.y, upgradePanelSize.y);
            headerSummaryPanel.anchoredPosition = new Vector2(0f, -(height - summarySize.y) / 2f);
            headerUpgradePanel.anchoredPosition = new Vector2(summarySize.x + groupGap, -(height - upgradePanelSize.y) / 2f);
        } else {
            float groupGap = hasSummary && hasUpgrades ? 6f : 0f;
            width = Math.Max(summarySize.x, upgradePanelSize.x); height = summarySize.y + groupGap + upgradePanelSize.y;
            headerSummaryPanel.anchoredPosition = new Vector2(HeaderAlignmentOffset(width, summarySize.x), 0f);
            headerUpgradePanel.anchoredPosition = new Vector2(HeaderAlignmentOffset(width, upgradePanelSize.x), -summarySize.y - groupGap);
        }
        // A 440-wide grid and a 300-wide header give layoutWidth 460.
        layoutWidth = Math.Max(monsterWidth, width) + 20f;
        // The header starts after the 10-unit side padding and is aligned within the content
        // width.
        SetHeaderRect(headerPanel, HeaderPillGap + HeaderAlignmentOffset(layoutWidth - 20f, width), 0f, width, height);
        headerPanel.gameObject.SetActive(hasSummary || hasUpgrades);
        // Header height plus the 10-unit gap, or 0 when nothing shows, in which case the grid
        // starts at the top.
        return height > 0f ? height + HeaderPillGap : 0f;
    }
    /// <summary>
    /// The caption is translated and set even when the pill is hidden, so it is current whenever it
    /// reappears.
    /// </summary>
    private void RefreshHeaderLevel(double now) {
        bool enabled = options.ShowLevel || options.ShowTimer;
        headerLevel.Root.gameObject.SetActive(enabled); headerLevelCaption.gameObject.SetActive(options.ShowLevel);
        headerLevelNumber.gameObject.SetActive(options.ShowLevel); headerTimer.gameObject.SetActive(options.ShowTimer);
        headerTimerSeparator.gameObject.SetActive(options.ShowLevel && options.ShowTimer);
        string caption = options.Translate("УРОВЕНЬ", "LEVEL"); SetHeaderCaption(headerLevelCaption, caption, 28f);
        if (!enabled) { headerLevel.Positioned = false; return; }
        // An unset or infinite start shows 00:00; negative elapsed time is floored at zero and
        // very long runs are capped at int.MaxValue seconds.
        double elapsed = now - state.StartedAt; if (double.IsNaN(elapsed) || double.IsInfinity(elapsed)) elapsed = 0;
        long elapsedSeconds = (long)Math.Min(int.MaxValue, Math.Max(0d, Math.Floor(elapsed)));
        // Hours appear only from 3600 s: 125 s shows 02:05 and 3725 s shows 01:02:05; hours aren't
        // wrapped, so they can exceed two digits.
        bool hours = elapsedSeconds >= 3600L;
        string timer = (hours ? (elapsedSeconds / 3600).ToString("00", CultureInfo.InvariantCulture) + ":" : "") + (elapsedSeconds / 60 % 60).ToString("00", CultureInfo.InvariantCulture) + ":" + (elapsedSeconds % 60).ToString("00", CultureInfo.InvariantCulture);
        string level = state.Level.ToString(CultureInfo.InvariantCulture);
        headerLevelNumber.Value = level; headerTimer.Value = timer;
        // Layout runs left to right from a 13-unit inner padding: caption, 8 gap, number, then 12
        // gap, a 1-unit separator, 13 gap, the timer, and 13 padding at the end.
        float x = 13f;
        if (options.ShowLevel) {
            float captionWidth = headerLevelCaption.Measure(caption), numberWidth = headerLevelNumber.Measure(level);
            SetHeaderRect(headerLevelCaption.rectTransform, x, 4f, captionWidth, 46f); x += captionWidth + 8f;
            SetHeaderRect(headerLevelNumber.rectTransform, x, 4f, numberWidth, 46f); x += numberWidth;
        }
        if (options.ShowTimer) {
            if (options.ShowLevel) { x += 12f; SetHeaderRect(headerTimerSeparator, x, 4f, 1f, 46f); x += 13f; }
            // The timer reserves at least 55 units, or 83 with hours, so the pill's width doesn't
            // follow every digit change.
            float width = Math.Max(hours ? 83f : 55f, headerTimer.Measure(timer));
            SetHeaderRect(headerTimer.rectTransform, x, 4f, width, 46f); x += width;
        }
        headerLevel.Root.sizeDelta = new Vector2(x + 13f, 53f);
    }
    private HeaderItem CreateHeaderCurrency(string name, string caption, Color background, Color foreground) {
        HeaderItem item = CreateHeaderPill(name, headerSummaryPanel, 63f, background, 6f);
        item.Caption = CreateHeaderText(item.Root, 22f, caption, HeaderColor(247, 251, 255, .72f));
        item.Number = CreateHeaderText(item.Root, 34f, "$0", foreground);
        return item;
    }
    /// <summary>
    /// A pill is visible only when enabled and the amount is above zero. Amounts use invariant
    /// grouping, so 12345 reads $12,345. Wrapped pills stack caption over value and cap their width
    /// at 190 with 11 units of padding each side; otherwise caption and value share one line with
    /// an 8-unit gap.
    /// </summary>
    private void RefreshHeaderCurrency(HeaderItem item, int amount, bool enabled, string caption, float availableWidth, List<HeaderItem> pills) {
        bool visible = enabled && amount > 0; item.Root.gameObject.SetActive(visible); SetHeaderCaption(item.Caption, caption, 22f);
        if (!visible) { item.Positioned = false; return; }
        string value = "$" + amount.ToString("N0", CultureInfo.InvariantCulture); item.Number.Value = value;
        float captionWidth = item.Caption.Measure(caption), valueWidth = item.Number.Measure(value);
        if (options.WrapValueLabels) {
            float width = Math.Min(190f, Math.Max(captionWidth, valueWidth) + 22f);
            item.Root.sizeDelta = new Vector2(width, 63f);
            SetHeaderRect(item.Caption.rectTransform, 11f, 4f, width - 22f, 22f);
            SetHeaderRect(item.Number.rectTransform, 11f, 26f, width - 22f, 34f);
        } else {
            item.Root.sizeDelta = new Vector2(captionWidth + 8f + valueWidth + 22f, 53f);
            SetHeaderRect(item.Caption.rectTransform, 11f, 4f, captionWidth, 46f);
            SetHeaderRect(item.Number.rectTransform, 11f + captionWidth + 8f, 4f, valueWidth, 46f);
        }
        FitHeaderItem(item, availableWidth); pills.Add(item);
    }
    private void SetHeaderCaption(NativeBitmapText label, string value, float size) { SetHeaderFont(label, teko, size); label.Value = value; }
    /// <summary>
    /// Marks the label for a mesh and material rebuild only when the atlas or size actually
    /// changes, since this runs on every refresh.
    /// </summary>
    private static void SetHeaderFont(NativeBitmapText label, NativeFontAtlas atlas, float size) {
        if (ReferenceEquals(label.Atlas, atlas) && label.Size == size) return;
        label.Atlas = atlas; label.Size = size; label.SetVerticesDirty(); label.SetMaterialDirty();
    }
    /// <summary>
    /// Offset that aligns content within a width: width 300 and content 200 give 0 for Left, 100
    /// for Right and 50 for center, which also covers any unrecognized Alignment value.
    /// </summary>
    private float HeaderAlignmentOffset(float width, float contentWidth) {
        switch (options.Alignment) {
            case "Left": return 0f;
            case "Right": return width - contentWidth;
            default: return (width - contentWidth) / 2f;
        }
    }
    private NativeBitmapText CreateHeaderText(Transform parent, float size, string value, Color color) {
        NativeBitmapText text = Text(parent, teko, size, 0f, 0f, 0f, size); text.Centered = true; text.Value = value; text.color = color; text.raycastTarget = false; return text;
    }
    /// <summary>
    /// A pill is a rounded background whose width stays 0 until its refresh method sets sizeDelta.
    /// </summary>
    private static HeaderItem CreateHeaderPill(string name, Transform parent, float height, Color color, float radius) {
        RectTransform root = Rect(name, parent, 0f, 0f, 0f, height); NativeRoundedPanel panel = root.gameObject.AddComponent<NativeRoundedPanel>();
        panel.Radius = radius; panel.color = color; panel.raycastTarget = false; return new HeaderItem { Root = root };
    }
    /// <summary>
    /// Shrinks a pill uniformly when it is wider than the available width and never enlarges it:
    /// 550 wide in 440 gives 0.8, and an infinite width gives 1. HeaderItem.Width and Height
    /// include this scale, so layout sees the shrunk size.
    /// </summary>
    private static void FitHeaderItem(HeaderItem item, float availableWidth) {
        float factor = Math.Min(1f, availableWidth / Math.Max(1f, item.Root.sizeDelta.x));
        item.Root.localScale = new Vector3(factor, factor, 1f);
    }
    /// <summary>
    /// Greedy row layout: an item starts a new row when it would push the row past availableWidth
    /// or, if balanced, at index (count + 1) / 2, so 5 items split 3 and 2. Rows are aligned by
    /// HeaderAlignmentOffset, items are centered vertically in their row, and the parent is sized
    /// to the widest row and the summed heights plus gaps. Items snap the first time or with
    /// animations off; otherwise AnimateHeader moves them.
    /// </summary>
    private Vector2 LayoutHeaderItems(RectTransform parent, List<HeaderItem> items, float availableWidth, float gap, bool balanced) {
        List<HeaderRow> rows = new List<HeaderRow>(); HeaderRow current = null;
        int balancedBoundary = (items.Count + 1) / 2;
        for (int i = 0; i < items.Count; i++) {
            HeaderItem item = items[i];
            if (current == null || (balanced && i == balancedBoundary) || current.Width + gap + item.Width > availableWidth) { current = new HeaderRow(); rows.Add(current); }
            if (current.Items.Count > 0) current.Width += gap;
            current.Items.Add(item); current.Width += item.Width; current.Height = Math.Max(current.Height, item.Height);
        }
        float width = 0f, height = 0f; foreach (HeaderRow row in rows) { width = Math.Max(width, row.Width); height += row.Height; } height += Math.Max(0, rows.Count - 1) * gap;
        float y = 0f; foreach (HeaderRow row in rows) {
            float x = HeaderAlignmentOffset(width, row.Width);
            foreach (HeaderItem item in row.Items) {
                item.TargetPosition = new Vector2(x, -y - (row.Height - item.Height) / 2f);
                if (!item.Positioned || !options.Animations) item.Root.anchoredPosition = item.TargetPosition;
                item.Positioned = true; x += item.Width + gap;
            }
            y += row.Height + gap;
        }
        Vector2 size = new Vector2(width, height); parent.sizeDelta = size; return size;
    }
    /// <summary>
    /// Frame-rate-independent smoothing: each frame covers 1 - e^(-18·dt) of the remaining
    /// distance, about 26% at 60 fps; with animations off the blend is 1 and items jump.
    /// </summary>
    private void AnimateHeader(float dt) {
        float blend = options.Animations ? 1f - Mathf.Exp(-dt * 18f) : 1f;
        AnimateHeaderItem(headerLevel, blend); AnimateHeaderItem(headerMap, blend); AnimateHeaderItem(headerLoss, blend);
        foreach (HeaderItem item in headerUpgradeItems) AnimateHeaderItem(item, blend);
    }
    /// <summary>
    /// Inactive pills are skipped, which is why Positioned is cleared when they hide.
    /// </summary>
    private static void AnimateHeaderItem(HeaderItem item, float blend) {
        if (item.Root.gameObject.activeSelf) item.Root.anchoredPosition = Vector2.Lerp(item.Root.anchoredPosition, item.TargetPosition, blend);
    }
    /// <summary>
    /// Top-left positioning with y measured downward, matching Rect.
    /// </summary>
    private static void SetHeaderRect(RectTransform rect, float x, float y, float width, float height) { rect.anchoredPosition = new Vector2(x, -y); rect.sizeDelta = new Vector2(width, height); }
    /// <summary>
    /// Converts 0–255 channels to a Color with a separate alpha.
    /// </summary>
    private static Color HeaderColor(int red, int green, int blue, float alpha = 1f) { return new Color(red / 255f, green / 255f, blue / 255f, alpha); }
    /// <summary>
    /// Upgrade pill colors by key; keys not listed, such as the tumble upgrades and extraJump, take
    /// the default blue pair.
    /// </summary>
    private static void HeaderUpgradeColors(string key, out Color foreground, out Color background) {
        switch (key) {
            case "strength": case "range": foreground = HeaderColor(255, 154, 61); background = HeaderColor(255, 106, 22, .20f); break;
            case "sprintSpeed": case "crouchRest": case "stamina": foreground = HeaderColor(255, 224, 90); background = HeaderColor(229, 179, 16, .20f); break;
            case "health": foreground = HeaderColor(140, 219, 46); background = HeaderColor(140, 219, 46, .20f); break;
            case "mapPlayerCount": foreground = HeaderColor(217, 192, 138); background = HeaderColor(203, 177, 140, .22f); break;
            case "deathHeadBattery": foreground = HeaderColor(224, 184, 120); background = HeaderColor(203, 158, 90, .22f); break;
            default: foreground = HeaderColor(88, 189, 255); background = HeaderColor(32, 151, 235, .20f); break;
        }
    }
    /// <summary>
    /// Rounded colored panel used for cards, pills and backgrounds; it never intercepts the
    /// pointer.
    /// </summary>
    private static NativeRoundedPanel Fill(string name, Transform parent, float x, float y, float w, float h, Color color, float radius = 999f) {
        NativeRoundedPanel image = Rect(name, parent, x, y, w, h).gameObject.AddComponent<NativeRoundedPanel>(); image.Radius = radius; image.color = color; image.raycastTarget = false; return image;
    }
    private static RawImage Image(string name, Transform parent, float x, float y, float w, float h) {
        RawImage image = Rect(name, parent, x, y, w, h).gameObject.AddComponent<RawImage>(); image.raycastTarget = false; return image;
    }
    /// <summary>
    /// Rects here pivot at their top-left, so a plain scale would shrink toward that corner; this
    /// shifts the rect by half the lost size to keep its center fixed, so size 80 at scale 0.9
    /// moves by (4, -4). It overwrites anchoredPosition, so it suits only rects resting at (0, 0),
    /// which holds for each caller.
    /// </summary>
    private static void ScaleFromCenter(RectTransform rect, float scale) {
        rect.localScale = new Vector3(scale, scale, 1f);
        rect.anchoredPosition = new Vector2(rect.sizeDelta.x * (1f - scale) / 2f, -rect.sizeDelta.y * (1f - scale) / 2f);
    }
    /// <summary>
    /// Builds one monster card at CardSize. Later siblings draw on top, so the order is shadow, two
    /// proximity waves, card, previous and current glow, masked artwork (previous icon, icon,
    /// shimmer, cooldown sector), border, damage flash, health bar, and the cooldown, count,
    /// strength and damage pills. UpdateTile and Animate fill in textures and values.
    /// </summary>
    private Tile CreateTile(float now) {
        Tile tile = new Tile { EnteredAt = now };
        tile.Root = Rect("Monster", panel, 0f, 0f, CardSize, CardSize); tile.Group = tile.Root.gameObject.AddComponent<CanvasGroup>();
        tile.Content = Rect("Content", tile.Root, 0f, 0f, CardSize, CardSize);
        RawImage shadow = Image("Shadow", tile.Content, -17.5f, -12.5f, 105f, 105f); shadow.texture = Texture("card-shadow.png"); shadow.color = new Color(0f,0f,0f,.28f);
        tile.Waves = new NativeOutline[2];
        for (int i = 0; i < tile.Waves.Length; i++) {
            NativeOutline wave = Rect("ProximityWave", tile.Content, 0f, 0f, CardSize, CardSize).gameObject.AddComponent<NativeOutline>();
            wave.raycastTarget = false; wave.color = Color.clear; tile.Waves[i] = wave;
        }
        Fill("Card", tile.Content, 0f, 0f, CardSize, CardSize, new Color32(7, 9, 12, 255), 11.2f);
        // The glow extends 25.16 units beyond the card and is offset by half that on each side so
        // it stays centered.
        const float glowSize = CardSize + 25.15625f; float glowOrigin = (CardSize - glowSize) / 2f;
        tile.PreviousGlow = Image("PreviousGlow", tile.Content, glowOrigin, glowOrigin, glowSize, glowSize);
        tile.Glow = Image("Glow", tile.Content, glowOrigin, glowOrigin, glowSize, glowSize);
        NativeRoundedPanel artworkMask = Fill("ArtworkMask", tile.Content, CardBorder, CardBorder, ArtworkSize, ArtworkSize, Color.white, 7.91875f);
        // The rounded mask clips all artwork to the card's inner area; the mask shape itself isn't
        // drawn.
        artworkMask.gameObject.AddComponent<Mask>().showMaskGraphic = false;
        tile.PreviousIcon = Image("PreviousIcon", artworkMask.transform, 0f, 0f, ArtworkSize, ArtworkSize);
        tile.Icon = Image("Icon", artworkMask.transform, 0f, 0f, ArtworkSize, ArtworkSize);
        tile.PreviousIcon.enabled = tile.PreviousGlow.enabled = false;
        tile.Shimmer = Rect("UnknownShimmer", artworkMask.transform, 0f, 0f, ArtworkSize, ArtworkSize).gameObject.AddComponent<NativeShimmer>();
        tile.Shimmer.raycastTarget = false; tile.Shimmer.color = new Color32(255, 221, 139, 255); tile.Shimmer.enabled = false;
        tile.Cooldown = Rect("CooldownSector", artworkMask.transform, 0f, 0f, ArtworkSize, ArtworkSize).gameObject.AddComponent<NativeCooldownSector>();
        tile.Cooldown.raycastTarget = false; tile.Cooldown.color = new Color(0,0,0,.78f);
        tile.Border = Rect("Border", tile.Content, 0f, 0f, CardSize, CardSize).gameObject.AddComponent<NativeOutline>(); tile.Border.raycastTarget = false;
        tile.Flash = Fill("DamageFlash", tile.Content, 0f, 0f, CardSize, CardSize, Color.clear, 11.2f);
        NativeRoundedPanel healthTrack = Fill("HealthTrack", tile.Content, -1f, 73.85f, 72f, HealthHeight, new Color(0f, 0f, 0f, .76f), 999f);
        tile.HealthGroup = healthTrack.gameObject.AddComponent<CanvasGroup>();
        tile.Bar = Fill("Health", healthTrack.transform, 2f, 2f, 68f, HealthHeight - 4f, Color.green, 999f);
        tile.TimerPill = Fill("CooldownPill", tile.Content, 6f, CooldownTop, 58f, 18.7f, new Color(0f,0f,0f,CooldownPillAlpha), 999f);
        // The cooldown pill doubles as the label backing; AnimateCooldown sizes, scales and tints
        // it.
        tile.LabelBacking = tile.TimerPill.rectTransform;
        tile.CooldownGroup = tile.LabelBacking.gameObject.AddComponent<CanvasGroup>();
        tile.Label = Text(tile.LabelBacking, roboto, 14.7f, 5f, 2f, 48f, 14.7f);
        tile.Label.Centered = true; UnityEngine.UI.Shadow cooldownShadow = tile.Label.gameObject.AddComponent<UnityEngine.UI.Shadow>(); cooldownShadow.effectColor = Color.black; cooldownShadow.effectDistance = new Vector2(0f, -1f);
        tile.CountBacking = Fill("CountPill", tile.Content, 38f, 56f, 36f, 18f, new Color(0, 0, 0, .82f), 999f).rectTransform;
        tile.CountGroup = tile.CountBacking.gameObject.AddComponent<CanvasGroup>();
        tile.Count = Text(tile.CountBacking, robotoBold, 13f, 6f, 3f, 24f, 13f); tile.Count.Centered = true;
        tile.StrengthBacking = Fill("StrengthPill", tile.Content, -4f, 52f, 48f, 22f, new Color(0, 0, 0, .82f), 999f).rectTransform;
        tile.StrengthGroup = tile.StrengthBacking.gameObject.AddComponent<CanvasGroup>();
        tile.StrengthIcon = Image("StrengthIcon", tile.StrengthBacking, 7f, 3f, 16f, 16f);
        tile.StrengthIcon.texture = Texture("strength-emoji.png");
        tile.Strength = Text(tile.StrengthBacking, robotoBold, 15f, 23f, 4f, 18f, 15f); tile.Strength.Centered = true;
        tile.DamageBacking = Fill("DamagePill", tile.Content, 0f, 20f, CardSize, 27.2f, new Color(0, 0, 0, .86f), 999f).rectTransform;
        tile.DamageGroup = tile.DamageBacking.gameObject.AddComponent<CanvasGroup>();
        tile.Damage = Text(tile.DamageBacking, roboto, 18.199999f, 9f, 5f, 52f, 18.2f);
        tile.Damage.Centered = true; tile.Damage.color = new Color32(255, 222, 219, 255);
        return tile;
    }
    /// <summary>
    /// Copies one monster's data into its tile during a refresh; Animate turns the stored targets
    /// and timestamps into per-frame visuals. An unseen monster uses the name unknown, so its
    /// identity isn't shown on the card.
    /// </summary>
    private void UpdateTile(Tile tile, NativeHudState.Monster monster, float now, bool created) {
        tile.Monster = monster; string name = monster.Seen ? monster.Name : "unknown";
        // On a name change the old icon and glow move to the Previous images for a cross-fade; a
        // new tile gets RevealedAt -10, so it appears already revealed and only the enter
        // animation plays. Texture throws if no glow asset exists for the icon's file name.
        if (tile.Name != name || tile.Icon.texture == null) {
            tile.PreviousIcon.texture = tile.Icon.texture; tile.PreviousGlow.texture = tile.Glow.texture;
            tile.PreviousIcon.enabled = tile.PreviousGlow.enabled = tile.Icon.texture != null;
            tile.Name = name; tile.Icon.texture = Icon(name); tile.Glow.texture = Texture("glow-" + tile.Icon.texture.name);
            tile.RevealedAt = created ? -10f : now;
            // The shimmer marks a seen monster whose portrait fell back to new.png.
            tile.Shimmer.Source = (Texture2D)tile.Icon.texture; tile.Shimmer.SetAllDirty(); tile.Shimmer.enabled = monster.Seen && tile.Icon.texture.name == "new.png";
        }
        // Damage counts only when the monster was seen on both refreshes and its health fell; the
        // shown amount is rounded up with a minimum of 1, so a drop from 50 to 47.5 reads -3 HP.
        if (monster.Seen && tile.Seen && monster.Health.HasValue && tile.Health.HasValue && monster.Health.Value < tile.Health.Value) {
            tile.DamagedAt = now; double value = Math.Max(1, Math.Ceiling(tile.Health.Value - monster.Health.Value)); string damage = "-" + value.ToString(CultureInfo.InvariantCulture) + " HP"; tile.Damage.Value = damage;
            float damageWidth = tile.Damage.Measure(damage); tile.Damage.rectTransform.sizeDelta = new Vector2(damageWidth, 18.2f); tile.DamageBacking.sizeDelta = new Vector2(damageWidth + 18f, 27.2f);
        }
        tile.Seen = monster.Seen; tile.Health = monster.Health; tile.GlowColor = TierColor(monster.Tier); tile.Border.color = tile.GlowColor;
        // The count badge appears only for seen monsters with a count above 1; its text is at
        // least 24 units wide and the backing adds 12.
        tile.CountBacking.gameObject.SetActive(options.ShowMonsterCounts && monster.Seen && monster.Count > 1);
        string countText = "x" + monster.Count.ToString(CultureInfo.InvariantCulture); tile.Count.Value = countText; float countWidth = Mathf.Max(24f, tile.Count.Measure(countText));
        tile.Count.rectTransform.sizeDelta = new Vector2(countWidth, 13f); tile.CountBacking.sizeDelta = new Vector2(countWidth + 12f, 18f); tile.StrengthBacking.gameObject.SetActive(showStrength && monster.Seen);
        // Strength reads X when lifting is impossible, the required value as a whole number, or ?
        // when unknown; it is gold for the two special cases, green when the state says it can be
        // lifted, and red otherwise.
        bool hasStrength = monster.StrengthImpossible || monster.RequiredStrength.HasValue; tile.StrengthIcon.enabled = hasStrength;
        string strength = monster.StrengthImpossible ? "X" : monster.RequiredStrength?.ToString("0", CultureInfo.InvariantCulture) ?? "?";
        tile.Strength.Value = strength;
        tile.Strength.color = !monster.RequiredStrength.HasValue || monster.StrengthImpossible ? new Color32(255, 178, 0, 255) : state.CanLift(monster) ? new Color32(76, 175, 80, 255) : new Color32(255, 68, 68, 255);
        // Text starts at 23 beside the icon, or 7 without it; its width is at least 8 (24 without
        // the icon) and capped so the backing never exceeds 80: with the icon and a 30-wide value
        // the backing is 23 + 30 + 7 = 60.
        float strengthTextX = hasStrength ? 23 : 7, strengthWidth = Mathf.Min(80f - strengthTextX - 7f, Mathf.Max(hasStrength ? 8 : 24, tile.Strength.Measure(strength)));
        tile.Strength.rectTransform.anchoredPosition = new Vector2(strengthTextX, -4f); tile.Strength.rectTransform.sizeDelta = new Vector2(strengthWidth, 15f);
        tile.StrengthBacking.sizeDelta = new Vector2(strengthTextX + strengthWidth + 7f, 22f);
        bool hasHealthValue = monster.Health.HasValue && monster.MaxHealth.GetValueOrDefault() > 0f;
        tile.HasHealth = showHealth && monster.Seen && hasHealthValue;
        // The ratio needs a value and a positive maximum. A new tile snaps to it; a later change
        // starts a tween from the currently displayed ratio, so a second change mid-animation
        // continues from where the bar is.
        float targetRatio = hasHealthValue ? Mathf.Clamp01(monster.Health.Value / monster.MaxHealth.Value) : 0f;
        if (created) tile.TargetHealthRatio = tile.HealthRatio = targetRatio;
        if (tile.TargetHealthRatio != targetRatio) { tile.PreviousHealthRatio = tile.HealthRatio; tile.TargetHealthRatio = targetRatio; tile.HealthChangedAt = now; }
        else if (created) tile.PreviousHealthRatio = targetRatio;
        // The cooldown overlay applies to seen monsters that are dead with a respawn time still
        // ahead.
        tile.HasCooldown = monster.Seen && !monster.Alive && monster.RespawnAt > now;
        tile.RespawnAt = monster.RespawnAt; tile.RespawnDuration = monster.RespawnDuration; tile.CooldownReducedAt = monster.CooldownReducedAt;
        // Proximity waves need a seen, alive monster; PlayerVeryClose only selects the faster wave
        // duration.
        tile.PlayerClose = monster.Seen && monster.Alive && (monster.PlayerClose || monster.PlayerVeryClose);
        tile.PlayerVeryClose = monster.PlayerVeryClose;
    }
    /// <summary>
    /// Shared easing curve for reveals, badges and health changes, with its parameters fixed here.
    /// </summary>
    private static float Ease(float t) { return NativeHudLayout.Ease(t, .22f, .70f, .25f, 1f); }
    /// <summary>
    /// Bar color by health band from NativeHudLayout: red, orange, yellow, then green for the
    /// highest band.
    /// </summary>
    private static Color HealthColor(float ratio) {
        switch (NativeHudLayout.HealthBand(ratio)) {
            case 0: return new Color32(255, 63, 53, 255);
            case 1: return new Color32(255, 189, 53, 255);
            case 2: return new Color32(241, 211, 59, 255);
            default: return new Color32(51, 212, 99, 255);
        }
    }
    /// <summary>
    /// Per-frame visuals for every tile from the timestamps and targets UpdateTile stored; with
    /// animations off each progress value is 1, so everything shows in its final state.
    /// </summary>
    private void Animate(float now) {
        float dt = Time.unscaledDeltaTime;
        foreach (Tile tile in tiles.Values) {
            // Entry runs 0.36 s from creation: the tile fades in, rises 8 units into place and
            // grows from 94% of its size.
            float enter = options.Animations ? NativeHudLayout.Ease((now - tile.EnteredAt) / .36f, .20f, .75f, .25f, 1f) : 1f;
            // The reveal runs 0.72 s from RevealedAt and cross-fades the old and new icon and
            // glow.
            float reveal = options.Animations ? Ease((now - tile.RevealedAt) / .72f) : 1f;
            // Position follows TargetPosition with the same exponential smoothing as the header
            // pills.
            tile.Group.alpha = enter; tile.Position = Vector2.Lerp(tile.Position, tile.TargetPosition, options.Animations ? 1 - Mathf.Exp(-dt * 18f) : 1f);
            tile.Root.anchoredPosition = tile.Position + new Vector2(0f, -8f * (1f - enter));
            ScaleFromCenter(tile.Content, Mathf.Lerp(.94f, 1f, enter));
            tile.Icon.color = new Color(1,1,1,reveal); tile.PreviousIcon.color = new Color(1,1,1,1f-reveal);
            ScaleFromCenter(tile.Icon.rectTransform, Mathf.Lerp(.96f, 1f, reveal)); ScaleFromCenter(tile.PreviousIcon.rectTransform, Mathf.Lerp(1f, .98f, reveal));
            Color glow = tile.GlowColor; glow.a = reveal; tile.Glow.color = glow; glow.a = 1f-reveal; tile.PreviousGlow.color = glow;
            // Once the reveal ends, the previous images are disabled so they stop drawing.
            if (reveal >= 1) tile.PreviousIcon.enabled = tile.PreviousGlow.enabled = false;
            // The shimmer phase cycles every 8 s of the clock: at now 10 it is 0.25.
            if (tile.Shimmer.enabled) tile.Shimmer.Phase = options.Animations ? Mathf.Repeat(now, 8) / 8f : 0f;
            // Badges follow the reveal after a 0.2 s delay, fading in over 0.38 s while growing
            // from 90% and rising 5 units.
            float badge = options.Animations ? Ease((now - tile.RevealedAt - .20f) / .38f) : 1f;
            tile.CountGroup.alpha = tile.StrengthGroup.alpha = badge;
            float badgeScale = Mathf.Lerp(.9f, 1f, badge); tile.CountBacking.localScale = tile.StrengthBacking.localScale = new Vector3(badgeScale, badgeScale, 1f);
            // The count pill keeps its right edge at x 74 whatever its width.
            tile.CountBacking.anchoredPosition = new Vector2(74f-tile.CountBacking.sizeDelta.x,-56f-5f*(1-badge));
            tile.StrengthBacking.anchoredPosition = new Vector2(-4f,-52f-5f*(1-badge));
            // The health tween lasts 0.16 s; bar width and color blend from the previous ratio to
            // the target.
            float healthAnimation = options.Animations ? Ease((now - tile.HealthChangedAt) / .16f) : 1f;
            tile.HealthRatio = Mathf.Lerp(tile.PreviousHealthRatio, tile.TargetHealthRatio, healthAnimation);
            tile.Bar.rectTransform.sizeDelta = new Vector2(68f * tile.HealthRatio, HealthHeight - 4f);
            tile.Bar.color = Color.Lerp(HealthColor(tile.PreviousHealthRatio), HealthColor(tile.TargetHealthRatio), healthAnimation);
            // The health bar fades over 0.18 s and grows vertically from 55% as it appears.
            tile.HealthAlpha = options.Animations ? Mathf.MoveTowards(tile.HealthAlpha, tile.HasHealth ? 1f : 0f, dt / .18f) : tile.HasHealth ? 1f : 0f;
            tile.HealthGroup.alpha = tile.HealthAlpha;
            RectTransform healthRect = (RectTransform)tile.HealthGroup.transform;
            healthRect.localScale = new Vector3(1f, Mathf.Lerp(.55f, 1f, tile.HealthAlpha), 1f);
            // The health bar starts 4 units higher and slides down into place as it fades in.
            healthRect.anchoredPosition = new Vector2(-1f, -73.85f + 4f * (1f - tile.HealthAlpha));
            AnimateCooldown(tile, now, dt); AnimateDamage(tile, now); AnimateWaves(tile, now);
        }
    }
    /// <summary>
    /// The overlay fades over 0.22 s; the sector's darkness follows ShowRespawnIndicator and the
    /// timer pill follows the respawn timer setting, independently of each other.
    /// </summary>
    private void AnimateCooldown(Tile tile, float now, float dt) {
        bool visible = tile.HasCooldown && tile.RespawnAt > now;
        tile.CooldownAlpha = options.Animations ? Mathf.MoveTowards(tile.CooldownAlpha, visible ? 1f : 0f, dt / .22f) : visible ? 1f : 0f;
        tile.Cooldown.Remaining = NativeHudLayout.CooldownFraction(now, tile.RespawnAt, tile.RespawnDuration);
        tile.Cooldown.color = new Color(0f, 0f, 0f, options.ShowRespawnIndicator ? .78f * tile.CooldownAlpha : 0f);
        tile.CooldownGroup.alpha = showRespawn ? tile.CooldownAlpha : 0f;
        // Seconds are rounded up and shown as m:ss, so 65.2 s left reads 1:06.
        int seconds = (int)Math.Ceiling(Math.Max(0d, tile.RespawnAt - now)); string text = (seconds / 60).ToString(CultureInfo.InvariantCulture) + ":" + (seconds % 60).ToString("00", CultureInfo.InvariantCulture); tile.Label.Value = text;
        float cooldownWidth = tile.Label.Measure(text); tile.Label.rectTransform.sizeDelta = new Vector2(cooldownWidth, 14.7f); tile.LabelBacking.sizeDelta = new Vector2(cooldownWidth + 10f, 18.7f);
        // A cooldown reduction pulses the pill for 1.05 s: highlight climbs to 1 over the first
        // 16%, then falls back, tinting the pill red, enlarging it by up to 14% and lifting it by
        // up to 1 unit. The default CooldownReducedAt of 0 leaves highlight at 0 once the clock is
        // past 1.05.
        float reduction = Mathf.Clamp01((float)(now - tile.CooldownReducedAt) / 1.05f);
        float highlight = !options.Animations ? 0f : reduction < .16f ? reduction / .16f : 1f - (reduction - .16f) / .84f;
        tile.TimerPill.color = Color.Lerp(new Color(0,0,0,CooldownPillAlpha), new Color(.74f, .043f, .039f, .96f), highlight);
        float scale = Mathf.Lerp(.9f, 1f, tile.CooldownAlpha) * (1f + .14f * highlight);
        tile.LabelBacking.localScale = new Vector3(scale, scale, 1f);
        // Centered horizontally with its scale taken into account, and sitting up to 3 units
        // higher while faded out.
        tile.LabelBacking.anchoredPosition = new Vector2((CardSize - (cooldownWidth + 10f) * scale) / 2f, -CooldownTop + 3f * (1f - tile.CooldownAlpha) + highlight);
    }
    /// <summary>
    /// age is seconds since the last hit, capped at 1; with animations off it is always 1, so
    /// neither flash nor number shows. The red flash rises over 0.1 s, eases from full to 72% until
    /// 0.48 s and is gone at 1 s (at 0.74 s it is .72 × .26 / .52 = 0.36). The number fades in over
    /// 0.12 s, holds until 0.58 s, then fades, popping from 82% to full size while drifting upward.
    /// </summary>
    private void AnimateDamage(Tile tile, float now) {
        float age = options.Animations ? Mathf.Clamp01(now - tile.DamagedAt) : 1f;
        float flashAlpha = age < .1f ? age / .1f : age < .48f ? Mathf.Lerp(1f, .72f, (age-.1f)/.38f) : .72f * (1f-age)/.52f;
        tile.Flash.color = new Color(1f,.149f,.149f,.46f*flashAlpha);
        tile.DamageGroup.alpha = !options.ShowDamageNumbers ? 0f : age < .12f ? age / .12f : age < .58f ? 1f : (1f-age)/.42f;
        float popup = age < .12f ? Mathf.Lerp(.82f,1f,age/.12f) : Mathf.Lerp(1f, 1.04f, (age-.12f)/.88f);
        tile.DamageBacking.localScale = new Vector3(popup,popup,1f);
        tile.DamageBacking.anchoredPosition = new Vector2((CardSize-tile.DamageBacking.sizeDelta.x*popup)/2f, -35f + tile.DamageBacking.sizeDelta.y * Mathf.Lerp(.5f,.98f,age));
    }
    /// <summary>
    /// Two expanding outline waves pulse while a player is close, each growing to 141% and fading
    /// over 4.8 s, or 1.15 s when very close. Turning the option or animations off clears them and
    /// resets their starts to -100 so they restart cleanly.
    /// </summary>
    private void AnimateWaves(Tile tile, float now) {
        if (!options.ShowProximityWaves || !options.Animations) { for (int i=0;i<tile.Waves.Length;i++) { tile.Waves[i].color = Color.clear; tile.WaveStarted[i] = -100f; } return; }
        for (int i=0;i<tile.Waves.Length;i++) {
            float elapsed = now - tile.WaveStarted[i];
            float duration = tile.PlayerVeryClose ? 1.15f : 4.8f;
            // A duration change mid-wave keeps the wave's progress fraction: 2.4 s into 4.8 s
            // becomes halfway through 1.15 s by moving the start to now - 0.575.
            if (tile.PlayerClose && elapsed < tile.WaveDuration[i] && duration != tile.WaveDuration[i]) { float progress=elapsed/tile.WaveDuration[i]; tile.WaveDuration[i]=duration; tile.WaveStarted[i]=now-progress*duration; elapsed=progress*duration; }
            // A finished wave restarts only while the player is close. If the other wave is idle
            // too, wave 0 starts already half done, so wave 1, starting right after, trails it by
            // half a period.
            if (elapsed >= tile.WaveDuration[i] && tile.PlayerClose) { bool otherIdle=now-tile.WaveStarted[1-i]>=tile.WaveDuration[1-i]; tile.WaveDuration[i]=duration; tile.WaveStarted[i]=now-(otherIdle && i==0 ? duration/2f:0f); elapsed=now-tile.WaveStarted[i]; }
            // Idle waves sit at progress 1 with alpha 0; vertices are rebuilt only while a wave is
            // running.
            float progressWave = Mathf.Clamp01(elapsed/tile.WaveDuration[i]);
            float fade = NativeHudLayout.Ease(progressWave,.18f,.62f,.32f,1f);
            Color color = tile.GlowColor; color.a = .8f*(1f-fade); tile.Waves[i].color = color;
            ScaleFromCenter(tile.Waves[i].rectTransform,1f+.4125f*fade);
            if (progressWave < 1f) tile.Waves[i].SetVerticesDirty();
        }
    }
    /// <summary>
    /// The tooltip is built once and reused; tooltipLines holds text for up to three lines and
    /// tooltipCorners is a reusable buffer for GetWorldCorners.
    /// </summary>
    private RectTransform tooltipRoot;
    private readonly NativeBitmapText[] tooltipLabels = new NativeBitmapText[3];
    private readonly string[] tooltipLines = new string[3];
    private readonly Vector3[] tooltipCorners = new Vector3[4];
    /// <summary>
    /// Created directly under the root, not the panel, so the panel's group doesn't fade it; the
    /// first label is a 16-size title and the others are 14.
    /// </summary>
    private void CreateTooltips() {
        if (tooltipRoot != null) return;
        NativeRoundedPanel tooltip = Fill("Tooltip", root.transform, 0f, 0f, 0f, 0f, new Color32(18, 20, 27, 248), 8f);
        tooltipRoot = tooltip.rectTransform;
        CanvasGroup group = tooltipRoot.gameObject.AddComponent<CanvasGroup>(); group.blocksRaycasts = false; group.interactable = false;
        for (int i = 0; i < tooltipLabels.Length; i++) {
            tooltipLabels[i] = Text(tooltipRoot, robotoBold, i == 0 ? 16f : 14f, 0f, 0f, 0f, 0f);
            tooltipLabels[i].color = i == 0 ? Color.white : (Color)new Color32(214, 220, 230, 255); tooltipLabels[i].raycastTarget = false;
        }
        tooltip.raycastTarget = false; HideTooltips();
    }
    private void HideTooltips() { if (tooltipRoot != null) tooltipRoot.gameObject.SetActive(false); }
    private void UpdateTooltips() {
        // Tooltips rely on the screen-space overlay, so they are off while world-space effects are
        // active, and also whenever the cursor is locked or the HUD is hidden. Upgrade pills are
        // tested before monster tiles, and the first match wins.
        if (gameUIEffectsActive || options == null || !options.Enabled || !options.ShowTooltips || root == null || !root.activeSelf || !root.activeInHierarchy || state.Hidden || !state.Visible || Cursor.lockState == CursorLockMode.Locked) { HideTooltips(); return; }
        RectTransform canvasRect = root.transform as RectTransform;
        Vector2 mouse = Input.mousePosition;
        if (canvasRect == null || !RectTransformUtility.RectangleContainsScreenPoint(canvasRect, mouse)) { HideTooltips(); return; }
        if (options.ShowUpgrades) foreach (HeaderItem item in headerUpgradeItems) {
            if (item == null || !TooltipContainsMouse(item.Root, mouse)) continue;
            string key = item.TooltipKey;
            if (string.IsNullOrEmpty(key) && item.Order >= 0 && item.Order < UpgradeKeys.Length) key = UpgradeKeys[item.Order];
            if (string.IsNullOrEmpty(key) || (options.HiddenUpgrades?.Contains(key) ?? false) || !state.Upgrades.TryGetValue(key, out int count) || count <= 0) continue;
            tooltipLines[0] = TooltipUpgradeName(key);
            ShowTooltip(item.Root, canvasRect, 1);
            return;
        }
        if (options.ShowMonsters) foreach (Tile tile in tiles.Values) {
            NativeHudState.Monster monster = tile.Monster;
            // No tooltip appears for unseen or unknown monsters, so hovering doesn't reveal them.
            if (!tile.Seen || monster == null || !monster.Seen || monster.Unknown || !TooltipContainsMouse(tile.Root, mouse)) continue;
            tooltipLines[0] = Plugin.LocalizedHudNames.MonsterName(monster.Name, options.Language, tile.Seen && monster.Seen, monster.Unknown);
            tooltipLines[1] = TooltipHealth(monster); tooltipLines[2] = TooltipStrength(monster);
            ShowTooltip(tile.Root, canvasRect, 3);
            return;
        }
        HideTooltips();
    }
    /// <summary>
    /// A null camera suits the overlay canvas; inactive pills and tiles can't match.
    /// </summary>
    private static bool TooltipContainsMouse(RectTransform target, Vector2 mouse) { return target != null && target.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(target, mouse); }
    /// <summary>
    /// Values are rounded up, as in HP: 48 / 100; a missing or non-finite value shows ?, with the
    /// label text chosen by language.
    /// </summary>
    private string TooltipHealth(NativeHudState.Monster monster) {
        if (!monster.Health.HasValue || !TooltipFinite(monster.Health.Value)) return options.Translate("ХП: ?", "HP: ?");
        string health = Math.Ceiling(monster.Health.Value).ToString(CultureInfo.InvariantCulture);
        string maximum = monster.MaxHealth.HasValue && TooltipFinite(monster.MaxHealth.Value) && monster.MaxHealth.Value > 0f ? Math.Ceiling(monster.MaxHealth.Value).ToString(CultureInfo.InvariantCulture) : "?";
        return options.Translate("ХП: ", "HP: ") + health + " / " + maximum;
    }
    private string TooltipStrength(NativeHudState.Monster monster) {
        if (monster.StrengthImpossible) return options.Translate("Сила: нельзя поднять", "Strength: cannot be lifted");
        string value = monster.RequiredStrength.HasValue && TooltipFinite(monster.RequiredStrength.Value) ? monster.RequiredStrength.Value.ToString(CultureInfo.InvariantCulture) : "?";
        return options.Translate("Сила: ", "Strength: ") + value;
    }
    private static bool TooltipFinite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    private string TooltipUpgradeName(string key) {
        return Plugin.LocalizedHudNames.UpgradeName(key, options.Language);
    }
    /// <summary>
    /// Sizes the box to its widest line, within 360 units and within the canvas minus a margin of 6
    /// (or a quarter of the shorter side when that is smaller). Padding, line height and fonts
    /// scale down when the canvas is too short or the box is narrower than 25; three lines have a
    /// natural height of 24 + 66 = 90.
    /// </summary>
    private void ShowTooltip(RectTransform target, RectTransform canvasRect, int lineCount) {
        CreateTooltips();
        Rect bounds = canvasRect.rect; float margin = Mathf.Min(6f, Mathf.Min(bounds.width, bounds.height) / 4f);
        float boundsWidth = bounds.width - margin * 2f, boundsHeight = bounds.height - margin * 2f;
        if (boundsWidth <= 1f || boundsHeight <= 1f) { HideTooltips(); return; }
        float contentWidth = 0f;
        for (int i = 0; i < lineCount; i++) { SetTooltipFontSize(tooltipLabels[i], i == 0 ? 16f : 14f); contentWidth = Mathf.Max(contentWidth, tooltipLabels[i].Measure(tooltipLines[i])); }
        float width = Mathf.Min(TooltipMaxWidth, Mathf.Min(boundsWidth, contentWidth + TooltipPadding * 2f));
        float naturalHeight = TooltipPadding * 2f + lineCount * TooltipLineHeight;
        float scale = Mathf.Min(1f, Mathf.Min(boundsHeight / naturalHeight, width / 25f));
        float padding = TooltipPadding * scale, lineHeight = TooltipLineHeight * scale, height = naturalHeight * scale;
        float availableTextWidth = Mathf.Max(.01f, width - padding * 2f);
        for (int i = 0; i < tooltipLabels.Length; i++) {
            NativeBitmapText label = tooltipLabels[i]; label.gameObject.SetActive(i < lineCount); if (i >= lineCount) { label.Value = ""; continue; }
            float naturalSize = i == 0 ? 16f : 14f;
            float naturalWidth = label.Measure(tooltipLines[i]);
            // A line still wider than the text area shrinks its font further in proportion.
            SetTooltipFontSize(label, naturalSize * Mathf.Min(scale, naturalWidth > 0f ? availableTextWidth / naturalWidth : 1f));
            label.Value = tooltipLines[i]; label.rectTransform.anchoredPosition = new Vector2(padding, -padding - i * lineHeight); label.rectTransform.sizeDelta = new Vector2(availableTextWidth, lineHeight);
        }
        // The target's corners go from world to screen to canvas-local, giving its bounding box
        // relative to the canvas pivot.
        target.GetWorldCorners(tooltipCorners); Vector2 minimum = new Vector2(float.PositiveInfinity, float.PositiveInfinity), maximum = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
        foreach (Vector3 corner in tooltipCorners) { Vector2 screen = RectTransformUtility.WorldToScreenPoint(null, corner); if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, screen, null, out Vector2 local)) { HideTooltips(); return; } minimum = Vector2.Min(minimum, local); maximum = Vector2.Max(maximum, local); }
        // Centered above the target with an 8-unit gap; if that passes the top margin it flips
        // below, and then it is clamped inside the margins.
        float x = (minimum.x + maximum.x) / 2f, y = maximum.y + TooltipGap;
        if (y + height > bounds.yMax - margin) y = minimum.y - TooltipGap - height;
        x = Mathf.Clamp(x, bounds.xMin + margin + width / 2f, bounds.xMax - margin - width / 2f); y = Mathf.Clamp(y, bounds.yMin + margin, bounds.yMax - margin - height);
        // Anchoring at the canvas pivot lets the local coordinates serve directly as
        // anchoredPosition, and the bottom-center pivot makes y the box's bottom edge.
        tooltipRoot.anchorMin = tooltipRoot.anchorMax = canvasRect.pivot; tooltipRoot.pivot = new Vector2(.5f, 0f); tooltipRoot.sizeDelta = new Vector2(width,height); tooltipRoot.anchoredPosition = new Vector2(x,y);
        tooltipRoot.SetAsLastSibling(); tooltipRoot.gameObject.SetActive(true);
    }
    /// <summary>
    /// Only the size changes here, so only the vertices are rebuilt.
    /// </summary>
    private static void SetTooltipFontSize(NativeBitmapText label, float size) { if (label.Size == size) return; label.Size = size; label.SetVerticesDirty(); }

    /// <summary>
    /// Width and Height include the fit scale, so rows are laid out by drawn size. Positioned
    /// records whether the pill has been placed since it was last shown.
    /// </summary>
    private sealed class HeaderItem {
        internal RectTransform Root;
        internal NativeBitmapText Caption, Number;
        internal RawImage Icon;
        internal string TooltipKey;
        internal int Order, Count;
        internal Vector2 TargetPosition;
        internal bool Positioned;
        internal float Width { get { return Root.sizeDelta.x * Root.localScale.x; } }
        internal float Height { get { return Root.sizeDelta.y * Root.localScale.y; } }
    }
    /// <summary>
    /// Accumulated width including gaps, and the tallest item's height.
    /// </summary>
    private sealed class HeaderRow {
        internal float Width, Height;
        internal readonly List<HeaderItem> Items = new List<HeaderItem>();
    }
    /// <summary>
    /// State of one monster card between refresh and animation; the time fields hold values of the
    /// Tick clock.
    /// </summary>
    private sealed class Tile {
        internal NativeHudState.Monster Monster;
        internal RectTransform Root, Content, CountBacking, StrengthBacking, LabelBacking, DamageBacking;
        internal RawImage Icon, PreviousIcon, Glow, PreviousGlow, StrengthIcon;
        internal CanvasGroup Group, CountGroup, StrengthGroup, HealthGroup, CooldownGroup, DamageGroup;
        internal NativeRoundedPanel Bar, Flash, TimerPill;
        internal NativeOutline Border;
        internal NativeOutline[] Waves;
        internal NativeCooldownSector Cooldown;
        internal NativeShimmer Shimmer;
        internal NativeBitmapText Label, Count, Strength, Damage;
        internal Color GlowColor;
        internal Vector2 Position, TargetPosition;
        internal float EnteredAt, HealthChangedAt;
        internal float? Health;
        internal float HealthRatio, PreviousHealthRatio, TargetHealthRatio, HealthAlpha, CooldownAlpha;
        internal bool Seen, HasHealth, HasCooldown, PlayerClose, PlayerVeryClose;
        internal double RespawnAt, RespawnDuration, CooldownReducedAt;
        internal string Name;
        /// <summary>
        /// Starting at -100 with 4.8 s durations leaves both waves idle until the first close
        /// approach.
        /// </summary>
        internal readonly float[] WaveStarted = { -100f, -100f };
        internal readonly float[] WaveDuration = { 4.8f, 4.8f };
        /// <summary>
        /// -10 puts the reveal and damage far enough in the past that their animations read as
        /// finished.
        /// </summary>
        internal float RevealedAt = -10f;
        internal float DamagedAt = -10f;
    }

    private NativeFontAtlas teko, roboto, robotoBold;
    private CanvasGroup visibilityGroup;
    private float visibilityAlpha, nextRefresh;
    /// <summary>
    /// Owned by this class: Dispose destroys every entry, including the font atlas textures.
    /// </summary>
    private readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
    /// <summary>
    /// Tiles keyed by monster Id, removed when the id leaves the displayed list or the level
    /// changes.
    /// </summary>
    private readonly Dictionary<int, Tile> tiles = new Dictionary<int, Tile>();
    /// <summary>
    /// The defaults let the constructor and CreateHeader run before Configure.
    /// </summary>
    private NativeHudOptions options = new NativeHudOptions();
    private float requestedScale = 1f;
    private float offsetX = 0f, offsetY = 20f;
    /// <summary>
    /// Read by the constructor's first width computation before Configure replaces it.
    /// </summary>
    private int stripColumns = 11;
    private bool showHealth = true, showRespawn = true, showUpgrades = true, showStrength = true;
    private readonly NativeHudState state;
    private readonly Action<string> logRenderingStatus;
    private readonly NativeAlertLifetime alertLifetime = new NativeAlertLifetime();
    private int columns;
    private bool horizontal;
    private float layoutWidth;
    private CanvasScaler scaler;
    private GameObject root;
    private RectTransform panel;
    private bool gameUIEffectsActive;
    private float nextGameUIEffectsRetry;
    private FieldInfo gameHudInstanceField;
    private FieldInfo gameOverlayCameraInstanceField;
    private Canvas gameUIEffectsSourceCanvas;
    private RectTransform gameUIEffectsSourceRect;
    private Camera gameUIEffectsCamera;
    private GameUIEffectsStatus gameUIEffectsStatus;
    private RectTransform alertPanel;
    private CanvasGroup alertGroup;
    private NativeBitmapText alertPlayer, alertAction, alertItem;
    private const float CardSize = NativeHudLayout.MonsterSize;
    private const float CardBorder = NativeHudLayout.BorderWidth;
    /// <summary>
    /// The artwork area is the card minus its border on both sides.
    /// </summary>
    private const float ArtworkSize = CardSize - CardBorder * 2f;
    private const float HealthHeight = 10.15f;
    private const float CooldownTop = 7.9f;
    private const float CooldownPillAlpha = .64f;
    /// <summary>
    /// Tooltip metrics in canvas units; ShowTooltip scales padding and line height down together.
    /// </summary>
    private const float TooltipMaxWidth = 360f;
    private const float TooltipPadding = 12f;
    private const float TooltipLineHeight = 22f;
    private const float TooltipGap = 8f;
}
}
