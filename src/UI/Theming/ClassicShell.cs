using System.Collections;
using PoE2Tool.UI.WindowLayout;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PoE2Tool.UI.Theming;

// Classic owns its sidebar as a sibling sized against the shell.
public sealed class ClassicShell : IDisposable
{
    private readonly Window window;
    private readonly Border workspace, sidebar;
    private readonly Grid shell, search;
    private readonly StackPanel navigation;
    private readonly ScrollViewer scroller;
    private readonly UIElement[] entries;
    private readonly ListView results;
    private readonly Grid resultsParent, resultsHost;
    private readonly Dictionary<UIElement, int> groups;
    private readonly Thumb railGrip;
    private readonly List<Action> restore = [];
    private readonly Grid railHost;
    private readonly Grid railLogoHost;
    private readonly ScrollViewer railScroll;
    private readonly UniformGrid rail;
    private readonly List<Button> categories;
    private readonly UniformGrid utilities;
    private Func<UIElement, bool> showPersonalItem = b => true;
    private readonly List<(Button Button, Panel Parent, int Index)> utilityOrigins = [];
    private readonly TextBlock searchHint;
    private readonly Button clearSearch;
    private readonly TranslateTransform slide;
    private AnimationClock? drawerClock, drawerFadeClock;
    private bool closing;
    private readonly ScaleTransform contentScale;
    private readonly TranslateTransform contentShift;
    private AnimationClock? contentScaleClock, contentShiftClock;
    private readonly Dictionary<TextBlock, string> headingLabels;
    private bool active, railAttached, expanded, disposed;
    private double availableWidth, requestedRailWidth, requestedDrawerWidth;
    private double railTextFactor = 1, railIconFactor = 1, drawerTextFactor = 1, drawerIconFactor = 1;
    private double? minimumDrawerLabelWidth;
    private double minimumRailCell;
    private int selected;
    public static readonly DependencyProperty IsClassicProperty =
        DependencyProperty.RegisterAttached("IsClassic", typeof(bool), typeof(ClassicShell),
            new PropertyMetadata(false));

    public static bool GetIsClassic(DependencyObject element) => (bool)element.GetValue(IsClassicProperty);

    public static void SetIsClassic(DependencyObject element, bool value) =>
        element.SetValue(IsClassicProperty, value);

    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.RegisterAttached("Label", typeof(string), typeof(ClassicShell),
            new PropertyMetadata(""));

    public static string GetLabel(DependencyObject element) => (string)element.GetValue(LabelProperty);

    public static void SetLabel(DependencyObject element, string value) => element.SetValue(LabelProperty, value);

    public static readonly DependencyProperty SearchPendingProperty =
        DependencyProperty.RegisterAttached("SearchPending", typeof(bool), typeof(ClassicShell),
            new PropertyMetadata(false));

    public static bool GetSearchPending(DependencyObject element) =>
        (bool)element.GetValue(SearchPendingProperty);

    public static void SetSearchPending(DependencyObject element, bool value) =>
        element.SetValue(SearchPendingProperty, value);

    // The current utility and setting controls use one stroked glyph family at rail scale.
    public static readonly DependencyProperty RailGlyphProperty =
        DependencyProperty.RegisterAttached("RailGlyph", typeof(string), typeof(ClassicShell),
            new PropertyMetadata(""));

    public static string GetRailGlyph(DependencyObject element) => (string)element.GetValue(RailGlyphProperty);

    public static void SetRailGlyph(DependencyObject element, string value) =>
        element.SetValue(RailGlyphProperty, value);

    public static readonly DependencyProperty SizingIconProperty =
        DependencyProperty.RegisterAttached("SizingIcon", typeof(bool), typeof(ClassicShell),
            new PropertyMetadata(false));

    public static bool GetSizingIcon(DependencyObject element) => (bool)element.GetValue(SizingIconProperty);

    public static void SetSizingIcon(DependencyObject element, bool value) =>
        element.SetValue(SizingIconProperty, value);

    // Dark/Classic replace exactly their named navigation artwork on every theme change.
    public static readonly DependencyProperty NavigationIconProperty =
        DependencyProperty.RegisterAttached("NavigationIcon", typeof(ImageSource), typeof(ClassicShell));

    public static ImageSource? GetNavigationIcon(DependencyObject element) =>
        (ImageSource?)element.GetValue(NavigationIconProperty);

    public static void SetNavigationIcon(DependencyObject element, ImageSource? value) =>
        element.SetValue(NavigationIconProperty, value);

    // The width verifier reads names and order without access to the live shell's private controls.
    internal IReadOnlyList<Button> CategoryButtons => categories;
    internal Panel Rail => rail;
    internal ScrollViewer RailScroll => railScroll;
    internal Panel RailUtilities => utilities;
    internal double RailWidth { get; private set; }
    internal double DrawerWidth { get; private set; }
    internal double MinimumDrawerWidth { get; private set; }
    internal double DashboardWidthReduction => railAttached && expanded
        ? Math.Max(0, shell.ColumnDefinitions[0].ActualWidth - RailWidth)
        : 0;

