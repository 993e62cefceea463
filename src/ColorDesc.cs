namespace monochrome;

using System;
using System.Linq;
using System.Drawing;
using System.Globalization;
using System.Windows.Media;
using System.Windows;
using Windows.UI.ViewManagement;

using PColor = System.Drawing.Color;
using MColor = System.Windows.Media.Color;
using UColor = Windows.UI.Color;

/// <summary>
/// Structure to centralize all color types used in the WPF app.
/// </summary>
public struct ColorDesc
{
    /// <summary>
    /// These four bytes are the only stored state. Every other property, the hex string and the
    /// packed int are derived from them, so a round trip through any of them keeps all 8 bits per
    /// channel.
    /// </summary>
    public byte Alpha8;
    public byte Red8;
    public byte Green8;
    public byte Blue8;

    #region platform color conversion

    /// <summary>
    /// Create object from platform color
    /// </summary>
    public static ColorDesc FromPlatformColor(PColor c)
    {
        return new ColorDesc { PlatformColor = c };
    }

    /// <summary>
    /// Platform color conversion
    /// </summary>
    public PColor PlatformColor
    {
        get
        {
            // AsInt uses the same AARRGGBB layout as System.Drawing.Color.ToArgb, so conversion in
            // either direction is lossless.
            return PColor.FromArgb(AsInt);
        }
        set
        {
            AsInt = value.ToArgb();
        }
    }

    #endregion

    #region UI color conversion

    /// <summary>
    /// Create object from UI color
    /// </summary>
    public static ColorDesc FromMediaColor(MColor c)
    {
        return new ColorDesc { MediaColor = c };
    }

    /// <summary>
    /// Create object from UI color
    /// </summary>
    public static ColorDesc FromUIColor(UColor c)
    {
        return new ColorDesc { UIColor = c };
    }

    /// <summary>
    /// UI color
    /// </summary>
    public UColor UIColor
    {
        get
        {
            return new UColor { A = Alpha8, R = Red8, G = Green8, B = Blue8 };
        }
        set
        {
            Alpha8 = value.A;
            Red8 = value.R;
            Green8 = value.G;
            Blue8 = value.B;
        }
    }

    /// <summary>
    /// UI color
    /// </summary>
    public MColor MediaColor
    {
        get
        {
            return MColor.FromArgb(Alpha8, Red8, Green8, Blue8);
        }
        set
        {
            Alpha8 = value.A;
            Red8 = value.R;
            Green8 = value.G;
            Blue8 = value.B;
        }
    }

    /// <summary>
    /// UI brush
    /// </summary>
    public System.Windows.Media.Brush MediaBrush
    {
        get
        {
            return new SolidColorBrush(MediaColor);
        }
    }

    /// <summary>
    /// Conversion from brush to color desc
    /// </summary>
    public static ColorDesc? FromMediaBrush(System.Windows.Media.Brush b)
    {
        System.Windows.Media.SolidColorBrush theBrush = b as System.Windows.Media.SolidColorBrush;
        if (theBrush != null)
            return FromMediaColor(theBrush.Color);
        else
            return null;
    }

    #endregion

    #region Raw properties

    /// <summary>
    /// Alpha value in 0..1 range
    /// </summary>
    public double Alpha
    {
        get
        {
            return ((double)Alpha8) / 255.0;
        }
        set
        {
            // Rounds to the nearest byte. For example, 0.5 * 255 = 127.5 rounds to 128, and 128 /
            // 255 reads back as about 0.502.
            Alpha8 = (byte)Math.Round(value * 255.0);
        }
    }

    /// <summary>
    /// Red value in 0..1 range
    /// </summary>
    public double Red
    {
        get
        {
            return ((double)Red8) / 255.0;
        }
        set
        {
            Red8 = (byte)Math.Round(value * 255.0);
        }
    }

