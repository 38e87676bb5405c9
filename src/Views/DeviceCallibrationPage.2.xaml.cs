using ZalsaRio.Services;
using ZalsaRio.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZalsaRio.Devices;
using ZalsaRio.Controls;
using ZalsaRio.ViewModels;

namespace ZalsaRio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceCalibrationPage : ContentPage
    {
        public DeviceCalibrationPage()
        {
          

            // InitializeComponent must run first; named elements such as popupStartCalibration and
            // ItemsListView stay null until it does.
            InitializeComponent();

          
        }


    }
}
