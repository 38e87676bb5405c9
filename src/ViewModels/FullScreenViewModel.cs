/*
 * Backs a full-screen reading of one device. Every text and image size is derived from Co2FontSize
 * and from whether Screen is landscape. Closing clears the stored full-screen serial before
 * popping the page.
 */
using System.Threading.Tasks;
using ZalsaRio.Models;
using ZalsaRio.Services.Logger;
using ZalsaRio.Views;
using Xamarin.CommunityToolkit.ObjectModel;
using Xamarin.Forms;
using Device = ZalsaRio.Models.Device;

namespace ZalsaRio.ViewModels
{
	public class FullScreenViewModel : BaseViewModel
	{
		public Preferences Preferences { get; private set; }
		public Device Device { get; private set; }
		public new IAsyncCommand ClosePage { get; private set; }

		private ScreenSize screen = new ScreenSize(0, 0);
		public ScreenSize Screen
		{
			get => screen;
			set => SetProperty(ref screen, value);
		}

		/// <summary>
		/// Setting this raises change notices for all four sizes derived from it.
		/// </summary>
		private double co2FontSize;
		public double Co2FontSize
		{
			get => co2FontSize;
			set => SetProperty(ref co2FontSize, value, () =>
			{
				OnPropertyChanged(nameof(PpmFontSize));
				OnPropertyChanged(nameof(ImageSize));
				OnPropertyChanged(nameof(ImageTranslation));
				OnPropertyChanged(nameof(PpmTranslation));
			});
		}

		public double PpmFontSize
		{
			// E.g. font 120: 50 in landscape (120/12*5), 40 in portrait.
			get => (Co2FontSize / 12) * (Screen.Landscape ? 5 : 4);
		}

		public double ImageSize
		{
			// E.g. font 120: 76.8 in landscape, 126 in portrait. The two translation values below
			// are zero in portrait.
			get => Co2FontSize * (Screen.Landscape ? 0.64 : 1.05);
		}

		public double ImageTranslation
		{
			get => Co2FontSize * (Screen.Landscape ? -0.14 : 0);
		}

		public double PpmTranslation
		{
			get => Co2FontSize * (Screen.Landscape ? 0.0384 : 0);
		}

		public FullScreenViewModel(INavigation navigation, Device device, Preferences preferences)
		{
			AppLogger.LogPageOpen("FullScreen");

			Navigation = navigation;
			Device = device;
			Preferences = preferences;

			ClosePage = new AsyncCommand(NavigateBack);
		}

		async Task NavigateBack()
		{
			try
			{
				SetBusy();
				// Cleared before popping, so the full-screen choice is not kept after leaving.
				Preferences.FullScreenSerial = "";
				await Navigation.PopAsync();
			}
			finally
			{
				ClearBusy();
			}
		}
	}
}