    /// <summary>
    /// The host's <paramref name="shell"/> has at least two columns and holds
    /// <paramref name="sidebar"/> and <paramref name="railGrip"/>; <paramref name="results"/> sits
    /// in a grid, <paramref name="groups"/> maps each navigation entry to its category and
    /// <paramref name="categoryLabels"/> names at most five categories: tools, quick, guides,
    /// favorites, all searches. The window names SearchBox, MainContentBorder, TopBar and
    /// MinimizeButton and provides the resources ClassicRailButton, LegacyRailButton,
    /// MainNavButton, ClassicTopNavigationContent, ClassicUtilityContentTemplate,
    /// PremiumLegacyTemplate, ClassicRegexPresetMenuTemplate, ClassicSearchCardTemplate,
    /// WorkspaceSearchResultItemStyle, ClassicSearchItemsPanel and ClassicResultsTemplate.
    /// The other named buttons, the logo and the toolbar are optional.
    /// </summary>
    public ClassicShell(Window window, Grid shell, Border sidebar, Thumb railGrip, Border workspace,
        StackPanel navigation, IReadOnlyDictionary<UIElement, int> groups, ScrollViewer scroller,
        Grid search, ListView results, IReadOnlyDictionary<TextBlock, string> headingLabels,
        IReadOnlyList<string> categoryLabels)
    {
        this.window = window; this.shell = shell; this.sidebar = sidebar; this.railGrip = railGrip;
        this.workspace = workspace; this.navigation = navigation; this.scroller = scroller;
        this.search = search; this.results = results; this.headingLabels = new(headingLabels);
        this.groups = new(groups); entries = [.. groups.Keys];
        // Leave returns the results to the grid that holds them now.
        resultsParent = (Grid)results.Parent;
        resultsHost = new() { RowDefinitions = { new() { Height = GridLength.Auto }, new() } };
        slide = new(); contentScale = new(); contentShift = new();
        rail = new(); utilities = new(); railLogoHost = new();
        railScroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new StackPanel { Children = { rail, utilities } } };
        Grid.SetRow(railScroll, 1);
        // Column 0 is the rail, sized by UpdateBrandRail; Enter puts the drawer in column 1.
        railHost = new() { ColumnDefinitions = { new(), new() },
            RowDefinitions = { new() { Height = GridLength.Auto }, new() },
            Children = { railLogoHost, railScroll } };
        categories = [];
        for (int i = 0; i < categoryLabels.Count; i++)
        {
            int index = i;
            // UpdateNavigationIcons fills the image and shows the label outside Classic.
            var label = new TextBlock { Text = categoryLabels[i], FontSize = 9,
                HorizontalAlignment = HorizontalAlignment.Center };
            var category = new Button { ToolTip = categoryLabels[i],
                Content = new StackPanel { Children = { new Image { Width = 34, Height = 34 }, label } } };
            category.Click += (_, _) => SelectCategory(index);
            categories.Add(category);
            rail.Children.Add(category);
        }
        var box = (TextBox)window.FindName("SearchBox")!;
        searchHint = new() { Text = "Search", IsHitTestVisible = false, Opacity = .6,
            Margin = new(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        clearSearch = new() { Content = "\uE711", FontFamily = new("Segoe MDL2 Assets"),
            ToolTip = "Clear search", Background = Brushes.Transparent, BorderThickness = new(0),
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        // Both overlay the search box and follow its text colour.
        foreach (var overlay in new FrameworkElement[] { searchHint, clearSearch })
        {
            Grid.SetColumn(overlay, Grid.GetColumn(box));
            overlay.SetBinding(Control.ForegroundProperty,
                new Binding(nameof(box.Foreground)) { Source = box });
        }
        clearSearch.Click += (_, _) => { box.Clear(); box.Focus(); };
        ApplicationThemeService.Changed += OnThemeChanged;
        ApplicationThemeService.ArtworkChanged += UpdateNavigationIcons;
        box.TextChanged += OnSearchChanged;
        OnThemeChanged(ApplicationThemeService.Current);
    }

    public void SelectCategory(int index)
    {
        if (!railAttached || index < 0 || index >= categories.Count) return;
        // Classic hides the search box, so a hidden filter would still narrow keyboard results.
        // A category's own action must not be pre-empted by a blank-query reopen.
        if (window.FindName("SearchBox") is TextBox searchBox && searchBox.Text.Length > 0) searchBox.Clear();
        // Indices 3 and 4 act like buttons, not panels: they toggle the drawer and fire the
        // favorites or all-searches action. The selection never points at them.
        if (index is 3 or 4)
        {
            // This only toggles the drawer; selected stays on the previous panel.
            if (expanded) HideDrawer(); else { expanded = true; UpdateDrawer(); }
            if ((index == 3
                    ? entries.OfType<Button>().FirstOrDefault(x => Equals(x.Tag, "view:favorites"))
                    : window.FindName("AllSearchesNavButton") as Button) is { } action)
                action.RaiseEvent(new(Button.ClickEvent));
            return;
        }
        // Reversal must enter the same reveal stage as opening, even when the final geometry
        // remains the same. Otherwise half an exit could be accepted as a stable drawer.
        if (closing)
        {
            StopDrawerAnimation();
            if (index == selected) return;
        }
        // Clicking the selected category while open toggles the drawer closed.
        if (expanded && index == selected) { HideDrawer(); return; }
        // Switching panels must reset the tools list's scroll, so reuse the lightweight reveal.
        bool opening = !expanded;
        // Setting state before UpdateDrawer ensures the entry visibility and the column width come
        // from the new panel.
        expanded = true; selected = index; UpdateDrawer(opening);
        // Only the first opening fades and slides in. Switching panels while open snaps, and any
        // leftover animation is cleared.
        if (opening) RevealDrawer(); else StopDrawerAnimation();
    }

    // Deterministic onboarding demonstration, then the user's previous state returns.
    internal Action PreviewTourCategory(int index)
    {
        // Snapshot state before the preview so the returned action restores it. This only works if
        // the two calls are paired.
        bool wasExpanded = expanded;
        int wasSelected = selected;
        StopDrawerAnimation();
        expanded = true;
        selected = index;
        UpdateDrawer();
        return () =>
        {
            expanded = wasExpanded;
            selected = wasSelected;
            UpdateDrawer();
        };
    }

    // The divider affordance needs its target open, but not via the Tools reveal animation.
    internal void OpenDrawerForSizing()
    {
        if (!railAttached) return;
        StopDrawerAnimation();
        // Select an ordinary panel, not the header-only Favorites surface, so the complete
        // drawer width can be measured and meaningfully resized.
        if (selected is < 0 or > 2) selected = 0;
        expanded = true;
        UpdateDrawer();
    }

    // Temporary shell previews must return to the same drawer, panel, and scroll state.
    internal Action CaptureTourNavigation()
    {
        bool originalExpanded = expanded;
        int originalSelected = selected;
        // The rail scroll offset is captured now and put back after RefreshTextScale, since that
        // may change item heights and move the offset.
        double railOffset = railScroll.VerticalOffset;
        return () =>
        {
            StopDrawerAnimation();
            expanded = originalExpanded;
            selected = originalSelected;
            UpdateDrawer();
            RefreshTextScale();
            railScroll.ScrollToVerticalOffset(railOffset);
        };
    }

    internal void UsePersonalVisibility(Func<UIElement, bool> show) => showPersonalItem = show;

    internal void PlaceSidebarItem(Button button, int destination)
    {
        // Untracked buttons and moves to the same group are ignored.
        if (!groups.TryGetValue(button, out int current) || current == destination) return;
        // Move within the already-rebuilt container; rebuilding it discards focus, animations,
        // and template visual state for neighboring buttons.
        navigation.Children.Remove(button);
        groups[button] = destination;
        int insertion = 0;
        // Insert after every item of a lower group and after this group's non-separator items. A
        // separator in the destination group therefore stays after the moved button.
        while (insertion < navigation.Children.Count &&
               groups.TryGetValue(navigation.Children[insertion], out int group) &&
               (group < destination || group == destination &&
                navigation.Children[insertion] is not Separator)) insertion++;
        navigation.Children.Insert(insertion, button);
    }

    internal void RefreshPersonalVisibility()
    {
        foreach (var category in categories)
            category.Visibility = showPersonalItem(category) ? Visibility.Visible : Visibility.Collapsed;
        ApplyDrawerEntryVisibility();
    }

    // Category panels, tool entries, and guide entries have disjoint free-app gates.
    private void ApplyDrawerEntryVisibility()
    {
        foreach (var entry in entries)
            entry.Visibility = expanded && groups[entry] == selected &&
                entry is not Separator &&
                !(entry is Button button && button.Tag as string is { } tag &&
                  tag == "view:favorites") &&
                showPersonalItem(entry)
                ? Visibility.Visible : Visibility.Collapsed;
    }
    private void OnThemeChanged(ApplicationTheme theme)
    {
        if (disposed) return;
        // Reset the cached label width so the next RefreshTextScale measures again under the new
        // theme's font.
        minimumDrawerLabelWidth = null;
        bool classic = theme == ApplicationTheme.Classic;
        // Rebuild only when nothing is attached or the mode changes. Otherwise only scale and
        // icons refresh.
        if (!railAttached || active != classic)
        {
            // Remember whether the drawer was open before Leave resets state, so Enter can reopen
            // it.
            bool keepDrawer = railAttached && expanded;
            if (railAttached) Leave();
            Enter(classic, keepDrawer);
        }
        RefreshTextScale();
        UpdateNavigationIcons();
    }

    // The shell's mode owns icon artwork: Dark uses filigree, Classic uses flat outlines.
    private void UpdateNavigationIcons()
    {
        UpdateLogoSource();
        if (railAttached) UpdateBrandRail();
        // Keys are indexed by category position, which assumes at most five categories in this
        // order. A sixth would throw.
        string[] keys = ["rail:tools", "rail:quick", "rail:guides",
            "view:favorites", "view:all_searches"];
        for (int i = 0; i < categories.Count; i++)
        {
            // Categories whose content is not an image panel keep their current look.
            if (categories[i].Content is not Panel panel) continue;
            if (panel.Children[0] is not Image artwork) continue;
            artwork.Source = NavigationArtwork.GetIcon(keys[i]);
            artwork.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            panel.Children[1].Visibility = active ? Visibility.Collapsed : Visibility.Visible;
            // Classic's sidebar is not a translucent overlay. Its own chrome visibly changes
            // from transparent to filled when selected.
            categories[i].SetResourceReference(FrameworkElement.StyleProperty,
                active ? "ClassicRailButton" : "LegacyRailButton");
        }
        if (window.FindName("HomeNavButton") is Button home)
            SetNavigationIcon(home, active ? NavigationArtwork.GetIcon("rail:home") : null);
        foreach (var entry in entries.OfType<Button>())
            SetNavigationIcon(entry, NavigationArtwork.GetIcon(entry.Tag?.ToString() ?? "",
                NavigationArtwork.ContentLabel(entry.Content)));
    }

    private double DefaultRailWidth => (active
        ? AppearancePresets.IsBrandedMultiTool ? 104 : 68 : 78) *
        WorkspaceTextScale.IconScale(ResponsiveWorkspace.GetUserScale(window)) * railIconFactor;

    internal double ClampRailWidth(double width)
    {
        // The rail's upper limit leaves room for the drawer minimum plus 324 for content, capped
        // at 232. Before any width is known it is 232, and it never falls below one cell. For
        // example, available 900 with a drawer minimum of 200 gives 376, clamped to 232.
        double maximum = Math.Clamp(availableWidth > 0
            ? availableWidth - MinimumDrawerWidth - 324 : 232, minimumRailCell, 232);
        return Math.Clamp(width, minimumRailCell, maximum);
    }

    internal double ClampDrawerWidth(double width)
    {
        // The drawer keeps 300 for content plus the divider (5 in Classic, 6 otherwise). For
        // example, available 1000 with a rail of 78 in Dark gives 616, clamped to 420. Before
        // sizing is known the limit is 420.
        double maximum = Math.Clamp(availableWidth > 0
            ? availableWidth - RailWidth - (active ? 5 : 6) - 300 : 420, MinimumDrawerWidth, 420);
        return Math.Clamp(width, MinimumDrawerWidth, maximum);
    }

    internal void ApplySectionSizing(double width, double railWidth, double drawerWidth,
        double railText, double railIcons, double drawerText, double drawerIcons)
    {
        availableWidth = width; requestedRailWidth = railWidth; requestedDrawerWidth = drawerWidth;
        railTextFactor = railText; railIconFactor = railIcons;
        drawerTextFactor = drawerText; drawerIconFactor = drawerIcons;
        RefreshTextScale();
    }

    // Text scale changes glyph precision, not the category's visual envelope.
    internal void RefreshTextScale()
    {
        double text = ResponsiveWorkspace.GetUserScale(window);
        double icon = WorkspaceTextScale.IconScale(text) * railIconFactor;
        double drawerIcon = WorkspaceTextScale.IconScale(text) * drawerIconFactor;
        double labels = text * drawerTextFactor;
        // The count badge is sized from the widest sample "TIER 3" plus 12 padding, and never
        // below 38.
        double count = Math.Max(38, MeasureText("TIER 3",
            8.5 * labels, FontWeights.Bold) + 12);
        double layout = count + 8 + (active ? 54 + 36 * drawerIcon : 50 + 23 * drawerIcon);
        // The widest three-line entry label is measured once at size 12, then scaled by the label
        // factor. The cache is cleared on theme change.
        double unscaledLabelFloor = minimumDrawerLabelWidth ?? (minimumDrawerLabelWidth = entries
            .OfType<Button>().Select(button => ThreeLineLabelWidth(GetLabel(button)))
            .DefaultIfEmpty(0).Max()) ?? 0;
        double labelFloor = unscaledLabelFloor * labels;
        // The drawer minimum is rounded up and kept within 120 to 420, so it never exceeds the
        // drawer's upper limit.
        MinimumDrawerWidth = Math.Clamp(Math.Ceiling(labelFloor + layout + 4), 120, 420);
        // A rail cell fits either a scaled 34px icon or the word "Beginners", plus 12 padding, and
        // is at least 52.
        minimumRailCell = Math.Max(52, Math.Ceiling(Math.Max(34 * icon + 12,
            MeasureText("Beginners", 9 * text * railTextFactor, FontWeights.Normal) + 12)));
        // A user-requested width wins over the default, but both go through the clamp.
        RailWidth = ClampRailWidth(requestedRailWidth > 0 ? requestedRailWidth : DefaultRailWidth);
        // A requested drawer width of 0 clamps up to MinimumDrawerWidth.
        DrawerWidth = ClampDrawerWidth(requestedDrawerWidth);
        // Two columns only when the rail holds two minimum cells plus a 10 gap. For example, a
        // cell of 52 needs a rail of 114.
        rail.Columns = utilities.Columns = RailWidth >= 2 * minimumRailCell + 10 ? 2 : 1;
        foreach (var item in categories) item.MinHeight = 50 * icon;
        foreach (var item in utilityOrigins)
            if (item.Button.Name != "MainLogoButton")
            {
                item.Button.MaxWidth = double.PositiveInfinity;
                item.Button.MinHeight = (item.Button.Name == "HomeNavButton" ? 50 : 42) * icon;
            }
        UpdateBrandRail();
    }

    private double ThreeLineLabelWidth(string label)
    {
        // Splitting on null means splitting on any whitespace.
        string[] words = label.Split((char[]?)null,
            StringSplitOptions.RemoveEmptyEntries);
        var costs = new double[words.Length + 1, words.Length + 1];
        for (int start = 0; start < words.Length; start++)
            for (int end = start + 1; end <= words.Length; end++)
                costs[start, end] = MeasureText(string.Join(" ", words, start,
                    end - start), 12, FontWeights.Normal);
        // Try every split into at most three consecutive lines and keep the smallest widest line.
        // Empty ranges cost 0, so one or two lines are also covered.
        double best = costs[0, words.Length];
        for (int first = 0; first <= words.Length; first++)
            for (int second = first; second <= words.Length; second++)
                best = Math.Min(best, Math.Max(costs[0, first], Math.Max(costs[first, second],
                    costs[second, words.Length])));
        return best;
    }

    private double MeasureText(string text, double size, FontWeight weight) =>
        new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, new Typeface(window.FontFamily,
                FontStyles.Normal, weight, FontStretches.Normal), size, Brushes.Black,
            VisualTreeHelper.GetDpi(window).PixelsPerDip).Width;

    private void UpdateLogoSource()
    {
        // Taskbar icon follows the current theme and replaces the launch logo.
        if (ApplicationLogo.TaskbarSource(ApplicationThemeService.Current) is { } frame)
            window.SetCurrentValue(Window.IconProperty, frame);
        if (ApplicationLogo.Source(ApplicationThemeService.Current) is not { } source) return;
        // Prevent the classic/dark looks from overriding the theme palette.
        if (window.FindName("MainLogoButton") is Button logo &&
            logo.Content is Image image)
        {
            ApplicationThemeService.SetPreserveAppearance(image, true);
            image.Source = source;
        }
        if (window.FindName("AnimatedLogoImage") is Image animated)
            ApplicationLogo.ApplyIntro(animated,
                window.FindName("LegacyLogoCredit") as TextBlock);
    }

    // Classic's widest standalone logo is the 104-wide multi-tool presentation.
    private void UpdateBrandRail()
    {
        bool brand = AppearancePresets.IsBrandedMultiTool;
        // Geometry must change before categories, otherwise their centering inherits the old gap.
        railHost.ColumnDefinitions[0].Width = new(RailWidth);
        // A configured layout margin must not make the logo wider than the rail that contains it.
        railScroll.Margin = new(0);
        // Animated columns must not expose a stretch target past the title bar.
        shell.ColumnDefinitions[0].Width = new(expanded ? DrawerWidth + RailWidth : RailWidth);
        if (!active)
        {
            // Keep the classic shell's explicit rail insets, but track narrow or large surfaces.
            if (window.FindName("MainLogoButton") is Button legacyLogo &&
                legacyLogo.Content is Image legacyImage)
            {
                // Outside Classic, the logo stays 4 narrower than the rail and never wider than
                // 90.
                legacyLogo.Width = Math.Min(RailWidth - 4, 90);
                legacyImage.Width = legacyLogo.Width;
            }
            return;
        }
        if (window.FindName("TopBar") is Grid topBar)
        {
            topBar.MinHeight = brand ? 100 : 64;
            topBar.Height = topBar.MinHeight;
        }
        if (window.FindName("MainLogoButton") is Button logo)
        {
            // The visual logos are separately authored; their Classic glyph regions differ by
            // about two pixels at the scaled drawing, so the target and margin adapt with them.
            logo.Width = brand ? 87 : 68;
            logo.Height = brand ? 79.4 : 62;
            logo.Margin = brand ? new(8, 16, 0, 0) : new(0);
            // Keep the logo's tall cell visible below the Classic title bar without changing
            // the shell geometry. Other controls still clip normally.
            logo.ClipToBounds = false;
            if (logo.Parent is Grid parent) parent.ClipToBounds = false;
            if (logo.Content is Image image)
            {
                image.Width = logo.Width;
                image.Height = logo.Height;
            }
        }
    }

    // Restore records the exact caller binding/default/local value — no later source wins.
    private void Change(DependencyObject target, DependencyProperty property, object? value)
    {
        // Record the binding, the local value or unset before writing. The restore action then
        // puts back exactly that state, so later writes cannot leak past Leave.
        var original = target.ReadLocalValue(property);
        var binding = BindingOperations.GetBindingBase(target, property);
        restore.Add(() =>
        {
            // A binding takes priority over the local value. Reapplying it resubscribes to its
            // source instead of freezing the last value it produced.
            if (binding != null) BindingOperations.SetBinding(target, property, binding);
            else if (original == DependencyProperty.UnsetValue) target.ClearValue(property);
            else target.SetValue(property, original);
        });
        target.SetValue(property, value);
    }

    private void Enter(bool classic, bool keepDrawer)
    {
        // railAttached is set first, so guards in later calls, for example UpdateDrawer through
        // SelectCategory, see an attached rail.
        active = classic; railAttached = true;
        // Collapses the scroller's grippers; kinetic touch motion remains enabled.
        Change(scroller, ScrollViewer.CanContentScrollProperty, false);
        Change(scroller, ScrollViewer.IsDeferredScrollingEnabledProperty, false);
        WindowWorkAreaBounds.Refresh(window);
        // The drawer state is restored before the first UpdateDrawer, so the open width applies at
        // once.
        expanded = keepDrawer;
        foreach (var heading in headingLabels)
        {
            Change(heading.Key, TextBlock.TextProperty, heading.Value);
            Change(heading.Key, FrameworkElement.CursorProperty, Cursors.Arrow);
        }
        if (classic)
        {
            // Classic's shared command has an icon but no text label, so the mode does not
            // add one. Reuse its long-standing toggle as the visible primary affordance.
            if (window.FindName("SearchFiltersButton") is Button searchFilters)
                Change(searchFilters, FrameworkElement.StyleProperty,
                    window.FindResource("MainNavButton"));
        }
        if (classic && window.FindName("MainNavigationButtons") is StackPanel navigationButtons)
        {
            Change(navigationButtons, FrameworkElement.HorizontalAlignmentProperty,
                HorizontalAlignment.Center);
            if (navigationButtons.Parent is Viewbox navigationScale)
                Change(navigationScale, FrameworkElement.HorizontalAlignmentProperty,
                    HorizontalAlignment.Center);
            // Classic consistently uses the hard-edged flat glyph family for toolbar actions.
            foreach (var (name, glyph) in new[]
            {
                ("GuidesNavButton", "\uE774"),
                // ToolsNavButton is Classic's green quick-invoke command, not a duplicate Tools
                // category. Its flat-family glyph is kept.
                ("ToolsNavButton", NavigationArtwork.Glyphs["rail:quick"]),
                ("ResourcesNavButton", "\uE8B7"),
                ("MainKeyboardButton", "\uE765"),
                ("DashboardModeButton", "\uE790"),
                ("ApplicationStyleButton", "\uE737")
            })
                if (window.FindName(name) is Button toolbarButton)
                {
                    Change(toolbarButton, RailGlyphProperty, glyph);
                    Change(toolbarButton, Control.ForegroundProperty, Brushes.White);
                    Change(toolbarButton, ContentControl.ContentTemplateProperty,
                        window.FindResource("ClassicTopNavigationContent"));
                }
        }
        // Relocation keeps NameScope, event handlers, and command bindings intact.
        foreach (var (name, glyph, label, utility) in new[]
        {
            ("HomeNavButton", "\uE80F", "Home", false),
            ("WorkspaceTourButton", NavigationArtwork.Glyphs["rail:quick"],
                "Interactive MultiTool guide", true),
            ("MainBeginnersButton", "\uE8A5", "Beginners", true),
            ("CustomizeWorkspaceLayoutButton", NavigationArtwork.Glyphs["nav:style"],
                "Layout", true),
            ("MainSettingsButton", "\uE713",
                "Settings", true),
            ("MainHelpButton", "\uE897", "Help", true),
            ("CollapsedSidebarPremiumButton", "", "Buy Premium", true)
        })
        {
            if (window.FindName(name) is not Button action ||
                action.Parent is not Panel parent) continue;
            // Record the parent and index before removal; Leave reinserts at them in reverse
            // order.
            utilityOrigins.Add((action, parent, parent.Children.IndexOf(action)));
            parent.Children.Remove(action);
            // Dark's toolbar owns overlay presentation; once relocated, Classic's Home row
            // must be visible outside that search toolbar.
            if (name == "DashboardModeButton")
                Change(parent, UIElement.VisibilityProperty, Visibility.Collapsed);
            if (action.Content is string)
                Change(action, ContentControl.ContentTemplateProperty,
                    window.FindResource("ClassicUtilityContentTemplate"));
            Change(action, RailGlyphProperty, glyph);
            Change(action, FrameworkElement.StyleProperty,
                window.FindResource(classic ? "ClassicRailButton" : "LegacyRailButton"));
            if (name == "CollapsedSidebarPremiumButton")
                Change(action, UIElement.VisibilityProperty, action.Visibility);
            // Classic uses the original compact final two-column layout.
            Change(action, FrameworkElement.MinWidthProperty, 0.0);
            Change(action, FrameworkElement.WidthProperty, double.NaN);
            Change(action, FrameworkElement.MaxWidthProperty, 60.0);
            Change(action, FrameworkElement.HeightProperty, double.NaN);
            Change(action, FrameworkElement.MinHeightProperty,
                name == "HomeNavButton" ? 50.0 : 42.0);
            Change(action, FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 2));
            Change(action, Control.PaddingProperty, new Thickness(0));
            if (name is not ("CustomizeWorkspaceLayoutButton" or "MainBeginnersButton" or
                     "CollapsedSidebarPremiumButton"))
                Change(action, FrameworkElement.ToolTipProperty, label);
            // Home always goes first in the rail, ahead of the categories.
            if (name == "HomeNavButton") rail.Children.Insert(0, action);
            else (utility ? utilities : rail).Children.Add(action);
        }
        if (classic && window.FindName("PremiumStatusButton") is Button premiumStatus)
            Change(premiumStatus, Control.TemplateProperty,
                window.FindResource("PremiumLegacyTemplate"));
        if (classic && window.FindName("RegexPresetSelectorItems") is ItemsControl presetItems)
            Change(presetItems, ItemsControl.ItemTemplateProperty,
                window.FindResource("ClassicRegexPresetMenuTemplate"));
        if (classic)
        {
            var contentTransform = new TransformGroup();
            contentTransform.Children.Add(contentScale);
            contentTransform.Children.Add(contentShift);
            // MainContentBorder, TopBar and MinimizeButton must exist in Classic, because the
            // casts throw if they are missing.
            Change((Border)window.FindName("MainContentBorder")!, UIElement.RenderTransformProperty,
                contentTransform);
            Change(workspace, FrameworkElement.MarginProperty, new Thickness(0, 62, 0, 28));
            Change(workspace, Border.PaddingProperty, new Thickness(0));
            Change((Grid)window.FindName("TopBar")!, FrameworkElement.MarginProperty, new Thickness(0));
            Change((Grid)window.FindName("TopBar")!, FrameworkElement.MinHeightProperty, 64.0);
            Change((Grid)window.FindName("TopBar")!, FrameworkElement.HeightProperty, 64.0);
            if (((Button)window.FindName("MinimizeButton")!).Parent is StackPanel windowButtons)
                Change(windowButtons, FrameworkElement.MarginProperty, new Thickness(0));
            Change(workspace, Border.BorderThicknessProperty, new Thickness(0));
            Change((Border)window.FindName("MainContentBorder")!, Border.BackgroundProperty,
                Brushes.Transparent);
        }
        // The tall two-world app logo is a standalone utility above the large rail, as in
        // its source artwork; its label remains blank.
        if (window.FindName("MainLogoButton") is Button logoButton)
        {
            if (logoButton.Parent is Panel container)
            {
                utilityOrigins.Add((logoButton, container, container.Children.IndexOf(logoButton)));
                container.Children.Remove(logoButton);
                (classic ? (Panel)window.FindName("TopBar")! : railLogoHost).Children.Add(logoButton);
                Change(logoButton, FrameworkElement.WidthProperty, 68.0);
                Change(logoButton, FrameworkElement.HeightProperty, classic ? 62.0 : 58.0);
                Change(logoButton, FrameworkElement.MarginProperty, new Thickness(0, 2, 0, 0));
                Change(logoButton, FrameworkElement.HorizontalAlignmentProperty,
                    classic ? HorizontalAlignment.Left : HorizontalAlignment.Center);
                // Adjacency does not matter: three shell grids overlap. Keep the logo visible.
                Change(logoButton, Panel.ZIndexProperty, 10);
                if (logoButton.Content is Image logoImage)
                {
                    Change(logoImage, FrameworkElement.WidthProperty, 68.0);
                    Change(logoImage, FrameworkElement.HeightProperty, classic ? 62.0 : 58.0);
                }
                // The logo's original container is emptied, so its parent is collapsed rather than
                // leaving a blank row.
                if (container.Parent is Panel containerParent)
                    Change(containerParent, UIElement.VisibilityProperty,
                        Visibility.Collapsed);
            }
        }
        // Classic keeps the original 324 + 5 structure; categories move into the shell rail.
        Change(shell.ColumnDefinitions[0], ColumnDefinition.WidthProperty, new GridLength(324));
        Change(shell.ColumnDefinitions[1], ColumnDefinition.WidthProperty, new GridLength(5));
        Change(sidebar, Grid.RowSpanProperty, 2);
        if (classic)
        {
            Change(sidebar, Border.PaddingProperty, new Thickness(12, 18, 12, 12));
            // Classic leaves the workspace itself unframed; the rail owns the panel chrome.
            Change(sidebar, Border.BorderThicknessProperty, new Thickness(0));
        }
        // Changing properties to their own current value records the originals, so drawer and
        // animation writes made later are undone on Leave.
        Change(sidebar, UIElement.VisibilityProperty, sidebar.Visibility);
        Change(sidebar, UIElement.RenderTransformProperty, slide);
        Change(sidebar, UIElement.OpacityProperty, sidebar.Opacity);
        // Dark relies on the fixed 324px parent column; inherited centering visibly shifts
        // controls when the inactive grid is stretched. Give Classic's rebuilt list the
        // same full-width containers, then remove that width again on return to Dark.
        Change(navigation, FrameworkElement.WidthProperty, double.NaN);
        Change(navigation, FrameworkElement.HorizontalAlignmentProperty,
            HorizontalAlignment.Stretch);
        foreach (var entry in entries)
        {
            Change(entry, UIElement.VisibilityProperty, entry.Visibility);
            if (entry is not Button button) continue;
            // Every sidebar entry changes to its theme's icon, including tools while Dark
            // is the active look. Restoring Dark below rebinds the exact original artwork.
            SetIsClassic(button, classic);
            Change(button, NavigationIconProperty, NavigationArtwork.GetIcon(button.Tag?.ToString() ?? "",
                NavigationArtwork.ContentLabel(button.Content)));
            if (!classic) continue;
            Change(button, FrameworkElement.MinHeightProperty, 38.0);
            Change(button, Control.PaddingProperty, new Thickness(8, 6, 4, 6));
            Change(button, FrameworkElement.MarginProperty, new Thickness(0, 2, 0, 2));
        }
        // Detach while every event handler, command and resource remains connected.
        shell.Children.Remove(sidebar);
        Grid.SetColumn(sidebar, 1);
        railHost.Children.Add(sidebar);
        shell.Children.Remove(railGrip);
        railHost.Children.Add(railGrip);
        Grid.SetRowSpan(railGrip, 2);
        Grid.SetColumn(railHost, 0);
        shell.Children.Add(railHost);
        if (classic) EnterClassicSearch();
        UpdateDrawer();
    }

