/*
 * Builds a two-row radio selector in code for the BLE range setting, with one row for
 * BLERange.Normal and one for BLERange.Extended. Each row's tap binds to the ChangeBleRange
 * command and passes its own range as the parameter. A filled frame layered over an empty one
 * shows only while the bound BLERange equals that row's value. Styles are looked up in
 * parentValues resources first, then in application resources.
 */
using ZalsaRio.Models;
using Xamarin.CommunityToolkit.Converters;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZalsaRio.Views;

public partial class DeviceSettingsPage : ContentPage
{
	private sealed partial class RangeOptionsTemplate
	{
		/// <summary>
		/// The two rows are built the same way and differ only in the BLERange value used as
		/// command and converter parameter, so a change to one row must be mirrored in the other.
		/// </summary>
		internal object LoadDataTemplate()
		{
			StackLayout rangeOptions = new StackLayout
			{
				HorizontalOptions = LayoutOptions.StartAndExpand
			};

			StackLayout normalOption = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				Padding = new Thickness(0.0, 8.0)
			};
			TapGestureRecognizer normalTap = new TapGestureRecognizer
			{
				CommandParameter = BLERange.Normal
			};
			normalTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("ChangeBleRange"));
			normalOption.GestureRecognizers.Add(normalTap);

			RelativeLayout normalRadio = new RelativeLayout
			{
				HorizontalOptions = LayoutOptions.Start,
				VerticalOptions = LayoutOptions.Center
			};
			// The Off frame is added before the On frame, so the On frame is drawn over it when
			// visible.
			Frame normalOff = new Frame
			{
				Style = FindStyle("RadioOff")
			};
			((System.Collections.Generic.ICollection<View>)normalRadio.Children).Add(normalOff);
			Frame normalOn = new Frame
			{
				Style = FindStyle("RadioOn")
			};
			// EqualConverter yields true only when the bound BLERange equals Normal, which hides
			// the filled dot otherwise.
			normalOn.SetBinding(VisualElement.IsVisibleProperty, new Binding("BLERange", converter: new EqualConverter(), converterParameter: BLERange.Normal));
			((System.Collections.Generic.ICollection<View>)normalRadio.Children).Add(normalOn);
			normalOption.Children.Add(normalRadio);

			Label normalName = new Label
			{
				Style = FindStyle("ValueTextBold"),
				Margin = new Thickness(10.0, 0.0, 0.0, 0.0)
			};
			// The path "." hands the whole binding context to the converter, with the row's range
			// as parameter.
			normalName.SetBinding(Label.TextProperty, new Binding(".", converter: CreateRangeNameConverter(), converterParameter: BLERange.Normal));
			normalOption.Children.Add(normalName);
			rangeOptions.Children.Add(normalOption);

			StackLayout extendedOption = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				Padding = new Thickness(0.0, 8.0)
			};
			TapGestureRecognizer extendedTap = new TapGestureRecognizer
			{
				CommandParameter = BLERange.Extended
			};
			extendedTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("ChangeBleRange"));
			extendedOption.GestureRecognizers.Add(extendedTap);

			RelativeLayout extendedRadio = new RelativeLayout
			{
				HorizontalOptions = LayoutOptions.Start,
				VerticalOptions = LayoutOptions.Center
			};
			Frame extendedOff = new Frame
			{
				Style = FindStyle("RadioOff")
			};
			((System.Collections.Generic.ICollection<View>)extendedRadio.Children).Add(extendedOff);
			Frame extendedOn = new Frame
			{
				Style = FindStyle("RadioOn")
			};
			extendedOn.SetBinding(VisualElement.IsVisibleProperty, new Binding("BLERange", converter: new EqualConverter(), converterParameter: BLERange.Extended));
			((System.Collections.Generic.ICollection<View>)extendedRadio.Children).Add(extendedOn);
			extendedOption.Children.Add(extendedRadio);

			Label extendedName = new Label
			{
				Style = FindStyle("ValueTextBold"),
				Margin = new Thickness(10.0, 0.0, 0.0, 0.0)
			};
			extendedName.SetBinding(Label.TextProperty, new Binding(".", converter: CreateRangeNameConverter(), converterParameter: BLERange.Extended));
			extendedOption.Children.Add(extendedName);
			rangeOptions.Children.Add(extendedOption);

			return rangeOptions;
		}

		private static IValueConverter CreateRangeNameConverter()
		{
			// ProvideValue gets a null service provider, and the cast throws if the result is not
			// an IValueConverter.
			return (IValueConverter)new BLERangeName().ProvideValue(null);
		}

		private Style FindStyle(string key)
		{
			// The first entry in parentValues order that holds the key wins; entries that are not
			// VisualElements, or that lack the key, are skipped.
			foreach (object parent in parentValues)
			{
				if (parent is VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out object value))
				{
					return (Style)value;
				}
			}
			// A key missing from application resources too is not caught here.
			return (Style)Application.Current.Resources[key];
		}
	}
}
