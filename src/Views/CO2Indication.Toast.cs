/*
 * Shows a short toast message on this content page through the community toolkit's page extension.
 */
namespace ZalsaRio.Views
{
public partial class CO2Indication : global::Xamarin.Forms.ContentPage {
    private global::System.Threading.Tasks.Task ShowToast(string msg) {
        // 3000 is the toast duration in milliseconds.
        return global::Xamarin.CommunityToolkit.Extensions.PageExtension.DisplayToastAsync(this, msg, 3000);
    }
}
}
