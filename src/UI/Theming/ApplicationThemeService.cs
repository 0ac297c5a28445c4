/*
 * Switches the application between the Legacy and Classic themes. Initialize merges a token
 * dictionary and the Classic controls dictionary into application resources and installs Loaded
 * handlers. Register hands out resource keys whose values Resolve recomputes for each theme. Under
 * Classic, each loaded element, or a whole tree through Refresh, goes through ApplyElement, which
 * remaps brushes, fonts, button templates and artwork, recording every write with OverrideValue in
 * a weak per-element table so Restore can put the earlier values back. ApplyCore either recolors
 * in place for a forced reapply that keeps the same canvas chrome, or restores every tracked
 * element and rebuilds the visual state.
 */
using System.Linq;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Threading;

namespace PoE2Tool.UI.Theming;

/// <summary>Type-preserving appearance resources and a persistent retro visual layer.</summary>
public static partial class ApplicationThemeService
{
    public const double ScrollBarThickness = 8d;
    /// <summary>
    /// Merged into the application resources, so consumers that look these keys up by resource
    /// reference pick up a replaced entry.
    /// </summary>
    private static readonly ResourceDictionary Tokens = new();
    /// <summary>
    /// Every registered key with its role and legacy value, so ApplyCore can resolve all of them
    /// again for a new theme.
    /// </summary>
    private static readonly Dictionary<string, (string Role, string Legacy)> Definitions = new();
    /// <summary>
    /// A ConditionalWeakTable holds override state without keeping the elements alive.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, ElementState> States = new();
    /// <summary>
    /// Weak references to elements that have recorded overrides, so a theme switch can reach and
    /// restore each of them.
    /// </summary>
    private static readonly List<WeakReference<FrameworkElement>> Tracked = [];
    private static bool initialized;
    private static ResourceDictionary? classicControls;
    /// <summary>
    /// Brushes taken from the Classic dictionary; outside the Clean preset, ThemeBrush leaves a
    /// property alone when it already holds one of these.
    /// </summary>
    private static HashSet<Brush> classicBrushes = [];
    /// <summary>
    /// The application-level implicit style for each hooked type before the hook replaced it; Had
    /// separates an absent key from a key that was present.
    /// </summary>
    private static readonly Dictionary<Type, (bool Had, object? Value)> originalStyles = new();
    private static bool loadHooksInstalled;
    private static readonly FontFamily SiteHeadingFont = CreateSiteHeadingFont();
    private static readonly FontFamily SiteBodyFont = new("Segoe UI");
    /// <summary>
    /// The preset at the last ApplyCore, compared to decide whether a forced reapply can take the
    /// in-place recolor path.
    /// </summary>
    private static AppearancePreset? lastAppliedPreset;
    /// <summary>
    /// True while Restore or RestoreArtwork writes values back, so ImageSourceChanged does not
    /// react to those writes.
    /// </summary>
    private static bool restoring;
    /// <summary>
    /// Descriptor used to watch Source changes on individual Image instances.
    /// </summary>
    private static readonly System.ComponentModel.DependencyPropertyDescriptor ImageSourceDescriptor =
        System.ComponentModel.DependencyPropertyDescriptor.FromProperty(Image.SourceProperty, typeof(Image));

    public static readonly DependencyProperty IsPrimaryProperty =
        DependencyProperty.RegisterAttached("IsPrimary", typeof(bool), typeof(ApplicationThemeService), new PropertyMetadata(false));
    public static readonly DependencyProperty IsSaveActionProperty =
        DependencyProperty.RegisterAttached("IsSaveAction", typeof(bool), typeof(ApplicationThemeService), new PropertyMetadata(false));
    public static readonly DependencyProperty ChromeGlyphProperty =
        DependencyProperty.RegisterAttached("ChromeGlyph", typeof(string), typeof(ApplicationThemeService), new PropertyMetadata(""));
    /// <summary>
    /// Not inherited: callers mark each element to keep, and a marked surface still lets its
    /// children be themed.
    /// </summary>
    public static readonly DependencyProperty PreserveAppearanceProperty =
        DependencyProperty.RegisterAttached("PreserveAppearance", typeof(bool), typeof(ApplicationThemeService), new PropertyMetadata(false, PreserveAppearanceChanged));
    public static readonly DependencyProperty UseBodyTypographyProperty =
        DependencyProperty.RegisterAttached("UseBodyTypography", typeof(bool), typeof(ApplicationThemeService), new PropertyMetadata(false));

