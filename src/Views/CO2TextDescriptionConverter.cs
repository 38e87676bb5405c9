/*
 * Turns bound device state into display values for XAML bindings: a firmware version check,
 * localized CO2 mode labels and SVG icons, a font size from available width, a stack orientation
 * from a landscape flag, and simple flags and strings. Each converter overrides only Convert from
 * ConverterBase or MultiConverterBase, so every binding evaluation recomputes its result from the
 * bound values and the converter parameter.
 */
using System;
using System.Globalization;
using Xamarin.Forms;
using ZalsaRio.Services;
using ZalsaRio.Models;
using I18NPortable;

namespace ZalsaRio.Views
{
    public class FirmwareAtLeast : ConverterBase
	{
		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is Version version)
			{
				// The parameter is the minimum version string passed to the AtLeast extension; any
				// value that is not a Version yields false.
				return version.AtLeast((string)parameter);
			}
			else
			{
				return false;
			}
		}
	}


    public class CO2IndicationText : MultiConverterBase
	{
		public override object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			// Slot 0 holds the indication and slot 1 a bool; if either is missing the label is
			// empty.
			if((values.Length < 2) || (values[0] == null) || (values[1] == null))
			{
				return "";
			}

			Co2LevelIndication indication;

			if (values[0] is Co2LevelIndication)
			{
				indication = (Co2LevelIndication)values[0];
			}
			else
			{
				try
				{
					// Enum names match in any letter case; a string that does not parse, or a
					// value that cannot be cast, ends in the catch and gives an empty label.
					indication = (values[0] is string) ? (Co2LevelIndication)Enum.Parse(typeof(Co2LevelIndication), (string)values[0], true) : (Co2LevelIndication)values[0];
				}
				catch
				{
					return "";
				}
			}

			// A true flag picks the standard/custom wording, false the human/plant wording; in
			// both pairs every indication other than Standard takes the second word.
			if ((bool)values[1])
			{
				if (indication != Co2LevelIndication.Standard)
				{
					return I18N.Current["custom"];
				}

				return I18N.Current["standard"];
			}
			else 
            {
				if (indication != Co2LevelIndication.Standard)
				{
					return I18N.Current["plant"];
				}

				return I18N.Current["human"];
			} 
		}
	}

	public class CO2IndicationIcon : ConverterBase
		{
		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
			{
				// The parameter names the button this icon serves; the active icon is shown only
				// when the bound indication equals it.
				if (parameter.Equals(Co2LevelIndication.Standard))
				{
					if (value.Equals(parameter))
					{
						return FFImageLoading.Svg.Forms.SvgImageSource.FromFile("human.svg");
					}
					else
					{
						return FFImageLoading.Svg.Forms.SvgImageSource.FromFile("human_inactive.svg");
					}
				}
				else
				{
					if (value.Equals(parameter))
					{
						return FFImageLoading.Svg.Forms.SvgImageSource.FromFile("custom.svg");
					}
					else
					{
						return FFImageLoading.Svg.Forms.SvgImageSource.FromFile("custom_inactive.svg");
					}
				}
			}
		}

	public class SvgImageConverter : ConverterBase
	{
		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var par = (string)parameter;
			// Only the parameter is used, as the SVG file name; the bound value is ignored.
			return FFImageLoading.Svg.Forms.SvgImageSource.FromFile((string)parameter);
		}
	}

	public class CO2FontSize : ConverterBase
	{
		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			double maxWidth = (double)value;

			// A negative width falls back to a fixed 130; otherwise a width of 260 gives 260 / 1.3
			// = 200.
			if (maxWidth < 0)
				return 130d;
			else
				return maxWidth / 1.3;
		}
	}

    #region Portrait/landscape

    public class LandscapeToOrientation : ConverterBase
	{
		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return ((bool)value) ? StackOrientation.Horizontal : StackOrientation.Vertical;
		}
	}
    #endregion

	public class GetNoSensorAvailable : ConverterBase
	{
		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if ((parameter is ListView listView) && (listView.BindingContext != null) && (listView.BindingContext is DeviceList devList))
			{
				// True when the list's DeviceList holds zero or one entries, false for two or
				// more.
				return ((devList.Count > 1) ? 0 : 1) == 1;
			}
			else
			{
				return false;
			}
		}
	}

	public class ShowCOModeSelected : ConverterBase
	{
		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// These are fixed strings, not localized resources.
			bool isHuman = (bool)value;

			if (isHuman == false)
				return "Plant";
			else
				return "Human";
		}
	}
}
