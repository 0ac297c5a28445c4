/*
 * Builds a borderless, topmost WPF dialog used in place of a standard message box. It has a
 * draggable header with a title and close button, the message in row 1 of a three-row grid, and
 * result buttons in a footer in row 2. The main internal constructor chooses one of three shapes:
 * a normal prompt, the animated exit prompt (picked by its title), or a compact hint with a "Got
 * it" acknowledgement. Every button click goes through Finish, which records Result and then
 * either sets DialogResult (when opened through this type's ShowDialog) or calls Close. After
 * construction, callers can add checkbox options and action buttons to the same grid and footer,
 * and non-hint windows restyle themselves on each theme change until they close.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using PoE2Tool.UI.Theming;
using MediaBrushConverter = System.Windows.Media.BrushConverter;
namespace PoE2Tool.UI;
public sealed class PoeMessageBoxWindow : Window
{
    /// <summary>
    /// Assigned once in the constructor. AddAction appends buttons to it, and AddOption moves it
    /// down to the grid's last row.
    /// </summary>
    private UniformGrid _actionFooter=null!;
    /// <summary>
    /// The outer three-row grid. AddOption inserts rows just above the footer, so the footer's row
    /// stays the last one.
    /// </summary>
    private Grid _messageGrid=null!;
    /// <summary>
    /// Null when the message is a TextBlock (hints and plain messages), which makes
    /// EmphasizeWarning do nothing.
    /// </summary>
    private TextBox? _messageText;
    /// <summary>
    /// Set only by the ShowDialog below. Finish needs it because WPF throws if DialogResult is set
    /// on a window that was not shown modally.
    /// </summary>
    private bool _isModal;
    /// <summary>
    /// Does nothing for TextBlock messages. Otherwise it turns the read-only text box red, semibold
    /// and 15pt, and marks it with SetPreserveAppearance.
    /// </summary>
    public void EmphasizeWarning(){if(_messageText==null)return;_messageText.Foreground=Brush("#FFFF746C");_messageText.FontWeight=FontWeights.SemiBold;_messageText.FontSize=15;ApplicationThemeService.SetPreserveAppearance(_messageText,true);}
    /// <summary>
    /// Adds a styled checkbox below the message and above the buttons, and returns it so the caller
    /// can read IsChecked.
    /// </summary>
    public CheckBox AddOption(string label){var option=new CheckBox{Content=label};OverlayControls.CheckBoxTemplate(option);
        // The new option takes the footer's row and the footer moves down to the new last row, so
        // each further option sits below the earlier ones.
        var row=_messageGrid.RowDefinitions.Count-1;_messageGrid.RowDefinitions.Insert(row,new RowDefinition{Height=GridLength.Auto});Grid.SetRow(_actionFooter,row+1);Grid.SetRow(option,row);_messageGrid.Children.Add(option);
        // Switches the message row from star to Auto so that, with SizeToContent.Height, the
        // window grows to fit the added rows instead of squeezing them into its fixed height.
        _messageGrid.RowDefinitions[1].Height=GridLength.Auto;
        // The minimum height and bottom margin keep a short message from pressing against the
        // first option.
        if(_messageText!=null){_messageText.MinHeight=36;_messageText.Margin=new Thickness(0,0,0,12);}
        SizeToContent=SizeToContent.Height;return option;}
    /// <summary>
    /// Runs the caller's action first, then finishes with OK, so Result is OK and a modal
    /// ShowDialog returns true. MinWidth 220 makes these buttons wider than the standard 120.
    /// </summary>
    public void AddAction(string label,Action action){var button=MakeButton(label,true);button.MinWidth=220;button.Click+=(_,__)=>{action();Finish(MessageBoxResult.OK);};
        // The footer is collapsed for OK-only boxes, so it is made visible here.
        _actionFooter.Visibility=Visibility.Visible;_actionFooter.Children.Add(button);}
    /// <summary>
    /// This hides Window.ShowDialog rather than overriding it. Only a call through a
    /// PoeMessageBoxWindow reference sets _isModal; a call through a Window reference leaves it
    /// false, so Finish uses Close.
    /// </summary>
    public new bool? ShowDialog(){_isModal=true;return base.ShowDialog();}
    /// <summary>
    /// Result is stored before closing. In modal mode, setting DialogResult closes the window
    /// itself, and ShowDialog returns true for OK or Yes and false for No or Cancel.
    /// </summary>
    private void Finish(MessageBoxResult result){Result=result;if(_isModal){DialogResult=result==MessageBoxResult.OK||result==MessageBoxResult.Yes;return;}Close();}
    /// <summary>
    /// Holds the value from the last Finish. If the window closes any other way (close button,
    /// Escape, Enter), it keeps the default set in the constructor.
    /// </summary>
    public MessageBoxResult Result { get; private set; }
    /// <summary>
    /// Public entry point. It always builds a non-hint box with the default plain-message and frame
    /// settings.
    /// </summary>
    public PoeMessageBoxWindow(string title,string message,MessageBoxButton buttons,MessageBoxImage image,bool showCopyButton=false,bool yesButtonFirst=true,bool horizontalButtons=false):this(title,message,buttons,image,horizontalButtons,isHint:false){}
    /// <summary>
    /// Hint form: an OK box with no image, horizontal buttons and isHint set. setSuppressed is
    /// wired to the "Do not show this again" checkbox.
    /// </summary>
    internal PoeMessageBoxWindow(string title,string message,Action<bool> setSuppressed):this(title,message,MessageBoxButton.OK,MessageBoxImage.None,true,true,setSuppressed){}
    internal PoeMessageBoxWindow(
        string title,string message,MessageBoxButton buttons,MessageBoxImage image,
        bool horizontalButtons, bool isHint, Action<bool>? setSuppressed=null,
        bool plainMessage=false, bool opaqueFrame=false){
        // Default result when the window closes without a button: No for YesNo, OK for OK, and
        // Cancel for OKCancel and YesNoCancel.
        Result=buttons==MessageBoxButton.YesNo?MessageBoxResult.No:(buttons==MessageBoxButton.OK?MessageBoxResult.OK:MessageBoxResult.Cancel);
        // Size steps with message length: over 650 characters gives 650x480, 251 to 650 gives
        // 500x330, and 250 or fewer gives 500x250. For example, a 300-character message opens at
        // 500 by 330.
        Title=title;Width=message.Length>650?650:500;Height=message.Length<=650?(message.Length<=250?250:330):480;
        MaxHeight=SystemParameters.WorkArea.Height*0.9;MaxWidth=SystemParameters.WorkArea.Width*0.95;WindowStartupLocation=WindowStartupLocation.CenterOwner;
        // AllowsTransparency requires WindowStyle.None. With the transparent window background,
        // only the rounded Border below is painted.
        WindowStyle=WindowStyle.None;ResizeMode=ResizeMode.NoResize;Background=Brushes.Transparent;AllowsTransparency=true;
        Topmost=true;ShowInTaskbar=false;var root=new Border{CornerRadius=new CornerRadius(10),Background=Brush("#F80B0907"),BorderBrush=Brush("#FF9C6926"),BorderThickness=new Thickness(1),Padding=new Thickness(24)};
        // In opaque-frame mode the window sizes to its content height and the message row becomes
        // Auto. The backdrop brush itself is assigned in ApplyTheme.
        if(opaqueFrame){
            ApplicationThemeService.SetPreserveAppearance(root,true);
            WindowFrameService.SetFallbackFrameStyle(this,WindowFrameStyle.MultiToolLogo);
            SizeToContent=SizeToContent.Height;
        }
        var grid=new Grid();_messageGrid=grid;root.Child=grid;Content=root;
        // Row 0 is the header, row 1 the message and row 2 the footer. Row 1 takes the leftover
        // height except in opaque-frame mode.
        grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        grid.RowDefinitions.Add(new RowDefinition{Height=opaqueFrame?GridLength.Auto:new GridLength(1,GridUnitType.Star)});
        grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});

        var header=new DockPanel{Margin=new Thickness(0,0,0,12)};
        // The close button drops the shared button template for the "ToolWindowCloseButton" style
        // resource. It calls Close directly without Finish, so Result keeps its default.
        var close=MakeButton("×",false);close.ClearValue(Control.TemplateProperty);close.SetResourceReference(FrameworkElement.StyleProperty,"ToolWindowCloseButton");close.Width=40;close.Height=32;close.Margin=new Thickness(0);close.Click+=(_,__)=>Close();
        DockPanel.SetDock(close,Dock.Right);header.Children.Add(close);
        // Icon + heading side by side (used for the exit icon); otherwise just a copper heading.
        var centerSpacer=new Border{Width=34,Margin=new Thickness(0,0,12,0),Visibility=Visibility.Collapsed};
        // Inserted first so it docks left ahead of the heading. The heading is added last, so it
        // fills the DockPanel's remaining width.
        DockPanel.SetDock(centerSpacer,Dock.Left);header.Children.Insert(0,centerSpacer);
        var headingText=new TextBlock{Text=title,Foreground=Brush("#FFFFC568"),FontSize=21,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap,VerticalAlignment=VerticalAlignment.Center};
        // Leading icon only for the exit prompt, beside the copper heading.
        bool isExit=!isHint&&title.Equals("Close MultiTool",StringComparison.OrdinalIgnoreCase);
        Image? exitLogo=null;
        if(isExit){
            // The exit prompt sizes to its content height instead of the length-based height set
            // above.
            SizeToContent=SizeToContent.Height;grid.RowDefinitions[1].Height=GridLength.Auto;
            root.Effect=new System.Windows.Media.Effects.DropShadowEffect
            {
                Color=System.Windows.Media.Color.FromRgb(240,190,80),BlurRadius=26,ShadowDepth=0,Opacity=0.65
            };
            // The 14-pixel margin, matched by adding 28 to width and height, leaves room around
            // the border so the drop-shadow glow is not clipped at the window edge.
            root.Margin=new Thickness(14);
            Width+=28;Height+=28;
            ApplicationThemeService.SetPreserveAppearance(root,true);
            // Logo + title are grouped as one unit so they sit together, both centred above the message.
            var heading=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Center};
            var logo=new Image{Width=56,Height=56,Margin=new Thickness(0,0,10,0),Stretch=Stretch.Uniform};
            exitLogo=logo;RenderOptions.SetBitmapScalingMode(logo,BitmapScalingMode.HighQuality);
            heading.Children.Add(logo);heading.Children.Add(headingText);
            header.Children.Add(heading);
        } else header.Children.Add(headingText);
        // Walks up the visual tree from the clicked element to the header and stops if it meets a
        // button, so clicking close does not start a drag. DragMove runs only while the left
        // button is still pressed, since it throws otherwise.
        header.MouseLeftButtonDown+=(_,e)=>{for(DependencyObject? source=e.OriginalSource as DependencyObject;source!=null&&!ReferenceEquals(source,header);source=VisualTreeHelper.GetParent(source))if(source is ButtonBase)return;if(e.ButtonState==MouseButtonState.Pressed)DragMove();};
        grid.Children.Add(header);
        // A read-only TextBox keeps the message selectable and scrollable, while hints and plain
        // messages get a non-interactive TextBlock. Setting Style to null stops any implicit
        // TextBox style from applying.
        TextBox? text=isHint||plainMessage?null:new TextBox{Text=message,IsReadOnly=true,TextWrapping=TextWrapping.Wrap,Background=Brushes.Transparent,BorderThickness=new Thickness(0),Foreground=Brush("#FFE0D7C9"),FontSize=14,VerticalContentAlignment=VerticalAlignment.Center,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Padding=new Thickness(0),Style=null!};
        _messageText=text;TextBlock? plainDescription=null;
        if(text==null){var plain=new TextBlock{Text=message,TextWrapping=TextWrapping.Wrap,Foreground=Brush("#FFE0D7C9"),FontSize=14,IsHitTestVisible=false};
            // Only plain messages keep a reference here so ApplyTheme can realign them; hint text
            // keeps its initial alignment.
            if(plainMessage){plain.FontSize=14;plain.VerticalAlignment=VerticalAlignment.Center;plainDescription=plain;}
            Grid.SetRow(plain,1);grid.Children.Add(plain);
        } else if(isExit){
            // Exit prompt description wrapped in a glowing copper snake-chase border.
            var exitSnake=new ExitMessageSnake();
            text.MinHeight=24;
            ApplicationThemeService.SetPreserveAppearance(text,true);
            // This border is the static frame. The Rectangle added over it in the same Grid cell
            // draws the moving dash.
            var messageBorder=new Border{Child=text,MinHeight=42,Padding=new Thickness(12),BorderBrush=Brush("#998F6C32"),BorderThickness=new Thickness(1)};
            ApplicationThemeService.SetPreserveAppearance(messageBorder,true);
            var messageFrame=new Grid{};
            messageFrame.Children.Add(messageBorder);
            exitSnake.snake=new Rectangle{Stroke=Brush("#FFF0D28A"),StrokeThickness=1.2,IsHitTestVisible=false,Margin=new Thickness(1)};
            exitSnake.glow=new System.Windows.Media.Effects.DropShadowEffect
            {
                Color=System.Windows.Media.Color.FromRgb(240,210,138),
                BlurRadius=12,ShadowDepth=0,Opacity=0.3
            };
            exitSnake.snake.Effect=exitSnake.glow;
            ApplicationThemeService.SetPreserveAppearance(exitSnake.snake,true);
            messageFrame.Children.Add(exitSnake.snake);
            // StrokeDashArray is measured in multiples of StrokeThickness, so the perimeter is
            // converted to those units. For a 300x60 rectangle at 1.2, 2*(300+60)/1.2 = 600,
            // giving a 96-unit dash and a 504-unit gap that together cover one lap. Nothing runs
            // before layout gives a size, or when the system turns client area animation off.
            void updateDash(){var perimeter=2*(exitSnake.snake.ActualWidth+exitSnake.snake.ActualHeight)/exitSnake.snake.StrokeThickness;if(perimeter<=0||!SystemParameters.ClientAreaAnimation)return;exitSnake.snake.StrokeDashArray=new DoubleCollection{perimeter*0.16,perimeter*0.84};
                // The offset runs from 0 to minus one perimeter every 10 seconds, so the dash
                // circles the border once per cycle. Rerunning on SizeChanged replaces both
                // animations with ones sized for the new length.
                exitSnake.snake.BeginAnimation(Shape.StrokeDashOffsetProperty,new System.Windows.Media.Animation.DoubleAnimation(0,-perimeter,TimeSpan.FromSeconds(10))
                {RepeatBehavior=System.Windows.Media.Animation.RepeatBehavior.Forever});
                // The glow's opacity pulses between 0.25 and 0.85, taking 2.2 seconds each way.
                exitSnake.glow.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.OpacityProperty,new System.Windows.Media.Animation.DoubleAnimation(0.25,0.85,TimeSpan.FromSeconds(2.2))
                {AutoReverse=true,RepeatBehavior=System.Windows.Media.Animation.RepeatBehavior.Forever});}
            exitSnake.snake.Loaded+=(_,__)=>updateDash();exitSnake.snake.SizeChanged+=(_,__)=>updateDash();
            exitSnake.snake.Unloaded+=(_,__)=>{
                // Passing null removes the running animations once the rectangle leaves the visual
                // tree.
                exitSnake.snake.BeginAnimation(Shape.StrokeDashOffsetProperty,null);
                exitSnake.glow.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.OpacityProperty,null);
            };
            Grid.SetRow(messageFrame,1);grid.Children.Add(messageFrame);
        } else {Grid.SetRow(text,1);grid.Children.Add(text);}
        // A single-row UniformGrid gives every button an equally sized cell.
        var footer=new UniformGrid{Rows=1,HorizontalAlignment=HorizontalAlignment.Center,Margin=new Thickness(0,20,0,0)};Grid.SetRow(footer,2);grid.Children.Add(footer);_actionFooter=footer;
        // On the exit prompt, Yes gets a green palette and No or Cancel a red one, and IsPrimary
        // is cleared on all of them.
        void AddButton(string label,MessageBoxResult result,bool primary=false){var button=MakeButton(label,primary);ApplicationThemeService.SetPreserveAppearance(button,true);
            if(isExit){ApplicationThemeService.SetIsPrimary(button,false);bool yes=result==MessageBoxResult.Yes;button.Foreground=Brush(yes?"#B5E8C6":"#E8B5B5");
                PoeMessageBox.ApplyAppButtonTemplate(button,yes?System.Windows.Media.Color.FromArgb(32,60,140,85):System.Windows.Media.Color.FromArgb(32,150,55,55),yes?System.Windows.Media.Color.FromArgb(70,60,140,85):System.Windows.Media.Color.FromArgb(70,150,55,55),yes?System.Windows.Media.Color.FromArgb(95,60,140,85):System.Windows.Media.Color.FromArgb(95,150,55,55),yes?System.Windows.Media.Color.FromArgb(110,80,155,100):System.Windows.Media.Color.FromArgb(110,165,75,75),yes?System.Windows.Media.Color.FromRgb(100,185,125):System.Windows.Media.Color.FromRgb(195,100,100),true);}
            // Each button finishes with its own result value.
            button.Click+=(_,__)=>Finish(result);footer.Children.Add(button);}
        // Runs once during construction and again on each theme change. Buttons added later by
        // AddAction are restyled only on later changes.
        void ApplyTheme(ApplicationTheme theme){
            if(opaqueFrame)root.Background=WindowFrameService.CreateOpaqueOverlayBackdrop();
            if(exitLogo!=null)exitLogo.Source=ApplicationLogo.Source(theme,true);
            bool classic=theme==ApplicationTheme.Classic;
            // The left spacer appears only in the Classic theme, and only for non-exit boxes.
            centerSpacer.Visibility=classic&&!isExit?Visibility.Visible:Visibility.Collapsed;
            headingText.TextAlignment=classic?TextAlignment.Center:TextAlignment.Left;
            // Classic centres messages of 250 characters or fewer; longer messages stay
            // left-aligned.
            if(text!=null)text.TextAlignment=classic&&message.Length<=250?TextAlignment.Center:TextAlignment.Left;
            if(plainDescription!=null)plainDescription.TextAlignment=classic?TextAlignment.Center:TextAlignment.Left;
            // When true, buttons get auto width (NaN) and stretch to fill equal footer cells.
            // Otherwise they are fixed at 120 wide in a centred footer.
            bool centerControls=classic&&!isExit&&!horizontalButtons;
            // Padding is tightened only for short Classic confirmations that show buttons.
            bool compactPad=classic&&!isExit&&buttons!=MessageBoxButton.OK&&message.Length<=250;
            root.Padding=compactPad?new Thickness(24,16,24,16):new Thickness(24);
            header.Margin=new Thickness(0,0,0,compactPad?8:12);
            footer.Margin=new Thickness(0,compactPad?12:20,0,0);
            footer.HorizontalAlignment=centerControls?HorizontalAlignment.Stretch:HorizontalAlignment.Center;
            // Every footer child is cast to Button. Hint footers hold a panel instead, but the
            // hint path returns before this is ever subscribed.
            foreach(Button button in footer.Children){button.Width=centerControls?double.NaN:120;
                button.HorizontalAlignment=HorizontalAlignment.Stretch;
                button.Margin=new Thickness(6,0,6,0);
                // Confirmation buttons on non-exit boxes take the copper palette, split into
                // primary and secondary by the IsPrimary flag set in MakeButton.
                if(!isExit&&buttons!=MessageBoxButton.OK)ApplyConfirmationPalette(button,theme);}
        }
        // OKCancel labels its OK button "Yes". The OK case, and any other value, shows no buttons:
        // the footer is collapsed and closing leaves Result at OK.
        switch(buttons){
            case MessageBoxButton.OKCancel:AddButton("Yes",MessageBoxResult.OK,true);AddButton("Cancel",MessageBoxResult.Cancel);break;
            case MessageBoxButton.YesNoCancel:AddButton("Yes",MessageBoxResult.Yes,true);AddButton("No",MessageBoxResult.No);AddButton("Cancel",MessageBoxResult.Cancel);break;
            case MessageBoxButton.YesNo:AddButton("Yes",MessageBoxResult.Yes,true);AddButton("No",MessageBoxResult.No);break;
            default:footer.Visibility=Visibility.Collapsed;break;
        }
        // Hints get their own frame, do not take focus when shown and are not topmost. Returning
        // early skips the Escape handler and the theme subscription.
        if(isHint){
            WindowFrameService.SetHasOwnFrame(this,true);
            Width=426;SizeToContent=SizeToContent.Height;ShowActivated=false;Topmost=false;
            root.Padding=new Thickness(18,13,18,12);
            header.Margin=new Thickness(0,0,0,6);close.Visibility=Visibility.Collapsed;
            headingText.FontSize=18;grid.RowDefinitions[1].Height=GridLength.Auto;
            footer.Margin=new Thickness(0,10,0,0);footer.Visibility=Visibility.Visible;
            // Re-shows the footer that the OK case collapsed. The acknowledgement button finishes
            // with OK.
            footer.Children.Add(CreateAcknowledgement(()=>Finish(MessageBoxResult.OK),setSuppressed));
            return;
        }
        // Escape always closes, while Enter closes only OK boxes. Both use Close, so Result stays
        // at its default.
        KeyDown+=(_,e)=>{if(e.Key==Key.Escape||(e.Key==Key.Return&&buttons==MessageBoxButton.OK)){Close();e.Handled=true;}};
        ApplyTheme(ApplicationThemeService.Current);ApplicationThemeService.Changed+=ApplyTheme;
        // Changed is a static event, so removing the handler on Closed stops it from keeping the
        // closed window and its controls alive.
        Closed+=(_,_)=>ApplicationThemeService.Changed-=ApplyTheme;
    }
    /// <summary>
    /// Builds a green "Got it" button that calls acknowledge, either alone or beside a checkbox
    /// that reports the suppression choice.
    /// </summary>
    internal static FrameworkElement CreateAcknowledgement(
        Action acknowledge,Action<bool>? setSuppressed,bool defaultSuppressed=false)
    {
        var ok=MakeButton("Got it",false);
        // IsDefault makes Enter click this button while its window has focus.
        ok.IsDefault=true;ok.Width=88;ok.Height=29;ok.Foreground=Brush("#FFC4F1D3");
        ApplicationThemeService.SetPreserveAppearance(ok,true);
        PoeMessageBox.ApplyAppButtonTemplate(ok,
            System.Windows.Media.Color.FromRgb(28,61,43),
            System.Windows.Media.Color.FromRgb(43,86,60),
            System.Windows.Media.Color.FromRgb(34,70,50),
            System.Windows.Media.Color.FromRgb(75,132,92),
            System.Windows.Media.Color.FromRgb(131,204,151),
            true);
        ok.Click+=(_,__)=>acknowledge();
        if(setSuppressed==null)return ok;
        // IsChecked is set before the handlers are attached, so setSuppressed is not called for
        // the starting state, only when the user changes it.
        var checkBox=new CheckBox
        {
            Content="Do not show this again",IsChecked=defaultSuppressed,
            VerticalAlignment=VerticalAlignment.Center,Cursor=System.Windows.Input.Cursors.Hand
        };
        OverlayControls.CheckBoxTemplate(checkBox);
        checkBox.Margin=new Thickness(10,0,0,0);
        checkBox.Checked+=(_,__)=>setSuppressed(true);
        checkBox.Unchecked+=(_,__)=>setSuppressed(false);
        var panel=new StackPanel{Orientation=Orientation.Horizontal};
        panel.Children.Add(ok);panel.Children.Add(checkBox);
        return panel;
    }
    /// <summary>
    /// Recolours a confirmation button by role: primary buttons get dark text on a solid copper
    /// fill, others copper text on a dark background.
    /// </summary>
    private static void ApplyConfirmationPalette(Button button,ApplicationTheme theme)
    {
        bool classic=theme==ApplicationTheme.Classic;
        var palette=AppearancePresets.Palette;
        var copper=classic?palette.accent:Color.FromRgb(201,154,69);
        // Moves each channel a quarter of the way toward 255, so the result never exceeds a byte.
        // The non-Classic copper (201,154,69) gives (214,179,115) after integer truncation.
        var copperBright=Color.FromRgb((byte)(copper.R+(255-copper.R)/4),(byte)(copper.G+(255-copper.G)/4),(byte)(copper.B+(255-copper.B)/4));
        if(ApplicationThemeService.GetIsPrimary(button))
        {
            button.Foreground=Brush("#FF171109");
            PoeMessageBox.ApplyAppButtonTemplate(button,copper,copperBright,copper,copper,copperBright,true);
            return;
        }
        button.Foreground=new SolidColorBrush(copperBright);
        var bg=classic?palette.border:Color.FromRgb(53,39,26);
        // Mixes three parts background with one part copper. With (53,39,26) and the copper above,
        // this gives (90,67,36).
        var bgHover=Color.FromRgb((byte)((3*bg.R+copper.R)/4),(byte)((3*bg.G+copper.G)/4),(byte)((3*bg.B+copper.B)/4));
        PoeMessageBox.ApplyAppButtonTemplate(button,bg,bgHover,bg,copper,copperBright,true);
    }
    /// <summary>
    /// Creates a 120x38 button with a red palette for primary and dark brown otherwise. It records
    /// IsPrimary so ApplyConfirmationPalette can restyle it by role later.
    /// </summary>
    static Button MakeButton(string text,bool primary){var button=new Button{Content=text,Width=120,Height=38,Margin=new Thickness(6,0,6,0),Foreground=Brush("#FFFFCA70"),BorderThickness=new Thickness(1),FontWeight=FontWeights.SemiBold,Cursor=System.Windows.Input.Cursors.Hand};
        ApplicationThemeService.SetIsPrimary(button,primary);
        PoeMessageBox.ApplyAppButtonTemplate(button,primary?System.Windows.Media.Color.FromRgb(90,20,20):System.Windows.Media.Color.FromRgb(32,24,18),primary?System.Windows.Media.Color.FromRgb(120,34,25):System.Windows.Media.Color.FromRgb(58,42,24),primary?System.Windows.Media.Color.FromRgb(145,48,30):System.Windows.Media.Color.FromRgb(78,54,27),primary?System.Windows.Media.Color.FromRgb(190,64,64):System.Windows.Media.Color.FromRgb(106,76,37),primary?System.Windows.Media.Color.FromRgb(255,153,80):System.Windows.Media.Color.FromRgb(212,176,106),false);return button;}
    /// <summary>
    /// Parses hex colour strings, either "#AARRGGBB" or "#RRGGBB", through WPF's BrushConverter.
    /// </summary>
    static Brush Brush(string value)=>(Brush)new MediaBrushConverter().ConvertFromString(value)!;
    /// <summary>
    /// Reference holder so the local updateDash function and the Loaded, SizeChanged and Unloaded
    /// handlers share one rectangle and one effect.
    /// </summary>
    private sealed class ExitMessageSnake
    {
        public Rectangle snake=null!;
        public System.Windows.Media.Effects.DropShadowEffect glow=null!;
    }
}
