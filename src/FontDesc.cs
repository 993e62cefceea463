/*
 * Holds a font name, style and size as text and applies the name and size to a WPF control,
 * ignoring any value that fails to parse or construct.
 */
namespace monochrome;

using System;
using System.Windows.Controls;
using System.Globalization;

/// <summary>
/// Font settings
/// </summary>
public struct FontDesc
{
    public string? name;
    public string? style;
    public string? size;

    public void apply(Control? ctrl)
    {
        if (ctrl == null)
            return;

        if (name != null && name.Length > 0)
        {
            try
            {
                ctrl.FontFamily = new System.Windows.Media.FontFamily(name);
            }
            catch
            {
            }
        }
        if (size != null && size.Length > 0)
        {
            try
            {
                // Commas become dots before invariant parsing, and only sizes strictly between 0
                // and 100 are used, scaled by 1.2, so "10,5" gives a font size of 12.6.
                double v = importDouble(size);

                if (v > 0 && v < 100)
                    ctrl.FontSize = v * 1.2;
            }
            catch
            {
            }
        }
    }
    static double importDouble(string str)
    {
        return Double.Parse(str.Replace(',', '.'), CultureInfo.InvariantCulture);
    }
}
