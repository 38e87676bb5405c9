/*
 * Converts raw values from device models into display values: string presence to flags, a fraction
 * to a percent label, signal strength and battery level to image file names, and battery level
 * plus color scheme to a font glyph image. The battery converters band the level in steps of ten,
 * but the glyph converter and the image converters put the band edges on opposite sides.
 */
using System;
using System.Linq;
using System.Globalization;
using Xamarin.Forms;
using ZalsaRio.Models;

namespace ZalsaRio.Views
{
	public class StringToBoolConverter : ConverterBase
	{

		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var stringValue = (string)value;

			// Null and empty strings both count as absent.
			return !string.IsNullOrEmpty(stringValue);
		}
	}

	public class StringToBoolInverseConverter : ConverterBase
	{

		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var stringValue = (string)value;

			return string.IsNullOrEmpty(stringValue);
		}
	}

	public class PercentConverter : ConverterBase
	{

		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var doubleValue = (float)value;

			// The bound value is a fraction: 0.456 becomes 45.6 and prints rounded as "46 %";
			// anything above 1 is capped at "100 %".
			doubleValue = Math.Min(doubleValue * 100.0f, 100.0f);

			// Zero prints as an empty string rather than "0 %".
			return doubleValue == 0.0f ? "" : $"{doubleValue:0} %";
		}
	}

   

	public class SignalLevelIconConverter : ConverterBase
	{

		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			int v = (int)value;

			string icon;

			// A value of -90 gives the low icon, -80 the half icon, and -75 or higher the full
			// icon.
			if (v < -85)
			{
				icon = "signal_low.png";
			}
			else if (v < -75)
			{
				icon = "signal_half.png";
			}
			else
			{
				icon = "signal_full.png";
			}

			return icon;
		}
	}

	public class BatteryGlyph : MultiConverterBase
	{
		public override object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			if ((values.Length < 2) || (values[0] == null) || (values[1] == null))
			{
				return null;
			}

			if ((values[0] is int) && (values[1] is ColorScheme) && (parameter is string))
			{
				string glyph = "\ue821";
				int batteryLevel = (int)values[0];

				// Each check overrides the previous one, so the glyph comes from the highest band
				// passed: a level of 35 passes the >10, >20 and >30 checks and ends on the fourth
				// code point.
				if (batteryLevel > 10)
					glyph = "\ue822";

				if (batteryLevel > 20)
					glyph = "\ue823";

				if (batteryLevel > 30)
					glyph = "\ue824";

				if (batteryLevel > 40)
					glyph = "\ue825";

				if (batteryLevel > 50)
					glyph = "\ue826";

				if (batteryLevel > 60)
					glyph = "\ue827";

				if (batteryLevel > 70)
					glyph = "\ue828";

				if (batteryLevel > 80)
					glyph = "\ue829";

				if (batteryLevel > 90)
					glyph = "\ue82a";

				// Red applies below 10, so a level of exactly 10 keeps the lowest glyph but takes
				// the scheme's text color; the color names are keys into the application
				// resources.
				string color = (batteryLevel < 10)
					? "Red"
					: (((ColorScheme)values[1]) == ColorScheme.Dark) ? "ActiveDarkText" : "ActiveText";

				Xamarin.Forms.Color textColor = (Xamarin.Forms.Color)Xamarin.Forms.Application.Current.Resources[color];
				// The parameter carries the font size as a decimal string.
				var fontSize = int.Parse((string)parameter);

				var batteryGlyph = new FontImageSource
				{
					Glyph = glyph,
					FontFamily = "DraroroFont",
					Size = fontSize,
					Color = textColor
				};

				return batteryGlyph;
			}
			return null;
		}
	}

	public class BatteryLevelIcon : MultiConverterBase
	{

		public override object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			// A missing level, or a false or missing second flag, gives the name "dummy" instead
			// of a battery image.
			if ((values.Length < 2) || (values[0] == null) || (values[1] == null) || (!(bool)values[1]))
			{
				return "dummy";
			}

			int batteryLevel = (int)values[0]; 

			// Upper bounds are exclusive: 9 gives battery_10.png, 10 gives battery_20.png, and 90
			// or more gives battery_100.png.
			if (batteryLevel < 10)
			{
				return "battery_10.png";
			}

			if (batteryLevel < 20)
			{
				return "battery_20.png";
			}

			if (batteryLevel < 30)
			{
				return "battery_30.png";
			}

			if (batteryLevel < 40)
			{
				return "battery_40.png";
			}

			if (batteryLevel < 50)
			{
				return "battery_50.png";
			}

			if (batteryLevel < 60)
			{
				return "battery_60.png";
			}

			if (batteryLevel < 70)
			{
				return "battery_70.png";
			}

			if (batteryLevel < 80)
			{
				return "battery_80.png";
			}

			if (batteryLevel < 90)
			{
				return "battery_90.png";
			}

			return "battery_100.png";
		}
	}

	public class BatteryLevelIconConverter : ConverterBase
	{

		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Same banding as BatteryLevelIcon, without the second flag.
			int batteryLevel = (int)value;


			if (batteryLevel < 10)
			{
				return "battery_10.png";
			}

			if (batteryLevel < 20)
			{
				return "battery_20.png";
			}

			if (batteryLevel < 30)
			{
				return "battery_30.png";
			}

			if (batteryLevel < 40)
			{
				return "battery_40.png";
			}

			if (batteryLevel < 50)
			{
				return "battery_50.png";
			}

			if (batteryLevel < 60)
			{
				return "battery_60.png";
			}

			if (batteryLevel < 70)
			{
				return "battery_70.png";
			}

			if (batteryLevel < 80)
			{
				return "battery_80.png";
			}

			if (batteryLevel < 90)
			{
				return "battery_90.png";
			}

			return "battery_100.png";
		}

	}
}
