/*
 * Builds the cell shown on the calibration page. From top to bottom it holds a header and value
 * for the last calibration, the about text with a warning row, an error panel, a recalibrate
 * button, a progress panel with cancel, and a start button. Every binding uses the element named
 * CalibrationPageReference as its source, so paths start at that element's BindingContext rather
 * than the cell's. Panel visibility follows HasError, CalibrationError and Calibrating. Fonts come
 * from FindStaticResource, and the buttons call root's handlers.
 */
using System;
using global::System.Collections.Generic;
using global::System.Linq;
using global::System.Text;
using global::System.Threading.Tasks;
using global::System.Xml;
using global::Xamarin.Forms;
using global::Xamarin.Forms.Internals;
using global::Xamarin.Forms.Xaml;

namespace ZalsaRio.Views
{
    public partial class DeviceCalibrationPage : global::Xamarin.Forms.ContentPage
    {
        private sealed partial class CalibrationCellTemplate
        {
            /// <summary>
            /// Each call builds a new view tree and its own name scope, so cells created from this
            /// template share no views.
            /// </summary>
            internal object LoadDataTemplate()
            {
                var darkText = new Color(0.20000000298023224, 0.20000000298023224, 0.20000000298023224, 1d);
                var headerBackground = new Color(0.8823529481887817, 0.8823529481887817, 0.8823529481887817, 1d);
                var accentRed = new Color(0.8117647171020508, 0.11764705926179886, 0.18039216101169586, 1d);
                // The lookup throws if the key is missing, and the cast requires an
                // OnPlatform<string>. That value converts implicitly to string when it is assigned
                // to FontFamily below.
                var regularFont = (OnPlatform<string>)FindStaticResource("Regular");
                var semiBoldFont = (OnPlatform<string>)FindStaticResource("SemiBold");
                // Looked up by name on root once per cell; every binding below passes this object
                // as its source.
                var pageReference = root.FindByName<object>("CalibrationPageReference");

                var cell = new ViewCell();
                var nameScope = new NameScope();
                // A separate scope per cell keeps the "txtStatus" name registered below from
                // clashing between cells.
                NameScope.SetNameScope(cell, nameScope);

                var container = new StackLayout { Orientation = StackOrientation.Vertical };

                // Last calibration header
                var lastCalibrationHeader = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HeightRequest = 45d,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    BackgroundColor = headerBackground
                };
                var lastCalibrationHeaderLabel = new Label
                {
                    TextColor = darkText,
                    HorizontalOptions = LayoutOptions.Start,
                    Margin = new Thickness(20d, 0d, 0d, 8d),
                    FontFamily = regularFont,
                    VerticalOptions = LayoutOptions.End
                };
                ((INameScope)nameScope).RegisterName("txtStatus", lastCalibrationHeaderLabel);
                // StyleId gets the registered name only if nothing has set it already.
                if (lastCalibrationHeaderLabel.StyleId == null)
                {
                    lastCalibrationHeaderLabel.StyleId = "txtStatus";
                }
                // The path runs through the source's BindingContext into the Translate indexer
                // with the key lastCalibration; the other headers and descriptions use the same
                // pattern with their own keys.
                lastCalibrationHeaderLabel.SetBinding(Label.TextProperty, new Binding("BindingContext.Translate[lastCalibration]", source: pageReference));
                lastCalibrationHeader.Children.Add(lastCalibrationHeaderLabel);
                container.Children.Add(lastCalibrationHeader);

                // Last calibration value
                var lastCalibrationBody = new StackLayout
                {
                    Margin = new Thickness(20d, 0d, 20d, 0d),
                    BackgroundColor = Color.White,
                    HeightRequest = 40d,
                    VerticalOptions = LayoutOptions.Center,
                    Padding = new Thickness(0d)
                };
                var lastCalibrationLabel = new Label
                {
                    TextColor = darkText,
                    HorizontalOptions = LayoutOptions.Start,
                    FontFamily = regularFont,
                    VerticalOptions = LayoutOptions.End,
                    Margin = new Thickness(0d, 10d, 0d, 0d)
                };
                // Shows the LastCO2CalibrationText of the Device on the page's BindingContext, so
                // it updates when that property notifies.
                lastCalibrationLabel.SetBinding(Label.TextProperty, new Binding("BindingContext.Device.LastCO2CalibrationText", source: pageReference));
                lastCalibrationBody.Children.Add(lastCalibrationLabel);
                container.Children.Add(lastCalibrationBody);

