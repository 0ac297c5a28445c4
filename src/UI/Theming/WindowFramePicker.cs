/*
 * A button that drops down a popup grid holding one option button per WindowFrameStyle value.
 * Clicking an option closes the popup, passes that frame to the select callback and restyles the
 * picker. Update reads WindowFrameService.Current and the selected appearance preset's palette to
 * redraw the caption, the panel and every option. It runs at construction, on each open, after
 * each choice and whenever WindowFrameService.Changed fires. Option tooltips are rebuilt each time
 * they open, and each frame's corner preview is rendered once and cached. Dispose closes the popup
 * and detaches Update from Changed.
 */
namespace PoE2Tool.UI.Theming;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Controls = System.Windows.Controls;
using Media = System.Windows.Media;

/// <summary>
/// Native dropdown for window-frame choice with per-option hover tooltips.
/// </summary>
internal sealed class WindowFramePicker : Button, IDisposable
{
    private readonly Popup popup;
    private readonly Border panel;
    private readonly UniformGrid choices;
    /// <summary>
    /// Filled once in the constructor with every enum value, so keyed lookups such as
    /// options[WindowFrameService.Current] expect Current to be one of those values.
    /// </summary>
    private readonly Dictionary<WindowFrameStyle, Button> options;
    /// <summary>
    /// Cropped corner previews keyed by frame. Nothing removes entries, so each frame keeps its
    /// first render.
    /// </summary>
    private readonly Dictionary<WindowFrameStyle, BitmapSource> previews;
    private readonly TextBlock caption;
    private readonly Action<WindowFrameStyle> select;
    private bool disposed;

    /// <summary>
    /// Only three frames get custom labels; any other value, None included, shows its enum name.
    /// </summary>
    private static string FrameLabel(WindowFrameStyle frame) => frame switch
    {
        WindowFrameStyle.MultiToolLogo => "MultiTool",
        WindowFrameStyle.MultiToolBrand => "Red Boomerang",
        WindowFrameStyle.MultiTool => "Blue Boomerang",
        _ => frame.ToString()
    };

