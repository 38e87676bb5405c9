/*
 * Flips bound values into booleans: a bool is negated, and an int becomes true for any nonzero
 * value and false for zero.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace ZalsaRio.Views
{
	public class InverseBoolConverter : ConverterBase
	{
		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return !(bool)value;
		}
	}

	public class InverseIntConvert : ConverterBase
	{
		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var v = (int)value;

			if (v == 0)
				return false;
			else
				return true;
		}
	}
}
