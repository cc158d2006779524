namespace FileAuthorityDesigner.Wpf.Services;

using FileAuthorityDesigner.Lib;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

// Keeps the title bar in step with the window colours. Windows draws its
// own frame light by default, so a window on the dark theme still had a
// light title bar above its dark interior. Each window's HWND needs the
// request, and a window closed and reopened creates its HWND again, so it
// is made at Loaded for every window.
//
// Attribute 20 is the dark mode switch from Windows 10 20H1 on; 19 is the
// one older Windows 10 builds know, so it is the fallback when 20 fails.
internal static class WindowTheme
{
    /// <summary>
    /// DWMWA_COLOR_DEFAULT: a colour attribute set to it goes back to the system's choice.
    /// </summary>
    private const int DwmColorDefault = -1;
    /// <summary>
    /// DWMSBT_NONE, no system backdrop.
    /// </summary>
    private const int DwmBackdropNone = 1;

    private static class DwmWindowAttribute
    {
        public const int BORDER_COLOR = 34;
        public const int CAPTION_COLOR = 35;
        public const int TEXT_COLOR = 36;
        public const int SYSTEMBACKDROP_TYPE = 38;
    }

    /// <summary>
    /// PreserveSig returns the HRESULT as an int instead of throwing, so a failure is a nonzero
    /// return.
    /// </summary>
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmExtendFrameIntoClientArea(nint hwnd, ref MARGINS margins);

