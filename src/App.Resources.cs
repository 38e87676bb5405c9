/*
 * Fills the app-wide resource dictionary with colors, fonts and styles.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace ZalsaRio
{
    public partial class App : Application
    {
        /// <summary>
        /// Entries are added in order because later styles read earlier keys from the dictionary.
        /// </summary>
        void InitializeComponent()
        {
            var resources = new ResourceDictionary();
            Resources = resources;

            Color BgColor = new Color(0, 0, 0, 1);
            Color ActiveText = new Color(0.20000000298023224, 0.20000000298023224, 0.20000000298023224, 1);
            Color InactiveText = new Color(0.20000000298023224, 0.20000000298023224, 0.20000000298023224, 0.3019607961177826);
            Color ActiveDarkText = new Color(0.8823529481887817, 0.8823529481887817, 0.8823529481887817, 1);
            Color InactiveDarkText = new Color(0.8823529481887817, 0.8823529481887817, 0.8823529481887817, 0.3019607961177826);
            Color ActiveOption = new Color(0.1764705926179886, 0.5764706134796143, 0.5921568870544434, 1);
            Color InactiveOption = new Color(0.8078431487083435, 0.8078431487083435, 0.8078431487083435, 1);
            Color DashBackground = new Color(0.9411764740943909, 0.9411764740943909, 0.9411764740943909, 1);
            Color DashDarkBackground = new Color(0.1411764770746231, 0.14509804546833038, 0.14901961386203766, 1);
            Color TextBackground = new Color(1, 1, 1, 1);
            Color TextDarkBackground = new Color(0.20000000298023224, 0.20000000298023224, 0.20000000298023224, 1);
            Color PopupBackground = new Color(0.20000000298023224, 0.20000000298023224, 0.20000000298023224, 0.501960813999176);
            Color Green = new Color(0.0313725508749485, 0.5960784554481506, 0.3176470696926117, 1);
            Color Yellow = new Color(0.9490196108818054, 0.5803921818733215, 0, 1);
            Color Red = new Color(0.8117647171020508, 0.11764705926179886, 0.18039216101169586, 1);
            Color StatusBar = new Color(0.1764705926179886, 0.5764706134796143, 0.5921568870544434, 1);
            Color StatusBarText = new Color(1, 1, 1, 1);
            Color DarkStatusBar = new Color(0.1411764770746231, 0.14509804546833038, 0.14901961386203766, 1);
            Color EntryBorder = new Color(0.20000000298023224, 0.20000000298023224, 0.20000000298023224, 0.20000000298023224);
            bool FalseValue = false;
            bool TrueValue = true;

            resources.Add("BgColor", BgColor);
            resources.Add("ActiveText", ActiveText);
            resources.Add("InactiveText", InactiveText);
            resources.Add("ActiveDarkText", ActiveDarkText);
            resources.Add("InactiveDarkText", InactiveDarkText);
            resources.Add("ActiveOption", ActiveOption);
            resources.Add("InactiveOption", InactiveOption);
            resources.Add("DashBackground", DashBackground);
            resources.Add("DashDarkBackground", DashDarkBackground);
            resources.Add("TextBackground", TextBackground);
            resources.Add("TextDarkBackground", TextDarkBackground);
            resources.Add("PopupBackground", PopupBackground);
            resources.Add("Green", Green);
            resources.Add("Yellow", Yellow);
            resources.Add("Red", Red);
            resources.Add("StatusBar", StatusBar);
            resources.Add("StatusBarText", StatusBarText);
            resources.Add("DarkStatusBar", DarkStatusBar);
            resources.Add("EntryBorder", EntryBorder);
            resources.Add("FalseValue", FalseValue);
            resources.Add("TrueValue", TrueValue);
            {
                var themeColor = new Style(typeof(StackLayout));
                themeColor.Setters.Add(new Setter
                {
                    Property = VisualElement.BackgroundColorProperty,
                    Value = new DynamicResource("BgColor")
                });
                resources.Add("ThemeColor", themeColor);
            }
            {
                var navigationPage = new Style(typeof(NavigationPage));
                navigationPage.Setters.Add(new Setter
                {
                    Property = NavigationPage.BarTextColorProperty,
                    Value = Color.Black
                });
                resources.Add(navigationPage);
            }
            {
                var semiBold = new OnPlatform<string>();
                semiBold.Platforms.Add(new On
                {
                    Platform = new List<string>(1) { "Android" },
                    Value = "OpenSans-SemiBold.ttf#Open Sans SemiBold"
                });
                semiBold.Platforms.Add(new On
                {
                    Platform = new List<string>(1) { "iOS" },
                    Value = "Open Sans SemiBold"
                });
                resources.Add("SemiBold", semiBold);
            }
            {
                var semiBoldText = new Style(typeof(Label));
                semiBoldText.Setters.Add(new Setter
                {
                    Property = Label.FontFamilyProperty,
                    Value = "OpenSansSemiBold"
                });
                resources.Add("SemiBoldText", semiBoldText);
            }
            {
                var pageTitle = new Style(typeof(Label));
                pageTitle.Setters.Add(new Setter
                {
                    Property = Label.FontSizeProperty,
                    Value = 15d
                });
                pageTitle.Setters.Add(new Setter
                {
                    Property = Label.TextColorProperty,
                    Value = Color.White
                });
                pageTitle.Setters.Add(new Setter
                {
                    Property = Label.TextTransformProperty,
                    Value = TextTransform.Uppercase
                });
                pageTitle.Setters.Add(new Setter
                {
                    Property = View.HorizontalOptionsProperty,
                    Value = LayoutOptions.Center
                });
                pageTitle.Setters.Add(new Setter
                {
                    Property = View.VerticalOptionsProperty,
                    Value = LayoutOptions.Center
                });
                pageTitle.Setters.Add(new Setter
                {
                    Property = Label.FontFamilyProperty,
                    Value = "OpenSansSemiBold"
                });
                resources.Add("PageTitle", pageTitle);
            }
            {
                var attributeLabel = new Style(typeof(Label));
                attributeLabel.Setters.Add(new Setter
                {
                    Property = Label.FontSizeProperty,
                    Value = 14d
                });
                attributeLabel.Setters.Add(new Setter
                {
                    Property = Label.TextColorProperty,
                    Value = resources["ActiveText"]
                });
                attributeLabel.Setters.Add(new Setter
                {
                    Property = VisualElement.BackgroundColorProperty,
                    Value = resources["TextBackground"]
                });
                attributeLabel.Setters.Add(new Setter
                {
                    Property = View.HorizontalOptionsProperty,
                    Value = LayoutOptions.Start
                });
                attributeLabel.Setters.Add(new Setter
                {
                    Property = View.VerticalOptionsProperty,
                    Value = LayoutOptions.Center
                });
                attributeLabel.Setters.Add(new Setter
                {
                    Property = Label.FontFamilyProperty,
                    Value = "OpenSansRegular"
                });
                resources.Add("AttributeLabel", attributeLabel);
            }
            {
                var sectionLabel = new Style(typeof(Label));
                sectionLabel.Setters.Add(new Setter
                {
                    Property = Label.FontSizeProperty,
                    Value = 13d
                });
                sectionLabel.Setters.Add(new Setter
                {
                    Property = Label.TextColorProperty,
                    Value = new Color(0.20000000298023224, 0.20000000298023224, 0.20000000298023224, 1)
                });
                sectionLabel.Setters.Add(new Setter
                {
                    Property = View.HorizontalOptionsProperty,
                    Value = LayoutOptions.Start
                });
                sectionLabel.Setters.Add(new Setter
                {
                    Property = Label.FontFamilyProperty,
                    Value = "OpenSansRegular"
                });
                sectionLabel.Setters.Add(new Setter
                {
                    Property = Label.TextTransformProperty,
                    Value = TextTransform.Uppercase
                });
                sectionLabel.Setters.Add(new Setter
                {
                    Property = View.MarginProperty,
                    Value = new Thickness(20d, 15d)
                });
                resources.Add("SectionLabel", sectionLabel);
            }
            {
                var textLable = new Style(typeof(Label));
                textLable.Setters.Add(new Setter
                {
                    Property = Label.FontSizeProperty,
                    Value = 14d
                });
                textLable.Setters.Add(new Setter
                {
                    Property = Label.TextColorProperty,
                    Value = new Color(0.20000000298023224, 0.20000000298023224, 0.20000000298023224, 1)
                });
                resources.Add("TextLable", textLable);
            }
            {
                var valueText = new Style(typeof(Label));
                valueText.Setters.Add(new Setter
                {
                    Property = Label.FontSizeProperty,
                    Value = 15d
                });
                valueText.Setters.Add(new Setter
                {
                    Property = Label.TextColorProperty,
                    Value = new Color(0.20000000298023224, 0.20000000298023224, 0.20000000298023224, 1)
                });
                valueText.Setters.Add(new Setter
                {
                    Property = Label.FontFamilyProperty,
                    Value = "Regular"
                });
                resources.Add("ValueText", valueText);
            }
            {
                var valueTextBold = new Style(typeof(Label));
                valueTextBold.Setters.Add(new Setter
                {
                    Property = Label.FontSizeProperty,
                    Value = 15d
                });
                valueTextBold.Setters.Add(new Setter
                {
                    Property = Label.TextColorProperty,
                    Value = new Color(0.1764705926179886, 0.5764706134796143, 0.5921568870544434, 1)
                });
                valueTextBold.Setters.Add(new Setter
                {
                    Property = View.HorizontalOptionsProperty,
                    Value = LayoutOptions.End
                });
                valueTextBold.Setters.Add(new Setter
                {
                    Property = View.VerticalOptionsProperty,
                    Value = LayoutOptions.Center
                });
                valueTextBold.Setters.Add(new Setter
                {
                    Property = Label.FontFamilyProperty,
                    Value = "OpenSansSemiBold"
                });
                resources.Add("ValueTextBold", valueTextBold);
            }
            {
                var labelTextBold = new Style(typeof(Label));
                labelTextBold.Setters.Add(new Setter
                {
                    Property = Label.FontSizeProperty,
                    Value = 15d
                });
                labelTextBold.Setters.Add(new Setter
                {
                    Property = Label.TextColorProperty,
                    Value = new Color(0.1764705926179886, 0.5764706134796143, 0.5921568870544434, 1)
                });
                labelTextBold.Setters.Add(new Setter
                {
                    Property = View.HorizontalOptionsProperty,
                    Value = LayoutOptions.Start
                });
                labelTextBold.Setters.Add(new Setter
                {
                    Property = View.VerticalOptionsProperty,
                    Value = LayoutOptions.Center
                });
                labelTextBold.Setters.Add(new Setter
                {
                    Property = Label.FontFamilyProperty,
                    Value = "OpenSansBold"
                });
                resources.Add("LabelTextBold", labelTextBold);
            }
            {
                var constantTextBold = new Style(typeof(Label));
                constantTextBold.Setters.Add(new Setter
                {
                    Property = Label.FontSizeProperty,
                    Value = 15d
                });
                constantTextBold.Setters.Add(new Setter
                {
                    Property = Label.TextColorProperty,
                    Value = new Color(0.20000000298023224, 0.20000000298023224, 0.20000000298023224, 1)
                });
                constantTextBold.Setters.Add(new Setter
                {
                    Property = View.HorizontalOptionsProperty,
                    Value = LayoutOptions.EndAndExpand
                });
                constantTextBold.Setters.Add(new Setter
                {
                    Property = View.VerticalOptionsProperty,
                    Value = LayoutOptions.Center
                });
                constantTextBold.Setters.Add(new Setter
                {
                    Property = Label.FontFamilyProperty,
                    Value = "OpenSansSemiBold"
                });
                resources.Add("ConstantTextBold", constantTextBold);
            }
            {
                var valueTextSmall = new Style(typeof(Label));
                valueTextSmall.Setters.Add(new Setter
                {
                    Property = Label.FontSizeProperty,
                    Value = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                });
                valueTextSmall.Setters.Add(new Setter
                {
                    Property = Label.TextColorProperty,
                    Value = new Color(0.24705882370471954, 0.24705882370471954, 0.24705882370471954, 1)
                });
                resources.Add("ValueTextSmall", valueTextSmall);
            }
            {
                var arrow = new FontImageSource();
                arrow.Glyph = "\uE80B";
                arrow.FontFamily = "DraroroFont";
                arrow.Size = 12d;
                arrow.Color = (Color)resources["ActiveOption"];
                resources.Add("Arrow", arrow);
            }
            {
                var expanderArrow = new Style(typeof(Image));
                expanderArrow.Setters.Add(new Setter
                {
                    Property = Image.SourceProperty,
                    Value = resources["Arrow"]
                });
                expanderArrow.Setters.Add(new Setter
                {
                    Property = View.HorizontalOptionsProperty,
                    Value = LayoutOptions.Center
                });
                expanderArrow.Setters.Add(new Setter
                {
                    Property = View.VerticalOptionsProperty,
                    Value = LayoutOptions.Center
                });
                expanderArrow.Setters.Add(new Setter
                {
                    Property = View.MarginProperty,
                    Value = new Thickness(6d, 0d, 0d, 0d)
                });
                resources.Add("ExpanderArrow", expanderArrow);
            }
            {
                var separator = new Style(typeof(StackLayout));
                separator.Setters.Add(new Setter
                {
                    Property = VisualElement.HeightRequestProperty,
                    Value = 1d
                });
                separator.Setters.Add(new Setter
                {
                    Property = VisualElement.BackgroundColorProperty,
                    Value = new Color(0.7607843279838562, 0.7607843279838562, 0.7607843279838562, 1)
                });
                separator.Setters.Add(new Setter
                {
                    Property = View.MarginProperty,
                    Value = new Thickness(0d, 6d, 0d, 0d)
                });
                resources.Add("Separator", separator);
            }
            {
                var switchOnColor = new OnPlatform<Color>();
                switchOnColor.Platforms.Add(new On
                {
                    Platform = new List<string>(1) { "Android" },
                    Value = "#992D9397"
                });
                switchOnColor.Platforms.Add(new On
                {
                    Platform = new List<string>(1) { "iOS" },
                    Value = "#2D9397"
                });
                resources.Add("SwitchOnColor", switchOnColor);
            }
            {
                var switchThumbColor = new OnPlatform<Color>();
                switchThumbColor.Platforms.Add(new On
                {
                    Platform = new List<string>(1) { "Android" },
                    Value = "#2D9397"
                });
                switchThumbColor.Platforms.Add(new On
                {
                    Platform = new List<string>(1) { "iOS" },
                    Value = "#FFFFFF"
                });
                resources.Add("SwitchThumbColor", switchThumbColor);
            }
            {
                var switchStyle = new Style(typeof(Switch));
                switchStyle.Setters.Add(new Setter
                {
                    Property = View.VerticalOptionsProperty,
                    Value = LayoutOptions.Center
                });
                switchStyle.Setters.Add(new Setter
                {
                    Property = Switch.OnColorProperty,
                    Value = new DynamicResource("SwitchOnColor")
                });
                switchStyle.Setters.Add(new Setter
                {
                    Property = Switch.ThumbColorProperty,
                    Value = new DynamicResource("SwitchThumbColor")
                });
                resources.Add("Switch", switchStyle);
            }
            {
                var headerText = new Style(typeof(Label));
                headerText.Setters.Add(new Setter
                {
                    Property = Label.FontSizeProperty,
                    Value = 20d
                });
                headerText.Setters.Add(new Setter
                {
                    Property = Label.TextColorProperty,
                    Value = new Color(0.20000000298023224, 0.20000000298023224, 0.20000000298023224, 1)
                });
                resources.Add("HeaderText", headerText);
            }
            {
                var buttonTextRaw = new Style(typeof(Label));
                buttonTextRaw.Setters.Add(new Setter
                {
                    Property = Label.FontSizeProperty,
                    Value = 15d
                });
                buttonTextRaw.Setters.Add(new Setter
                {
                    Property = Label.FontFamilyProperty,
                    Value = "OpenSansBold"
                });
                buttonTextRaw.Setters.Add(new Setter
                {
                    Property = Label.TextTransformProperty,
                    Value = TextTransform.Uppercase
                });
                buttonTextRaw.Setters.Add(new Setter
                {
                    Property = View.HorizontalOptionsProperty,
                    Value = LayoutOptions.Center
                });
                buttonTextRaw.Setters.Add(new Setter
                {
                    Property = View.VerticalOptionsProperty,
                    Value = LayoutOptions.Center
                });
                buttonTextRaw.Setters.Add(new Setter
                {
                    Property = Label.HorizontalTextAlignmentProperty,
                    Value = TextAlignment.Center
                });
                buttonTextRaw.Setters.Add(new Setter
                {
                    Property = View.MarginProperty,
                    Value = new Thickness(0d, 14d)
                });
                resources.Add("ButtonTextRaw", buttonTextRaw);
            }
            {
                var buttonText = new Style(typeof(Label));
                buttonText.BasedOn = (Style)resources["ButtonTextRaw"];
                buttonText.Setters.Add(new Setter
                {
                    Property = VisualElement.WidthRequestProperty,
                    Value = 300d
                });
                resources.Add("ButtonText", buttonText);
            }
            {
                var defaultButtonText = new Style(typeof(Label));
                defaultButtonText.BasedOn = (Style)resources["ButtonText"];
                defaultButtonText.Setters.Add(new Setter
                {
                    Property = Label.TextColorProperty,
                    Value = resources["StatusBarText"]
                });
                defaultButtonText.Setters.Add(new Setter
                {
                    Property = VisualElement.BackgroundColorProperty,
                    Value = resources["StatusBar"]
                });
                resources.Add("DefaultButtonText", defaultButtonText);
            }
            {
                var otherButtonText = new Style(typeof(Label));
                otherButtonText.BasedOn = (Style)resources["ButtonText"];
                otherButtonText.Setters.Add(new Setter
                {
                    Property = Label.TextColorProperty,
                    Value = resources["StatusBar"]
                });
                otherButtonText.Setters.Add(new Setter
                {
                    Property = VisualElement.BackgroundColorProperty,
                    Value = resources["StatusBarText"]
                });
                resources.Add("OtherButtonText", otherButtonText);
            }
            {
                var radioOff = new Style(typeof(Frame));
                radioOff.Setters.Add(new Setter
                {
                    Property = Frame.BorderColorProperty,
                    Value = new Color(0.1764705926179886, 0.5764706134796143, 0.5921568870544434, 1)
                });
                radioOff.Setters.Add(new Setter
                {
                    Property = VisualElement.BackgroundColorProperty,
                    Value = new Color(1d, 1d, 1d, 1d)
                });
                radioOff.Setters.Add(new Setter
                {
                    Property = Frame.HasShadowProperty,
                    Value = false
                });
                radioOff.Setters.Add(new Setter
                {
                    Property = Frame.CornerRadiusProperty,
                    Value = 10f
                });
                radioOff.Setters.Add(new Setter
                {
                    Property = VisualElement.HeightRequestProperty,
                    Value = 20d
                });
                radioOff.Setters.Add(new Setter
                {
                    Property = VisualElement.WidthRequestProperty,
                    Value = 20d
                });
                radioOff.Setters.Add(new Setter
                {
                    Property = Layout.PaddingProperty,
                    Value = new Thickness(0d)
                });
                radioOff.Setters.Add(new Setter
                {
                    Property = View.HorizontalOptionsProperty,
                    Value = LayoutOptions.Start
                });
                radioOff.Setters.Add(new Setter
                {
                    Property = View.VerticalOptionsProperty,
                    Value = LayoutOptions.Start
                });
                resources.Add("RadioOff", radioOff);
            }
            {
                var radioOn = new Style(typeof(Frame));
                radioOn.Setters.Add(new Setter
                {
                    Property = Frame.BorderColorProperty,
                    Value = new Color(0.1764705926179886, 0.5764706134796143, 0.5921568870544434, 1)
                });
                radioOn.Setters.Add(new Setter
                {
                    Property = VisualElement.BackgroundColorProperty,
                    Value = new Color(0.1764705926179886, 0.5764706134796143, 0.5921568870544434, 1)
                });
                radioOn.Setters.Add(new Setter
                {
                    Property = Frame.HasShadowProperty,
                    Value = false
                });
                radioOn.Setters.Add(new Setter
                {
                    Property = Frame.CornerRadiusProperty,
                    Value = 4f
                });
                radioOn.Setters.Add(new Setter
                {
                    Property = VisualElement.HeightRequestProperty,
                    Value = 8d
                });
                radioOn.Setters.Add(new Setter
                {
                    Property = VisualElement.WidthRequestProperty,
                    Value = 8d
                });
                radioOn.Setters.Add(new Setter
                {
                    Property = Layout.PaddingProperty,
                    Value = new Thickness(0d)
                });
                radioOn.Setters.Add(new Setter
                {
                    Property = View.MarginProperty,
                    Value = new Thickness(6d)
                });
                radioOn.Setters.Add(new Setter
                {
                    Property = View.HorizontalOptionsProperty,
                    Value = LayoutOptions.Start
                });
                radioOn.Setters.Add(new Setter
                {
                    Property = View.VerticalOptionsProperty,
                    Value = LayoutOptions.Start
                });
                resources.Add("RadioOn", radioOn);
            }
            {
                var regular = new OnPlatform<string>();
                regular.Platforms.Add(new On
                {
                    Platform = new List<string>(1) { "Android" },
                    Value = "OpenSans-Regular.ttf#Open Sans"
                });
                regular.Platforms.Add(new On
                {
                    Platform = new List<string>(1) { "iOS" },
                    Value = "Open Sans"
                });
                resources.Add("Regular", regular);
            }
            {
                var boldFont = new OnPlatform<string>();
                boldFont.Platforms.Add(new On
                {
                    Platform = new List<string>(1) { "Android" },
                    Value = "OpenSans-Bold.ttf#Open Sans Bold"
                });
                boldFont.Platforms.Add(new On
                {
                    Platform = new List<string>(1) { "iOS" },
                    Value = "Open Sans Bold"
                });
                resources.Add("BoldFont", boldFont);
            }
            {
                var dinProBold = new OnPlatform<string>();
                dinProBold.Platforms.Add(new On
                {
                    Platform = new List<string>(1) { "Android" },
                    Value = "DINPro-Bold.ttf#DINPro-Bold"
                });
                dinProBold.Platforms.Add(new On
                {
                    Platform = new List<string>(1) { "iOS" },
                    Value = "DINPro-Bold"
                });
                resources.Add("DinProBold", dinProBold);
            }
            {
                var dinProRegular = new OnPlatform<string>();
                dinProRegular.Platforms.Add(new On
                {
                    Platform = new List<string>(1) { "Android" },
                    Value = "DINPro_Regular.otf#DinPro-Regular"
                });
                dinProRegular.Platforms.Add(new On
                {
                    Platform = new List<string>(1) { "iOS" },
                    Value = "DinPro-Regular"
                });
                resources.Add("DinProRegular", dinProRegular);
            }
            {
                var dinProMedium = new OnPlatform<string>();
                dinProMedium.Platforms.Add(new On
                {
                    Platform = new List<string>(1) { "Android" },
                    Value = "DINPro_Medium.otf#DINPro-Medium"
                });
                dinProMedium.Platforms.Add(new On
                {
                    Platform = new List<string>(1) { "iOS" },
                    Value = "DINPro-Medium"
                });
                resources.Add("DINProMedium", dinProMedium);
            }
            Resources = resources;
        }
    }
}
