/*
 * Drives the chart page for one device and one measurement type. Changing the device, the selected
 * type or the orientation reruns LoadGraph. LoadGraph picks the device's chart, fills today's
 * min/max value and time labels in the user's units, and does more only when the device/type pair
 * differs from the last one loaded. In that case it resets the loading state, may start a BLE log
 * download, restores the saved zoom and draws the chart if it has data. Gestures are forwarded to
 * the chart, and the resulting zoom range is saved on the device. BindEvents/UnBindEvents redraw
 * the chart when new log data arrives. Sharing first waits, behind a cancellable progress dialog,
 * until all four full charts are loaded.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Windows.Input;
using Microcharts.Forms;
using Acr.UserDialogs;
using Xamarin.CommunityToolkit.ObjectModel;
using Xamarin.Forms;
using ZalsaRio.Models;
using ZalsaRio.Services;

namespace ZalsaRio.ViewModels
{
    public class GraphViewModel : BaseViewModel
    {
        /// <summary>
        /// The view assigns this so the view model can request a repaint after zoom, pan or data
        /// changes.
        /// </summary>
        public delegate void TriggerRedrawDelegate();

        /// <summary>
        /// The GraphChartView setter holds this lock while it swaps the view and attaches the
        /// chart.
        /// </summary>
        public object ChartLock = new object();

        private ChartView graphChartView;
        public ChartView GraphChartView
        {
            get
            {
                return graphChartView;
            }
            set
            {
                // If a graph is already loaded when the view is assigned, its chart is attached at
                // once. Otherwise LoadGraph attaches it later.
                lock (ChartLock)
                {
                    graphChartView = value;
                    if (Graphic != null)
                    {
                        graphChartView.Chart = Graphic.LineChart;
                    }
                }
            }
        }

        public Preferences Preferences { get; private set; }
        IBLEService BleService { get; set; }

        Models.Device device;
        public Models.Device Device
        { 
            get 
            {
                return device;
            }
            set
            {
                // A new device reloads the graph through the change callback.
                SetProperty(ref device, value, () => 
                {
                    LoadGraph();
                });
            } 
        }

        bool co2Selected;
        public bool Co2Selected 
        { 
            get
            {
                return co2Selected;
            }
            set
            {
                // The four selection flags reload the graph from their callbacks. The graph still
                // depends only on SelectedMeasurementType.
                SetProperty(ref co2Selected, value, () =>
                {
                    LoadGraph();
                });
            }
        }

        bool tempSelected;
        public bool TempSelected 
        { 
            get
            {
                return tempSelected;
            }
            set
            {
                SetProperty(ref tempSelected, value, () =>
                {
                    LoadGraph();
                });
            }
        }

        bool humiSelected;
        public bool HumiSelected 
        { 
            get
            {
                return humiSelected;
            }
            set
            {
                SetProperty(ref humiSelected, value, () =>
                {
                    LoadGraph();
                });
            }
        }

        bool presSelected;
        public bool PresSelected 
        { 
            get
            {
                return presSelected;
            }
            set
            {
                SetProperty(ref presSelected, value, () =>
                {
                    LoadGraph();
                });
            }
        }

        public bool portraitMode = false;
        public bool PortraitMode
        {
            get 
            {
                return portraitMode;
            }
            set
            {
                // An orientation change reloads the graph.
                SetProperty(ref portraitMode, value, () =>
                {
                    LoadGraph();
                });
            }
        }

        float chartLoadProgress;
        public float ChartLoadProgress
        {
            get { return chartLoadProgress; }
            set
            {
                SetProperty(ref chartLoadProgress, value);
            }
        }

        string chartMinVal;
        public string ChartMinVal
        {
            get { return chartMinVal; }
            set
            {
                SetProperty(ref chartMinVal, value);
            }
        }

        string chartMaxVal;
        public string ChartMaxVal
        {
            get { return chartMaxVal; }
            set
            {
                SetProperty(ref chartMaxVal, value);
            }
        }

        string chartMinTime;
        public string ChartMinTime
        {
            get { return chartMinTime; }
            set
            {
                SetProperty(ref chartMinTime, value);
            }
        }

        string chartMaxTime;
        public string ChartMaxTime
        {
            get { return chartMaxTime; }
            set
            {
                SetProperty(ref chartMaxTime, value);
            }
        }

        bool chartReady;
        public bool ChartReady
        {
            get { return chartReady; }
            set
            {
                SetProperty(ref chartReady, value);
            }
        }

        bool chartLoading;
        public bool ChartLoading
        {
            get { return chartLoading; }
            set
            {
                SetProperty(ref chartLoading, value);
            }
        }

        MeasurementType selectedMeasurementType;
        public MeasurementType SelectedMeasurementType
        {
            get
            {
                return selectedMeasurementType;
            }
            set
            {
                SetProperty(ref selectedMeasurementType, value, () =>
                {
                    // The chosen type is recorded on the device. This needs Device to be set, so
                    // the constructor assigns Device first.
                    Device.LastOpenedChartType = SelectedMeasurementType;
                    LoadGraph();
                });
            }
        }


        public TriggerRedrawDelegate TriggerRedraw { get; set; }


        /// <summary>
        /// boundGraphic remembers the chart BindEvents subscribed to, so UnBindEvents can detach
        /// from it after Graphic changes.
        /// </summary>
        Services.Chart graphic, boundGraphic;
        public Services.Chart Graphic
        {
            get
            {
                return graphic;
            }
            set 
            { 
                SetProperty(ref graphic, value);
            }
        }


        public IAsyncCommand ClosePage { get; private set; }
        public IAsyncCommand ShareData { get; private set; }
        public Command CancelShare { get; private set; }

        public ICommand ChangeMeasurementCommand
        {
            get { return new Command<MeasurementType>((measurement) => { SelectedMeasurementType = measurement; }); }
        }

        /// <summary>
        /// Holds the device name and type of the last chart whose loading state was reset. It
        /// starts with a null name.
        /// </summary>
        ChartCompare previousLoadedChart = new ChartCompare(null, MeasurementType.Co2);

        CancellationTokenSource loadingCancellation;

        CancellationToken loadingShare = CancellationToken.None;
        public CancellationToken LoadingShare 
        { 
            get 
            { 
                return loadingShare;
            }
            set
            {
                SetProperty(ref loadingShare, value);
            }
        
        }

        public GraphViewModel(INavigation navigation, Models.Device device, 
                              MeasurementType measurementType, IBLEService bleService, Preferences preferences)
        {
            Navigation = navigation;
            BleService = bleService;
            Preferences = preferences;

            // Device must be assigned before SelectedMeasurementType, because that setter's
            // callback writes Device.LastOpenedChartType.
            Device = device;

            SelectedMeasurementType = measurementType;

            // Exactly one flag matches the starting type. Each setter reruns LoadGraph, but once
            // the device/type pair matches previousLoadedChart, those calls only refresh labels.
            Co2Selected = SelectedMeasurementType == MeasurementType.Co2;
            TempSelected = SelectedMeasurementType == MeasurementType.Temperature;
            HumiSelected = SelectedMeasurementType == MeasurementType.Humidity;
            PresSelected = SelectedMeasurementType == MeasurementType.Pressure;

            ClosePage = new AsyncCommand(DoClosePage);
            // Sharing can only start while the page is not busy.
            ShareData = new AsyncCommand(LoadAndShareData, NotBusy);
            // Cancel is enabled only while LoadingShare holds a real token.
            CancelShare = new Command(() =>
            {
                loadingCancellation?.Cancel();
            }, () => LoadingShare != CancellationToken.None);
        }

        void LoadGraph()
        {
            // Without a device the graph is cleared and no labels change.
            if (Device == null)
            {
                Graphic = null; 
                return;
            }

            Graphic = Device.GetChart(SelectedMeasurementType);

            // If the device has no chart for this type, labels and loading flags stay as they
            // were.
            if (Graphic == null)
            {
                return;
            }

            // Attaches the chart to the view and passes the view's height to the chart.
            if (GraphChartView != null)
            {
                GraphChartView.Chart = Graphic.LineChart; 
                Graphic.LineChart.DIPHeight = GraphChartView.Height;
            }
            

            // DayBounds is indexed by today's date; if there is no entry the lookup throws and the
            // labels are emptied.
            try
            {
                // CO2 and humidity bounds show as raw numbers. Temperature is converted from
                // Celsius and formatted to one decimal, so a minimum of 21.456 prints as "21.5".
                // Pressure is converted from Pa with a unit-specific format. A NaN bound becomes
                // an empty label.
                switch(SelectedMeasurementType)
                {
                    case MeasurementType.Co2:
                    case MeasurementType.Humidity:
                        ChartMinVal = double.IsNaN(Graphic.LineChart.DayBounds[DateTime.Now.Date].Min) ? "" : Graphic.LineChart.DayBounds[DateTime.Now.Date].Min.ToString();
                        ChartMaxVal = double.IsNaN(Graphic.LineChart.DayBounds[DateTime.Now.Date].Max) ? "" : Graphic.LineChart.DayBounds[DateTime.Now.Date].Max.ToString();
                        break;
                    case MeasurementType.Temperature:
                        ChartMinVal = double.IsNaN(Graphic.LineChart.DayBounds[DateTime.Now.Date].Min) ? "" : 
                                      string.Format("{0:0.0}", TemperatureUnitExtended.FromCelsius(Preferences.Temperature, Graphic.LineChart.DayBounds[DateTime.Now.Date].Min));
                        ChartMaxVal = double.IsNaN(Graphic.LineChart.DayBounds[DateTime.Now.Date].Max) ? "" : string.Format("{0:0.0}", TemperatureUnitExtended.FromCelsius(Preferences.Temperature, Graphic.LineChart.DayBounds[DateTime.Now.Date].Max));
                        break;
                    case MeasurementType.Pressure:
                        ChartMinVal = double.IsNaN(Graphic.LineChart.DayBounds[DateTime.Now.Date].Min) ? "" : 
                                      string.Format(PressureUnitExtended.FormatStr(Preferences.Pressure), PressureUnitExtended.FromPa(Preferences.Pressure, Graphic.LineChart.DayBounds[DateTime.Now.Date].Min));
                        ChartMaxVal = double.IsNaN(Graphic.LineChart.DayBounds[DateTime.Now.Date].Max) ? "" : 
                                      string.Format(PressureUnitExtended.FormatStr(Preferences.Pressure), PressureUnitExtended.FromPa(Preferences.Pressure, Graphic.LineChart.DayBounds[DateTime.Now.Date].Max));
                        break;
                }
                ChartMinTime = Graphic.LineChart.DayBounds[DateTime.Now.Date].Mintime;
                ChartMaxTime = Graphic.LineChart.DayBounds[DateTime.Now.Date].Maxtime;
            }
            catch
            {
                // Any failure, such as no DayBounds entry for today, empties all four labels
                // together.
                ChartMinVal = ChartMaxVal = ChartMinTime = ChartMaxTime = "";
            }

            var compare = new ChartCompare(Device.Name, SelectedMeasurementType);

            // The reset below runs only when the device or the type changed. A GraphDataId refresh
            // of the same chart skips it.
            if (previousLoadedChart != compare)
            {
                previousLoadedChart = compare; 
             
                Title = Device.DisplayText;

                ChartLoading = true;
                ChartReady = false;
                ChartLoadProgress = 0;
                if (GraphChartView != null)
                {
                    // The view stays hidden until DrawGraph sets its visibility from ChartReady.
                    GraphChartView.IsVisible = false;
                }

                // A download starts only when the chart reports it needs one and BLE is ready.
                // Progress values go to ChartLoadProgress.
                if (Graphic.ShouldUpdate() && Device.BLEReady())
                {
                    BleService.LoadDataLog(Device, SelectedMeasurementType, (progress) =>
                    {
                        ChartLoadProgress = progress;
                    });
                }

                // Restores the range saved by OnZoomChanged, so the last zoom survives reloads.
                if (Device.BigGraphZoomedRange.HasValue)
                {
                    Graphic.LineChart.SetZoom(Device.BigGraphZoomedRange.Value);
                }

                // Without data, ChartLoading stays true until a GraphDataId change calls
                // DrawGraph.
                if (Graphic.HasData)
                {
                    DrawGraph();
                }

                TriggerRedraw?.Invoke();
            }
        }

        void DrawGraph()
        {
            ChartLoading = false;
            ChartReady = Graphic.HasData;
            // The view's visibility and label size are set on the main thread, because they are
            // view properties.
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                if (GraphChartView != null)
                {
                    GraphChartView.IsVisible = ChartReady;
                    GraphChartView.Chart.LabelTextSize = 4;
                }
            });
            TriggerRedraw?.Invoke();
        }


        /// <summary>
        /// Pan, Pinch and DoubleTap share one pattern: the chart computes the new range, the view
        /// repaints, and the range is stored on the device.
        /// </summary>
        public void Pan(double diffx, double diffy)
        {
            var newZoom = Graphic.LineChart.Pan(diffx, diffy);

            TriggerRedraw?.Invoke();

            OnZoomChanged(newZoom);
        }

        public void Pinch(double scale)
        {
            var newZoom = Graphic.LineChart.Pinch(scale);

            TriggerRedraw?.Invoke();

            OnZoomChanged(newZoom);
        }

        public void DoubleTap() 
        {
            var newZoom =  Graphic.LineChart.DoubleTap();

            TriggerRedraw?.Invoke();

            OnZoomChanged(newZoom);
        }

        void OnZoomChanged(KeyValuePair<double, double> newZoom)
        {
            // LoadGraph reapplies this stored range the next time a chart for this device is
            // loaded.
            Device.BigGraphZoomedRange = newZoom;
        }

        /// <summary>
        /// Paired with UnBindEvents, which detaches from the chart bound here even after Graphic
        /// has changed, so the handler never stays attached to an old chart.
        /// </summary>
        public void BindEvents()
        {
            boundGraphic = Graphic;
            Graphic.PropertyChanged += Graphic_PropertyChanged;
        }

        void Graphic_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // GraphDataId changing means new log data has arrived: today's min/max are read again
            // and the chart is redrawn.
            if (e.PropertyName == "GraphDataId")
            {
                LoadGraph();
                DrawGraph();
            }
        }

        public void UnBindEvents()
        {
            // Detaches from the chart that was bound, not from the current Graphic.
            boundGraphic.PropertyChanged -= Graphic_PropertyChanged;
        }

        public string ActiveCO2Color(string value)
        {
            var indication = Device.CO2LevelIndication.ToString();
            return "";
        }

        async Task LoadAndShareData()
        {
            try
            {
                SetBusy();

                // For example, FullGraphCount 2 gives 50, which is below 100, so loading starts.
                var loadingPerc = 25 * Device.FullGraphCount; //each valid full chart is 1/4th of progress bar

                if (loadingPerc < 100) //at least one of full charts is not loaded
                {
                    // Requests downloads for the full charts that need one before the wait loop
                    // starts.
                    LoadGraphData();

                    CancellationTokenSource csource = new CancellationTokenSource();
                    var ctoken = csource.Token;

                    // The dialog's cancel button cancels csource, which ends the loop. Disposing
                    // the dialog at the end of the using block closes it.
                    using (var dlg = Acr.UserDialogs.UserDialogs.Instance.Progress(Translate["loadingData"], () =>
                    {
                        csource.Cancel();
                    }, Translate["cancel"], true, MaskType.Black))
                    {
                        // Polls every two seconds until all four full charts count as loaded or
                        // the user cancels.
                        while (loadingPerc != 100 && !ctoken.IsCancellationRequested)
                        {
                            // Shows 15 points more than the loaded share, for example 65% when two
                            // charts are loaded.
                            dlg.PercentComplete = loadingPerc + 15;

                            try
                            {
                                // A cancellation during the wait throws TaskCanceledException,
                                // which is caught. The count is then re-read and the loop
                                // condition ends the loop.
                                await Task.Delay(TimeSpan.FromSeconds(2), ctoken);
                            }
                            catch (TaskCanceledException)
                            {
                                //cancelled, stop waiting
                            }

                            loadingPerc = 25 * Device.FullGraphCount; //each valid full chart is 1/4th of progress bar
                            if (loadingPerc == 100 && !csource.IsCancellationRequested)
                            {
                                //if completed and not cancelled, cancel the CTOKEN, canceling dialog
                                try
                                {
                                    // Marks the token cancelled once everything is loaded. The
                                    // loop also exits, because loadingPerc is now 100.
                                    csource.Cancel();
                                }
                                catch
                                {

                                }
                                
                            }
                        }
                    }
                }

                // After a cancel with charts still missing, loadingPerc is below 100 and nothing
                // is shared.
                if (loadingPerc == 100) //loaded all charts
                {
                    await Device.ShareData();
                }
            }
            finally
            {
                // Runs in finally, so the busy state clears even if sharing throws.
                ClearBusy();
            }
        }

        public void LoadGraphData()
        {
            // If BLE is not ready, no download starts and the share loop can only wait or be
            // cancelled.
            if (!Device.BLEReady())
            {
                return;
            }
            // Each full chart is requested on its own, and only when it reports that it needs an
            // update.
            if (Device.TemperatureChartFull.ShouldUpdate())
            {
                BleService.LoadDataLog(Device, MeasurementType.Temperature);
            }
            if (Device.CO2ChartFull.ShouldUpdate())
            {
                BleService.LoadDataLog(Device, MeasurementType.Co2);
            }
            if (Device.PressureChartFull.ShouldUpdate())
            {
                BleService.LoadDataLog(Device, MeasurementType.Pressure);
            }
            if (Device.HumidityChartFull.ShouldUpdate())
            {
                BleService.LoadDataLog(Device, MeasurementType.Humidity);
            }
        }
    }
}
