/*
 * Scales fonts, line heights, control heights and icon transforms across a window's element tree
 * by a workspace text scale. Each window registers one instance in a weak table. Class handlers
 * for Loaded and ToolTip.Opened find that instance through the element's window, so late-loaded
 * elements and opening tooltips are scaled too. Inherited attached properties let sections add
 * their own text, icon and guide factors. Original values are kept per element, so each apply
 * multiplies from the original rather than from an already scaled value.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace PoE2Tool.UI.Theming;

internal sealed class WorkspaceTextScale
{
    /// <summary>
    /// The image is scaled through a centred render transform instead of a layout transform, so it
    /// grows without changing the space that layout gives it.
    /// </summary>
    internal static Decorator FitArtwork(Image image) => new ArtworkHost(image);
    private sealed class ArtworkHost : Decorator
    {
        internal ScaleTransform Magnification { get; }
        internal ArtworkHost(Image image)
        {
            Magnification = new ScaleTransform(1, 1);
            Child = image;
            RenderTransform = Magnification;
            RenderTransformOrigin = new Point(.5, .5);
        }
    }

    /// <summary>
    /// All three properties inherit, so a value set on a section root reaches the descendants that
    /// ApplyElement visits.
    /// </summary>
    private static readonly DependencyProperty IconScopeProperty = DependencyProperty.RegisterAttached("IconScope", typeof(bool), typeof(WorkspaceTextScale),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));
    private static readonly DependencyProperty SectionFactorProperty = DependencyProperty.RegisterAttached("SectionFactor", typeof(SectionScale), typeof(WorkspaceTextScale),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));
    private static readonly DependencyProperty GuideMediaProperty = DependencyProperty.RegisterAttached("GuideMedia", typeof(GuideMedia), typeof(WorkspaceTextScale),
        new FrameworkPropertyMetadata(GuideMedia.None, FrameworkPropertyMetadataOptions.Inherits));
    private static readonly ConditionalWeakTable<Window, WorkspaceTextScale> Attached = [];
    /// <summary>
    /// The class handlers are registered once per process, on the first instance, and route each
    /// sender to the workspace of its own window.
    /// </summary>
    private static bool initialized;
    private readonly Window window;
    private readonly ConditionalWeakTable<DependencyObject, FontState> fonts = [];
    private readonly ConditionalWeakTable<DependencyObject, FontState> lineHeights = [];
    private readonly ConditionalWeakTable<DependencyObject, FontState> controlHeights = [];
    private readonly ConditionalWeakTable<FrameworkElement, IconState> icons = [];
    private double scale = 1;
    private bool applied;

    internal WorkspaceTextScale(Window owner)
    {
        window = owner;
        Attached.Add(owner, this);
        if (!initialized)
        {
            initialized = true;
            EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((sender, _) => { if (sender is FrameworkElement element) { if (Window.GetWindow(element) is { } owner && Attached.TryGetValue(owner, out var workspace)) workspace.ApplyElement(element); } }), true);
            // A tooltip takes the guide tooltip factor of its placement target. A factor of 1 is
            // still applied when the tooltip already has icon state, so an earlier scale is
            // undone.
            EventManager.RegisterClassHandler(typeof(ToolTip), ToolTip.OpenedEvent,
                new RoutedEventHandler((sender, _) => { var tooltip = (ToolTip)sender; if (tooltip.PlacementTarget is not { } target || Window.GetWindow(target) is not { } owner || !Attached.TryGetValue(owner, out var workspace)) return; var factor = GuideTooltipFactor(target); if (factor != 1 || workspace.icons.TryGetValue(tooltip, out var _)) workspace.ApplyTransform(tooltip, factor); }));
        }
        // After a theme change the whole tree is reapplied with force, queued at Loaded priority.
        void ChangeTheme(ApplicationTheme _) => owner.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => Apply(scale, true));
        ApplicationThemeService.Changed += ChangeTheme;
        owner.Closed += (_, _) => { ApplicationThemeService.Changed -= ChangeTheme; Attached.Remove(owner); };
    }

    internal void Apply(double value, bool force = false)
    {
        // A repeat call with an unchanged scale is skipped unless forced, but the first call
        // always walks the tree, even at scale 1.
        if (applied && scale == value && !force)
        {
            return;
        }

        applied = true;
        scale = value;
        ApplyTree(window);
    }

    /// <summary>
    /// Besides visual children, walks content the visual walk misses: inlines of TextBlocks, Spans
    /// and Paragraphs, the child of an InlineUIContainer, and a RichTextBox's blocks only inside
    /// guide sections.
    /// </summary>
    private void ApplyTree(DependencyObject element)
    {
        ApplyElement(element);
        if (element is Visual)
        {
            for (var index = 0; index < VisualTreeHelper.GetChildrenCount(element); index++)
            {
                ApplyTree(VisualTreeHelper.GetChild(element, index));
            }
        }

        if (element is TextBlock text)
        {
            foreach (var inline in text.Inlines)
            {
                ApplyTree(inline);
            }
        }
        if (element is Span span)
        {
            foreach (var inline in span.Inlines)
            {
                ApplyTree(inline);
            }
        }
        if (element is RichTextBox rich && element.GetValue(SectionFactorProperty) is SectionScale { Guide: not null })
        {
            foreach (var block in rich.Document.Blocks)
            {
                ApplyTree(block);
            }
        }
        if (element is Paragraph paragraph)
        {
            foreach (var inline in paragraph.Inlines)
            {
                ApplyTree(inline);
            }
        }
        if (element is InlineUIContainer { Child: { } child })
        {
            ApplyTree(child);
        }
    }

    internal static void MarkSidebar(DependencyObject element, bool scaleIcons = true) => element.SetValue(IconScopeProperty, scaleIcons);

    private void ApplyElement(DependencyObject element)
    {
        var iconScope = (bool)element.GetValue(IconScopeProperty);
        var section = (SectionScale?)element.GetValue(SectionFactorProperty);
        // Sidebar icons grow a quarter as fast as text. At scale 1.4, IconScale gives 1 + 0.4 ×
        // 0.25 = 1.1, and a section icon factor of 1.2 makes it 1.32.
        var global = iconScope ? IconScale(scale) : 1;
        var factor = global * (section?.Icons ?? 1);
        var legacyIcon = ClassicShell.GetSizingIcon(element);
        var media = (GuideMedia)element.GetValue(GuideMediaProperty);
        // The media mark is read as a local value, so only the marked element gets the screenshot
        // or video factor. Descendants that merely inherit the mark are excluded from the icon
        // scaling below.
        if (section?.Guide is { } guide && element is FrameworkElement marked && marked.ReadLocalValue(GuideMediaProperty) is GuideMedia local && local != GuideMedia.None) { ApplyTransform(marked, local == GuideMedia.Screenshot ? guide.Screenshots : guide.Video); }
        else if (media == GuideMedia.None && element is ArtworkHost artwork) { artwork.Magnification.ScaleY = artwork.Magnification.ScaleX = factor; }
        else if (media == GuideMedia.None && (iconScope || section is not null) && element is FrameworkElement peer && element is not TextBlock && (legacyIcon || element is Path { Width: > 0, Height: > 0 } || element is Image && VisualTreeHelper.GetParent(peer) is not ArtworkHost)) ApplyTransform(peer, factor);
        if (element is not Control and not TextBlock and not TextElement) return;
        var font = (((element.GetValue(Control.FontFamilyProperty) as FontFamily)?.Source) ?? "");
        // Glyphs in fonts whose family name contains MDL2 or Fluent Icons, legacy sizing icons,
        // and the ?, × and ♛ text blocks in a sidebar take the icon factor instead of the text
        // factor.
        var symbol = legacyIcon || font.Contains("MDL2", StringComparison.OrdinalIgnoreCase) || font.Contains("Fluent Icons", StringComparison.OrdinalIgnoreCase);
        if (!symbol && iconScope && element is TextBlock { Text: "?" or "×" or "♛" }) symbol = true;
        var fontFactor = symbol ? factor : scale * (section?.Text ?? 1);
        ApplyMetric(element, Control.FontSizeProperty, fonts, fontFactor);
        // In a section, buttons, text boxes and combo boxes with a set height scale it by the
        // explicit control height, or else by the larger of the text and icon factors, never below
        // 1. For example, text 1.1 with icons 1.3 gives 1.3.
        if (section is not null && media == GuideMedia.None && element is ButtonBase or TextBox or ComboBox) ApplyMetric(element, FrameworkElement.HeightProperty, controlHeights, Math.Max(1, section.ControlHeight ?? Math.Max(section.Text, section.Icons)));
        // Guide text scales its line height by the same factor as its font, so spacing stays
        // proportional.
        if (section?.Guide is not null && element is TextBlock or Block) ApplyMetric(element, element is TextBlock ? TextBlock.LineHeightProperty : Block.LineHeightProperty, lineHeights, fontFactor);
    }

    /// <summary>
    /// If the current layout transform is not the one last applied here, it was set elsewhere and
    /// becomes the new original. A factor of 1 restores the original instead of adding an identity
    /// scale.
    /// </summary>
    private void ApplyTransform(FrameworkElement element, double factor)
    {
        var state = icons.GetValue(element, node => new IconState(node.LayoutTransform));
        var external = !ReferenceEquals(element.LayoutTransform, state.Applied);
        if (external)
        {
            state.Original = element.LayoutTransform;
        }
        if (!external && state.Factor == factor)
        {
            return;
        }
        state.Factor = factor;
        state.Applied = factor == 1 ? state.Original : new TransformGroup { Children = { state.Original, new ScaleTransform(factor, factor) } };
        element.SetCurrentValue(FrameworkElement.LayoutTransformProperty, state.Applied);
    }

    internal static T MarkGuideMedia<T>(T element, GuideMedia kind) where T : FrameworkElement { element.SetValue(GuideMediaProperty, kind); return element; }

    internal enum GuideMedia { None, Screenshot, Video }

    /// <summary>
    /// These sections carry no guide, so media marks and RichTextBox blocks inside them are left
    /// unscaled.
    /// </summary>
    internal static void SetSection(DependencyObject root, double text, double icons, double? controlHeight = null) =>
        SetSection(root, new(text, icons, null, controlHeight));

    internal static void SetGuideSection(DependencyObject root, WorkspaceSectionSize size) =>
        SetSection(root, new(size.Text, size.Icons, size, null));

    internal static double GuideTooltipFactor(DependencyObject owner) => ((SectionScale?)owner?.GetValue(SectionFactorProperty))?.Guide?.Tooltips ?? 1;

    private static void SetSection(DependencyObject root, SectionScale section)
    {
        // An equal record already set locally means nothing has changed. Otherwise the subtree is
        // reapplied at once if its window has a workspace, and elements not yet in a window are
        // handled by the Loaded handler.
        if (Equals(root.ReadLocalValue(SectionFactorProperty), section))
        {
            return;
        }
        root.SetValue(SectionFactorProperty, section);
        if (Window.GetWindow(root) is { } owner && Attached.TryGetValue(owner, out var workspace))
        {
            workspace.ApplyTree(root);
        }
    }

    internal static double IconScale(double fontScale) => 1 + (fontScale - 1) * .25;

    private sealed record SectionScale(double Text, double Icons, WorkspaceSectionSize? Guide = null, double? ControlHeight = null);

    private sealed class FontState(double value)
    {
        public double Original = value;
        public double Applied = value;
    }

    private sealed class IconState(Transform value)
    {
        public Transform Original = value;
        public Transform Applied = value;
        public double Factor = 1;
    }

    /// <summary>
    /// Scales only values set on the element itself or by a style. Inherited values are skipped
    /// because the ancestor holding them is scaled. Defaults are skipped except on the Window, and
    /// data-bound values and parent-template expressions are also skipped.
    /// </summary>
    private static void ApplyMetric(DependencyObject element, DependencyProperty property, ConditionalWeakTable<DependencyObject, FontState> values, double factor)
    {
        var source = DependencyPropertyHelper.GetValueSource(element, property);
        if (source.BaseValueSource == BaseValueSource.Inherited || source.BaseValueSource is BaseValueSource.ParentTemplate or BaseValueSource.ParentTemplateTrigger && source.IsExpression ||
            source.BaseValueSource == BaseValueSource.Default && element is not Window || BindingOperations.IsDataBound(element, property))
        {
            return;
        }
        if (element.GetValue(property) is not double size || !double.IsFinite(size))
        {
            return;
        }
        var state = values.GetValue(element, _ => new(size));
        // A value more than 0.01 away from the last written one was changed elsewhere and becomes
        // the new original. For example, original 12 at factor 1.25 writes 15, and a later call at
        // 1.5 writes 18, not 22.5.
        if (Math.Abs(size - state.Applied) > .01)
        {
            state.Original = size;
        }
        var target = state.Original * factor;
        state.Applied = target;
        if (Math.Abs(size - target) < .001)
        {
            return;
        }
        // SetCurrentValue changes the effective value without replacing the value source, so the
        // source checks above still pass on the next call.
        element.SetCurrentValue(property, target);
    }
}

/// <summary>
/// Per-section factors of a guide workspace. A record, so an equal size compares equal and
/// <c>SetSection</c> skips the tree walk.
/// </summary>
internal sealed record WorkspaceSectionSize(double Text, double Icons, double Screenshots, double Video, double Tooltips);