    public static bool GetIsPrimary(DependencyObject element) => (bool)element.GetValue(IsPrimaryProperty);
    public static void SetIsPrimary(DependencyObject element, bool value) => element.SetValue(IsPrimaryProperty, value);
    public static bool GetIsSaveAction(DependencyObject element) => (bool)element.GetValue(IsSaveActionProperty);
    public static void SetIsSaveAction(DependencyObject element, bool value) => element.SetValue(IsSaveActionProperty, value);
    public static string GetChromeGlyph(DependencyObject element) => (string)element.GetValue(ChromeGlyphProperty);
    public static void SetChromeGlyph(DependencyObject element, string value) => element.SetValue(ChromeGlyphProperty, value);
    /// <summary>
    /// Binds Visibility to a DecorationVisibility token, which Resolve turns into Collapsed under
    /// Classic and into the given legacy value otherwise.
    /// </summary>
    public static void SetDecorativeVisibility(FrameworkElement element, Visibility legacyVisibility)
        => element.SetResourceReference(UIElement.VisibilityProperty, Register("DecorationVisibility", legacyVisibility.ToString()));

    public static ApplicationTheme Current { get; private set; }

    public static event Action<ApplicationTheme>? Changed;

    public static bool GetPreserveAppearance(DependencyObject element) => (bool)element.GetValue(PreserveAppearanceProperty);
    public static void SetPreserveAppearance(DependencyObject element, bool value) => element.SetValue(PreserveAppearanceProperty, value);
    public static bool GetUseBodyTypography(DependencyObject element) => (bool)element.GetValue(UseBodyTypographyProperty);
    public static void SetUseBodyTypography(DependencyObject element, bool value) => element.SetValue(UseBodyTypographyProperty, value);
    private static void PreserveAppearanceChanged(DependencyObject owner, DependencyPropertyChangedEventArgs args)
    {
        if (owner is not FrameworkElement element) return;
        // Restore before suppressing future writes; otherwise an already-recolored subtree remains Classic
        // while the theme service ignores descendants, producing a mixed visual state.
        if ((bool)args.NewValue) Restore(element); else Refresh(element);
    }

    /// <summary>
    /// The key joins role and legacy value, so role "Background" with legacy "#FF202020" gives
    /// "MultiTool.Theme.Background.#FF202020". A repeated registration returns the same key without
    /// resolving it again; the first registration resolves against the theme current at that
    /// moment.
    /// </summary>
    public static string Register(string role, string legacy)
    {
        string key = "MultiTool.Theme." + role + "." + legacy;
        if (!Definitions.ContainsKey(key)) { Definitions.Add(key, (role, legacy)); Tokens[key] = Resolve(role, legacy, Current); }
        return key;
    }

