/*
 * Builds a settings page whose view model and option panels are set up in code. The constructor
 * creates the view model and sets it as the binding context, then fills three XAML-declared
 * content hosts by creating content from data templates. The temperature panel is built in this
 * class. The pressure panel comes from a nested template that receives this page in an array, and
 * the colour-scheme panel from another nested template. Styles are looked up first on the page and
 * then on the application.
 */
using Xamarin.CommunityToolkit.Converters;
using Xamarin.Forms;
using ZalsaRio.Models;

namespace ZalsaRio.Views
{
    [Xamarin.Forms.Xaml.XamlCompilation(Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class GlobalSettingsView : ContentPage
    {
        public GlobalSettingsView(DeviceList deviceList, Services.IBLEService bleService, Preferences preferences)
        {
            InitializeComponent();
            // The binding context must be set here because the generated panels carry no binding
            // context of their own and resolve names like ChangeTemperature and
            // Preferences.Temperature against the one they inherit from the page.
            BindingContext = new ViewModels.GlobalSettingsViewModel(Navigation, deviceList, bleService, preferences);
            var parents = new object[] { this };
            // This must come after InitializeComponent, which creates the temperatureOptions,
            // pressureOptions and colorSchemeOptions hosts from XAML.
            temperatureOptions.Content = (View)new DataTemplate(LoadDataTemplate).CreateContent();
            pressureOptions.Content = (View)new DataTemplate(() => new PressureUnitOptionsTemplate { parentValues = parents }.LoadDataTemplate()).CreateContent();
            colorSchemeOptions.Content = (View)new DataTemplate(() => new ColorSchemeOptionsTemplate().LoadDataTemplate()).CreateContent();
        }

        private sealed partial class PressureUnitOptionsTemplate
        {
            /// <summary>
            /// Filled by the constructor with a one-element array holding this page.
            /// </summary>
            internal object[] parentValues;
        }

        /// <summary>
        /// Builds a two-row radio group, Celsius then Fahrenheit, where tapping a row runs the view
        /// model's ChangeTemperature command with that row's unit as the parameter.
        /// </summary>
        private object LoadDataTemplate()
        {
            var stackLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 1.0
            };

            var celsiusStackLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(0, 8)
            };
            var celsiusRecognizer = new TapGestureRecognizer
            {
                CommandParameter = TemperatureUnit.Celsius,
            };
            celsiusRecognizer.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("ChangeTemperature"));
            celsiusStackLayout.GestureRecognizers.Add(celsiusRecognizer);

            // The off frame is added before the on frame, so the on frame is drawn on top of the
            // off frame when visible.
            var celsiusRelative = new RelativeLayout
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center
            };
            ((System.Collections.Generic.ICollection<View>)celsiusRelative.Children).Add(new Frame
            {
                Style = FindStyle("RadioOff"),
            });
            var celsiusRadioOn = new Frame
            {
                Style = FindStyle("RadioOn"),
            };
            // EqualConverter yields true only when the bound preference equals the parameter. For
            // example, with Preferences.Temperature set to Fahrenheit, this frame is hidden and
            // the Fahrenheit one shows.
            celsiusRadioOn.SetBinding(VisualElement.IsVisibleProperty, new Binding(
                "Preferences.Temperature",
                converter: new EqualConverter(),
                converterParameter: TemperatureUnit.Celsius));
            ((System.Collections.Generic.ICollection<View>)celsiusRelative.Children).Add(celsiusRadioOn);
            celsiusStackLayout.Children.Add(celsiusRelative);

            var celsiusLabel = new Label();
            // The explicit source binds the label to the enum value itself, so its text does not
            // depend on the page's binding context.
            celsiusLabel.SetBinding(Label.TextProperty, new Binding(
                ".",
                converter: new TemperatureUnitName(),
                source: TemperatureUnit.Celsius));
            celsiusLabel.Style = FindStyle("ValueTextBold");
            celsiusLabel.Margin = new Thickness(10, 0, 0, 0);
            celsiusStackLayout.Children.Add(celsiusLabel);
            stackLayout.Children.Add(celsiusStackLayout);

            // Mirrors the Celsius row with Fahrenheit as the command parameter, comparison value
            // and label source.
            var fahrenheitStackLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(0, 8)
            };
            var fahrenheitRecognizer = new TapGestureRecognizer
            {
                CommandParameter = TemperatureUnit.Fahrenheit,
            };
            fahrenheitRecognizer.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("ChangeTemperature"));
            fahrenheitStackLayout.GestureRecognizers.Add(fahrenheitRecognizer);

            var fahrenheitRelative = new RelativeLayout
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center
            };
            ((System.Collections.Generic.ICollection<View>)fahrenheitRelative.Children).Add(new Frame
            {
                Style = FindStyle("RadioOff"),
            });
            var fahrenheitRadioOn = new Frame
            {
                Style = FindStyle("RadioOn"),
            };
            fahrenheitRadioOn.SetBinding(VisualElement.IsVisibleProperty, new Binding(
                "Preferences.Temperature",
                converter: new EqualConverter(),
                converterParameter: TemperatureUnit.Fahrenheit));
            ((System.Collections.Generic.ICollection<View>)fahrenheitRelative.Children).Add(fahrenheitRadioOn);
            fahrenheitStackLayout.Children.Add(fahrenheitRelative);

            var fahrenheitLabel = new Label();
            fahrenheitLabel.SetBinding(Label.TextProperty, new Binding(
                ".",
                converter: new TemperatureUnitName(),
                source: TemperatureUnit.Fahrenheit));
            fahrenheitLabel.Style = FindStyle("ValueTextBold");
            fahrenheitLabel.Margin = new Thickness(10, 0, 0, 0);
            fahrenheitStackLayout.Children.Add(fahrenheitLabel);
            stackLayout.Children.Add(fahrenheitStackLayout);

            return stackLayout;
        }

        /// <summary>
        /// A key found in the page's resources takes priority. Otherwise the application dictionary
        /// is indexed directly, which throws if the key is absent there. A value that is not a
        /// Style fails the cast.
        /// </summary>
        private Style FindStyle(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return (Style)value;
            return (Style)Application.Current.Resources[key];
        }
    }
}
