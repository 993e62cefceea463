/*
 * Supplies the WPF side of the platform layer: system theme colors for preferences left empty, a
 * negating converter for bindings, and window helpers for flashing a window and scrolling a list
 * to its bottom. Platform.ID, here WPF, also names the autorun registry value.
 */
namespace monochrome;

using Windows.UI.ViewManagement;
using System;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows;
using System.Windows.Media;
using System.Globalization;
using System.Windows.Data;

/// <summary>
/// UI Color management
/// </summary>
internal class UIColors
{
    /// <summary>
    /// One shared UISettings serves all three properties; each read queries the current system
    /// color, so theme changes show up on the next access.
    /// </summary>
    static UISettings m_uiSettings = new UISettings();

    public static monochrome.ColorDesc ForeColor
    {
        get
        {
            return ColorDesc.FromUIColor(m_uiSettings.GetColorValue(UIColorType.Foreground));
        }
    }

    public static monochrome.ColorDesc BackColor
    {
        get
        {
            return ColorDesc.FromUIColor(m_uiSettings.GetColorValue(UIColorType.Background));
        }
    }

    public static monochrome.ColorDesc Selection
    {
        get
        {
            return ColorDesc.FromUIColor(m_uiSettings.GetColorValue(UIColorType.Accent));
        }
    }
}

/// <summary>
/// Value converter that negates a Boolean
/// </summary>
public class NegateBoolean : IValueConverter
{
    /// <summary>
    /// Non-boolean input, including null, converts to false in both directions instead of throwing.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool)
        {
            bool bValue = (bool)value;
            return !bValue;
        }
        else
            return false;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool)
        {
            bool bValue = (bool)value;
            return !bValue;
        }
        else
            return false;
    }
}

/// <summary>
/// Platform specific
/// </summary>
public partial class Platform
{
    #region ScrollViewer

    /// <summary>
    /// Scan the visual hierarchy and return first scrollviewer
    /// </summary>
    public static ScrollViewer? FindScrollViewer(DependencyObject o)
    {
        // The object itself is returned when it already is a ScrollViewer; otherwise the lookup is
        // handed to FindVisualChild.
        if (o is ScrollViewer)
            return (ScrollViewer)o;

        return FindVisualChild<ScrollViewer>(o);
    }

    #endregion

    /// <summary>
    /// Platform ID string - used to locate data in the Registry, shown in window title
    /// </summary>
    public static string ID
    {
        get
        {
            return "WPF";
        }
    }

    [DllImport("user32.dll")]
    static extern bool FlashWindow(IntPtr hWnd, bool bInvert);

    public static void FlashWindow(System.Windows.Window wnd)
    {
        var handle = new WindowInteropHelper(wnd).Handle;
        // The handle is zero before the native window exists, and then nothing flashes; passing
        // true inverts the window's title bar once.
        if (handle != 0)
            FlashWindow(handle, true);
    }

    public static void ScrollToBottom(DependencyObject? aList)
    {
        ScrollViewer? scroller = FindScrollViewer(aList!);
        // Does nothing when no ScrollViewer is found.
        scroller?.ScrollToBottom();
    }
}
