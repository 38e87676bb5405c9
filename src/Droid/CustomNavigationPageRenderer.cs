/*
 * Lays out an Android navigation page that stretches its page content to the full bounds of the
 * renderer. The toolbar keeps the base layout. It suppresses the CustomNavigationPage's own layout
 * handling while the base renderer runs, then sets ContainerArea in device-independent units.
 */
using AndroidX.AppCompat.Widget;
using ZalsaRio.Views;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms.Platform.Android.AppCompat;
using Android.Content;
using Android.Views;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;

namespace ZalsaRio.Droid
{
    public class CustomNavigationPageRenderer : NavigationPageRenderer
    {
        public CustomNavigationPageRenderer(Context context)
            : base(context)
        {
        }

        IPageController PageController => Element;

        /// <summary>
        /// Null when Element is not a CustomNavigationPage, and OnLayout dereferences it without a
        /// check, so this renderer must only host that page type.
        /// </summary>
        CustomNavigationPage CustomNavigationPage => Element as CustomNavigationPage;

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            // Ignore layout changes during manual measure/layout by CustomNavigationPage
            CustomNavigationPage.IgnoreLayoutChange = true;

            base.OnLayout(changed, l, t, r, b);

            // Cleared after the base layout so later layout changes reach the page again.
            CustomNavigationPage.IgnoreLayoutChange = false;

            // The value is the whole height of the renderer. FromPixels turns pixels into
            // device-independent units: at density 3, 1080 by 1920 px gives 360 by 640.
            var statusbarHeight = b - t;
            PageController.ContainerArea = new Rectangle(0, 0, Context.FromPixels(r - l), Context.FromPixels(statusbarHeight));

            for (var i = 0; i < ChildCount; i++)
            {
                var view = GetChildAt(i);
                // Only non-toolbar children are stretched, so pages span the area behind the
                // toolbar.
                if (!(view is Toolbar))
                    view.Layout(0, 0, r - l, b - t);
            }
        }
    }
}
