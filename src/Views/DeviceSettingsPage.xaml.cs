/*
 * Code-behind for a device settings page that builds its buzzer, interval and range option panels
 * in code and binds them to a settings view model. The main constructor creates the view model
 * from the device, device list and BLE service and makes it the page's binding context, so
 * bindings in the generated panels resolve against it. Each buzzer option is a tappable row with a
 * two-frame radio indicator and a label, and some options get a hint label. Styles and fonts are
 * looked up first in the page's resources and then in the application's. Event hooks on the view
 * model are attached while the page is visible and detached when it is hidden.
 */
using ZalsaRio.Models;
using Xamarin.CommunityToolkit.Converters;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZalsaRio.Views
{
    [Xamarin.Forms.Xaml.XamlCompilation(Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class DeviceSettingsPage : Xamarin.Forms.ContentPage
    {
        /// <summary>
        /// With this constructor no view model is created, which is why the lifecycle overrides use
        /// null-conditional calls.
        /// </summary>
        public DeviceSettingsPage()
        {
            Xamarin.Forms.Xaml.Extensions.LoadFromXaml(this, typeof(DeviceSettingsPage));
        }

        private readonly ViewModels.DeviceSettingsViewModel viewModel;

        public DeviceSettingsPage(Models.Device device, DeviceList deviceList, Services.IBLEService bleService)
        {
            InitializeComponent();
            // The view model is stored both as the binding context and in a field, so the event
            // handlers and lifecycle overrides can reach it directly.
            BindingContext = viewModel = new ViewModels.DeviceSettingsViewModel(Navigation, device, deviceList, bleService);
            // The page is passed to the buzzer and range templates so their resource lookups
            // search the page's resources before the application's; the interval template gets
            // none.
            var parents = new object[] { this };
            // CreateContent runs the factory once, and its result is cast to View before being
            // placed in the content host.
            intervalOptions.Content = (View)new DataTemplate(() => new IntervalOptionsTemplate().LoadDataTemplate()).CreateContent();
            buzzerOptions.Content = (View)new DataTemplate(() => new BuzzerOptionsTemplate { parentValues = parents }.LoadDataTemplate()).CreateContent();
            rangeOptions.Content = (View)new DataTemplate(() => new RangeOptionsTemplate { parentValues = parents }.LoadDataTemplate()).CreateContent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The view model's event handlers are attached only while the page is visible.
            viewModel?.BindEvents();
        }

        protected override void OnDisappearing()
        {
            // Handlers are detached before the base call, the reverse of the order used when the
            // page appears.
            viewModel?.UnBindEvents();
            base.OnDisappearing();
        }

        private async void OnRemoveClicked(object sender, System.EventArgs e)
        {
            // DisplayAlert returns true only when the accept button is chosen, so cancelling
            // leaves the device in place.
            if (await DisplayAlert(viewModel.Device.DisplayText, viewModel.Translate["removeFromMyDevicesPrompt"], viewModel.Translate["accept"], viewModel.Translate["cancel"]))
            {
                await viewModel.RemoveDevice();
            }
        }

        private sealed partial class BuzzerOptionsTemplate
        {
            internal object[] parentValues;
        }

        private sealed partial class RangeOptionsTemplate
        {
            internal object[] parentValues;
        }

        private sealed partial class BuzzerOptionsTemplate
        {
            /// <summary>
            /// Adds the three buzzer options in order, with a hint under each threshold option but
            /// none under Off.
            /// </summary>
            internal object LoadDataTemplate()
            {
                var layout = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.StartAndExpand
                };

                layout.Children.Add(CreateBuzzerOption(BuzzerStatus.Off));
                layout.Children.Add(CreateBuzzerOption(BuzzerStatus.ThresholdOnce));
                layout.Children.Add(CreateBuzzerHint(BuzzerStatus.ThresholdOnce));
                layout.Children.Add(CreateBuzzerOption(BuzzerStatus.ThresholdEach));
                layout.Children.Add(CreateBuzzerHint(BuzzerStatus.ThresholdEach));

                return layout;
            }

            private View CreateBuzzerOption(BuzzerStatus status)
            {
                var option = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Padding = new Thickness(0, 8)
                };

                var tap = new TapGestureRecognizer
                {
                    CommandParameter = status
                };
                // Tapping anywhere in the row runs the ChangeBuzzer command with this row's status
                // as the parameter.
                tap.SetBinding(TapGestureRecognizer.CommandProperty, "ChangeBuzzer");
                option.GestureRecognizers.Add(tap);

                var radio = new RelativeLayout
                {
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center
                };

                var radioOff = new Frame
                {
                    Style = (Style)FindResource("RadioOff")
                };
                ((System.Collections.Generic.ICollection<View>)radio.Children).Add(radioOff);

                var radioOn = new Frame
                {
                    Style = (Style)FindResource("RadioOn")
                };
                // The filled frame sits on top of the empty one and is shown only while the bound
                // BuzzerStatus equals this row's status, so at most one row looks selected.
                radioOn.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding("BuzzerStatus", converter: new EqualConverter(), converterParameter: status));
                ((System.Collections.Generic.ICollection<View>)radio.Children).Add(radioOn);

                option.Children.Add(radio);

                var name = new Label();
                name.SetBinding(Label.TextProperty,
                    new Binding(".", converter: (IValueConverter)ProvideValue(new BuzzerStatusName()), converterParameter: status));
                name.Style = (Style)FindResource("ValueTextBold");
                name.Margin = new Thickness(10, 0, 0, 0);
                option.Children.Add(name);

                return option;
            }

            private View CreateBuzzerHint(BuzzerStatus status)
            {
                var hint = new Label
                {
                    FontFamily = (OnPlatform<string>)FindResource("Regular"),
                    FontSize = 14,
                    TextColor = new Color(0.2, 0.2, 0.2, 1),
                    Margin = new Thickness(35, -6, 10, 8)
                };

                // The hint text is computed from two device CO2 values together with the option's
                // status, so it updates when either value changes.
                var text = new MultiBinding
                {
                    Converter = (IMultiValueConverter)ProvideValue(new Co2BuzzerText()),
                    ConverterParameter = status
                };
                text.Bindings.Add(new Binding("Device.CO2LevelRed"));
                text.Bindings.Add(new Binding("Device.CO2LevelIndication"));
                hint.SetBinding(Label.TextProperty, text);

                return hint;
            }

            private static object ProvideValue(IMarkupExtension extension)
            {
                // Calls the markup extension with a null service provider.
                return extension.ProvideValue(null);
            }

            /// <summary>
            /// Parents are searched in array order and the first hit wins; application resources
            /// are tried next, and null is returned when neither has the key.
            /// </summary>
            private object FindResource(string key)
            {
                if (parentValues != null)
                {
                    foreach (var parent in parentValues)
                    {
                        if (parent is VisualElement element && element.Resources != null
                            && element.Resources.TryGetValue(key, out object value))
                        {
                            return value;
                        }
                    }
                }

                if (Application.Current != null && Application.Current.Resources != null
                    && Application.Current.Resources.TryGetValue(key, out object appValue))
                {
                    return appValue;
                }

                return null;
            }
        }
    }
}
