/*
 * Maps bound strings and counts to booleans for visibility bindings, treating strings not listed
 * in a switch as true.
 */
using System;
using System.Linq;
using System.Globalization;
using Xamarin.Forms;

namespace ZalsaRio.Views
{
	public class DebugInfoBoolConverter : ConverterBase
	{
		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// A null or non-string value goes to the default case, so only "ForbidSend" and
			// "Unknown" give false.
			switch (value as string)
			{
				case "AllowSend":
					return true;
				case "ForbidSend":
					return false;
				case "Unknown":
					return false;
				default:
					return true;
			}
		}
	}

	public class OpenCharConverter : ConverterBase
	{
		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Only "Off" gives false; every other string, and null, gives true.
			switch (value as string)
			{
				case "Homey":
					return true;
				case "Off":
					return false;
				default:
					return true;
			}
		}
	}

	// converts when # of devices change to/from 1
	public class DeviceCountBoolConverter : ConverterBase
	{
		public static int counterDevice;
		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			int v = (int)value;
			// Counts of zero, two or more all give false.
			if (v == 1)
			{
				return true;
			}
			return false;
		}
	}

	// converts when counter length is zero
	public class IsZero : ConverterBase
	{
		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			int v = (int)value;
			return v == 0;
		}
	}

	public class ReverseBoolConverter : ConverterBase
	{
		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{

			// Returns the bound bool unchanged, without negating it.
			return (bool)value;
		}
	}
}
