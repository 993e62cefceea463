/*
 * Holds colors as RGB doubles, converts hue, saturation and luminance to RGB, and derives a hue
 * from an integer seed so equal seeds give equal colors.
 */
using System;
using Math = System.Math;

namespace monochrome {

public struct RGB {
	public double Red, Green, Blue;
	/// <summary>
	/// The sum of the three channels is tested, so gray 0.2 (sum 0.6) is not dark.
	/// </summary>
	public bool IsDark { get { return this.Red + this.Green + this.Blue < .5; }}

	static public RGB Gray(double v)
	{
		RGB ret;
		ret.Red = v;
		ret.Green = v;
		ret.Blue = v;
		return ret;
	}

	public static RGB Black { get { return Gray(0); }}
	public static RGB White { get { return Gray(1); }}
} // struct RGB

public struct HSL {
	public double Hue, Saturation, Luminance;
} // struct HSL

public class ColorUtils {
	/** Convert one color value in HSL space to RGB space. */
	public static RGB
	HSLtoRGB(HSL val)
	{
		RGB ret;
		if (val.Saturation == 0) {
			ret.Red = ret.Green = ret.Blue = val.Luminance;
			return ret;
		}
		// The hue times six picks one of six sectors and the remainder blends two levels; hue 0.25
		// gives 1.5, sector 1, red halfway between level1 and level0.
		double hue5 = val.Hue * 6;
		int hue5Int = (int)Math.Floor(hue5);
		double hue5Rem = hue5 - hue5Int;
		double level1; // one of the levels of L, the other is l0
		double level0; // one of the levels of l or 0, the other is L
		// level1 is the brightest channel and level0 the dimmest; luminance 0.25, saturation 0.5
		// gives 0.375 and 0.125.
		if (val.Luminance < 0.5) {
			level1 = (1+val.Saturation)*val.Luminance;
			level0 = (1-val.Saturation)*val.Luminance;
		} else {
			level1 = val.Luminance + (1-val.Luminance)*val.Saturation;
			level0 = val.Saturation * ((val.Luminance-0.5)*2) +
				(1-val.Saturation)*val.Luminance;
		}
		switch (hue5Int) {
		case 0:
			ret.Red = level1;
			ret.Green = hue5Rem*level1 + (1-hue5Rem)*level0;
			ret.Blue = level0;
			break;
		case 1:
			ret.Red = (1-hue5Rem)*level1 + hue5Rem*level0;
			ret.Green = level1;
			ret.Blue = level0;
			break;
		case 2:
			ret.Red = level0;
			ret.Green = level1;
			ret.Blue = hue5Rem*level1 + (1-hue5Rem)*level0;
			break;
		case 3:
			ret.Red = level0;
			ret.Green = (1-hue5Rem)*level1 + hue5Rem*level0;
			ret.Blue = level1;
			break;
		case 4:
			ret.Red = hue5Rem*level1 + (1-hue5Rem)*level0;
			ret.Green = level0;
			ret.Blue = level1;
			break;
		case 5: default:
			ret.Red = level1;
			ret.Green = level0;
			ret.Blue = (1-hue5Rem)*level1 + hue5Rem*level0;
			break;
		}
		return ret;
	}

	public static RGB
	RandomColorRGB(int seed, double saturation, double luminance)
	{
		HSL color;
		color.Saturation = saturation;
		color.Luminance = luminance;
		// The remainder lies in -255..255 and Abs makes it 0..255, so seed -300 gives hue 44/256.
		color.Hue = Math.Abs(seed % 256) / 256.0;
		return HSLtoRGB(color);
	}
} // class ColorUtils
} // namespace monochrome
