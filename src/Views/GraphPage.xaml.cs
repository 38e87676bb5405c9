/*
 * Shows a history chart for one sensor and measurement type held in GraphViewModel, which asks
 * chartView to redraw through TriggerRedraw. The view model's events are bound only while the page
 * is visible and Graphic exists, tracked by the bound flag, and are rebound when Graphic is
 * replaced. Pan, pinch and double-tap gestures go to the view model and are ignored while Graphic
 * is null. Choosing a measurement type or a sensor pushes a ParameterSelectPage whose callback
 * sets the matching view model property.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZalsaRio.Models;
using ZalsaRio.Services;
using ZalsaRio.ViewModels;

namespace ZalsaRio.Views
{
    /// <summary>
    /// The history chart of one sensor and measurement, with gestures for zoom and pan.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GraphPage : ContentPage
    {
        private readonly GraphViewModel viewModel;
        private readonly DeviceList deviceList;
        /// <summary>
        /// True between BindEvents in OnAppearing and UnBindEvents in OnDisappearing, so events are
        /// never bound twice and never unbound when they were not bound.
        /// </summary>
        private bool bound;
        /// <summary>
        /// Cumulative pan totals from the previous gesture update, kept so that each update passes
        /// on only the movement since the last one.
        /// </summary>
        private double panX, panY;

        public GraphPage(Models.Device device, MeasurementType measurementType, DeviceList deviceList, IBLEService bleService, Preferences preferences)
        {
            InitializeComponent();
            this.deviceList = deviceList;
            BindingContext = viewModel = new GraphViewModel(Navigation, device, measurementType, bleService, preferences);
            viewModel.GraphChartView = chartView;
            chartView.IsVisible = viewModel.ChartReady;
            viewModel.TriggerRedraw = () => chartView.InvalidateSurface();
            viewModel.PropertyChanged += (sender, e) =>
            {
                // A new Graphic while bound gets the events unbound and bound again; while not
                // bound nothing happens here.
                if (e.PropertyName == nameof(GraphViewModel.Graphic) && bound)
                {
                    viewModel.UnBindEvents();
                    viewModel.BindEvents();
                }
                if (e.PropertyName == nameof(GraphViewModel.SelectedMeasurementType))
                    ShowMeasurement();
            };
            // Puts the starting measurement's name on the button before any change notification
            // arrives.
            ShowMeasurement();
        }

        /// <summary>
        /// The translation key is the enum member's name in lower case, so a member named
        /// AirPressure would look up "airpressure".
        /// </summary>
        private string MeasurementName(MeasurementType type) => viewModel.Translate[type.ToString().ToLower()];

        private void ShowMeasurement()
        {
            measurementButton.Text = MeasurementName(viewModel.SelectedMeasurementType);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // With Graphic still null, the events stay unbound until the page appears again.
            if (!bound && viewModel.Graphic != null)
            {
                viewModel.BindEvents();
                bound = true;
            }
        }

        protected override void OnDisappearing()
        {
            if (bound)
            {
                viewModel.UnBindEvents();
                bound = false;
            }
            base.OnDisappearing();
        }

        private async void OnSelectMeasurement(object sender, EventArgs e)
        {
            // Offers every MeasurementType value in enum order, each labelled with its translated
            // name.
            var choices = Enum.GetValues(typeof(MeasurementType)).Cast<MeasurementType>()
                .Select(type => new Parameter { Text = MeasurementName(type), Value = type }).ToList();
            // false marks this as a measurement choice, which gives the page the
            // "selectMeasurement" title.
            await Navigation.PushAsync(new ParameterSelectPage(new ParameterSelectViewModel(false, choices,
                parameter => viewModel.SelectedMeasurementType = (MeasurementType)parameter.Value)));
        }

        private async void OnSelectDevice(object sender, EventArgs e)
        {
            // true marks this as a sensor choice; each entry shows the device's DisplayText and
            // carries the device itself.
            var choices = deviceList.Select(device => new Parameter { Text = device.DisplayText, Value = device }).ToList();
            await Navigation.PushAsync(new ParameterSelectPage(new ParameterSelectViewModel(true, choices,
                parameter => viewModel.Device = (Models.Device)parameter.Value)));
        }

        private void OnPanUpdated(object sender, PanUpdatedEventArgs e)
        {
            if (viewModel.Graphic == null)
                return;
            if (e.StatusType == GestureStatus.Started)
            {
                // A new gesture starts from zero, so that totals from the previous gesture are not
                // subtracted.
                panX = 0;
                panY = 0;
            }
            else if (e.StatusType == GestureStatus.Running)
            {
                // TotalX and TotalY grow over the whole gesture, so the difference is the step:
                // totals of 10 and then 25 give Pan(10, …) and then Pan(15, …).
                viewModel.Pan(e.TotalX - panX, e.TotalY - panY);
                panX = e.TotalX;
                panY = e.TotalY;
            }
        }

        private void OnPinchUpdated(object sender, PinchGestureUpdatedEventArgs e)
        {
            // In Xamarin.Forms, Scale is relative to the previous pinch update, so each Running
            // update passes only that step's zoom factor.
            if (viewModel.Graphic != null && e.Status == GestureStatus.Running)
                viewModel.Pinch(e.Scale);
        }

        private void OnDoubleTapped(object sender, EventArgs e)
        {
            if (viewModel.Graphic != null)
                viewModel.DoubleTap();
        }
    }
}