                // About calibration header
                var aboutHeader = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HeightRequest = 45d,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    BackgroundColor = headerBackground
                };
                var aboutHeaderLabel = new Label
                {
                    TextColor = darkText,
                    HorizontalOptions = LayoutOptions.Start,
                    Margin = new Thickness(20d, 0d, 0d, 8d),
                    FontFamily = regularFont,
                    VerticalOptions = LayoutOptions.End
                };
                aboutHeaderLabel.SetBinding(Label.TextProperty, new Binding("BindingContext.Translate[aboutCalibration]", source: pageReference));
                aboutHeader.Children.Add(aboutHeaderLabel);
                container.Children.Add(aboutHeader);

                // About calibration body
                var aboutBody = new StackLayout
                {
                    Margin = new Thickness(20d, 0d, 20d, 0d),
                    BackgroundColor = Color.White,
                    HeightRequest = 600d
                };

                // CreateDescriptionLabel gives every description the same 15-point, word-wrapped
                // style and differs only in the translation path.
                aboutBody.Children.Add(CreateDescriptionLabel("BindingContext.Translate[aboutCalibration2]", regularFont, darkText, pageReference));

                var warningRow = new StackLayout { Orientation = StackOrientation.Horizontal };
                // A fixed 26 by 26 icon sits at the start of the row, vertically centred beside
                // the warning text.
                warningRow.Children.Add(new Image
                {
                    Source = ImageSource.FromFile("failed.png"),
                    HeightRequest = 26d,
                    HorizontalOptions = LayoutOptions.Start,
                    WidthRequest = 26d,
                    VerticalOptions = LayoutOptions.Center
                });
                var warningLabel = CreateDescriptionLabel("BindingContext.Translate[calibrationWarning]", regularFont, darkText, pageReference);
                // EndAndExpand lets the warning label take the row width left over after the icon.
                warningLabel.HorizontalOptions = LayoutOptions.EndAndExpand;
                warningLabel.VerticalOptions = LayoutOptions.Center;
                warningRow.Children.Add(warningLabel);
                aboutBody.Children.Add(warningRow);

                aboutBody.Children.Add(CreateDescriptionLabel("BindingContext.Translate[calibrationDescription]", regularFont, darkText, pageReference));
                aboutBody.Children.Add(CreateDescriptionLabel("BindingContext.Translate[calibrationDescription1]", regularFont, darkText, pageReference));
                aboutBody.Children.Add(CreateDescriptionLabel("BindingContext.Translate[calibrationDescription2]", regularFont, darkText, pageReference));

                // Error message
                var errorPanel = new StackLayout
                {
                    Margin = new Thickness(0d, 15d, 0d, 0d),
                    BackgroundColor = accentRed
                };
                // The red error panel is shown only while HasError is true, and its label shows
                // ErrorMessage.
                errorPanel.SetBinding(VisualElement.IsVisibleProperty, new Binding("BindingContext.HasError", source: pageReference));
                var errorLabel = new Label
                {
                    FontFamily = regularFont,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    TextColor = Color.White
                };
                errorLabel.SetBinding(Label.TextProperty, new Binding("BindingContext.ErrorMessage", source: pageReference));
                errorPanel.Children.Add(errorLabel);
                aboutBody.Children.Add(errorPanel);

                // Recalibrate after an error
                var recalibratePanel = new StackLayout
                {
                    Spacing = 0d,
                    Margin = new Thickness(0d, 10d, 0d, 0d)
                };
                // Follows CalibrationError, a separate flag from HasError, so the error text and
                // the recalibrate button can appear independently.
                recalibratePanel.SetBinding(VisualElement.IsVisibleProperty, new Binding("BindingContext.CalibrationError", source: pageReference));
                var recalibrateButton = new Button
                {
                    TextColor = Color.White,
                    FontFamily = semiBoldFont,
                    BackgroundColor = accentRed,
                    WidthRequest = 320d,
                    HeightRequest = 49d,
                    CornerRadius = 0
                };
                recalibrateButton.SetBinding(Button.TextProperty, new Binding("BindingContext.Translate[reCalibrate]", source: pageReference));
                // Recalibrate calls the same ShowStartCalibrationPopup handler as the start button below.
                recalibrateButton.Clicked += new EventHandler(root.ShowStartCalibrationPopup);
                recalibratePanel.Children.Add(recalibrateButton);
                aboutBody.Children.Add(recalibratePanel);

