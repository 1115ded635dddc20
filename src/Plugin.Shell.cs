/*
 * Builds the plugin's start-up, per-frame and shutdown hooks, and an in-game tool menu drawn with
 * Unity's immediate-mode GUI. Awake binds the config entries, runs each subsystem's initializer
 * and then applies the Harmony patches. Update handles the open and close keys and ticks every
 * tool, while OnGUI draws the tool overlays and, when open, the menu window. The window lists the
 * pages from EnsureShellPages and hands the selected page its area. A set of lazily built skins,
 * styles and textures is shared by all pages; it is rebuilt when the screen size changes and
 * destroyed in OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimCheatMenu;

/// <summary>
/// The start and the per-frame hooks, the menu window with its pages, and the theme helpers the pages share.
/// </summary>
public partial class Plugin
{
    /// <summary>
    /// One navigation entry: selecting it copies LegacyTab into _activeTab, and Draw receives the
    /// page area in group-local coordinates, starting at (0, 0).
    /// </summary>
    private sealed class ShellPage
    {
        /// <summary>
        /// The numbers do not follow list order; for example 24 sits between 5 and 6, so the list
        /// index and LegacyTab are never interchangeable.
        /// </summary>
        internal int LegacyTab;
        internal string Title;
        internal Action<Rect> Draw;
    }

    /// <summary>
    /// Pairs a key with its Russian and English text; being a readonly struct, a row cannot be
    /// changed after construction.
    /// </summary>
    private readonly struct HudKeyRow
    {
        internal readonly string Key, Russian, English;
        internal HudKeyRow(string key, string russian, string english) { Key = key; Russian = russian; English = english; }
    }

    /// <summary>
    /// Parts holds nine textures, one per cell of a nine-slice surface, sized by Width, Height and
    /// Corner.
    /// </summary>
    private sealed class ThemeSurface
    {
        internal int Width, Height, Corner;
        internal Texture2D[] Parts = new Texture2D[9];
    }

    // Types used by the world map, appearance, effects and function search helpers.
    private sealed class WorldMapMarker { internal Vector3 Position; internal string Name, Kind, Key; }
    private sealed class EffectEntry { }
    private sealed class MenuFeature { }
    private readonly List<WorldMapMarker> _worldMapMarkers = new List<WorldMapMarker>();
    private readonly HashSet<string> _worldMapMarkerKeys = new HashSet<string>();
    private readonly List<Material> _appearanceMaterials = new List<Material>();
    private float _appearanceSize = 1f;

    /// <summary>
    /// Warm parchment colour used as the default text colour by almost every style below.
    /// </summary>
    private static readonly Color MenuText = new Color(0.94f, 0.87f, 0.72f);
    /// <summary>
    /// Frame stamp for the Escape close; -1 means no frame yet. Being static, it is shared by every
    /// instance of the plugin.
    /// </summary>
    private static int EscapeCloseFrame = -1;
    /// <summary>
    /// Frame stamp for the menu key, so one press acts at most once per frame.
    /// </summary>
    private int _utilityInputFrame = -1;
    private List<ShellPage> _shellPages;
    /// <summary>
    /// Every texture made by MenuTexture is recorded here so that OnDestroy can destroy it.
    /// </summary>
    private readonly List<Texture2D> _menuTextures = new List<Texture2D>();

    /// <summary>
    /// Harmony patching comes last, after the config entries and every subsystem initializer have
    /// run.
    /// </summary>
    private void Awake()
    {
        // All three references point at this one plugin instance.
        CameraTools = this; AiTools = this; WaveTools = this;
        // Defaults to F6; the description text is stored in the config file as written.
        _menuShortcut = Config.Bind("General", "MenuShortcut", new KeyboardShortcut(KeyCode.F6), "Клавиша открытия меню.");
        _interfaceLanguage = Config.Bind("General", "InterfaceLanguage", "Русский", "Язык меню: Русский или English.");
        // MenuLanguage is handed the config entry itself, not a copy of its current value.
        MenuLanguage.Setting = _interfaceLanguage;
        InitializeBaseRecovery();
        InitializeBlueprints();
        InitializeItemFavorites();
        InitializeEquipmentSets();
        InitializeWaves();
        InitializeCustomBosses();
        CultivatorBiomePaint.Initialize(Config);
        // OnDestroy uses this id to remove only these patches.
        _harmony = new Harmony("com.valheimcheatmenu.local");
        _harmony.PatchAll(typeof(Plugin).Assembly);
    }

    /// <summary>
    /// While _captureBinding is set, neither the menu key nor Escape acts, so the key being
    /// captured does not also toggle the menu.
    /// </summary>
    private void Update()
    {
        // One press of the menu key toggles the window, unless another tool or a game text field took the key.
        if (_utilityInputFrame != Time.frameCount && _captureBinding == null && !UtilityGameTextActive() && UtilityShortcutDown(_menuShortcut.Value))
        {
            // The else-if below means Escape is not checked on a frame where the menu key already
            // toggled.
            SetMenuVisible(!_showWindow);
            _utilityInputFrame = Time.frameCount;
        }
        else if (_showWindow && EscapeCloseFrame != Time.frameCount && _captureBinding == null && Input.GetKeyDown(KeyCode.Escape))
        {
            SetMenuVisible(false);
            EscapeCloseFrame = Time.frameCount;
        }
        // The cursor is freed on every frame while the window shows, not only when it opens.
        if (_showWindow) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
        // Every tool ticks each frame whether the window is open or closed.
        UpdateBuildingEditor();
        UpdateBuildingTools();
        FlushBaseSnapshotLinks();
        UpdateWaves();
        UpdateCreatures();
        UpdateCameraTools();
        UpdateWorldBuild();
        CultivatorBiomePaint.UpdateNetworkCover();
        UpdateFlyingHammer();
        ApplyPendingFavoriteFilter();
    }

    /// <summary>
    /// Overlays draw first and the menu window last, so within this OnGUI the window paints over
    /// them.
    /// </summary>
    private void OnGUI()
    {
        DrawBuildingSelection();
        DrawBuildingEditPreview();
        DrawWorldBuildHud();
        DrawWaveHud();
        if (_showWindow) DrawMenuWindow();
    }

    /// <summary>
    /// Shutdown puts the game back in order: it removes the patches, restores AI, removes previews
    /// and highlights, and stops any camera mode.
    /// </summary>
    private void OnDestroy()
    {
        _harmony?.UnpatchAll(_harmony.Id);
        RestoreAllAi();
        DestroySpawnPreview();
        ClearBuildingSelectionHighlights();
        DestroyTerrainBrush();
        if (_freeCamera || _photoMode || _controlledCamera != null) StopCameraTools();
        // If the menu is open, this also puts back the cursor state saved when it opened.
        SetMenuVisible(false);
        // The textures are made with HideAndDontSave, so Unity does not unload them on its own and
        // they must be destroyed here.
        foreach (Texture2D texture in _menuTextures) if (texture != null) Destroy(texture);
        _menuTextures.Clear();
    }

    /// <summary>
    /// Builds the page list once. List order is the navigation order, and titles stay in Russian
    /// until MenuLanguage.Text translates them at draw time.
    /// </summary>
    private void EnsureShellPages()
    {
        if (_shellPages != null) return;
        _shellPages = new List<ShellPage>
        {
            new ShellPage { LegacyTab = 0, Title = "Предметы", Draw = DrawItemsPage },
            new ShellPage { LegacyTab = 1, Title = "Комплекты", Draw = DrawEquipmentSets },
            new ShellPage { LegacyTab = 2, Title = "Поиск в сундуках", Draw = DrawStorageSearch },
            new ShellPage { LegacyTab = 3, Title = "Сортировка", Draw = DrawStorageSort },
            new ShellPage { LegacyTab = 4, Title = "Очистка лута", Draw = DrawGroundLootCleanup },
            new ShellPage { LegacyTab = 5, Title = "Призыв существ", Draw = DrawSpawnPage },
            new ShellPage { LegacyTab = 24, Title = "Свои боссы", Draw = DrawBossPage },
            new ShellPage { LegacyTab = 6, Title = "Волны врагов", Draw = DrawWaves },
            new ShellPage { LegacyTab = 7, Title = "Команды ИИ", Draw = DrawAiControl },
            new ShellPage { LegacyTab = 18, Title = "Постройки рядом", Draw = DrawBuildingObjects },
            new ShellPage { LegacyTab = 19, Title = "Топливо", Draw = DrawBuildingFuel },
            new ShellPage { LegacyTab = 20, Title = "Редактор построек", Draw = DrawBuildingEditor },
            new ShellPage { LegacyTab = 21, Title = "Чертежи", Draw = DrawBlueprints },
            new ShellPage { LegacyTab = 22, Title = "Генератор", Draw = DrawBuildingGenerator },
            new ShellPage { LegacyTab = 25, Title = "Снимки баз", Draw = DrawBaseRecovery },
            new ShellPage { LegacyTab = 23, Title = "Молот в полёте", Draw = DrawFlyingHammer },
            new ShellPage { LegacyTab = 8, Title = "Ландшафт", Draw = DrawTerrainBrush },
            new ShellPage { LegacyTab = 9, Title = "Камера", Draw = DrawCameraTools }
        };
        // Clamping keeps a stale index valid: with these 18 pages, a saved _shellPage of 25
        // becomes 17, the camera page.
        SelectShellPage(Mathf.Clamp(_shellPage, 0, _shellPages.Count - 1));
    }

    /// <summary>
    /// No bounds check is made; callers pass an index already clamped or taken from the list loop.
    /// </summary>
    private void SelectShellPage(int page)
    {
        _shellPage = page;
        _activeTab = _shellPages[page].LegacyTab;
    }

    /// <summary>
    /// Opening keeps the game's cursor state and frees the cursor; closing puts the kept state back.
    /// </summary>
    private void SetMenuVisible(bool visible)
    {
        // Without this guard, opening twice would save the already freed cursor as the "previous"
        // state, and closing would leave the cursor free.
        if (visible == _showWindow) return;
        _showWindow = visible;
        if (visible)
        {
            _previousCursorLockState = Cursor.lockState; _previousCursorVisible = Cursor.visible;
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        }
        else
        {
            Cursor.lockState = _previousCursorLockState; Cursor.visible = _previousCursorVisible;
            // Clears keyboard focus so a menu text field does not keep capturing typing after the
            // window closes.
            GUIUtility.keyboardControl = 0;
        }
    }

    private void DrawMenuWindow()
    {
        // The pages' draw calls rely on the skin, theme and page list, so all three must exist
        // before any drawing.
        EnsureMenuSkin(); EnsurePlayerTheme(); EnsureShellPages();
        // The caller's skin is kept and put back at the end so that other GUI code keeps its own
        // look.
        GUISkin oldSkin = GUI.skin;
        GUI.skin = _menuSkin;
        // Hover help lasts only while something reports it during this repaint.
        if (Event.current.type == EventType.Repaint) { if (_helpCurrent == null) _helpCandidate = null; _helpCurrent = null; _helpText = null; }
        // The window keeps a 12 px margin on each side and is capped at 1560×940; on 1920×1080 it
        // is 1560×940 placed at (180, 70).
        float width = Mathf.Min(Screen.width - 24f, 1560f), height = Mathf.Min(Screen.height - 24f, 940f);
        Rect window = new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height);
        GUI.Box(window, GUIContent.none, _menuFrame);
        GUI.BeginGroup(window);
        GUI.Label(new Rect(22f, 10f, width - 220f, 40f), MenuLanguage.Text("МЕНЮ ИНСТРУМЕНТОВ"), _menuTitle);
        if (GUI.Button(new Rect(width - 60f, 12f, 44f, 34f), "X", _menuTab)) SetMenuVisible(false);
        // The footer gets 46 px; at height 940, bodyHeight is 940 − 58 − 46 = 836.
        float navWidth = _menuWasCompact ? 190f : 240f, top = 58f, bodyHeight = height - top - 46f;
        Rect nav = new Rect(14f, top, navWidth, bodyHeight);
        // Rows are 44 px apart with 38 px buttons. 18 pages need 792 px, so at 836 px of body
        // height the list does not scroll.
        _scrollPosition = GUI.BeginScrollView(nav, _scrollPosition, new Rect(0f, 0f, navWidth - 20f, _shellPages.Count * 44f));
        for (int i = 0; i < _shellPages.Count; i++)
            if (GUI.Button(new Rect(0f, i * 44f, navWidth - 20f, 38f), MenuLanguage.Text(_shellPages[i].Title), i == _shellPage ? _menuTabSelected : _menuTab))
                SelectShellPage(i);
        GUI.EndScrollView();
        // With the 240 px nav, nav.xMax is 254, so the page starts at x 264 and is 1560 − 278 =
        // 1282 px wide.
        Rect page = new Rect(nav.xMax + 10f, top, width - nav.xMax - 24f, bodyHeight);
        _menuBodyHeight = page.height;
        GUI.BeginGroup(page);
        // The finally keeps BeginGroup and EndGroup balanced even if a page throws.
        try { _shellPages[_shellPage].Draw(new Rect(0f, 0f, page.width, page.height)); }
        finally { GUI.EndGroup(); }
        string toggle = _menuShortcut.Value.ToString();
        // A hover help text replaces the default hint, which shows the key binding and Esc.
        GUI.Label(new Rect(22f, height - 42f, width - 44f, 36f), _helpText ?? toggle + " / Esc — " + MenuLanguage.Text("закрыть меню"), _menuFooter);
        GUI.EndGroup();
        GUI.skin = oldSkin;
    }

    /// <summary>
    /// Help shows in the menu footer once the pointer has rested on the feature for 0.4 s.
    /// </summary>
    private void FeatureHelp(Rect rect, string key)
    {
        // Only a repaint with the pointer inside the rectangle counts.
        if (Event.current.type != EventType.Repaint || !rect.Contains(Event.current.mousePosition)) return;
        _helpCurrent = key;
        // A new key restarts the timer. Hovering from t = 10.0 shows nothing at 10.3, and the help
        // appears at 10.45.
        if (_helpCandidate != key) { _helpCandidate = key; _helpSince = Time.unscaledTime; }
        // Unscaled time keeps the delay working while game time is slowed or paused.
        if (Time.unscaledTime - _helpSince < 0.4f) return;
        // Two keys map to full help texts; any other key is itself used as the text to translate.
        _helpText = MenuLanguage.Text(key == "groundloot" ? "Очистка удаляет лежащие на земле предметы вокруг персонажа. Инвентарь и сундуки не меняются."
            : key == "favorites" ? "Звезда отмечает предмет как избранный. Кнопка «Избранное» показывает только отмеченные предметы." : key);
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this reads as (chat exists and has focus) or console
    /// visible or text input visible.
    /// </summary>
    private static bool UtilityGameTextActive() =>
        Chat.instance != null && Chat.instance.HasFocus() || global::Console.IsVisible() || TextInput.IsVisible();

    /// <summary>
    /// A binding with no main key never fires. Only the listed modifiers are checked, so a Ctrl+F6
    /// binding also fires on Ctrl+Shift+F6.
    /// </summary>
    private static bool UtilityShortcutDown(KeyboardShortcut shortcut) =>
        shortcut.MainKey != KeyCode.None && Input.GetKeyDown(shortcut.MainKey) && shortcut.Modifiers.All(Input.GetKey);

    /// <summary>
    /// Every call makes a new 2×2 solid-colour texture without mipmaps; Apply with true drops the
    /// CPU-side pixel copy.
    /// </summary>
    private Texture2D MenuTexture(Color color)
    {
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "ValheimMenuSolid", hideFlags = HideFlags.HideAndDontSave };
        texture.SetPixels(new[] { color, color, color, color });
        texture.Apply(false, true);
        _menuTextures.Add(texture);
        return texture;
    }

    /// <summary>
    /// Covers all eight states so a style looks the same whatever its state, unless a line
    /// afterwards overrides one.
    /// </summary>
    private static GUIStyleState[] MenuStyleStates(GUIStyle style) =>
        new[] { style.normal, style.hover, style.active, style.focused, style.onNormal, style.onHover, style.onActive, style.onFocused };

    private static GUIStyle MenuStyle(GUIStyle source, Texture2D background, Color text, int fontSize)
    {
        // Rich text is off, so markup in labels shows literally.
        GUIStyle style = new GUIStyle(source) { fontSize = fontSize, richText = false };
        foreach (GUIStyleState state in MenuStyleStates(style)) { state.background = background; state.textColor = text; }
        return style;
    }

    /// <summary>
    /// The skin follows the screen: the font grows with the screen height and is rebuilt when the size changes.
    /// </summary>
    private void EnsureMenuSkin()
    {
        // The skin is rebuilt only on first use or when the screen size changes.
        if (_menuSkin != null && _menuScreenWidth == Screen.width && _menuScreenHeight == Screen.height) return;
        _menuScreenWidth = Screen.width; _menuScreenHeight = Screen.height;
        // Font size is the screen height divided by 60 and clamped: 1080 gives 18, 720 gives 12
        // and is raised to 13, and 2160 gives 36 and is capped at 22.
        _menuFontSize = Mathf.Clamp(Mathf.RoundToInt(Screen.height / 60f), 13, 22);
        _menuWasCompact = Screen.width < 1280 || Screen.height < 720;
        // The base textures are made once and reused across skin rebuilds.
        if (_menuWood == null)
        {
            _menuWood = MenuTexture(new Color(0.13f, 0.09f, 0.06f, 0.97f));
            _menuButtonTexture = MenuTexture(new Color(0.27f, 0.19f, 0.11f, 0.95f));
            _menuInsetTexture = MenuTexture(new Color(0.07f, 0.05f, 0.035f, 0.9f));
            _menuHighlightTexture = MenuTexture(new Color(0.83f, 0.62f, 0.3f));
        }
        // A copy of whatever skin is active at this moment, so the base skin itself is left
        // unchanged.
        GUISkin skin = Object.Instantiate(GUI.skin);
        skin.label = MenuStyle(skin.label, null, MenuText, _menuFontSize); skin.label.wordWrap = true;
        skin.button = MenuStyle(skin.button, _menuButtonTexture, MenuText, _menuFontSize);
        skin.button.hover.background = skin.button.onNormal.background = _menuHighlightTexture;
        // Toggles are built from the button style, so they draw as buttons rather than check
        // boxes.
        skin.toggle = MenuStyle(skin.button, _menuButtonTexture, MenuText, _menuFontSize);
        skin.box = MenuStyle(skin.box, _menuInsetTexture, MenuText, _menuFontSize);
        skin.textField = MenuStyle(skin.textField, _menuInsetTexture, Color.white, _menuFontSize);
        _menuSkin = skin;
        _menuFrame = MenuStyle(skin.box, _menuWood, MenuText, _menuFontSize);
        _menuTitle = MenuStyle(skin.label, null, new Color(0.98f, 0.78f, 0.42f), _menuFontSize + 8); _menuTitle.fontStyle = FontStyle.Bold;
        _menuTab = MenuStyle(skin.button, _menuButtonTexture, MenuText, _menuFontSize); _menuTab.alignment = TextAnchor.MiddleLeft;
        // The selected tab uses dark text on the bright highlight so it stays readable.
        _menuTabSelected = MenuStyle(_menuTab, _menuHighlightTexture, new Color(0.12f, 0.08f, 0.04f), _menuFontSize); _menuTabSelected.fontStyle = FontStyle.Bold;
        _menuFooter = MenuStyle(skin.label, null, new Color(0.75f, 0.68f, 0.55f), _menuFontSize - 1);
    }

    /// <summary>
    /// The player theme: off and on buttons with their nine-slice surfaces, labels, headings, inputs and sliders.
    /// </summary>
    private void EnsurePlayerTheme()
    {
        EnsureMenuSkin();
        // The theme is keyed on skin identity: each new skin from EnsureMenuSkin triggers a
        // rebuild, so font sizes follow the screen.
        if (_playerStyleSkin == _menuSkin) return;
        _playerStyleSkin = _menuSkin;
        if (_playerOffTexture == null)
        {
            _playerOffTexture = MenuTexture(new Color(0.24f, 0.17f, 0.1f, 0.95f));
            _playerOnTexture = MenuTexture(new Color(0.86f, 0.66f, 0.33f));
            _playerHandleTexture = MenuTexture(new Color(0.93f, 0.75f, 0.42f));
            _playerTrackTexture = MakeThemeTrack();
            // A blank atlas stands in for the theme art: panel top left, "off" top right, "on" below.
            Texture2D atlas = new Texture2D(60, 60, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[60 * 60];
            for (int y = 0; y < 60; y++)
                for (int x = 0; x < 60; x++)
                {
                    // Within each 30 px column, x%30 gives a 2 px vertical border. Rows 0–30 have
                    // borders at 0–1 and 29–30, and rows 31–59 at 31–32 and 58–59.
                    bool edge = x % 30 < 2 || x % 30 > 27 || (y < 31 ? y < 2 || y > 28 : y < 33 || y > 57);
                    pixels[y * 60 + x] = edge ? new Color32(120, 86, 45, 255) : y < 31 ? new Color32(219, 168, 84, 255) : x < 30 ? new Color32(33, 23, 15, 240) : new Color32(61, 43, 26, 242);
                }
            atlas.SetPixels32(pixels); atlas.Apply(false, false);
            ReadThemeSurfaces(atlas);
            // The atlas exists only for the ReadThemeSurfaces call.
            Destroy(atlas);
        }
        _playerOffStyle = MenuStyle(_menuSkin.button, _playerOffTexture, MenuText, _menuFontSize);
        _playerOnStyle = MenuStyle(_menuSkin.button, _playerOnTexture, new Color(0.12f, 0.085f, 0.035f), _menuFontSize);
        _playerOffStyle.wordWrap = _playerOnStyle.wordWrap = true;
        _playerOffTextStyle = ThemeTextOnly(_playerOffStyle);
        _playerOnTextStyle = ThemeTextOnly(_playerOnStyle);
        _playerLabelStyle = MenuStyle(_menuSkin.label, null, MenuText, _menuFontSize);
        _playerHeadingStyle = MenuStyle(_menuSkin.label, null, new Color(0.98f, 0.8f, 0.46f), _menuFontSize + 3);
        _playerHeadingStyle.fontStyle = FontStyle.Bold;
        _playerInputStyle = MenuStyle(_menuSkin.textField, _menuInsetTexture, Color.white, _menuFontSize);
        _playerTrackStyle = MenuStyle(_menuSkin.horizontalSlider, _playerTrackTexture, MenuText, _menuFontSize);
        // Sets a fixed 12 px track and an 18 px square thumb, whatever the font size.
        _playerTrackStyle.fixedHeight = 12f;
        _playerThumbStyle = MenuStyle(_menuSkin.horizontalSliderThumb, _playerHandleTexture, MenuText, _menuFontSize);
        _playerThumbStyle.fixedWidth = _playerThumbStyle.fixedHeight = 18f;
        _pageSmall = MenuStyle(_menuSkin.label, null, MenuText, _menuFontSize - 2);
        _workshopBadgeStyle = MenuStyle(_menuSkin.label, null, Color.white, _menuFontSize - 2);
        _workshopBadgeStyle.alignment = TextAnchor.MiddleRight; _workshopBadgeStyle.fontStyle = FontStyle.Bold; _workshopBadgeStyle.wordWrap = false;
        _spawnDangerStyle = MenuStyle(_menuSkin.label, null, new Color(1f, 0.45f, 0.35f), _menuFontSize);
    }

    /// <summary>
    /// Workshop, world and spawn panels share the player theme; their heading icons are blank placeholders.
    /// </summary>
    private void EnsureWorkshopTheme()
    {
        EnsurePlayerTheme();
        if (_workshopThemeIcons != null) return;
        // One tinted texture fills all three icon sets, five entries each, so icon indices 0–4 are
        // valid.
        Texture2D blank = MenuTexture(new Color(0.83f, 0.62f, 0.3f, 0.35f));
        _workshopThemeIcons = Enumerable.Repeat(blank, 5).ToArray();
        _worldHeadingIcons = Enumerable.Repeat(blank, 5).ToArray();
        _spawnThemeIcons = Enumerable.Repeat(blank, 5).ToArray();
    }

    private void EnsureSpawnTheme() => EnsureWorkshopTheme();

    private void EnsureFavoriteStarTextures()
    {
        // Both star textures share one colour: the filled star is opaque and the outline is at 25%
        // alpha.
        if (_favoriteStarFilled != null) return;
        _favoriteStarFilled = MenuTexture(new Color(1f, 0.8f, 0.25f));
        _favoriteStarOutline = MenuTexture(new Color(1f, 0.8f, 0.25f, 0.25f));
    }

    private void WorkshopPanel(Rect rect, string title, int icon) => ThemePanel(rect, title, _workshopThemeIcons, icon);

    private void WorldPanel(Rect rect, string title, int icon) => ThemePanel(rect, title, _worldHeadingIcons, icon);

    private void SpawnThemePanel(Rect rect, string title, int icon) => ThemePanel(rect, title, _spawnThemeIcons, icon);

    /// <summary>
    /// A themed panel with its heading in the top 62 px; pages start their content 76 px below the top.
    /// </summary>
    private void ThemePanel(Rect rect, string title, Texture2D[] icons, int icon)
    {
        EnsureWorkshopTheme();
        // A null icon set falls back to the workshop icons. An icon index outside 0–4, such as −1,
        // draws no icon.
        icons = icons ?? _workshopThemeIcons;
        DrawThemePanel(rect);
        if (Event.current.type == EventType.Repaint && icon >= 0 && icon < icons.Length)
            GUI.DrawTexture(new Rect(rect.x + 22f, rect.y + 18f, 30f, 30f), icons[icon]);
        // The heading starts 62 px in, clearing the 30 px icon placed at x + 22.
        Rect heading = new Rect(rect.x + 62f, rect.y + 12f, rect.width - 84f, 42f);
        GUI.Label(heading, MenuLanguage.Text(title), ShellText(_playerHeadingStyle, title, heading));
        DrawMenuLine(new Rect(rect.x + 22f, rect.y + 61f, rect.width - 44f, 1f));
    }

    private bool WorldButton(Rect rect, string text, bool accent)
    {
        EnsurePlayerTheme();
        // The accent flag picks the "on" style over the "off" style.
        GUIStyle style = ThemeControlStyle(rect, accent ? _playerOnStyle : _playerOffStyle);
        return GUI.Button(rect, MenuLanguage.Text(text), ShellText(style, text, rect, true));
    }

    private void WaveCard(Rect rect)
    {
        // A translucent dark fill first, then the 2 px outline on top.
        DrawMenuMotionTint(rect, new Color(0.06f, 0.045f, 0.03f, 0.85f));
        DrawMenuOutline(rect);
    }

    private void WaveSectionHeading(Rect rect, string text)
    {
        EnsurePlayerTheme();
        GUI.Label(rect, MenuLanguage.Text(text), ShellText(_playerHeadingStyle, text, rect));
        // The underline sits 2 px above the rectangle's bottom edge.
        DrawMenuLine(new Rect(rect.x, rect.yMax - 2f, rect.width, 1f));
    }

    private void WorkshopBadge(Rect rect, string text)
    {
        EnsureWorkshopTheme();
        GUI.Label(rect, MenuLanguage.Text(text), _workshopBadgeStyle);
    }

    /// <summary>
    /// A copy of the style whose font shrinks (down to 10) until the shown text fits the rectangle.
    /// </summary>
    private GUIStyle ShellText(GUIStyle style, string text, Rect rect, bool centered = false)
    {
        // Every call makes a new style, so the caller's style is never changed.
        GUIStyle fitted = new GUIStyle(style) { wordWrap = true, alignment = centered ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft };
        // A size of 0 means the font's default size, which cannot be measured against, so the menu
        // size is used instead.
        if (fitted.fontSize <= 0) fitted.fontSize = _menuFontSize;
        GUIContent content = new GUIContent(MenuLanguage.Text(text));
        while (fitted.fontSize > 10 && fitted.CalcHeight(content, rect.width) > rect.height) fitted.fontSize--;
        return fitted;
    }

    private GUIStyle PlayerFittedLabel(string text, Rect rect)
    {
        EnsurePlayerTheme();
        return ShellText(_playerLabelStyle, text, rect);
    }

    /// <summary>
    /// Width and height floor at zero: a 30 px wide rectangle with inset 20 gets width 0, not −10.
    /// </summary>
    private static Rect InsetPageRect(Rect rect, float inset) =>
        new Rect(rect.x + inset, rect.y + inset, Mathf.Max(0f, rect.width - inset * 2f), Mathf.Max(0f, rect.height - inset * 2f));

    private void DrawMenuLine(Rect rect)
    {
        EnsureMenuSkin();
        // Only repaint events draw; the highlight texture is stretched to fill the rectangle.
        if (Event.current.type == EventType.Repaint) GUI.DrawTexture(rect, _menuHighlightTexture);
    }

    /// <summary>
    /// Four 2 px bars lie inside the rectangle's edges and overlap at the corners.
    /// </summary>
    private void DrawMenuOutline(Rect rect)
    {
        DrawMenuLine(new Rect(rect.x, rect.y, rect.width, 2f));
        DrawMenuLine(new Rect(rect.x, rect.yMax - 2f, rect.width, 2f));
        DrawMenuLine(new Rect(rect.x, rect.y, 2f, rect.height));
        DrawMenuLine(new Rect(rect.xMax - 2f, rect.y, 2f, rect.height));
    }

    /// <summary>
    /// Tints the white texture with the colour, then puts GUI.color back so later draws are
    /// unaffected.
    /// </summary>
    private void DrawMenuMotionTint(Rect rect, Color color)
    {
        if (Event.current.type != EventType.Repaint) return;
        Color old = GUI.color;
        GUI.color = color;
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        GUI.color = old;
    }
}