    internal WindowFramePicker(Action<WindowFrameStyle> select)
    {
        // Two columns of options, each 182 wide plus a 3 margin on each side, so each cell is 188
        // wide.
        choices = new()
        {
            Columns = 2
        };
        options = [];
        previews = [];
        caption = new();
        this.select = select;
        MinWidth = 180;
        Padding = new(12, 6, 12, 6);
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        var content = new DockPanel();
        var arrow = new TextBlock
        {
            Text = "▾",
            Margin = new(18, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(arrow, Dock.Right);
        content.Children.Add(arrow);
        content.Children.Add(caption);
        Content = content;
        AutomationProperties.SetName(this, "Choose window frame");
        ToolTip = "Choose a frame — hover an option to preview its corner";
        panel = new()
        {
            Padding = new(6),
            BorderThickness = new(1),
            Child = new ScrollViewer
            {
                Content = choices,
                MaxHeight = 430,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            }
        };
        popup = new()
        {
            Child = panel,
            PlacementTarget = this,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            PopupAnimation = PopupAnimation.Fade
        };
        // Cycle makes Tab and the arrow keys wrap from the last option back to the first inside
        // the grid instead of leaving it.
        KeyboardNavigation.SetTabNavigation(choices, KeyboardNavigationMode.Cycle);
        KeyboardNavigation.SetDirectionalNavigation(choices, KeyboardNavigationMode.Cycle);
        // Options are added in the enum's declaration order and fill the grid row by row.
        foreach (var frame in Enum.GetValues<WindowFrameStyle>())
        {
            var option = new Button
            {
                Content = FrameLabel(frame),
                Tag = frame,
                Width = 182,
                MinHeight = 38,
                Margin = new(3),
                Padding = new(12, 7, 12, 7),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Cursor = Cursors.Hand,
                BorderThickness = new(1)
            };
            AutomationProperties.SetName(option, $"{FrameLabel(frame)} window frame");
            // This ToolTip instance is only a placeholder. PrepareTooltip casts option.ToolTip
            // back to ToolTip and replaces its content each time it opens.
            option.ToolTip = new ToolTip { Content = FrameLabel(frame), Placement = PlacementMode.Right };
            ToolTipService.SetInitialShowDelay(option, 180);
            ToolTipService.SetShowDuration(option, 15000);
            option.ToolTipOpening += (_, _) => PrepareTooltip(option, frame);
            // The popup closes first and the caller is notified next. Update then redraws the
            // checkmark even if select raises no Changed, and focus returns to the picker button.
            option.Click += (_, _) =>
            {
                popup.IsOpen = false;
                select(frame);
                Update();
                Focus();
            };
            options[frame] = option;
            choices.Children.Add(option);
            ApplicationThemeService.SetPreserveAppearance(option, true);
        }
        // Update runs before the toggle so an opening popup already shows the current frame and
        // palette.
        Click += (_, _) => { Update(); popup.IsOpen = !popup.IsOpen; };
        // While the popup is open, a press on this button only closes it, so Click cannot reopen it.
        popup.Opened += (_, _) => IsHitTestVisible = false;
        popup.Closed += (_, _) => IsHitTestVisible = true;
        PreviewKeyDown += (_, args) =>
        {
            // Escape is handled here only while the popup is open; otherwise the key is left
            // unhandled.
            if (args.Key == Key.Escape && popup.IsOpen) { popup.IsOpen = false; args.Handled = true; }
            else if (args.Key == Key.Down)
            {
                Update(); popup.IsOpen = true;
                // The Down key opens the popup and moves focus straight to the option for the
                // active frame.
                options[WindowFrameService.Current].Focus(); args.Handled = true;
            }
        };
        panel.PreviewKeyDown += (_, args) =>
        {
            // Escape inside the popup content closes it and returns focus to the picker button.
            if (args.Key == Key.Escape) { popup.IsOpen = false; Focus(); args.Handled = true; }
        };
        WindowFrameService.Changed += Update;
        ApplicationThemeService.SetPreserveAppearance(panel, true);
        Update();
    }

    private void Update()
    {
        caption.Text = FrameLabel(WindowFrameService.Current);
        // In this palette, Item1 colors text and borders, Item2 the panel background, Item3 the
        // unselected options and Item4 the selected option.
        var palette = AppearancePresets.PreviewPalette(AppearancePresets.SelectedIndex);
        panel.Background = new SolidColorBrush(palette.Item2);
        panel.BorderBrush = new SolidColorBrush(palette.Item1);
        foreach (var (frame, option) in options)
        {
            // The active frame gets a checkmark prefix, and the others get four spaces so their
            // labels roughly line up.
            option.Content = (frame == WindowFrameService.Current ? "✓  " : "    ") + FrameLabel(frame);
            option.Background = new SolidColorBrush(frame == WindowFrameService.Current ? palette.Item4 : palette.Item3);
            option.Foreground = new SolidColorBrush(palette.Item1);
            // The active option's border is fully opaque, while the others are drawn at 0.3
            // opacity.
            option.BorderBrush = new SolidColorBrush(palette.Item1) { Opacity = frame == WindowFrameService.Current ? 1 : 0.3 };
            // The template is applied only if the resource is found from the picker's position;
            // otherwise each option keeps its default template.
            if (TryFindResource("ClassicActionTemplate") is ControlTemplate template)
            {
                option.Template = template;
            }
        }
    }

    /// <summary>
    /// Top-left corner of the frame drawn at 900×600, cached per frame;
    /// null when no frame is chosen.
    /// </summary>
    internal BitmapSource? CornerPreview(WindowFrameStyle frame)
    {
        // None has no preview, so its tooltip shows text only.
        if (frame == WindowFrameStyle.None)
        {
            return null;
        }
        if (previews.TryGetValue(frame, out var cached))
        {
            return cached;
        }
        var visual = new DrawingVisual();
        using (var drawing = visual.RenderOpen())
        {
            // The whole frame is drawn on a 900×600 canvas, as it would draw for a window of that
            // size.
            WindowFrameService.Draw(drawing, new(900, 600), frame);
        }
        var render = new RenderTargetBitmap(900, 600, 96, 96, PixelFormats.Pbgra32);
        render.Render(visual);
        // Freezing makes the bitmap immutable, so the cached instance can be reused by later
        // tooltips.
        render.Freeze();
        // The crop keeps the top-left 144×120 pixels. The tooltip shows it at 216×180, which
        // scales it 1.5 times on both axes.
        var crop = new CroppedBitmap(render, new Int32Rect(0, 0, 144, 120));
        crop.Freeze();
        // The assignment stores the crop in the cache and returns that same crop.
        return previews[frame] = crop;
    }

    private void PrepareTooltip(Button option, WindowFrameStyle frame)
    {
        // The palette is read each time a tooltip opens, so the colors follow preset changes even
        // though the preview image is cached.
        var palette = AppearancePresets.PreviewPalette(AppearancePresets.SelectedIndex);
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = frame == WindowFrameStyle.None ? "No optional frame" : FrameLabel(frame),
            FontWeight = FontWeights.SemiBold,
            Margin = new(0, 0, 0, 8)
        });
        var corner = CornerPreview(frame);
        if (corner is not null)
        {
            var image = new Image
            {
                Source = corner,
                Width = 216,
                Height = 180,
                Stretch = Stretch.Uniform
            };
            // HighQuality scaling smooths the 1.5 times enlargement of the cropped bitmap.
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            ApplicationThemeService.SetPreserveAppearance(image, true);
            stack.Children.Add(new Border
            {
                Background = new SolidColorBrush(palette.Item3),
                Child = image
            });
            stack.Children.Add(new TextBlock
            {
                Text = "Corner preview · click to apply",
                FontSize = 11,
                Margin = new(0, 8, 0, 0)
            });
        }
        var tooltip = (ToolTip)option.ToolTip!;
        tooltip.Content = stack;
        tooltip.Background = new SolidColorBrush(palette.Item2);
        tooltip.Foreground = new SolidColorBrush(palette.Item1);
        tooltip.BorderBrush = new SolidColorBrush(palette.Item1);
        tooltip.Padding = new(12);
        ApplicationThemeService.SetPreserveAppearance(tooltip, true);
    }

    public void Dispose()
    {
        // The flag makes repeated Dispose calls do nothing after the first.
        if (disposed)
        {
            return;
        }
        disposed = true;
        popup.IsOpen = false;
        // Only the Changed subscription is removed; the other handlers are attached to objects the
        // picker itself creates.
        WindowFrameService.Changed -= Update;
    }
}