    private void EnterClassicSearch()
    {
        search.Children.Add(searchHint);
        search.Children.Add(clearSearch);
        // Sync the hint and clear button with the current text right away, since no TextChanged
        // event fires on entry.
        OnSearchChanged(this, null!);
        Change(results, ItemsControl.ItemTemplateProperty,
            window.FindResource("ClassicSearchCardTemplate"));
        Change(results, ItemsControl.ItemContainerStyleProperty,
            window.FindResource("WorkspaceSearchResultItemStyle"));
        Change(results, ItemsControl.ItemsPanelProperty,
            window.FindResource("ClassicSearchItemsPanel"));
        Change(results, Control.TemplateProperty, window.FindResource("ClassicResultsTemplate"));
        // Results move into a host on row 1. Leave returns them to row 0 of their original parent.
        resultsParent.Children.Remove(results);
        Grid.SetRow(results, 1);
        resultsHost.Children.Add(results);
        resultsParent.Children.Add(resultsHost);
    }

    private void UpdateDrawer(bool animateContent = false)
    {
        var content = (Border)window.FindName("MainContentBorder")!;
        // Measure width including any running scale, and the left edge, before layout changes.
        // This gives the animation its start point.
        double contentWidth = content.ActualWidth * contentScale.ScaleX;
        double contentLeft = content.TranslatePoint(new(), shell).X;
        // A tools click mid-shift must SNAP to its target, not continue from the half-finished
        // geometry of the previous panel. Only the tools entry point animates; its siblings snap.
        if (animateContent) StopContentAnimation();
        if (!expanded) StopDrawerAnimation();
        sidebar.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        if (window.FindName("CollapsedSidebarPremiumButton") is Button collapsedPremium)
            collapsedPremium.Visibility = expanded ? Visibility.Collapsed : Visibility.Visible;
        // The whole tool area occupies column 0; the drawer owns column 1 while open.
        shell.ColumnDefinitions[0].Width = new(expanded ? DrawerWidth + RailWidth : RailWidth);
        for (int i = 0; i < categories.Count; i++)
            SetIsClassic(categories[i], expanded && i == selected);
        ApplyDrawerEntryVisibility();
        // Tool-entry clicks scroll the category list to its top when the drawer shows it.
        scroller.ScrollToTop();
        if (active && animateContent && ClassicMotion.Enabled && contentWidth > 0)
        {
            // Force layout so the new geometry can be compared with the captured one.
            shell.UpdateLayout();
            if (content.ActualWidth <= 0) return;
            // Keep the panel's left edge continuous across width changes, two-frame and border.
            double deltaX = contentLeft - content.TranslatePoint(new(), shell).X;
            // Start scaled to the old visual width and shifted to the old left edge, then ease to
            // identity. For example, 600 old over 800 new starts at 0.75.
            double fromScale = contentWidth / content.ActualWidth;
            // No visible move means no animation.
            if (Math.Abs(deltaX) < 0.1 && Math.Abs(fromScale - 1) < .001) return;
            var timing = TimeSpan.FromMilliseconds(180);
            var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
            contentScaleClock = new DoubleAnimation(fromScale, 1, timing) { EasingFunction = easing,
                FillBehavior = FillBehavior.Stop }.CreateClock();
            contentShiftClock = new DoubleAnimation(deltaX, 0, timing) { EasingFunction = easing,
                FillBehavior = FillBehavior.Stop }.CreateClock();
            // Capture the clock instance. A Completed event from a superseded animation must not
            // stop the newer one that replaced it.
            var owned = contentShiftClock;
            owned.Completed += (_, _) =>
            {
                if (contentShiftClock == owned) StopContentAnimation();
            };
            contentScale.ApplyAnimationClock(ScaleTransform.ScaleXProperty, contentScaleClock);
            contentShift.ApplyAnimationClock(TranslateTransform.XProperty, contentShiftClock);
        }
    }

