/*
 * Picks highlight colors and localized texts for the CO2 mode screen and radio-style buttons. The
 * color converters return Colors.Focus when the bound value matches the button they serve and
 * Colors.Background otherwise. The text converters combine the chosen indication, thresholds or
 * flags into I18N resource strings, putting numbers into the [0] and [1] placeholders.
 */
using System;
using Xamarin.Forms;
using System.Globalization;
using ZalsaRio.Services;
using ZalsaRio.Models;
using I18NPortable;

namespace ZalsaRio.Views
{
	public class CO2ModeSelectedColor : ConverterBase
	{
		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			Co2LevelIndication targetIndication;

			try
			{
				// The parameter is the enum name of the button, matched in any letter case; a
				// missing or unknown name leaves the button in the background color.
				targetIndication = (Co2LevelIndication)Enum.Parse(typeof(Co2LevelIndication), (string)parameter, true);
			}
			catch
			{
				return Colors.Background;
			}

			// The Plant button also lights up when the bound indication is ReverseCustom.
			return (targetIndication.Equals(value) || ((targetIndication == Co2LevelIndication.Plant) && ((Co2LevelIndication)value == Co2LevelIndication.ReverseCustom)))
				? Colors.Focus : Colors.Background;
		}
	}

	public class EnumSelectedColor : ConverterBase
	{
		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// The parameter is parsed into the bound value's own enum type, case-sensitively, so
			// one converter serves any enum.
			return ((Enum.Parse(value.GetType(), (string)parameter)).Equals(value))
				? Colors.Focus : Colors.Background;
		}
	}

    public class CO2Descr : MultiConverterBase
	{
		public override object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			if ((values.Length < 3) || (values[0] == null) || (values[1] == null) || (values[2] == null))
			{
				return "";
			}

			if ((values[0] is Co2LevelIndication) && (parameter is string))
			{
				Co2LevelIndication answer = (Co2LevelIndication)values[0];
				string parameterStr = (string)parameter;
				int yellowThreshold, redThreshold;

				if ((values[1] is int) && (values[2] is int))
				{
					yellowThreshold = (int)values[1];
					redThreshold = (int)values[2];

					// Standard mode ignores the bound thresholds and uses the fixed constants
					// instead.
					if(answer == Co2LevelIndication.Standard)
					{
						yellowThreshold = Constants.STANDARD_CO2_YELLOW;
						redThreshold = Constants.STANDARD_CO2_RED;
					}

					// The order of the thresholds picks the wording: yellow below red gives the
					// human texts, otherwise the plant texts. With yellow 1000 and red 1500, Green
					// shows the human normal text with 1000.
					if (parameterStr == "Green")
					{
						return ((yellowThreshold < redThreshold) ? I18N.Current["humanNormal"] : I18N.Current["plantNormal"])
							.Replace("[0]", yellowThreshold.ToString());
					}

					if (parameterStr == "Yellow")
					{
						// The range is always written low to high: with yellow 1500 and red 1000,
						// [0] gets 1000 and [1] gets 1500.
						if (yellowThreshold >= redThreshold)
						{
							return I18N.Current["humanAverage"].Replace("[0]", redThreshold.ToString()).Replace("[1]", yellowThreshold.ToString());
						}

						return I18N.Current["humanAverage"].Replace("[0]", yellowThreshold.ToString()).Replace("[1]", redThreshold.ToString());
					}

					if (parameterStr == "Red")
					{
						return ((yellowThreshold < redThreshold) ? I18N.Current["humanHigh"] : I18N.Current["plantLow"])
							.Replace("[0]", redThreshold.ToString());
					}
				}
			}
			return "";
		}
	}

	public class CO2ButtonText : MultiConverterBase
	{
		public override object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			if ((values.Length < 3) || (values[0] == null) || (values[1] == null) || (values[2] == null))
			{
				return "";
			}

			if ((values[0] is Co2LevelIndication) && (values[1] is Co2LevelIndication))
			{
				Co2LevelIndication answer = (Co2LevelIndication)values[0];
				Co2LevelIndication defaultAnswer = (Co2LevelIndication)values[1];

				// A false flag in slot 2 chooses only between the plant and human apply texts; a
				// true or non-bool value falls through to the checks below.
				if(values[2] is bool)
				{
					if(!(bool)values[2])
					{
						if (answer == Co2LevelIndication.Plant)
						{
							return I18N.Current["applyPlant"];
						}

						return I18N.Current["applyHuman"];
					}
				}
				
				if (answer.Equals(Co2LevelIndication.Standard))
				{
					return I18N.Current["applyDefault"];
				}

				// Answers other than Standard read as custom unless the default indication is
				// Plant.
				if (defaultAnswer != Co2LevelIndication.Plant)
				{
					return I18N.Current["applyCustom"];
				}

				return I18N.Current["applyChanges"];
			}
			return "";
		}
	}

	public class RadioBtnLangSelected : ConverterBase
	{
		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// The parameter is ignored; only the exact string "English" is highlighted.
			return ((string)value == "English")
				? Colors.Focus : Colors.Background;
		}
	}

	public class RadioBtnSelected : ConverterBase
	{
		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return value.Equals(parameter)
				? Colors.Focus : Colors.Background;
		}
	}

	public class RadioBtnPressSelected : ConverterBase
	{
		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (parameter is Label text)
			{
				// Highlights when the bound string equals the text of the Label passed as the
				// parameter; any other parameter leaves the background color.
				return ((string)value == text.Text)
					? Colors.Focus : Colors.Background;
			}
			else
			{
				return Colors.Background;
			}
		}
	}
}