    /// <summary>
    /// Green value in 0..1 range
    /// </summary>
    public double Green
    {
        get
        {
            return ((double)Green8) / 255.0;
        }
        set
        {
            Green8 = (byte)Math.Round(value * 255.0);
        }
    }

    /// <summary>
    /// Blue value in 0..1 range
    /// </summary>
    public double Blue
    {
        get
        {
            return ((double)Blue8) / 255.0;
        }
        set
        {
            Blue8 = (byte)Math.Round(value * 255.0);
        }
    }

    #endregion

    /// <summary>
    /// Wether the color is considered to be dark
    /// </summary>
    public bool IsDark
    {
        get
        {
            // Uses the plain channel average, so saturated colors count as dark. Pure red
            // (255,0,0) has brightness 1/3.
            return Brightness < 0.5;
        }
    }

    #region RGB values

    /// <summary>
    /// Brightness value
    /// </summary>
    public double Brightness
    {
        get
        {
            // Unweighted mean of R, G and B in 0..1. Alpha is ignored.
            return (Red + Green + Blue) / 3;
        }
    }

    /// <summary>
    /// ColorDesc as RGB structure
    /// </summary>
    public RGB RGB
    {
        get
        {
            return new RGB() { Red = Red, Green = Green, Blue = Blue };
        }
        set
        {
            Red = value.Red;
            Green = value.Green;
            Blue = value.Blue;
        }
    }

    /// <summary>
    /// Create object from RGB value
    /// </summary>
    public static ColorDesc FromRGB(RGB rgb)
    {
        // Forces full opacity. Left at 0, the alpha would make the result IsEmpty.
        return new ColorDesc { RGB = rgb, Alpha8 = 0xff };
    }

    /// <summary>
    /// Colors to set when no input color is set
    /// </summary>
    public static ColorDesc Empty
    {
        get
        {
            // Alpha 0 is the only thing IsEmpty tests. With black RGB, AsInt is 0, so Empty equals
            // default(ColorDesc).
            return new ColorDesc() { RGB = RGB.Black, Alpha = 0.0 };
        }
    }

    #endregion

    #region Import/Export

    static byte ImportHex(string s, int at)
    {
        // Two hex digits always yield 0..255. Non-hex text throws FormatException, and fewer than
        // two remaining characters throws from Substring.
        int result = int.Parse(s.Substring(at, 2), System.Globalization.NumberStyles.HexNumber);
        if (result < 0 || result > 255)
            throw new ArgumentException();
        return (byte)result;
    }

    /// <summary>
    /// Create object from hex color value
    /// </summary>
    public static ColorDesc FromString(string s)
    {
        // The leading '#' is optional. Eight digits are read as AARRGGBB, and six as RRGGBB with
        // alpha left at 255. For example, "#80FF0000" is half-transparent red.
        if (s.Length > 0 && s[0] == '#')
            s = s.Substring(1);

        // Default to opaque, so the six-digit form never produces an empty color.
        ColorDesc result = new ColorDesc() { Alpha = 1.0 };

        if (s.Length == 8)
        {
            result.Alpha8 = ImportHex(s, 0);
            s = s.Substring(2);
        }
        if (s.Length != 6)
            throw new ArgumentException();

        result.Red8 = ImportHex(s, 0);
        result.Green8 = ImportHex(s, 2);
        result.Blue8 = ImportHex(s, 4);

        return result;
    }

    static string PrintHexByte(byte v)
    {
        return v.ToString("X2");
    }

    /// <summary>
    /// Hex value of the color
    /// </summary>
    public override string ToString()
    {
        // An empty color prints as "". FromString throws on "", so an empty color does not survive
        // a string round trip.
        if (IsEmpty)
            return "";

        string s = "#";
        // Alpha is written only when not fully opaque. The output is always #RRGGBB or #AARRGGBB,
        // and FromString accepts both.
        if (Alpha < 1.0)
            s += PrintHexByte(Alpha8);
        s += PrintHexByte(Red8) + PrintHexByte(Green8) + PrintHexByte(Blue8);

        return s;
    }

