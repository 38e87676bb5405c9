using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Core.View;
using Plugin.CurrentActivity;
using AndroidX.AppCompat.App;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZalsaRio.Views
{
    // Learn more about making custom code visible in the Xamarin.Forms previewer
    // by visiting https://aka.ms/xamarinforms-previewer
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FullScreenPage : ContentPage
    {
    }
}
