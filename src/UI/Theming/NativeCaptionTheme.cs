/*
 * Writes three fixed DWM caption attributes when the Classic theme is applied, and puts the saved
 * originals back for any other theme. Originals are kept per window in a ConditionalWeakTable,
 * which holds no strong reference to the window.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace PoE2Tool.UI.Theming;

/// <summary>
/// Sets dark DWM caption attributes when entering Classic, saving the window's original values,
/// and restores those originals when another theme is applied.
/// </summary>
internal static class NativeCaptionTheme
{
    sealed class Snapshot { public Dictionary<int,int> Values{get;} = []; }
    static readonly ConditionalWeakTable<Window,Snapshot> Originals=[];
    [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(nint window,int attribute,out int value,int size);
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(nint window,int attribute,ref int value,int size);
    internal static void Apply(Window window,ApplicationTheme theme)
    {
        // Borderless windows and windows without a handle yet are skipped and get no snapshot.
        if(window.WindowStyle==WindowStyle.None)return;
        var handle=new WindowInteropHelper(window).Handle;
        if(handle==IntPtr.Zero)return;
        if(theme==ApplicationTheme.Classic)
        {
            var snapshot=Originals.GetOrCreateValue(window);
            (int attribute,int value)[] targets={(20,1),(35,0x00080A0B),(36,0x008AD2F0)};
            foreach(var (attribute,value) in targets)
            {
                // Originals are read only the first time, so applying Classic again doesn't
                // overwrite them with the dark values.
                if(!snapshot.Values.ContainsKey(attribute))
                {
                    // If the read fails, the attribute is neither saved nor changed.
                    if(DwmGetWindowAttribute(handle,attribute,out var original,sizeof(int))!=0)continue;
                    snapshot.Values[attribute]=original;
                }
                var newValue=value;DwmSetWindowAttribute(handle,attribute,ref newValue,sizeof(int));
            }
        }
        else if(Originals.TryGetValue(window,out var saved))
        {
            foreach(var (attribute,value) in saved.Values)
            {
                var oldValue=value;DwmSetWindowAttribute(handle,attribute,ref oldValue,sizeof(int));
            }
            // Dropping the snapshot lets the next Classic apply capture fresh originals.
            Originals.Remove(window);
        }
    }
}