    /// <summary>
    /// Create object from 3 int values 0..255
    /// </summary>
    public static ColorDesc FromARGB(int r, int g, int b)
    {
        return new ColorDesc { Red8 = (byte)r, Green8 = (byte)g, Blue8 = (byte)b, Alpha8 = 0xff };
    }

    /// <summary>
    /// Create object from 4 int values 0..255
    /// </summary>
    public static ColorDesc FromARGB(int a, int r, int g, int b)
    {
        return new ColorDesc { Red8 = (byte)r, Green8 = (byte)g, Blue8 = (byte)b, Alpha8 = (byte)a };
    }

    /// <summary>
    /// Wether the color is set to an empty value
    /// </summary>
    public bool IsEmpty
    {
        get
        {
            // Any fully transparent color counts as empty, whatever its RGB values.
            return Alpha == 0.0;
        }
    }

    /// <summary>
    /// Integer representation of the color
    /// </summary>
    public int AsInt
    {
        get
        {
            // For example, A=0x80, R=0x12, G=0x34, B=0x56 packs to 0x80123456. Any alpha of 0x80
            // or more gives a negative int.
            return Blue8 + ((int)Green8 << 8) + ((int)Red8 << 16) + ((int)Alpha8 << 24);
        }
        set
        {
            int i = value;
            // Each byte is masked after the shift, so sign bits brought in by >> on negative
            // values never reach the channels.
            Blue8 = (byte)(i & 0xff);
            i >>= 8;
            Green8 = (byte)(i & 0xff);
            i >>= 8;
            Red8 = (byte)(i & 0xff);
            i >>= 8;
            Alpha8 = (byte)(i & 0xff);
        }
    }

    /// <summary>
    /// Create object from integer value
    /// </summary>
    public static ColorDesc FromInt(int i)
    {
        return new ColorDesc { AsInt = i };
    }

    #endregion

    #region Equality and HashCode

    static private bool Equals(ColorDesc d1, ColorDesc d2)
    {
        // Compares all four channels. Two transparent colors with different RGB are unequal even
        // though both are IsEmpty.
        return d1.AsInt == d2.AsInt;
    }
    public override int GetHashCode()
    {
        // The packed value is unique per color and matches the AsInt-based equality.
        return AsInt;
    }

    public override bool Equals(object? obj)
    {
        return (obj is ColorDesc) && Equals(this, (ColorDesc)obj);
    }
    public static Boolean operator ==(ColorDesc item1, ColorDesc item2)
    {
        return ColorDesc.Equals(item1, item2);
    }
    public static Boolean operator !=(ColorDesc item1, ColorDesc item2)
    {
        return !ColorDesc.Equals(item1, item2);
    }

    #endregion

    #region Color math

    /// <summary>
    /// Blend two colors
    /// </summary>
    /// <param name="position">Position between 0 and 1, 0 returns color1, 1 returns color2</param>
    public static ColorDesc Blend(ColorDesc color1, ColorDesc color2, double position)
    {
        // Each color is weighted by its own alpha, so a transparent end does not pull the RGB
        // toward its hidden color. For example, opaque red blended at 0.5 with a transparent color
        // gives a1=0.5 and a2=0, which is red at alpha 0.5.
        double a1 = color1.Alpha * (1 - position);
        double a2 = color2.Alpha * position;
        double atot = a1 + a2;
        // Both weights are zero when both colors are transparent, or when the chosen end is
        // transparent. Returning Empty here avoids a division by zero.
        if (atot == 0.0)
            return ColorDesc.Empty;

        atot = 1.0 / atot;

        return new ColorDesc
        {
            Red = (color1.Red * a1 + color2.Red * a2) * atot,
            Green = (color1.Green * a1 + color2.Green * a2) * atot,
            Blue = (color1.Blue * a1 + color2.Blue * a2) * atot,
            Alpha = a1 + a2
        };
    }

    #endregion
}