    // Pruning cancels clocks and snaps their final values — no orphaned clock survives.
    private void StopContentAnimation()
    {
        contentScaleClock?.Controller?.Remove(); contentScaleClock = null;
        contentShiftClock?.Controller?.Remove(); contentShiftClock = null;
        // Removing a clock drops its held value, so the base values are reset to identity
        // explicitly.
        contentScale.ScaleX = 1; contentShift.X = 0;
    }
    private void RevealDrawer()
    {
        // Composite-only entry: no rail width, state, tooltip, or focus churn.
        StopDrawerAnimation();
        // Without motion the drawer simply appears at full opacity.
        if (!active || !ClassicMotion.Enabled) return;
        drawerFadeClock = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150))
        { FillBehavior = FillBehavior.Stop }.CreateClock();
        sidebar.ApplyAnimationClock(UIElement.OpacityProperty, drawerFadeClock);
        var clock = new DoubleAnimation(-6, 0, TimeSpan.FromMilliseconds(150))
        { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.Stop }.CreateClock();
        drawerClock = clock;
        // The Completed handler only acts while this clock is still current, so an older reveal
        // finishing late cannot cut off a newer animation.
        clock.Completed += (_, _) => { if (drawerClock == clock) StopDrawerAnimation(); };
        slide.ApplyAnimationClock(TranslateTransform.XProperty, clock);
    }

    // Finish before collapsing geometry; reversal is handled by SelectCategory's early return.
    private void HideDrawer()
    {
        StopDrawerAnimation();
        // Without motion, close immediately with no content animation.
        if (!active || !ClassicMotion.Enabled)
        {
            expanded = false; UpdateDrawer();
            return;
        }
        // While closing is true, SelectCategory stops this exit and treats the drawer as still
        // open.
        closing = true;
        var clock = new DoubleAnimation(0, -12, TimeSpan.FromMilliseconds(150))
        { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn },
            FillBehavior = FillBehavior.Stop }.CreateClock();
        drawerClock = clock;
        drawerFadeClock = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150))
        { FillBehavior = FillBehavior.Stop }.CreateClock();
        clock.Completed += (_, _) =>
        {
            // A reversal or a new hide replaces drawerClock. A stale completion then returns
            // without collapsing a drawer the user reopened.
            if (drawerClock != clock) return;
            // Collapse only after the exit slide ends. UpdateDrawer(true) animates the content
            // back to its full width.
            StopDrawerAnimation(); expanded = false; UpdateDrawer(true);
        };
        slide.ApplyAnimationClock(TranslateTransform.XProperty, clock);
        sidebar.ApplyAnimationClock(UIElement.OpacityProperty, drawerFadeClock);
    }

    private void StopDrawerAnimation()
    {
        drawerClock?.Controller?.Remove(); drawerClock = null;
        drawerFadeClock?.Controller?.Remove(); drawerFadeClock = null;
        // Reset the slide and opacity and clear closing, so an interrupted exit never leaves the
        // drawer half hidden or stuck in the closing state.
        slide.X = 0; sidebar.Opacity = 1; closing = false;
    }

    // Down moves from the search box into the results; Escape closes the open drawer.
    public bool HandleKey(KeyEventArgs e)
    {
        if (active && e.Key == Key.Down && Keyboard.Modifiers == ModifierKeys.None &&
            ((TextBox)window.FindName("SearchBox")!).IsKeyboardFocusWithin &&
            FocusResults())
        { e.Handled = true; return true; }
        // Escape only acts while focus is inside the rail and a drawer is open. Focus then returns
        // to that category's button.
        if (!railAttached || e.Key != Key.Escape || !expanded || !railHost.IsKeyboardFocusWithin) return false;
        HideDrawer();
        categories[selected].Focus();
        e.Handled = true;
        return true;
    }

    // Classic-only keyboard escape from the searchbox into the populated cards below.
    internal bool FocusResults()
    {
        // Returning false lets Down fall through to its normal handling.
        if (!active || !results.IsVisible || !results.IsEnabled || results.Items.Count == 0)
            return false;
        // Pick the first item when nothing is selected.
        results.SelectedIndex = Math.Max(0, results.SelectedIndex);
        // ScrollIntoView queues container generation — force it so the direct
        // focus lands on a real ListViewItem instead of degrading to the parent.
        results.ScrollIntoView(results.SelectedItem);
        results.UpdateLayout();
        if (results.ItemContainerGenerator.ContainerFromIndex(results.SelectedIndex)
            is ListViewItem item)
            item.Focus();
        return true;
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        if (!active) return;
        bool any = ((TextBox)window.FindName("SearchBox")!).Text.Length > 0;
        clearSearch.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        searchHint.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Leave()
    {
        StopContentAnimation();
        StopDrawerAnimation();
        // Reinsert in reverse order of removal so each saved index refers to the parent as it
        // looked at that moment. Walking forward would shift later siblings and land buttons in
        // the wrong slot.
        foreach (var item in ((IEnumerable<(Button Button, Panel Parent, int Index)>)utilityOrigins)
            .Reverse())
        {
            ((Panel)item.Button.Parent).Children.Remove(item.Button);
            item.Parent.Children.Insert(item.Index, item.Button);
        }
        utilityOrigins.Clear();
        if (active)
        {
            resultsHost.Children.Remove(results);
            resultsParent.Children.Remove(resultsHost);
            Grid.SetRow(results, 0);
            resultsParent.Children.Add(results);
            search.Children.Remove(searchHint);
            search.Children.Remove(clearSearch);
        }
        // Detach the complete rail before reattaching the drawer; keeping old rail children
        // visually inside the shell overlaid its title bar and categories.
        shell.Children.Remove(railHost);
        railHost.Children.Remove(sidebar);
        railHost.Children.Remove(railGrip);
        Grid.SetRowSpan(railGrip, 1);
        shell.Children.Add(railGrip);
        Grid.SetColumn(sidebar, 0);
        shell.Children.Add(sidebar);
        // IsClassic was set directly on entry buttons, not through Change, so restore never clears
        // it. It has to be cleared here by hand.
        foreach (var button in entries.OfType<Button>()) button.ClearValue(IsClassicProperty);
        // Undo in reverse order of recording: when one property was changed twice, the earlier
        // snapshot holds the true original value, so it must be written last.
        for (int i = restore.Count - 1; i >= 0; i--) restore[i]();
        restore.Clear(); active = false; railAttached = false;
    }

    public void Dispose()
    {
        // Dispose is idempotent. It unsubscribes before Leave so a theme change during teardown
        // cannot enter again.
        if (disposed) return;
        ApplicationThemeService.Changed -= OnThemeChanged;
        ApplicationThemeService.ArtworkChanged -= UpdateNavigationIcons;
        ((TextBox)window.FindName("SearchBox")!).TextChanged -= OnSearchChanged;
        if (railAttached) Leave();
        disposed = true;
    }
}
