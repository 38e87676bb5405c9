/*
 * Builds, in code, a vertical list of four radio-style rows, one per refresh interval. Each row is
 * tapped to run the binding context's ChangeInterval command with that row's interval. Each row
 * shows its filled radio only when the context's MeasurementInterval equals that interval. The
 * label text comes from a converter that is handed the row's interval.
 */
using ZalsaRio.Models;
using Xamarin.CommunityToolkit.Converters;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZalsaRio.Views {
    public partial class DeviceSettingsPage : ContentPage {

        private sealed partial class IntervalOptionsTemplate {

            /// <summary>
            /// Rows appear in the order they are added here, so adding an interval needs another
            /// call in this list.
            /// </summary>
            internal object LoadDataTemplate() {
                var intervalList = new StackLayout();
                intervalList.HorizontalOptions = LayoutOptions.StartAndExpand;
                intervalList.Children.Add(CreateIntervalOption(RefreshInterval.One));
                intervalList.Children.Add(CreateIntervalOption(RefreshInterval.Two));
                intervalList.Children.Add(CreateIntervalOption(RefreshInterval.Five));
                intervalList.Children.Add(CreateIntervalOption(RefreshInterval.Ten));
                return intervalList;
            }

            private static View CreateIntervalOption(RefreshInterval interval) {
                var option = new StackLayout();
                option.Orientation = StackOrientation.Horizontal;
                option.Padding = new Thickness(0d, 8d);

                var tap = new TapGestureRecognizer();
                // The command is resolved from the inherited binding context, and each tap passes
                // this row's own interval as the parameter.
                tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("ChangeInterval"));
                tap.CommandParameter = interval;
                option.GestureRecognizers.Add(tap);

                var radio = new RelativeLayout();
                radio.HorizontalOptions = LayoutOptions.Start;
                radio.VerticalOptions = LayoutOptions.Center;

                var radioOff = new Frame();
                radioOff.SetDynamicResource(VisualElement.StyleProperty, "RadioOff");
                ((System.Collections.Generic.ICollection<View>)radio.Children).Add(radioOff);

                // Both frames are added without constraints, so they sit at the layout's origin,
                // and the later RadioOn frame covers RadioOff while visible.
                var radioOn = new Frame();
                radioOn.SetDynamicResource(VisualElement.StyleProperty, "RadioOn");
                // EqualConverter yields true only when MeasurementInterval equals this row's
                // interval, so only the matching row shows as selected.
                radioOn.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding("MeasurementInterval", converter: new EqualConverter(), converterParameter: interval));
                ((System.Collections.Generic.ICollection<View>)radio.Children).Add(radioOn);

                option.Children.Add(radio);

                var intervalName = new Label();
                var nameConverter = (IValueConverter)new MeasurementIntervalName().ProvideValue(null);
                // Binding "." hands the whole binding context to the converter, and the interval
                // parameter tells it which name to produce.
                intervalName.SetBinding(Label.TextProperty,
                    new Binding(".", converter: nameConverter, converterParameter: interval));
                intervalName.SetDynamicResource(VisualElement.StyleProperty, "ValueTextBold");
                intervalName.Margin = new Thickness(10d, 0d, 0d, 0d);
                option.Children.Add(intervalName);

                return option;
            }
        }
    }
}
