/*
 * Builds in code the list cell that shows one scanned device. The cell is a ViewCell holding a
 * DFU-mode colour stripe, a row of status icons with the device name, a "PAIR" marker and a red
 * not-connectable message. Visibility, colours and text come from bindings on the cell's binding
 * context (IsInDFUMode, CalibrationStatus, ConnectionStatus, Name), most passed through converters
 * made by ToConverter. Fonts come from FindFont, which searches the parentValues resources before
 * the application resources. Each call to LoadDataTemplate builds a new cell, so every row gets
 * its own controls and name scope.
 */
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace ZalsaRio.Views
{
    public partial class DeviceScan : ContentPage
    {
        private sealed partial class DeviceCellTemplate
        {
            internal object LoadDataTemplate()
            {
                var cell = new ViewCell();
                // The name scope is attached to this cell, so "imgConnStatus" is registered per
                // row and never clashes with other rows.
                var nameScope = new NameScope();
                NameScope.SetNameScope(cell, nameScope);

                // Created first because the calibrating icon's binding takes this image as its
                // converter parameter. It starts hidden and is added to the status row after the
                // pair icons.
                var imgConnStatus = new Image { IsVisible = false };
                ((INameScope)nameScope).RegisterName("imgConnStatus", imgConnStatus);
                // The registered name becomes the StyleId only when none has been set.
                if (imgConnStatus.StyleId == null)
                {
                    imgConnStatus.StyleId = "imgConnStatus";
                }

                var cellLayout = new StackLayout
                {
                    BackgroundColor = Color.White,
                    Margin = new Thickness(20, 5, 20, 0)
                };

                // A 3-unit-high strip whose background colour is converted from IsInDFUMode.
                var dfuStripe = new StackLayout { HeightRequest = 3 };
                dfuStripe.SetBinding(VisualElement.BackgroundColorProperty,
                    new Binding("IsInDFUMode", converter: ToConverter(new DeviceInDFUModeBackground())));
                cellLayout.Children.Add(dfuStripe);

                var rowLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 10
                };

                // An empty, zero-width label with height 48 sets the row's minimum height without
                // showing anything.
                var spacerLabel = new Label
                {
                    TextColor = Color.FromHex("#3F3F3F"),
                    Text = "",
                    HeightRequest = 48,
                    WidthRequest = 0
                };
                rowLayout.Children.Add(spacerLabel);

                var statusLayout = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    Orientation = StackOrientation.Horizontal,
                    Margin = new Thickness(0, 0, 20, 0)
                };

                var calibratingImage = new Image
                {
                    Source = "calibrationInProcess.png",
                    HeightRequest = 20,
                    VerticalOptions = LayoutOptions.Center
                };
                // The converter parameter is the imgConnStatus image object itself, not a value.
                calibratingImage.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding("CalibrationStatus", converter: ToConverter(new IsCalibrating()), converterParameter: imgConnStatus));
                statusLayout.Children.Add(calibratingImage);

                var calibrationFailedImage = new Image
                {
                    Source = "calibrationFailed.png",
                    HeightRequest = 20,
                    VerticalOptions = LayoutOptions.Center
                };
                calibrationFailedImage.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding("CalibrationStatus", converter: ToConverter(new IsFailedCalibration())));
                statusLayout.Children.Add(calibrationFailedImage);

                var dfuModeImage = new Image
                {
                    HeightRequest = 20,
                    Source = "dfu_mode.png"
                };
                // This icon and the next are both bound straight to IsInDFUMode.
                dfuModeImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsInDFUMode"));
                statusLayout.Children.Add(dfuModeImage);

                var dfuPairImage = new Image
                {
                    Source = "bluetooth_Pair.png",
                    HeightRequest = 20,
                    VerticalOptions = LayoutOptions.Center
                };
                dfuPairImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsInDFUMode"));
                statusLayout.Children.Add(dfuPairImage);

                var pairImage = new Image
                {
                    Source = "bluetooth_Pair.png",
                    HeightRequest = 20,
                    VerticalOptions = LayoutOptions.Center
                };
                // Uses the same picture as the DFU pair icon, but binds IsInDFUMode through
                // InverseBoolConverter.
                pairImage.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding("IsInDFUMode", converter: ToConverter(new InverseBoolConverter())));
                statusLayout.Children.Add(pairImage);

                statusLayout.Children.Add(imgConnStatus);

                var nameLabel = new Label
                {
                    TextColor = Color.FromHex("#3F3F3F"),
                    FontFamily = FindFont("Regular"),
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                };
                nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
                statusLayout.Children.Add(nameLabel);

                rowLayout.Children.Add(statusLayout);

                // EndAndExpand pushes the PAIR marker to the right, while the status layout is
                // StartAndExpand on the left.
                var pairLayout = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    Orientation = StackOrientation.Horizontal,
                    Margin = new Thickness(0, 0, 20, 0)
                };

                var plusImage = new Image
                {
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    Source = "plus_blue.png",
                    WidthRequest = 10,
                    HeightRequest = 10
                };
                pairLayout.Children.Add(plusImage);

                var pairLabel = new Label
                {
                    TextColor = Color.FromHex("#2D9397"),
                    FontFamily = FindFont("SemiBold"),
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    Text = "PAIR"
                };
                pairLayout.Children.Add(pairLabel);

                rowLayout.Children.Add(pairLayout);
                cellLayout.Children.Add(rowLayout);

                // The negative top margin pulls the message up under the row.
                var notConnectableLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    TextColor = Color.FromHex("#CF1E2E"),
                    FontFamily = FindFont("Regular"),
                    Margin = new Thickness(0, -5, 0, 10)
                };
                // Both visibility and text come from ConnectionStatus, through two separate
                // converters.
                notConnectableLabel.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding("ConnectionStatus", converter: ToConverter(new IsNotConnectable())));
                notConnectableLabel.SetBinding(Label.TextProperty,
                    new Binding("ConnectionStatus", converter: ToConverter(new NotConnectableTranslate())));
                cellLayout.Children.Add(notConnectableLabel);

                cell.View = cellLayout;
                return cell;
            }

            /// <summary>
            /// If the markup extension is already a converter it is used as-is. Otherwise
            /// ProvideValue is called with a null service provider and the result is cast, which
            /// throws InvalidCastException if it is not an IValueConverter.
            /// </summary>
            private static IValueConverter ToConverter(IMarkupExtension extension)
            {
                return extension as IValueConverter ?? (IValueConverter)extension.ProvideValue(null);
            }

            /// <summary>
            /// Returns the font family for a resource key, or null when no string or
            /// OnPlatform&lt;string&gt; resource is found. A null FontFamily leaves the label on
            /// the default font.
            /// </summary>
            private string FindFont(string key)
            {
                object resource = null;
                if (parentValues != null)
                {
                    // Entries are searched in order, and the first VisualElement whose resources
                    // contain the key wins, ending the loop with that resource.
                    foreach (var value in parentValues)
                    {
                        if (value is VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out resource))
                        {
                            break;
                        }
                        resource = null;
                    }
                }

                // Application resources are used only when the key was not found above or
                // parentValues is null.
                if (resource == null && Application.Current != null && Application.Current.Resources != null)
                {
                    Application.Current.Resources.TryGetValue(key, out resource);
                }

                // OnPlatform<string> converts implicitly to string, so this returns the value for
                // the platform the app is running on.
                if (resource is OnPlatform<string> onPlatform)
                {
                    return onPlatform;
                }
                // A resource of any other type gives null here rather than an exception.
                return resource as string;
            }
        }
    }
}
