/*
 * Builds the color-scheme picker as a vertical list of three tappable rows (Off, Dark, Light),
 * each with a radio indicator and a label. Tapping a row runs the ChangeColorScheme command from
 * the inherited binding context, passing that row's scheme. The filled indicator shows only on the
 * row matching Preferences.ColorScheme.
 */
using ZalsaRio.Models;
using Xamarin.CommunityToolkit.Converters;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZalsaRio.Views {
    
    
    /// <summary>
    /// GlobalSettingsView
    /// </summary>
    public partial class GlobalSettingsView : ContentPage {
        
        private sealed partial class ColorSchemeOptionsTemplate {

            internal object LoadDataTemplate() {
                var options = new StackLayout {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Spacing = 1d
                };
                // Rows appear in the order of these calls.
                options.Children.Add(CreateColorSchemeOption(ColorScheme.Off));
                options.Children.Add(CreateColorSchemeOption(ColorScheme.Dark));
                options.Children.Add(CreateColorSchemeOption(ColorScheme.Light));
                return options;
            }

            private static View CreateColorSchemeOption(ColorScheme scheme) {
                var row = new StackLayout {
                    Orientation = StackOrientation.Horizontal,
                    Padding = new Thickness(0, 8)
                };

                // The scheme is the command parameter, so one ChangeColorScheme command serves all
                // three rows.
                var tap = new TapGestureRecognizer {
                    CommandParameter = scheme
                };
                tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("ChangeColorScheme"));
                row.GestureRecognizers.Add(tap);

                var radio = new RelativeLayout {
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center
                };

                // Both frames sit unconstrained at the layout's origin, so the "on" frame overlays
                // the "off" frame when visible.
                var radioOff = new Frame();
                radioOff.SetDynamicResource(VisualElement.StyleProperty, "RadioOff");
                ((System.Collections.Generic.ICollection<View>)radio.Children).Add(radioOff);

                var radioOn = new Frame();
                radioOn.SetDynamicResource(VisualElement.StyleProperty, "RadioOn");
                // EqualConverter yields true only when the bound value equals the parameter; with
                // Preferences.ColorScheme set to Dark, only the Dark row shows this frame.
                radioOn.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding("Preferences.ColorScheme", converter: new EqualConverter(), converterParameter: scheme));
                ((System.Collections.Generic.ICollection<View>)radio.Children).Add(radioOn);

                row.Children.Add(radio);

                var name = new Label {
                    Margin = new Thickness(10, 0, 0, 0)
                };
                var nameConverter = (IValueConverter)new ColorSchemeName().ProvideValue(null);
                // The binding source is the scheme itself, so the label text comes from the
                // converter and ignores the binding context.
                name.SetBinding(Label.TextProperty, new Binding(".", converter: nameConverter, source: scheme));
                name.SetDynamicResource(VisualElement.StyleProperty, "ValueTextBold");
                row.Children.Add(name);

                return row;
            }
        }
    }
}
