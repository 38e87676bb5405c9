/*
 * Declares an Android navigation renderer that only passes its context to the base
 * NavigationRenderer.
 */
using Android.Content;
using Xamarin.Forms.Platform.Android;

namespace ZalsaRio.Droid
{
    public class NavigationPageGradientHeaderRenderer : NavigationRenderer
    {
        public NavigationPageGradientHeaderRenderer(Context context)
            : base(context) { }
    }
}