    // Registered once for the Window class, so every window that loads
    // afterwards gets Apply.
    public static void RegisterForAllWindows()
    {
        // Call once: each call adds another class handler, and Apply then runs once per
        // registration.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((s, e) =>
        {
            // Only the window's own Loaded, not one raised by an element
            // inside it.
            if (s is Window window && e.OriginalSource == window)
            {
                Apply(window);
            }
        }));
    }

    public static void Apply(Window window)
    {
        // The font is set before the handle check, so a window without an HWND still gets it.
        ApplyFont(window);
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero)
        {
            return;
        }
        int dark = App.IsDarkTheme() ? 1 : 0;
        try
        {
            if (DwmSetWindowAttribute(hwnd, 20, ref dark, sizeof(int)) != 0)
            {
                DwmSetWindowAttribute(hwnd, 19, ref dark, sizeof(int));
            }
        }
        catch (Exception)
        {
            // Not an error anywhere: an older system has neither
            // attribute, and the window draws fine without them.
        }
    }

    // Border, caption and caption text colour of the title bar. The border
    // takes the caption colour. null leaves Windows' default colour. That
    // wants Windows 11 22000 or later; older systems ignore the request.
    // Colours go in as 0x00BBGGRR.
    public static void SetAccent(Window window, Color? caption, Color? text)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero)
        {
            return;
        }
        // Border and caption both come from caption, so a null caption resets both. Example: R
        // 0x20, G 0x40, B 0x80 becomes 0x00804020.
        int border = caption is Color b ? ColorRef(b) : DwmColorDefault;
        int capt = caption is Color c ? ColorRef(c) : DwmColorDefault;
        // Independent of caption: a null text resets only the caption text colour.
        int txt = text is Color t ? ColorRef(t) : DwmColorDefault;
        try
        {
            // Return values are not checked. Each attribute is set on its own, and a refusal only
            // leaves that one unchanged.
            DwmSetWindowAttribute(hwnd, DwmWindowAttribute.BORDER_COLOR, ref border, sizeof(int));
            DwmSetWindowAttribute(hwnd, DwmWindowAttribute.CAPTION_COLOR, ref capt, sizeof(int));
            DwmSetWindowAttribute(hwnd, DwmWindowAttribute.TEXT_COLOR, ref txt, sizeof(int));
        }
        catch (Exception)
        {
        }
    }

    // Paints the window from ApplicationBackgroundBrush and gives the
    // composition target the same solid colour, then turns off the system
    // backdrop and clears any frame extended into the client area, so
    // nothing shows through the window.
    public static void UseOpaqueBackground(Window window)
    {
        // A resource reference, so the background follows later changes to the brush.
        window.SetResourceReference(Control.BackgroundProperty, "ApplicationBackgroundBrush");
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero)
        {
            return;
        }
        // FromHwnd gives null for a handle that no HwndSource owns.
        var source = HwndSource.FromHwnd(hwnd);
        if (source != null && source.CompositionTarget != null)
        {
            // Alpha is dropped, so the composition target is always fully opaque. A brush that is
            // not solid falls back to SystemColors.WindowColor.
            source.CompositionTarget.BackgroundColor = window.Background is SolidColorBrush brush
                ? Color.FromRgb(brush.Color.R, brush.Color.G, brush.Color.B)
                : SystemColors.WindowColor;
        }
        try
        {
            // No system backdrop behind the window.
            int backdrop = DwmBackdropNone;
            DwmSetWindowAttribute(hwnd, DwmWindowAttribute.SYSTEMBACKDROP_TYPE, ref backdrop, sizeof(int));
            // Empty margins: no frame reaches into the client area.
            var margins = new MARGINS();
            // All four margins are zero.
            DwmExtendFrameIntoClientArea(hwnd, ref margins);
        }
        catch (Exception)
        {
        }
    }

    // COLORREF is a DWORD with 0x00BBGGRR, the reverse of a Color's order.
    private static int ColorRef(Color c)
        => c.R | (c.G << 8) | (c.B << 16);

    // ApplyFontToAll reaches only windows that are already open. Applying
    // again at Loaded covers the ones opened afterwards.
    public static void ApplyFont(Window window)
    {
        // Japanese gets no family of its own and falls back to the
        // element default.
        string? family = FontFamilyFor(FADLanguages.Current.Culture);
        // Clearing the local value lets the window inherit again instead of keeping the previous
        // language's family.
        if (family is null)
        {
            window.ClearValue(Control.FontFamilyProperty);
            return;
        }
        // WPF reads the comma list as fallbacks. A glyph missing from the first face comes from
        // the next.
        window.FontFamily = new FontFamily(family);
    }

    // Applies the font to every open window after a language change.
    // Windows opened later pick it up at Loaded, ApplyFont.
    public static void ApplyFontToAll()
    {
        if (System.Windows.Application.Current == null)
        {
            return;
        }
        foreach (Window window in System.Windows.Application.Current.Windows)
        {
            ApplyFont(window);
        }
    }

    // Font family list for a UI culture. Chinese and Korean put their own
    // UI face first so their text does not fall back glyph by glyph;
    // Japanese returns null and keeps the system default.
    internal static string? FontFamilyFor(string? strCulture)
    {
        // A null culture matches no prefix and gets the default list.
        string strName = strCulture ?? "";
        if (strName.StartsWith("ja", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        if (strName.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
        {
            // Traditional script comes from a Hant subtag or a TW, HK or MO region. "zh-Hant" and
            // "zh-HK" pick JhengHei, while "zh-CN" and "zh-Hans" pick YaHei.
            bool strHantarea = strName.IndexOf("Hant", StringComparison.OrdinalIgnoreCase) >= 0
                || strName.EndsWith("-TW", StringComparison.OrdinalIgnoreCase)
                || strName.EndsWith("-HK", StringComparison.OrdinalIgnoreCase)
                || strName.EndsWith("-MO", StringComparison.OrdinalIgnoreCase);
            string strCjk = strHantarea ? "Microsoft JhengHei UI" : "Microsoft YaHei UI";
            return strCjk + ", Segoe UI, Yu Gothic UI";
        }
        if (strName.StartsWith("ko", StringComparison.OrdinalIgnoreCase))
        {
            return "Malgun Gothic, Segoe UI, Yu Gothic UI";
        }
        // Every other culture, including an empty one.
        return "Segoe UI, Yu Gothic UI, Microsoft YaHei UI, Malgun Gothic";
    }

    /// <summary>
    /// Must match the native MARGINS layout: four ints in this order.
    /// </summary>
    private struct MARGINS
    {
        public int Left, Right, Top, Bottom;
    }
}
