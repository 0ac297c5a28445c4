/*
 * Resolves a navigation title and optional identity to a PNG emblem and an accent colour, then
 * builds a hover-animated card from them. Each of the two artwork folders has its own
 * manifest.json, which is parsed lazily once into an alias map. Find tries several normalized keys
 * and then a keyword fallback. Icon prefers OverlayFeatureArtwork images, and otherwise decodes,
 * freezes and caches the bitmap. Card layers aura, emblem, rule line and label, and attaches the
 * hover animations to the enclosing Button once it has loaded.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace PoE2Tool.UI.Theming;

public static class MultiToolArtwork
{
    /// <summary>
    /// Artwork sits beside the assembly; if Location yields no directory, AppContext.BaseDirectory
    /// is used instead.
    /// </summary>
    static string Folder(bool branded) => Path.Combine(Path.GetDirectoryName(typeof(MultiToolArtwork).Assembly.Location) ?? AppContext.BaseDirectory,
        "Resources", "Navigation", branded ? "MultiToolBrand" : "MultiTool");
    /// <summary>
    /// Keeps only lowercase ASCII letters and digits, so "Path of Building" and "path-of-building"
    /// both become "pathofbuilding"; alias names are looked up ordinally with this form, so
    /// manifest aliases only match when stored already normalized.
    /// </summary>
    static string Key(string text) => Regex.Replace(text.ToLowerInvariant(), "[^a-z0-9]", "");
    static Dictionary<string, Entry> Load(bool branded)
    {
        // Expects an "icons" array of objects with icon, palette and optional pixelSize, plus an
        // "aliases" object mapping each alias to an icon name; a missing file or property throws
        // on first use of the matching Lazy.
        using var manifest=JsonDocument.Parse(File.ReadAllText(Path.Combine(Folder(branded),"manifest.json")));
        // Duplicate icon entries are grouped and the first wins, so they don't make ToDictionary
        // throw.
        var palettes=manifest.RootElement.GetProperty("icons").EnumerateArray().GroupBy(x=>x.GetProperty("icon").GetString()!)
            .ToDictionary(x=>x.Key,x=>x.First().GetProperty("palette").GetString()!);
        // pixelSize is clamped to 256..1024, e.g. 2048 becomes 1024 and 100 becomes 256; when
        // absent it is 256.
        var sizes=manifest.RootElement.GetProperty("icons").EnumerateArray().GroupBy(x=>x.GetProperty("icon").GetString()!)
            .ToDictionary(x=>x.Key,x=>x.First().TryGetProperty("pixelSize",out var p)?Math.Clamp(p.GetInt32(),256,1024):256);
        // An alias naming an icon that is absent from "icons" gets palette "silver" and size 256.
        return manifest.RootElement.GetProperty("aliases").EnumerateObject().ToDictionary(x=>x.Name,x=>new Entry(x.Value.GetString()!,
            palettes.GetValueOrDefault(x.Value.GetString()!,"silver"),sizes.GetValueOrDefault(x.Value.GetString()!,256)),StringComparer.Ordinal);
    }
    static readonly Lazy<Dictionary<string,Entry>> Entries=new(()=>Load(false));
    static readonly Lazy<Dictionary<string,Entry>> BrandedEntries=new(()=>Load(true));
    /// <summary>
    /// Shared by both styles and capped at 160 entries by Icon.
    /// </summary>
    static readonly Dictionary<string,ImageSource> Images=[];
    sealed record Entry(string Asset,string Palette,int PixelSize);
    static Entry Find(string title,string? identity,bool branded)
    {
        // "Check Build" is treated as "Path of Building" for every key below.
        if(title.Equals("Check Build",StringComparison.OrdinalIgnoreCase))title="Path of Building";
        // Key drops the pipe, so the first key is identity and title run together; the first key
        // found in the chosen style's map wins.
        foreach(var key in new[]{Key((identity??"")+"|"+title),Key(identity??""),Key(title),
            Key(title.Equals("PoB Studio",StringComparison.OrdinalIgnoreCase)?"Path of Building":title)})
            if((branded?BrandedEntries:Entries).Value.TryGetValue(key,out var found))return found;
        var lower=title.ToLowerInvariant();
        // Keywords are checked in order, so "Trade Build" resolves to Builds because "build" is
        // tested before "trade".
        var fallback=lower.Contains("regex")?"Regex":lower.Contains("craft")?"Crafting"
            : lower.Contains("stash")?"Inventory":lower.Contains("build")?"Builds":lower.Contains("trade")?"Economy"
            : lower.Contains("guide") ? "Video Guides" : "Tools / Links";
        // The indexer throws KeyNotFoundException if the manifest has no alias for the fallback
        // name.
        return (branded?BrandedEntries:Entries).Value[Key(fallback)];
    }
    public static ImageSource? Icon(string title,string? identity=null,bool? branded=null)
    {
        // With branded left null, the branded folder is used unless the current preset is
        // MultiTool.
        var useBranded=branded??AppearancePresets.Current!=AppearancePreset.MultiTool;
        // Speedrun and Vouchers skip overlay artwork and always use the manifest emblem.
        if(title is not "Speedrun" and not "Vouchers")
        {
            if(OverlayFeatureArtwork.Raw(identity??title) is {} raw)return raw;
            if(OverlayFeatureArtwork.Raw(title) is {} titleRaw)return titleRaw;
        }
        var entry=Find(title,identity,useBranded);
        // The prefix keeps the same asset name from the two folders as separate cache entries.
        var key=(useBranded?"brand:":"art:")+entry.Asset;
        if(Images.TryGetValue(key,out var cached))return cached;
        // Only ASCII letters, digits and hyphens are allowed, so the name can't contain separators
        // or dots that would leave the folder.
        if(!entry.Asset.All(c=>char.IsAsciiLetterOrDigit(c)||c=='-'))throw new InvalidDataException("Invalid emblem asset name.");
        // OnLoad reads the whole file during EndInit so the file is not held open; Freeze makes
        // the image immutable so the cached instance can be shared.
        var image=new BitmapImage();image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;
        // Only the width is set, so the decoded height follows the image's aspect ratio.
        image.DecodePixelWidth=entry.PixelSize;
        image.UriSource=new Uri(Path.Combine(Folder(useBranded),entry.Asset+".png"));
        image.EndInit();image.Freeze();
        // At 160 entries, the key that enumeration yields first is removed before the new image is
        // added.
        if(Images.Count>=160)Images.Remove(Images.Keys.First());Images[key]=image;return image;
    }
    /// <summary>
    /// Branded cards use one fixed gold without a manifest lookup; otherwise an unknown palette,
    /// including the "silver" default, falls to the pale blue-grey.
    /// </summary>
    public static Color Accent(string title,string? identity=null,bool branded=false)=>branded
        ? Color.FromRgb(221,179,97)
        : Find(title,identity,branded).Palette switch{
        "gold"=>(Color)ColorConverter.ConvertFromString("#DBAE60"),"cyan"=>(Color)ColorConverter.ConvertFromString("#67CBD5"),
        "purple"=>(Color)ColorConverter.ConvertFromString("#B78BE3"),"green"=>(Color)ColorConverter.ConvertFromString("#6AD5A1"),
        "red"=>(Color)ColorConverter.ConvertFromString("#E37D8D"),"orange"=>(Color)ColorConverter.ConvertFromString("#EEAB66"),
        "blue"=>(Color)ColorConverter.ConvertFromString("#87AFE8"),"rose"=>(Color)ColorConverter.ConvertFromString("#DEA2CB"),
        _=>(Color)ColorConverter.ConvertFromString("#BBCBE2")};
    public static Grid Card(string title,string? identity=null,bool? branded=null)
    {
        var useBranded=branded??AppearancePresets.Current!=AppearancePreset.MultiTool;
        var color=Accent(title,identity,useBranded);
        // Hit testing is off so clicks reach the hosting button.
        var root=new Grid{Name="MultiToolStyleCard",ClipToBounds=true,IsHitTestVisible=false,Background=Brushes.Transparent};
        ApplicationThemeService.SetPreserveAppearance(root,true);
        // The aura stays invisible until hover raises its opacity.
        var aura=new Border{Opacity=0,Background=new RadialGradientBrush(color,Colors.Transparent){Center=new Point(.5,.38),GradientOrigin=new Point(.5,.38),RadiusX=.58,RadiusY=.7}};
        root.Children.Add(aura);
        var glow=new System.Windows.Media.Effects.DropShadowEffect{Color=color,ShadowDepth=0,BlurRadius=16,Opacity=0};
        var transform=new ScaleTransform(1,1);
        var emblem=new Image{Name="MultiToolEmblem",Source=Icon(title,identity,useBranded),Stretch=Stretch.Uniform,
            Margin=useBranded && title.Equals("Classes",StringComparison.OrdinalIgnoreCase)?new Thickness(6,2,6,44):new Thickness(14,9,14,49),
            RenderTransform=transform,RenderTransformOrigin=new Point(.5,.5),Effect=glow};
        RenderOptions.SetBitmapScalingMode(emblem,BitmapScalingMode.HighQuality);
        ApplicationThemeService.SetPreserveAppearance(emblem,true);
        root.Children.Add(WorkspaceTextScale.FitArtwork(emblem));
        root.Children.Add(new Border{Height=1,VerticalAlignment=VerticalAlignment.Bottom,Background=new SolidColorBrush(color),Opacity=.55});
        var label=new TextBlock{Text=title,Foreground=new SolidColorBrush(useBranded?Color.FromRgb(240,227,202):Color.FromRgb(232,238,248)),
            FontFamily=new FontFamily("Segoe UI"),FontSize=14,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap,
            TextAlignment=TextAlignment.Center,VerticalAlignment=VerticalAlignment.Bottom,Margin=new Thickness(12,8,12,12)};
        ApplicationThemeService.SetPreserveAppearance(label,true);
        root.Children.Add(label);
        // Loaded can fire again when the card is re-added to the tree; this flag stops hover
        // handlers being attached twice.
        bool attached=false;
        root.Loaded+=delegate{
            if(attached)return;
            DependencyObject? parent=root;
            while(parent!=null&&parent is not Button)parent=VisualTreeHelper.GetParent(parent);
            // With no Button ancestor there are no hover effects, and attached stays false so a
            // later Loaded can retry.
            if(parent is not Button button)return;
            attached=true;
            void Set(bool active)
            {
                var duration=TimeSpan.FromMilliseconds(170);
                // Each animation starts from the current value, so leaving mid-hover shrinks back
                // smoothly from partway instead of jumping.
                transform.BeginAnimation(ScaleTransform.ScaleXProperty,new DoubleAnimation(active?1.045:1,duration));
                transform.BeginAnimation(ScaleTransform.ScaleYProperty,new DoubleAnimation(active?1.045:1,duration));
                glow.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.OpacityProperty,
                    new DoubleAnimation(active?.30:0,duration));
                aura.BeginAnimation(UIElement.OpacityProperty,new DoubleAnimation(active?.12:0,duration));
            }
            button.MouseEnter+=delegate{Set(true);};button.MouseLeave+=delegate{Set(false);};
        };
        return root;
    }
}