    /// <summary>
    /// Runs only once. The Classic dictionary is loaded and given its canvas entry before
    /// UpdateSystemBrushes reads from it, and the class handlers cover Loaded for every Window and
    /// every FrameworkElement.
    /// </summary>
    public static void Initialize(Application application)
    {
        if (initialized) return;
        initialized = true;
        application.Resources.MergedDictionaries.Add(Tokens);
        string assembly = typeof(ApplicationThemeService).Assembly.GetName().Name!;
        classicControls = new ResourceDictionary { Source = new Uri($"/{assembly};component/Theming/ClassicControls.xaml", UriKind.Relative) };
        classicControls["ClassicCanvas"] = SiteSurface.Canvas;
        application.Resources.MergedDictionaries.Add(classicControls);
        // A snapshot of the dictionary's brush values at initialisation, used by ThemeBrush to
        // recognise Classic brushes.
        classicBrushes = [.. classicControls.Values.OfType<Brush>()];
        UpdateSystemBrushes();
        UpdateLoadHooks();
        ClassicMotion.Initialize();
        ToolWindowNavigation.Initialize();
        StyleWindowCoordinator.Initialize();
        WindowDragRegion.Initialize();
        WindowViewport.Initialize();
        WindowFrameService.Initialize();
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
        { NativeCaptionTheme.Apply((Window)sender, Current); if (Current == ApplicationTheme.Classic) Refresh((Window)sender); }));
        EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnElementLoaded));
    }

    public static void Apply(ApplicationTheme theme) => ApplyCore(theme, force: false);
    internal static void ApplyForced(ApplicationTheme theme) => ApplyCore(theme, force: true);
    /// <summary>
    /// Must run on the application's dispatcher thread; a repeated theme returns early unless
    /// forced.
    /// </summary>
    private static void ApplyCore(ApplicationTheme theme, bool force)
    {
        Application.Current.Dispatcher.VerifyAccess();
        if (Current == theme && !force) return;
        // True only for a forced reapply of Classic over Classic where the previous and current
        // presets are both Original or both not Original; a switch from Original to any other
        // preset takes the full path instead.
        bool sameCanvasChrome = force && Current == theme && theme == ApplicationTheme.Classic
            && lastAppliedPreset is { } previous && (previous == AppearancePreset.Original) == (AppearancePresets.Current == AppearancePreset.Original);
        Current = theme;
        lastAppliedPreset = AppearancePresets.Current;
        // The canvas entry is refreshed before tokens are resolved and before Canvas-role records
        // are recolored, since both read SiteSurface.Canvas.
        if (classicControls is not null) classicControls["ClassicCanvas"] = SiteSurface.Canvas;
        ClassicMotion.CancelAll();

        // Update the brushes, colors, and typefaces once per theme.
        foreach (var token in Definitions.ToArray()) Tokens[token.Key] = Resolve(token.Value.Role, token.Value.Legacy, theme);
        UpdateSystemBrushes();
        // The in-place path skips UpdateLoadHooks and Restore, since the theme and the hooks stay
        // the same.
        if (sameCanvasChrome)
        {
            // Recolor the visible tree in place instead of restoring and rebuilding it.
            RecolorTrackedBrushes();
            RefreshArtworkCore();
            Changed?.Invoke(theme);
            return;
        }

        // Full path: hooks are installed or removed for the new theme, every live tracked element
        // is restored, dead references are dropped, and the list is emptied because Restore has
        // reset each element's Tracked flag.
        UpdateLoadHooks();
        for (int index = Tracked.Count - 1; index >= 0; index--)
            if (Tracked[index].TryGetTarget(out var element)) Restore(element); else Tracked.RemoveAt(index);
        Tracked.Clear();
        foreach (Window window in Application.Current.Windows) NativeCaptionTheme.Apply(window, theme);
        // The tree is rebuilt only under Classic; under Legacy the restored values stand.
        if (theme == ApplicationTheme.Classic) foreach (Window window in Application.Current.Windows) Refresh(window);
        Changed?.Invoke(theme);
    }

    /// <summary>
    /// Does nothing outside Classic, so callers may call it under any theme.
    /// </summary>
    public static void Refresh(DependencyObject root)
    { if (Current == ApplicationTheme.Classic) Visit(root, new()); }

    /// <summary>Restores theme-owned properties throughout a subtree before its temporary reparent.</summary>
    public static void PrepareForReparent(DependencyObject root) => RestoreSubtree(root, new HashSet<DependencyObject>());

    /// <summary>
    /// Calls Restore on every FrameworkElement reached through visual children, ToolTip objects and
    /// logical children; the visited set stops repeats.
    /// </summary>
    private static void RestoreSubtree(DependencyObject node, HashSet<DependencyObject> visited)
    {
        if (!visited.Add(node)) return;
        if (node is FrameworkElement element) Restore(element);
        if (node is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D)
            for (int index = 0; index < VisualTreeHelper.GetChildrenCount(node); index++)
                RestoreSubtree(VisualTreeHelper.GetChild(node, index), visited);
        if (node is FrameworkElement owner && owner.ToolTip is ToolTip toolTip) RestoreSubtree(toolTip, visited);
        foreach (object child in LogicalTreeHelper.GetChildren(node))
            if (child is DependencyObject dependency) RestoreSubtree(dependency, visited);
    }

    /// <summary>
    /// Applies ApplyElement to every FrameworkElement reached through visual children, popup
    /// content, ToolTip objects and logical children; the visited set stops repeats.
    /// </summary>
    private static void Visit(DependencyObject node, HashSet<DependencyObject> visited)
    {
        if (!visited.Add(node)) return;
        if (node is FrameworkElement element) ApplyElement(element);
        if (node is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D)
            for (int index = 0; index < VisualTreeHelper.GetChildrenCount(node); index++) Visit(VisualTreeHelper.GetChild(node, index), visited);
        if (node is Popup popup && popup.Child is not null) Visit(popup.Child, visited);
        if (node is FrameworkElement owner && owner.ToolTip is ToolTip toolTip) Visit(toolTip, visited);
        foreach (object? child in LogicalTreeHelper.GetChildren(node))
            if (child is DependencyObject dependency) Visit(dependency, visited);
    }

    /// <summary>
    /// Class handler for Loaded on every FrameworkElement; under Classic it themes the element and
    /// hooks it into ClassicMotion.
    /// </summary>
    private static void OnElementLoaded(object sender, RoutedEventArgs args)
    {
        if (Current != ApplicationTheme.Classic || sender is not FrameworkElement element) return;
        ApplyElement(element);
        ClassicMotion.Hook(element);
    }

    /// <summary>
    /// Gives one element the Classic look: mapped brushes, the action template for stock buttons,
    /// the site typeface and replacement artwork. Every write goes through OverrideValue so Restore
    /// can undo it; callers apply it only under Classic.
    /// </summary>
    private static void ApplyElement(FrameworkElement element)
    {
        // Only this element is skipped; Visit still descends into its children.
        if (GetPreserveAppearance(element)) return;
        switch (element)
        {
            // Only the first matching case runs, so Panel and Border are tested before Control.
            case Panel: ThemeBrush(element, Panel.BackgroundProperty, "Background"); break;
            case Border: ThemeBrush(element, Border.BackgroundProperty, "Background"); ThemeBrush(element, Border.BorderBrushProperty, "Border"); break;
            case Control:
                ThemeBrush(element, Control.BackgroundProperty, "Background"); ThemeBrush(element, Control.BorderBrushProperty, "Border");
                ThemeBrush(element, Control.ForegroundProperty, "Foreground"); break;
            case TextBlock: ThemeBrush(element, TextBlock.ForegroundProperty, "Foreground"); break;
            case System.Windows.Shapes.Shape: ThemeBrush(element, System.Windows.Shapes.Shape.FillProperty, "Fill"); ThemeBrush(element, System.Windows.Shapes.Shape.StrokeProperty, "Stroke"); break;
        }
        // Only buttons still wearing the system template are replaced; templates set in code,
        // styles or a parent template belong to their owners.
        if (element is Button button && DependencyPropertyHelper.GetValueSource(button, Control.TemplateProperty).BaseValueSource is BaseValueSource.Default or BaseValueSource.DefaultStyle)
            ApplyTemplate(button, "ClassicActionTemplate");
        // Icon fonts keep their family, or their glyphs would turn into letters.
        var fontProperty = System.Windows.Documents.TextElement.FontFamilyProperty;
        // The heading face is used unless the element asks for body typography or the Clean preset
        // is on.
        if (element is TextBlock or Control && !IsSymbolFont((FontFamily)element.GetValue(fontProperty)))
            OverrideValue(element, fontProperty, GetUseBodyTypography(element) || AppearancePresets.IsClean ? SiteBodyFont : SiteHeadingFont);
        // Later Source changes are caught too, so illustrations set after load are replaced as well.
        if (element is Image image && States.GetOrCreateValue(image) is { SourceWatching: false } state)
        {
            ImageSourceDescriptor.AddValueChanged(image, ImageSourceChanged);
            image.Unloaded += ImageUnloaded;
            state.SourceWatching = true;
        }
        ApplyArtwork(element);
    }

    /// <summary>
    /// Reacts only to sources that IsIllustration accepts while an icon preset is on, outside
    /// restores, preserved elements and independent windows.
    /// </summary>
    private static void ImageSourceChanged(object? sender, EventArgs args)
    {
        if (restoring || sender is not Image image || IsIndependentPresentation(image) || GetPreserveAppearance(image)
            || !(AppearancePresets.UseNoAiIcons || AppearancePresets.UseMultiToolIcons) || !AppearancePresets.IsIllustration(image.Source)) return;
        var state = States.GetOrCreateValue(image);
        if (state.SourceQueued) return;
        state.SourceQueued = true;
        // Coalesce source changes into one deferred replacement per image.
        image.Dispatcher.BeginInvoke(DispatcherPriority.DataBind, () =>
        {
            state.SourceQueued = false;
            if (!image.IsLoaded || IsIndependentPresentation(image) || GetPreserveAppearance(image)
                || !(AppearancePresets.UseNoAiIcons || AppearancePresets.UseMultiToolIcons) || !AppearancePresets.IsIllustration(image.Source)) return;
            // The old Source record is dropped because OverrideValue ignores a property that
            // already has a record.
            state.Values.RemoveAll(value => value.Property == Image.SourceProperty);
            OverrideValue(image, Image.SourceProperty, NavigationArtwork.ReplacementIcon(image), allowExpression: true);
        });
    }

    private static void ImageUnloaded(object? sender, RoutedEventArgs args)
    {
        if (sender is not Image image) return;
        ImageSourceDescriptor.RemoveValueChanged(image, ImageSourceChanged);
        image.Unloaded -= ImageUnloaded;
        States.GetOrCreateValue(image).SourceWatching = false;
    }

    /// <summary>
    /// Under Classic, each listed type gets an implicit style based on the style currently found
    /// for it, plus a no-op Loaded EventSetter; under Legacy, each saved style is put back or its
    /// key removed. The loadHooksInstalled flag keeps either branch from running twice in a row.
    /// </summary>
    private static void UpdateLoadHooks()
    {
        ResourceDictionary resources = Application.Current.Resources;
        if (Current == ApplicationTheme.Classic && !loadHooksInstalled)
        {
            foreach (Type type in new[] { typeof(Window), typeof(Border), typeof(Grid), typeof(StackPanel), typeof(DockPanel), typeof(Image), typeof(TextBlock),
                     typeof(Button), typeof(ToggleButton), typeof(CheckBox), typeof(RadioButton), typeof(TextBox), typeof(PasswordBox), typeof(ComboBox),
                     typeof(ScrollViewer), typeof(ToolTip), typeof(ContextMenu), typeof(ProgressBar), typeof(Popup), typeof(TabControl), typeof(TabItem) })
            {
                // Checks the keys directly, so a key that is present with a null value still
                // counts as present.
                bool had = resources.Keys.Cast<object>().Contains(type);
                originalStyles[type] = (had, had ? resources[type] : null);
                // TryFindResource can return a style found beyond the application's own dictionary
                // entry, which becomes the base of the hook.
                Style hook = new(type, Application.Current.TryFindResource(type) as Style);
                hook.Setters.Add(new EventSetter(FrameworkElement.LoadedEvent, new RoutedEventHandler(static (_, _) => { })));
                resources[type] = hook;
            }
            loadHooksInstalled = true;
        }
        else if (Current == ApplicationTheme.Legacy && loadHooksInstalled)
        {
            foreach ((Type type, (bool had, object? value)) in originalStyles) if (had) resources[type] = value!; else resources.Remove(type);
            originalStyles.Clear();
            loadHooksInstalled = false;
        }
    }

    /// <summary>
    /// Skips animated values, and bound values unless allowExpression is set; does nothing when the
    /// value already matches. The first record for a property wins, so later calls for it are
    /// ignored until Restore clears the list. SetCurrentValue writes without replacing an existing
    /// binding or local value.
    /// </summary>
    private static void OverrideValue(FrameworkElement element, DependencyProperty property, object? value, bool allowExpression = false, string? role = null)
    {
        if (DependencyPropertyHelper.GetValueSource(element, property).IsExpression && !allowExpression
            || DependencyPropertyHelper.GetValueSource(element, property).IsAnimated) return;
        object? current = element.GetValue(property);
        if (Equals(current, value)) return;
        var state = States.GetOrCreateValue(element);
        if (state.Values.Any(entry => entry.Property == property)) return;
        // Each element is added to Tracked only once while it has records.
        if (!state.Tracked) { Tracked.Add(new(element)); state.Tracked = true; }
        state.Values.Add(new(property, current, value, element.ReadLocalValue(property) != DependencyProperty.UnsetValue, role));
        element.SetCurrentValue(property, value);
    }

    /// <summary>
    /// A property whose value differs from Applied was changed elsewhere and is left alone. All
    /// records and the Tracked flag are cleared even for skipped entries; the weak reference itself
    /// stays in Tracked until ApplyCore removes it.
    /// </summary>
    private static void Restore(FrameworkElement element)
    {
        if (!States.TryGetValue(element, out var state)) return;
        bool wasRestoring = restoring; restoring = true;
        try
        {
            foreach (Override value in state.Values)
            {
                if (!Equals(element.GetValue(value.Property), value.Applied)) continue;
                if (value.WasLocal) element.SetCurrentValue(value.Property, value.Original);
                else element.ClearValue(value.Property); // restore SetterOrTemplate, not a local zero value
            }
            state.Values.Clear();
            state.Tracked = false;
        }
        finally { restoring = wasRestoring; }
    }

    /// <summary>
    /// Example: a gradient with stops (40,40,40) at alpha 255 and (60,60,60) at alpha 240 is all
    /// chrome with an alpha spread of 15, so outside Clean it becomes solid (17,16,14) at alpha
    /// 255. A gradient with a wider alpha spread or a non-chrome stop is left alone.
    /// </summary>
    private static void ThemeBrush(FrameworkElement element, DependencyProperty property, string role)
    {
        if (!AppearancePresets.IsClean && element.GetValue(property) is Brush existing && classicBrushes.Contains(existing)) return;
        // An image background on a Window, or a wallpaper image anywhere, is replaced by the
        // Classic canvas under the Canvas role.
        if (element.GetValue(property) is ImageBrush brush && role == "Background" && (element is Window || IsWallpaper(brush.ImageSource)))
        { OverrideValue(element, property, classicControls!["ClassicCanvas"], role: "Canvas"); return; }
        if (element.GetValue(property) is SolidColorBrush solid)
        {
            // A brush whose Color is bound is left alone.
            if (DependencyPropertyHelper.GetValueSource(solid, SolidColorBrush.ColorProperty).IsExpression) return;
            Color mapped = MapColor(solid.Color, role);
            // No override is recorded when MapColor returns the colour unchanged.
            if (mapped != solid.Color) OverrideValue(element, property, FrozenBrush(mapped), role: role);
        }
        else if (element.GetValue(property) is GradientBrush gradient && gradient.GradientStops.Count > 0 && gradient.GradientStops.All(stop => IsChrome(stop.Color))
            && gradient.GradientStops.Max(stop => stop.Color.A) - gradient.GradientStops.Min(stop => stop.Color.A) <= 16)
        { byte alpha = gradient.GradientStops.Max(stop => stop.Color.A); Color replacement = AppearancePresets.IsClean ? AppearancePresets.Palette.surface with { A = alpha } : Color.FromArgb(alpha, 17, 16, 14); OverrideValue(element, property, FrozenBrush(replacement), role: role); }
    }

    private static void ApplyTemplate(Control control, string key)
    {
        // Does nothing when the key is missing or holds something other than a ControlTemplate.
        if (classicControls?[key] is ControlTemplate template) OverrideValue(control, Control.TemplateProperty, template, role: null);
    }

    /// <summary>
    /// Under Classic this reads classicControls, so Initialize must have run first.
    /// </summary>
    private static void UpdateSystemBrushes()
    {
        // Classic maps the system brush keys onto the classic palette; other themes fall back to the system brushes.
        foreach ((ResourceKey key, string legacy) in new (ResourceKey, string)[] { (SystemColors.WindowBrushKey, "ClassicField"), (SystemColors.WindowTextBrushKey, "ClassicText"),
            (SystemColors.ControlBrushKey, "ClassicPanel"), (SystemColors.ControlTextBrushKey, "ClassicText"),
            (SystemColors.MenuBrushKey, "ClassicPanel"), (SystemColors.MenuTextBrushKey, "ClassicText"),
            (SystemColors.MenuHighlightBrushKey, "ClassicActive"),
            (SystemColors.MenuBarBrushKey, "ClassicPanel"),
            (SystemColors.HighlightBrushKey, "ClassicActive"), (SystemColors.HighlightTextBrushKey, "ClassicGoldHi"),
            (SystemColors.InactiveSelectionHighlightBrushKey, "ClassicActive"), (SystemColors.InactiveSelectionHighlightTextBrushKey, "ClassicText"),
            (SystemColors.ControlDarkBrushKey, "ClassicLine"), (SystemColors.GrayTextBrushKey, "ClassicMuted") })
            if (Current == ApplicationTheme.Classic) Tokens[key] = classicControls![legacy]; else Tokens.Remove(key);
    }
    /// <summary>
    /// A substring test on the family source, ignoring case; a null source counts as empty.
    /// </summary>
    private static bool IsSymbolFont(FontFamily font) => (font.Source ?? "").Contains("Icon", StringComparison.OrdinalIgnoreCase) ||
        (font.Source ?? "").Contains("Symbol", StringComparison.OrdinalIgnoreCase) || (font.Source ?? "").Contains("Wingding", StringComparison.OrdinalIgnoreCase) || (font.Source ?? "").Contains("MDL2", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Only a BitmapImage with a UriSource can match; backslashes are turned into forward slashes
    /// before the path test.
    /// </summary>
    private static bool IsWallpaper(ImageSource? source)
    { string? uri = (source as BitmapImage)?.UriSource?.ToString().Replace('\\', '/');
      return uri?.Contains("Resources/Backgrounds/", StringComparison.OrdinalIgnoreCase) == true || uri?.Contains("Resources/Legacy/background", StringComparison.OrdinalIgnoreCase) == true; }

    // Digits resolve to Times New Roman; every other character falls back to Georgia.
    private static FontFamily CreateSiteHeadingFont()
    {
        var font = new FontFamily();
        font.FamilyNames.Add(System.Windows.Markup.XmlLanguage.GetLanguage("en-US"), "PoE2 Serif");
        font.FamilyMaps.Add(new FontFamilyMap { Unicode = "0030-0039", Target = "Times New Roman" });
        font.FamilyMaps.Add(new FontFamilyMap { Unicode = "0000-10FFFF", Target = "Georgia" });
        return font;
    }
    /// <summary>
    /// Roles pick a conversion of the legacy string. "Layout/Gap/4" with legacy "8" resolves key
    /// "Gap" with "4" under Classic and with "8" otherwise. Unmatched roles fall through to colour
    /// parsing: role "BackgroundColor" with legacy "#FF1E1E1E" gives (30,30,30), mapped through
    /// MapColor with role "Background" under Classic and returned as a Color because the role ends
    /// in "Color".
    /// </summary>
    public static object Resolve(string role, string legacy, ApplicationTheme theme)
    {
        if (role.StartsWith("Layout/", StringComparison.Ordinal))
        { string[] parts = role.Split('/', 3); return LayoutResourceExtension.Resolve(parts[1], theme == ApplicationTheme.Classic ? parts[2] : legacy); }
        if (role == "DecorationVisibility") return theme == ApplicationTheme.Classic ? Visibility.Collapsed : Enum.Parse<Visibility>(legacy);
        if (role == "ClassicVisibility") return theme == ApplicationTheme.Classic ? Visibility.Visible : Enum.Parse<Visibility>(legacy);
        if (role == "ActionBackground" && theme == ApplicationTheme.Classic) return classicControls?["ClassicButton"] as Brush ?? FrozenBrush(Color.FromRgb(26, 23, 18));
        if (role == "CardBorder" && theme == ApplicationTheme.Classic) return FrozenBrush(Color.FromArgb(30, 201, 154, 69));
        if (role == "CanvasBackground" && theme == ApplicationTheme.Classic) return SiteSurface.Canvas;
        if (role == "SectionBackground" && theme == ApplicationTheme.Classic) return Brushes.Transparent;
        if (role == "PanelBackground" && theme == ApplicationTheme.Classic) return FrozenBrush(Color.FromRgb(17, 16, 14));
        if (role == "SectionThickness") return theme == ApplicationTheme.Classic ? new Thickness(0) : new ThicknessConverter().ConvertFromInvariantString(legacy)!;
        if (role == "FluidColumn") return theme == ApplicationTheme.Classic ? new GridLength(1, GridUnitType.Star) : new GridLengthConverter().ConvertFromInvariantString(legacy)!;
        if (role == "Radius") return theme == ApplicationTheme.Classic ? new CornerRadius(0) : new CornerRadiusConverter().ConvertFromInvariantString(legacy)!;
        // Classic caps each side at 1, so "2,0,4,1" becomes 1,0,1,1.
        if (role == "Thickness") { var thickness = (Thickness)new ThicknessConverter().ConvertFromInvariantString(legacy)!; return theme == ApplicationTheme.Classic ? new Thickness(Math.Min(thickness.Left, 1), Math.Min(thickness.Top, 1), Math.Min(thickness.Right, 1), Math.Min(thickness.Bottom, 1)) : thickness; }
        if (role is "HeadingFont" or "BodyFont")
            return theme != ApplicationTheme.Classic ? new FontFamily(legacy) : role == "HeadingFont" ? (AppearancePresets.IsClean ? SiteBodyFont : SiteHeadingFont) : SiteBodyFont;
        if (role == "ShadowOpacity") return theme == ApplicationTheme.Classic ? 0d : double.Parse(legacy, CultureInfo.InvariantCulture);
        Color color = (Color)ColorConverter.ConvertFromString(legacy)!;
        if (theme == ApplicationTheme.Classic) color = MapColor(color, role.Replace("Color", ""));
        return role.EndsWith("Color", StringComparison.Ordinal) ? color : FrozenBrush(color);
    }
    /// <summary>
    /// A frozen brush cannot be modified and can be shared across threads.
    /// </summary>
    private static SolidColorBrush FrozenBrush(Color color)
    { SolidColorBrush brush = new(color); brush.Freeze(); return brush; }

    /// <summary>
    /// A colour counts as chrome when near gray (channel spread under 28), dark and cool (max under
    /// 140, B ≥ G ≥ R, spread under 70), or warm with G at least 66% of R and B at least 24% of R.
    /// Example: (200,150,60) has R ≥ G ≥ B, 150 ≥ 132 and 60 ≥ 48, so it is chrome.
    /// </summary>
    private static bool IsChrome(Color c)
    {
        byte max = Math.Max(c.R, Math.Max(c.G, c.B)), min = Math.Min(c.R, Math.Min(c.G, c.B));
        return max - min < 28 || (max < 140 && c.B >= c.G && c.G >= c.R && max - min < 70) || c.R >= c.G && c.G >= c.B && c.G >= c.R * 0.66 && c.B >= c.R * 0.24;
    }

    /// <summary>
    /// The Clean branch runs first; anything it does not return falls through to the Classic
    /// mapping. Transparent, non-chrome and pale yellow status colours come back unchanged, and
    /// every mapped colour keeps the input alpha except borders and strokes, which are capped.
    /// </summary>
    public static Color MapColor(Color c, string role)
    {
        if (AppearancePresets.IsClean && c.A != 0 && IsChrome(c) && !(c.R >= 230 && c.G >= 230 && c.B < 180))
        {
            Color accent = AppearancePresets.Accent;
            if (role is "Border" or "Stroke" or "ChromeBorder") return Color.FromArgb(Math.Min(c.A, (byte)80), accent.R, accent.G, accent.B);
            if (role is "HeadingForeground" or "GoldDim") return Color.FromArgb(c.A, accent.R, accent.G, accent.B);
            if (role == "Muted") return Color.FromArgb(c.A, 166, 176, 186);
            if (role == "Background")
            {
                var palette = AppearancePresets.Palette;
                // Example: (30,30,30) gives level 30, which selects palette.surface; the original
                // alpha is kept.
                int level = (c.R + c.G + c.B) / 3;
                Color surface = level < 18 ? palette.baseColor : level < 65 ? palette.surface : palette.border;
                return Color.FromArgb(c.A, surface.R, surface.G, surface.B);
            }
            if (role is "Foreground" or "Stroke" or "Fill")
                return c.R <= c.B + 45 ? Color.FromArgb(c.A, 225, 230, 237) : Color.FromArgb(c.A, accent.R, accent.G, accent.B);
        }
        if (role == "ChromeBorder" && c.A != 0) return Color.FromArgb(Math.Min(c.A, (byte)0x3d), 201, 154, 69);
        if (c.R >= 230 && c.G >= 230 && c.B < 180) return c; // status accent
        if (c.A == 0 || !IsChrome(c)) return c;
        // Rec. 709 luma weights. Example: (30,30,30) gives 30, so a Background lands in the "< 60"
        // band and becomes (26,23,18).
        double luminance = c.R * 0.2126 + c.G * 0.7152 + c.B * 0.0722;
        bool warm = c.R > c.B + 50 && c.G > c.B + 30 && c.R >= c.G;
        if (role == "Muted") return Color.FromArgb(c.A, 170, 160, 147);
        if (role == "GoldDim") return Color.FromArgb(c.A, 138, 106, 53);
        if (role == "HeadingForeground") return Color.FromArgb(c.A, 240, 210, 138);
        // Fill has no table of its own: bright fills map as Foreground, darker ones as Background.
        if (role == "Fill") return MapColor(c, luminance > 100 ? "Foreground" : "Background");
        if (role == "Stroke" && luminance > 130) return MapColor(c, "Foreground");
        if (role == "Background")
        {
            if (luminance < 25) return Color.FromArgb(c.A, 17, 16, 14);
            if (luminance < 60) return Color.FromArgb(c.A, 26, 23, 18);
            if (luminance < 95) return Color.FromArgb(c.A, 27, 22, 16);
            if (luminance < 150) return Color.FromArgb(c.A, 43, 35, 22);
            if (warm) return Color.FromArgb(c.A, 201, 154, 69); // warning fill
            return Color.FromArgb(c.A, 26, 23, 18);
        }
        if (role is "Border" or "Stroke") return Color.FromArgb(Math.Min(c.A, (byte)0x3d), 201, 154, 69);
        if (role is "Foreground")
        { if (warm && c.R >= 210 && luminance > 130) return Color.FromArgb(c.A, 240, 210, 138); if (luminance < 200) return Color.FromArgb(c.A, 170, 160, 147); return Color.FromArgb(c.A, 244, 238, 228); }
        // Any other role maps dark colours to the darkest surface, light non-warm colours to
        // near-white and light warm colours to the heading gold.
        if (luminance < 80) return Color.FromArgb(c.A, 17, 16, 14); if (!warm) return Color.FromArgb(c.A, 244, 238, 228); return Color.FromArgb(c.A, 240, 210, 138);
    }
}
