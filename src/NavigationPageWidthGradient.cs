/*
 * Adds two bindable colors, left and right, to a navigation page whose root page is passed
 * straight to the base constructor; this class only stores the colors and does no drawing itself.
 */
using Xamarin.Forms;

namespace ZalsaRio
{
    public class NavigationPageWidthGradient : NavigationPage
    {
        public NavigationPageWidthGradient(Page root) : base(root)
        {

        }

        /// <summary>
        /// Defaults to #7a8c92 and binds two-way, so a bound source is updated when the page sets
        /// the value.
        /// </summary>
        public static readonly BindableProperty RightColorProperty = BindableProperty.Create(
            "RightColor", typeof(Color), typeof(NavigationPageWidthGradient), Color.FromHex("#7a8c92"),
            BindingMode.TwoWay,
            null
        );

        /// <summary>
        /// Same settings as RightColorProperty, but defaults to #6f8187.
        /// </summary>
        public static readonly BindableProperty LeftColorProperty = BindableProperty.Create(
            "LeftColor", typeof(Color), typeof(NavigationPageWidthGradient), Color.FromHex("#6f8187"),
            BindingMode.TwoWay,
            null
        );

        public Color RightColor
        {
            get => (Color)GetValue(RightColorProperty);
            set { SetValue(RightColorProperty, value); }
        }

        public Color LeftColor
        {
            get => (Color)GetValue(LeftColorProperty);
            set { SetValue(LeftColorProperty, value); }
        }
    }
}