                // Calibration in progress
                var progressPanel = new StackLayout { Margin = new Thickness(0d, 10d, 0d, 0d) };
                // The progress panel with its time, bar and cancel button shows only while
                // Calibrating is true.
                progressPanel.SetBinding(VisualElement.IsVisibleProperty, new Binding("BindingContext.Calibrating", source: pageReference));
                var inProgressLabel = new Label
                {
                    FontFamily = regularFont,
                    Margin = new Thickness(0d, 0d, 0d, 10d)
                };
                inProgressLabel.SetBinding(Label.TextProperty, new Binding("BindingContext.Translate[calibrationInProgress]", source: pageReference));
                progressPanel.Children.Add(inProgressLabel);
                var timeLeftLabel = new Label { FontFamily = regularFont };
                // TimeLeftText is shown as given; this cell does no formatting.
                timeLeftLabel.SetBinding(Label.TextProperty, new Binding("BindingContext.TimeLeftText", source: pageReference));
                progressPanel.Children.Add(timeLeftLabel);
                var progressBar = new ProgressBar
                {
                    Margin = new Thickness(0d, 0d, 0d, 10d),
                    ProgressColor = new Color(0d, 0.7843137383460999, 0.7843137383460999, 1d)
                };
                // ProgressBar draws progress on a 0 to 1 scale, so a CalibrationProgress of 0.25
                // fills a quarter of the bar.
                progressBar.SetBinding(ProgressBar.ProgressProperty, new Binding("BindingContext.CalibrationProgress", source: pageReference));
                progressPanel.Children.Add(progressBar);
                var cancelButton = new Button
                {
                    TextColor = Color.White,
                    FontFamily = semiBoldFont,
                    BackgroundColor = accentRed,
                    WidthRequest = 320d,
                    HeightRequest = 49d,
                    CornerRadius = 0
                };
                cancelButton.SetBinding(Button.TextProperty, new Binding("BindingContext.Translate[cancel]", source: pageReference));
                // Cancel calls root's CancelCalibration handler.
                cancelButton.Clicked += new EventHandler(root.CancelCalibration);
                progressPanel.Children.Add(cancelButton);
                aboutBody.Children.Add(progressPanel);

                // Start calibration
                var startButton = new Button
                {
                    TextTransform = TextTransform.Uppercase,
                    TextColor = Color.White,
                    Margin = new Thickness(0d, 10d, 0d, 20d),
                    FontFamily = semiBoldFont,
                    BackgroundColor = accentRed,
                    WidthRequest = 320d,
                    HeightRequest = 49d,
                    CornerRadius = 0
                };
                startButton.SetBinding(Button.TextProperty, new Binding("BindingContext.Translate[startCalibration]", source: pageReference));
                startButton.Clicked += new EventHandler(root.ShowStartCalibrationPopup);
                // The converter instance is taken from ProvideValue with a null service provider.
                var inverseBoolConverter = (IValueConverter)new InverseBoolConverter().ProvideValue(null);
                // Driven by the same Calibrating flag as the progress panel, passed through
                // InverseBoolConverter.
                startButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("BindingContext.Calibrating", converter: inverseBoolConverter, source: pageReference));
                aboutBody.Children.Add(startButton);

                container.Children.Add(aboutBody);
                // The finished tree becomes the cell's view only after every child and binding is
                // in place.
                cell.View = container;
                return cell;
            }

            /// <summary>
            /// Builds one description label; path is the binding path evaluated against the source
            /// object.
            /// </summary>
            private static Label CreateDescriptionLabel(string path, string fontFamily, Color textColor, object source)
            {
                var label = new Label
                {
                    FontSize = 15d,
                    FontFamily = fontFamily,
                    LineBreakMode = LineBreakMode.WordWrap,
                    TextColor = textColor
                };
                label.SetBinding(Label.TextProperty, new Binding(path, source: source));
                return label;
            }

            private object FindStaticResource(string key)
            {
                // Searches parentValues in order. Entries that are not a VisualElement, or that
                // have no Resources, are skipped, and the first dictionary containing the key
                // wins.
                if (parentValues != null)
                {
                    foreach (var parent in parentValues)
                    {
                        if (parent is VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out var value))
                        {
                            return value;
                        }
                    }
                }
                // Falls back to the application's resources only when no parent has the key.
                if (Application.Current != null && Application.Current.Resources != null && Application.Current.Resources.TryGetValue(key, out var applicationValue))
                {
                    return applicationValue;
                }
                // With no match anywhere, building the cell stops here, for example if "Regular"
                // or "SemiBold" is not defined.
                throw new InvalidOperationException($"StaticResource not found for key {key}");
            }
        }
    }
}
