/*
 * Builds in code the list of pressure units for the global settings page, with one tappable
 * radio-style row per unit. Each row's tap is bound to the ChangePressure command of its inherited
 * binding context and passes its own unit. The filled radio frame shows only when
 * Preferences.Pressure equals that unit. Styles are looked up first in the parent elements'
 * resources, then in the application's.
 */
using Xamarin.CommunityToolkit.Converters;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZalsaRio.Models;

namespace ZalsaRio.Views
{
    public partial class GlobalSettingsView : ContentPage
    {
        private sealed partial class PressureUnitOptionsTemplate
        {
            internal object LoadDataTemplate()
            {
                // One selectable row per pressure unit, stacked vertically
                var stackLayout = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Spacing = 1
                };

                // The order of these calls is the order of the rows on screen.
                stackLayout.Children.Add(CreatePressureOption(PressureUnit.hPa));
                stackLayout.Children.Add(CreatePressureOption(PressureUnit.mmHg));
                stackLayout.Children.Add(CreatePressureOption(PressureUnit.inHg));
                stackLayout.Children.Add(CreatePressureOption(PressureUnit.atm));
                stackLayout.Children.Add(CreatePressureOption(PressureUnit.psi));

                return stackLayout;
            }

            private View CreatePressureOption(PressureUnit unit)
            {
                var row = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Padding = new Thickness(0, 8)
                };

                // The command binding names no source, so it resolves against the binding context
                // the row inherits; CommandParameter tells that command which unit was tapped.
                var tapGestureRecognizer = new TapGestureRecognizer
                {
                    CommandParameter = unit
                };
                tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("ChangePressure"));
                row.GestureRecognizers.Add(tapGestureRecognizer);

                var relativeLayout = new RelativeLayout
                {
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center
                };

                // RadioOff is always drawn, and RadioOn sits over it in the same RelativeLayout.
                var radioOff = new Frame
                {
                    Style = FindStyle("RadioOff")
                };
                ((System.Collections.Generic.ICollection<View>)relativeLayout.Children).Add(radioOff);

                var radioOn = new Frame
                {
                    Style = FindStyle("RadioOn")
                };
                // For example, with Preferences.Pressure set to mmHg, EqualConverter yields true
                // only for the mmHg row, so only that row shows RadioOn.
                radioOn.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding("Preferences.Pressure", converter: new EqualConverter(), converterParameter: unit));
                ((System.Collections.Generic.ICollection<View>)relativeLayout.Children).Add(radioOn);

                row.Children.Add(relativeLayout);

                var label = new Label();
                // The markup extension is called with no service provider, and its result is cast
                // to a converter.
                var unitTextConverter = (IValueConverter)new PressureUnitText().ProvideValue(null);
                // The path "." with the unit as source sends the unit itself through the converter
                // to produce the label text.
                label.SetBinding(Label.TextProperty, new Binding(".", converter: unitTextConverter, source: unit));
                label.Style = FindStyle("ValueTextBold");
                label.Margin = new Thickness(10, 0, 0, 0);

                row.Children.Add(label);

                return row;
            }

            private Style FindStyle(string key)
            {
                // The first parent in parentValues whose resources hold the key wins. Otherwise
                // the application's dictionary is used, and its indexer throws if the key is
                // absent.
                if (parentValues != null)
                {
                    foreach (var parent in parentValues)
                    {
                        if (parent is VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out var value))
                            return (Style)value;
                    }
                }

                return (Style)Application.Current.Resources[key];
            }
        }
    }
}
