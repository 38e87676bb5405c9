/*
 * Navigation page whose resizing can be paused: while IgnoreLayoutChange is true, size allocations
 * are not passed to the base class.
 */
namespace ZalsaRio.Views
{
[global::Xamarin.Forms.Xaml.XamlCompilationAttribute(global::Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
public partial class CustomNavigationPage : global::Xamarin.Forms.NavigationPage {
    public CustomNavigationPage() {
        InitializeComponent();
    }

    public CustomNavigationPage(global::Xamarin.Forms.Page root) : 
            base(root) {
        InitializeComponent();
    }

    public bool IgnoreLayoutChange {get; set;}

    protected override void OnSizeAllocated(double width, double height) {
        // When the flag is set, the base call is skipped, so the page does not lay out for this
        // new size.
        if ((this.IgnoreLayoutChange == false)) {
            base.OnSizeAllocated(width, height);
        }
    }
}
}
