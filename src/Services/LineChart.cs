/*
 * Draws a time-series line chart on a SkiaSharp canvas, with a visible time window that gestures
 * can pan, pinch and reset. DrawContent holds DataLock while it works: it computes the Y range
 * once, clamps the window through Normalize, builds the grid ticks, and then draws the grid, the
 * line and a readout for the point under the canvas centre, in that order. Data holds pairs of
 * Unix-second timestamp and value, with values in base units; DisplayValue and BaseValue convert
 * them to and from the units chosen in Preferences. The gesture methods move Xfrom/Xto, normalize
 * them and return the resulting window, which the next DrawContent renders.
 */
using Entry = Microcharts.Entry;
using Microcharts;
using System;
using System.Collections.Generic;
using SkiaSharp;
using System.Linq;
using ZalsaRio.Models;

namespace ZalsaRio.Services
{
    /// <summary>
    /// SkiaSharp line chart implementation.
    /// </summary>
    public class LineChart : PointChart
    {

        #region Fields

        /// <summary>
        /// Chooses "HH:mm" over "hh:mm" for both the x-axis time labels and the readout time.
        /// </summary>
        public bool Is24HourTimeFormat;

        private static readonly SKColor defaultColor = SKColor.Parse("#2D9397");
        /// <summary>
        /// Fraction of the data's value range added above and below it by CalculateMinMax, so the
        /// line does not touch the plot's top or bottom edge.
        /// </summary>
        private double valueYmargin = 0.1;

        private const int DefaultStrokeWidth = 6;
        private const bool AntiAlias = true;

        /// <summary>
        /// Y range in base units, not display units; HorizontalTicks converts it for labelling and
        /// y() maps base-unit values with it.
        /// </summary>
        private double ymin;
        private double ymax;
        /// <summary>
        /// Canvas size from the latest DrawContent; in portrait, height is the reduced plot height,
        /// and every x()/y() mapping uses these values.
        /// </summary>
        private int width;
        private int height;
        /// <summary>
        /// Vertical offset added to every plotted y coordinate: 50 in portrait, 0 in landscape.
        /// </summary>
        private float marginTop;
        /// <summary>
        /// Visible time window in Unix seconds; Normalize keeps Xfrom &lt;= Xto and the span
        /// between five minutes and the maximum for MeasurementInterval.
        /// </summary>
        private double Xfrom;
        private double Xto;
        /// <summary>
        /// Once true, DrawContent reuses ymin/ymax instead of rescanning Data; setting it to false
        /// forces a recomputation on the next draw.
        /// </summary>
        public bool YMinMaxCalculated;

        /// <summary>
        /// Window that DoubleTap restores, and the reference that Normalize uses to stop the view
        /// running too far past either end.
        /// </summary>
        public double XfromOrigin;
        public double XtoOrigin;

        /// <summary>
        /// Divisor used by DIPtopx to turn device-independent units into pixels of the current plot
        /// height.
        /// </summary>
        public double DIPHeight = 1;
        /// <summary>
        /// Taken by DrawContent for the whole draw; code that changes Data or the Y range should
        /// hold it so a draw never sees a half-updated list.
        /// </summary>
        public object DataLock = new object();
        public DateTime LastMeasurementTime;
        public MeasurementType MeasurementType;
        public RefreshInterval MeasurementInterval;

        public int StrokeWidth = DefaultStrokeWidth;

        private ZalsaRio.Models.Preferences Preferences { get; set; }

        /// <summary>
        /// Must stay sorted ascending by key, because BinaryLeft/BinaryRight search it; NaN values
        /// mark gaps in the drawn line.
        /// </summary>
        public List<KeyValuePair<double, double>> Data = new List<KeyValuePair<double,double>>();

        /// <summary>
        /// Paint for the data line; DrawLines sets its StrokeWidth from StrokeWidth before each
        /// draw.
        /// </summary>
        private SKPaint DefaultPaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            Color = defaultColor,
            IsAntialias = true,
            TextSize = 10,
        };

        private SKPaint MinimalisticDaySeperatorPaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            Color = SKColor.Parse("#7b7d7e"),
            IsAntialias = true,
            TextSize = 10,
        };

        private SKPaint DefaultFillPaint = new SKPaint
        {
            Style = SKPaintStyle.StrokeAndFill,
            Color = defaultColor,
            StrokeWidth = 6,
            IsAntialias = true,
            TextSize = 10,
        };

        /// <summary>
        /// Dashed paint used by Background for both the horizontal and the vertical grid lines.
        /// </summary>
        private SKPaint HorizontalGridPaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            Color = SKColor.Parse("#7b7d7e"),
            StrokeWidth = 1,
            IsAntialias = true,
            PathEffect = SKPathEffect.CreateDash(new float[] { 7, 3 }, 0),
            TextSize = 10,
        };

        /// <summary>
        /// Paint for the axis labels; its text size depends on the runtime platform.
        /// </summary>
        private SKPaint AxisValuePaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            StrokeWidth = 4,
            IsAntialias = true,
            Typeface = SKTypeface.FromFamilyName("Arial"),
            Color = SKColor.Parse("#3e3e3e"),
            TextSize = Xamarin.Forms.Device.RuntimePlatform == "iOS" ? 45 : 40,
        };

        private SKPaint HighlightedPointPaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 6,
            Color = SKColor.Parse("#3e3e3e"),
            TextSize = Xamarin.Forms.Device.RuntimePlatform == "iOS" ? 40 : 35
        };

        private SKPaint HighlightedMeasurementPaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            StrokeWidth = 4,
            Color = defaultColor,
            TextSize = Xamarin.Forms.Device.RuntimePlatform == "iOS" ? 40 : 35
        };

        private SKPaint HighlightedValuePaintHeader = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            StrokeWidth = 4,
            IsAntialias = true,
            Color = SKColor.Parse("#333333"),
            TextSize = Xamarin.Forms.Device.RuntimePlatform == "iOS" ? 50 : 45
        };

        /// <summary>
        /// Blurred fill drawn just before the readout box at the same rectangle, so the blur shows
        /// as a shadow around the box.
        /// </summary>
        private SKPaint ReadoutShadowPaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            Color = SKColor.Parse("#333333"),
            StrokeWidth = 3,
            MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 5)
        };

        private SKPaint ReadoutBoxPaint = new SKPaint
        {
            Style = SKPaintStyle.StrokeAndFill,
            Color = SKColor.Parse("#FFFFFF"),
            StrokeWidth = 5,
        };

        /// <summary>
        /// Paint for the CO2 readout; Foreground sets its colour per value and its typeface on each
        /// draw.
        /// </summary>
        private SKPaint HighlightedCO2ValuePaintHeader = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            StrokeWidth = 4,
            IsAntialias = true,
            TextSize = Xamarin.Forms.Device.RuntimePlatform == "iOS" ? 50 : 45
        };

        private SKPaint HighlightedValuePaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            StrokeWidth = 4,
            IsAntialias = true,
            Typeface = SKTypeface.FromFamilyName("Open Sans"),
            Color = SKColor.Parse("#3e3e3e"),
            TextSize = Xamarin.Forms.Device.RuntimePlatform == "iOS" ? 40 : 35
        };

        /// <summary>
        /// Foreground resets Color and StrokeWidth on each draw before using it for the vertical
        /// highlight line.
        /// </summary>
        private SKPaint HighligtedPaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            Color = SKColor.Parse("#BFBFBF"),
            StrokeWidth = 6,
            IsAntialias = true,
            TextSize = Xamarin.Forms.Device.RuntimePlatform == "iOS" ? 40 : 35
        };

        #endregion Fields

        #region Constructor

        public LineChart(Preferences preferences)
        {
            this.Preferences = preferences;
        }

        #endregion Constructor

        #region Methods

        /// <summary>
        /// Draw the content of the chart.
        /// </summary>
        /// <param name="canvas">The target canvas.</param>
        /// <param name="width">The width of the canvas.</param>
        /// <param name="height">The height of the canvas.</param>
        public override void DrawContent(SKCanvas canvas, int width, int height)
        {
            // The whole draw runs under the lock, so Data, the Y range and the window stay
            // consistent between tick building and drawing.
            lock (DataLock)
            {
                this.width = width;
                this.height = height;
                // The Y range is computed only on the first draw, or after YMinMaxCalculated has
                // been cleared, so panning does not rescale the Y axis.
                if (!YMinMaxCalculated) CalculateMinMax();
                canvas.Clear();

                // In portrait the plot moves down 50 pixels and loses 65 pixels of height, leaving
                // room above it for the readout and below it for the axis labels.
                if (height > width)
                {
                    marginTop = 50;
                    this.height = height - 65;
                }
                else
                {
                    marginTop = 0;
                }

                // The window is clamped before the ticks are built, so the ticks and the line use
                // the same bounds.
                Normalize();

                var horizontalTicks = HorizontalTicks();
                var verticalTicks = VerticalTicks();
                // Drawing order sets layering: grid first, then the line over it, then the labels
                // and readout on top.
                Background(canvas, horizontalTicks, verticalTicks);
                DrawLines(canvas);
                Foreground(canvas, horizontalTicks, verticalTicks);
            }
        }

        private void Foreground(SKCanvas canvas, List<double> horizontalTicks, List<double> verticalTicks)
        {
            // Foreground draws the y-axis labels, the x-axis time and date labels, and a readout
            // box centred on the middle of the canvas for the data point nearest that time.
            GetHighlightedX(out int highlightedIndex, out double centerX);

            // Add the vertical line to the chart
            var path = new SKPath();
            path.MoveTo((float)centerX, 0 + marginTop);
            path.LineTo((float)centerX, height + marginTop);

            HighligtedPaint.Color = SKColor.Parse("#333333");
            HighligtedPaint.StrokeWidth = 4;
            canvas.DrawPath(path, HighligtedPaint);

            // Find the leas amount of decimal point needed for our chart
            var decimals = horizontalTicks.DefaultIfEmpty()
                .Select(value =>
                {
                    return DisplayValue(value).ToString();
                })
                .Max(s => s.IndexOf(".") > -1 ? s.Substring(s.IndexOf(".") + 1).Length : 0);
            // Atmospheres keep up to three decimals and every other case up to two, so the labels
            // stay short. For example, a tick shown as 0.25 gives the format "{0,6:0.00}".
            if (this.MeasurementType == MeasurementType.Pressure && Preferences.Pressure == PressureUnit.atm)
            {
                decimals = Math.Min(3, decimals);
            }
            else
            {
                decimals = Math.Min(2, decimals);
            }

            // Set the decimal points
            string format = "{0,6:0." + new string('0', decimals) + "}";

            // Draw the y-axis
            for (var i = 0; i < horizontalTicks.Count; i++)
            {
                var y = this.y(horizontalTicks[i]);
                // Skips labels within 40 pixels of the plot bottom so they do not overlap the time
                // and date labels drawn there.
                if (height + marginTop - y > 40)
                {
                    canvas.DrawText(string.Format(format, DisplayValue(horizontalTicks[i])), 10, y - 10, AxisValuePaint);
                }
            }

            // Despite its name, skipTime true means time labels are drawn; they are left out only
            // when ticks are at least a day apart, where the date alone is enough.
            var skipTime = true;
            if (verticalTicks.Count > 1 && verticalTicks[1] - verticalTicks[0] >= TimeSpan.FromDays(1).TotalSeconds)
            {
                skipTime = false;
            }

            // Set the time format
            if (Is24HourTimeFormat)
            {
                format = "HH:mm";
            }
            else
            {
                format = "hh:mm";
            }

            // Have the text on the x axis displayed beneath the chart. Using the margin of the chart itself
            // resulted in scaling problems so we will do it manually for now
            for (var i = 0; i < verticalTicks.Count; i++)
            {
                var x = this.x(verticalTicks[i]);
                var unixTimestamp = verticalTicks[i];
                DateTime time = Converters.UnixToDateTime(unixTimestamp);

                if (skipTime)
                {
                    // The time sits at 80 pixels and the date at 30 pixels above the plot bottom,
                    // each offset 5 pixels right of its grid line.
                    canvas.DrawText(time.ToString(format), this.x(unixTimestamp) + 5, height - 80 + marginTop, AxisValuePaint);
                }

                canvas.DrawText(time.ToString("MM/dd"), this.x(unixTimestamp) + 5, height - 30 + marginTop, AxisValuePaint);
            }

            // Hightlight nearest x point
            var readoutOffsetX = 125;

            var readoutWidth = 240;
            var readoutHeight = 150;

            // The shadow rectangle is drawn first and the opaque box over it at the same position,
            // 240 by 150 pixels, starting 125 pixels left of centre.
            canvas.DrawRect(SKRect.Create((float)centerX - readoutOffsetX, marginTop + 10, readoutWidth, readoutHeight), ReadoutShadowPaint);
            canvas.DrawRect(SKRect.Create((float)centerX - readoutOffsetX, marginTop + 10, readoutWidth, readoutHeight), ReadoutBoxPaint);

            // Data[highlightedIndex] is valid here because the highlight index is clamped to the range
            // 0 to Count-1.
            if (Data.Count > 0)
            {
                var valueAtX = Data[highlightedIndex];
                DateTime time = Converters.UnixToDateTime(valueAtX.Key);

                // A NaN value shows no number, but the time and date of the point are still drawn
                // below.
                if (!double.IsNaN(valueAtX.Value))
                {
                    int widthOffset = 55;

                    var textWidth = HighlightedValuePaint.MeasureText(valueAtX.Value.ToString());
                    switch (MeasurementType)
                    {
                        case MeasurementType.Co2:
                            string unit = " ppm";
                            SKColor col;

                            // Three colour bands: up to and including the yellow limit, strictly
                            // between the two limits, and the red limit or above.
                            if (valueAtX.Value <= Constants.STANDARD_CO2_YELLOW)
                            {
                                col = SKColor.Parse("#089851");
                            }
                            else if (valueAtX.Value > Constants.STANDARD_CO2_YELLOW && valueAtX.Value < Constants.STANDARD_CO2_RED)
                            {
                                col = SKColor.Parse("#F29400");
                            }
                            else
                            {
                                col = SKColor.Parse("#CF1E2E");
                            }

                            var paint = new SKPaint();

                            int valueY = 65;

                            HighlightedCO2ValuePaintHeader.Typeface = "DinPro-Bold".GetTypeface();
                            HighlightedCO2ValuePaintHeader.Color = col;

                            // A four-character value such as 1000 moves the text by 45 pixels
                            // instead of 55, so longer values stay inside the box.
                            if (valueAtX.Value.ToString().Length == 4)
                            {
                                widthOffset = 45;
                            }

                            canvas.DrawText(string.Format($"{{0,6:0.##}}{unit}", valueAtX.Value), (float)centerX - (textWidth + widthOffset), valueY + marginTop, HighlightedCO2ValuePaintHeader);

                            break;
                        case MeasurementType.Temperature:
                            widthOffset = 10;
                            valueY = 65;
                            unit = TemperatureUnitExtended.ToChar(Preferences.Temperature);
                            var displayValue = DisplayValue(valueAtX.Value);

                            // Temperature is shown in the preferred unit, rounded to one decimal,
                            // and the text width is measured on that exact string.
                            textWidth = HighlightedValuePaint.MeasureText(string.Format($"{{0,6:0.##}}°{unit}", Math.Round(displayValue, 1)));

                            // A rounded value longer than three characters, such as 21.5, uses a
                            // 20-pixel offset instead of 10.
                            if (Math.Round(displayValue, 1).ToString().Length > 3)
                            {
                                widthOffset = 20;
                            }

                            HighlightedValuePaintHeader.Typeface = "DinPro-Bold".GetTypeface();

                            canvas.DrawText(string.Format($"{{0,6:0.##}}°{unit}", Math.Round(displayValue, 1)), (float)centerX - (textWidth - widthOffset), valueY + marginTop, HighlightedValuePaintHeader);

                            break;
                        case MeasurementType.Humidity:
                            widthOffset = 40;
                            var humidityMeasurementY = 65;

                            HighlightedValuePaintHeader.Typeface = "DinPro-Bold".GetTypeface();

                            unit = "%";
                            canvas.DrawText(string.Format($"{{0,6:0.##}}{unit}", valueAtX.Value), (float)centerX - (textWidth + widthOffset), humidityMeasurementY + marginTop, HighlightedValuePaintHeader);

                            break;

                        case MeasurementType.Pressure:
                            widthOffset = 30;
                            int pressureValueY = 65;

                            unit = Preferences.Pressure.ToString();
                            // The stored value is converted from the base unit to the preferred
                            // pressure unit and formatted with that unit's format string.
                            double pressure = PressureUnitExtended.FromPa(Preferences.Pressure, valueAtX.Value);
                            var value = string.Format($"{PressureUnitExtended.FormatStr(Preferences.Pressure)} {unit}", pressure);

                            textWidth = HighlightedValuePaint.MeasureText(value);

                            HighlightedValuePaintHeader.Typeface = "DinPro-Bold".GetTypeface();
                            // Strings of 10 or more characters use a 70-pixel offset instead of
                            // 55.
                            if(value.Length >= 10)
                            {
                                widthOffset = 70;
                            }
                            else
                            {
                                widthOffset = 55;
                            }
                            pressureValueY = 65;

                            canvas.DrawText(value, (float)centerX - (textWidth - widthOffset), pressureValueY + marginTop, HighlightedValuePaintHeader);

                            break;
                    }
                }

                var timeText = "";

                if (Is24HourTimeFormat)
                {
                    timeText = time.ToString("HH:mm");
                }
                else
                {
                    timeText = time.ToString("hh:mm");
                }

                // Time and date are drawn one above the other, 45 pixels left of centre, inside
                // the readout box.
                var hourX = 45;
                var hourY = 110;

                var hourWidth = HighlightedValuePaint.MeasureText(timeText);

                canvas.DrawText(timeText, (float)centerX - hourX, hourY + marginTop, HighlightedValuePaint);
                var dateX = 45;
                var dateY = 145;

                var dateText = time.ToString("MM/dd");

                var dateWidth = HighlightedValuePaint.MeasureText(dateText);

                canvas.DrawText(dateText, (float)centerX - dateX, dateY + marginTop, HighlightedValuePaint);


            }
        }


        /// <summary>
        /// Draws one dashed horizontal line across the full width for each Y tick, then one
        /// vertical line spanning the plot height for each time tick.
        /// </summary>
        private void Background(SKCanvas canvas, List<double> horizontalTicks, List<double> verticalTicks)
        {
            // Add the horizonal grid lines
            var path = new SKPath();
            for (var i = 0; i < horizontalTicks.Count; i++)
            {
                var y = this.y(horizontalTicks[i]);

                path.MoveTo(0, y);
                path.LineTo(width, y);
            }
            canvas.DrawPath(path, HorizontalGridPaint);


            var path2 = new SKPath();
            for (var i = 0; i < verticalTicks.Count; i++)
            {
                var x = this.x(verticalTicks[i]);

                path2.MoveTo(x, marginTop);
                path2.LineTo(this.x(verticalTicks[i]), height + marginTop);
            }
            canvas.DrawPath(path2, HorizontalGridPaint);
        }

        /// <summary>
        /// Draws only the points in the visible window plus one neighbour on each side, so line
        /// segments entering and leaving the edges are still drawn.
        /// </summary>
        private void DrawLines(SKCanvas canvas)
        {
            if (Data.Count > 1)
            {
                DefaultPaint.StrokeWidth = StrokeWidth;

                // BinaryLeft is the first visible point; stepping one back, clamped at 0, includes
                // the point just left of Xfrom.
                int left = Math.Max(BinaryLeft() - 1, 0);
                // BinaryRight is the first point after Xto; adding one, clamped to Count for the
                // exclusive loop bound, includes that point.
                int right = Math.Min(BinaryRight() + 1, Data.Count);
                SKPath line = new SKPath();

                int add = Data.Count;
                bool Moved = false;

                for (int I = left; I < right; I++)
                {
                    // A NaN value ends the current subpath, so the next valid point starts a new
                    // one with MoveTo and a gap appears.
                    if (double.IsNaN(Data[I].Value))
                    {
                        Moved = false;
                    }
                    else
                    {
                        if (!Moved)
                        {
                            line.MoveTo(x(Data[I].Key), y(Data[I].Value));
                            Moved = true;
                        }
                        else
                        {
                            line.LineTo(x(Data[I].Key), y(Data[I].Value));
                        }
                    }
                }

                canvas.DrawPath(line, DefaultPaint);
            }
        }

        /// <summary>
        /// Per-day minimum and maximum values, keyed by date.
        /// </summary>
        public Dictionary<DateTime, MinMax> DayBounds { get; set; }

        /// <summary>
        /// Sets the window directly and returns it after Normalize, which may swap, widen, shrink
        /// or shift the requested range.
        /// </summary>
        public KeyValuePair<double, double> SetZoom(KeyValuePair<double, double> zoom)
        {
            Xfrom = zoom.Key;
            Xto = zoom.Value;
            Normalize();
            return new KeyValuePair<double, double>(Xfrom, Xto);
        }

        /// <summary>
        /// Moves the window by a share of its own span, so a gesture pans the same fraction of the
        /// view at any zoom. For example, diffx 10 on a 3600-second span moves both ends 180
        /// seconds earlier; a positive diffx moves the view back in time. diffy is ignored.
        /// </summary>
        public KeyValuePair<double, double> Pan(double diffx, double diffy)
        {
            double panSpeed = 0.005;

            double xdiff = diffx * (Xto - Xfrom);

            Xfrom -= xdiff * panSpeed;
            Xto -= xdiff * panSpeed;
            Normalize();
            return new KeyValuePair<double, double>(Xfrom, Xto);
        }

        /// <summary>
        /// A scale above 1 narrows the window and below 1 widens it, on both sides around the
        /// centre. For example, scale 1.1 on a 3600-second span moves each end 288 seconds inward,
        /// leaving 3024 seconds.
        /// </summary>
        public KeyValuePair<double, double> Pinch(double scale)
        {
            double zoom = 1 - scale;
            double zoomspeed = zoom * 0.8;
            double range = Xto - Xfrom;

            Xfrom -= range * zoomspeed;
            Xto += range * zoomspeed;

            Normalize();
            return new KeyValuePair<double, double>(Xfrom, Xto);
        }

        /// <summary>
        /// Restores the original window, still passed through Normalize so the span limits apply.
        /// </summary>
        public KeyValuePair<double, double> DoubleTap()
        {
            Xfrom = XfromOrigin;
            Xto = XtoOrigin;
            Normalize();
            return new KeyValuePair<double, double>(Xfrom, Xto);
        }

        #region Private

        /// <summary>
        /// Convert from cartesian x to screen pixel x.
        /// </summary>
        private float x(double x)
        {
            // Linear mapping of the window to 0..width. For example, Xfrom 1000, Xto 2000 and
            // width 800 map 1500 to 400; times outside the window map outside the canvas.
            double X = (x - Xfrom) / (Xto - Xfrom);
            return (float)(X * width);
        }

        /// <summary>
        /// Convert from cartesian y to screen pixel y.
        /// </summary>
        private float y(double y)
        {
            // Inverts the axis so larger values sit higher on screen, then shifts down by
            // marginTop. For example, ymin 0, ymax 100, height 500 and marginTop 50 map 25 to 425.
            double Y = (y - ymin) / (ymax - ymin);
            return (float)(height - Y * height + marginTop);
        }

        private float DIPtopx(double px)
        {
            // Pixels per DIP for the current plot height. For example, height 1000 and DIPHeight
            // 500 give 2, so 10 DIP becomes 20 pixels.
            double scale = height / DIPHeight;
            var DIPpx = scale * px;
            return ((float)DIPpx);
        }


        /// <summary>
        /// Normalize the current graph config variables to be within the global boundaries and bounderies itself.
        /// E.g. Don't let us zoom in to less than 5 minutes on the graph
        /// </summary>
        private void Normalize()
        {
            double minSpanSeconds = TimeSpan.FromMinutes(5).TotalSeconds;
            // The steps run in order: fix the order, then enforce the minimum time span, the
            // maximum time span and the minimum Y span, and finally shift the window back near the
            // original range.
            if (Xfrom > Xto)
            {
                double temp = Xfrom;
                Xfrom = Xto;
                Xto = temp;
            }
            // Widens evenly about the centre. For example, a 60-second span grows by 120 seconds
            // on each side to 300.
            if (Xto - Xfrom < minSpanSeconds)
            {
                double diff = minSpanSeconds - (Xto - Xfrom);
                Xfrom -= diff / 2;
                Xto += diff / 2;
            }

            double maxSpanSeconds;
            // RefreshInterval.One allows at most seven days; every other interval allows fourteen.
            // A span that is too wide is shrunk evenly about its centre.
            switch (MeasurementInterval)
            {
                case RefreshInterval.One:
                    maxSpanSeconds = TimeSpan.FromDays(7).TotalSeconds;
                    break;
                default:
                    maxSpanSeconds = TimeSpan.FromDays(14).TotalSeconds;
                    break;
            }

            if (Xto - Xfrom > maxSpanSeconds)
            {
                double diff = Xto - Xfrom - maxSpanSeconds;
                Xfrom += diff / 2;
                Xto -= diff / 2;
            }

            double minSpanYValue;
            switch (MeasurementType)
            {
                case MeasurementType.Co2:
                    minSpanYValue = 100;
                    break;
                case MeasurementType.Temperature:
                    minSpanYValue = 5;
                    break;
                case MeasurementType.Humidity:
                    minSpanYValue = 5;
                    break;
                case MeasurementType.Pressure:
                    if (Preferences.Pressure == PressureUnit.mmHg)
                    {
                        minSpanYValue = 1000;
                    }
                    else
                    {
                        minSpanYValue = 750;
                    }                   
                    break;
                default:
                    minSpanYValue = 750;
                    break;
            }

            // Widens the Y range evenly in base units and writes it back to ymin/ymax, so it lasts
            // across later draws; ranges already wide enough are left alone.
            if (ymax - ymin < minSpanYValue)
            {
                double diff = minSpanYValue - (ymax - ymin);
                ymin -= diff / 2;
                ymax += diff / 2;
            }

            // Lets the view run at most half its own span past either end of the original data
            // window. The window is shifted back, keeping its span.
            double lowerBound = XfromOrigin - (Xto - Xfrom) * 0.5;
            double upperBound = XtoOrigin + (Xto - Xfrom) * 0.5;
            // Only one side can apply for a valid window. For example, with an origin window of 0
            // to 10000, a span of 2000 and Xfrom -1500, the lower bound is -1000, so the window
            // moves 500 seconds later.
            double shift = Math.Max(lowerBound - Xfrom, 0) + Math.Min(upperBound - Xto, 0);
            Xfrom += shift;
            Xto += shift;
        }

        /// <summary>
        /// Starting Min at double.MaxValue and Max at double.MinValue lets the first compared value
        /// replace both.
        /// </summary>
        public class MinMax
        {
            public double Min = double.MaxValue;
            public double Max = double.MinValue;
            public string Mintime = "00:00";
            public string Maxtime = "00:00";
        }

        /// <summary>
        /// Calculate the Y minimum and maximum value.
        /// </summary>
        private void CalculateMinMax()
        {
            YMinMaxCalculated = true;
            // NaN values are skipped, so gaps do not affect the range.
            double min = float.MaxValue;
            double max = float.MinValue;

            for (int i = 0; i < Data.Count; i++)
            {
                if (!(double.IsNaN(Data[i].Value)))
                {
                    min = Math.Min(min, Data[i].Value);
                    max = Math.Max(max, Data[i].Value);
                }
            }

            double yDiff = max - min;

            // Adds a 10% margin on each side. For example, values 400 to 1000 give 340 to 1060.
            max += yDiff * valueYmargin;
            min -= yDiff * valueYmargin;

            // All values equal leave a zero margin, so the range is widened by 10% of the value.
            // For example, 50 gives 45 to 55; a value of 0 stays flat until Normalize applies the
            // minimum Y span.
            if (min == max)
            {
                min -= min * 0.1;
                max += max * 0.1;
            }

            ymin = min;
            ymax = max;
        }

        /// <summary>
        /// Left entry index with binary search.
        /// </summary>
        private int BinaryLeft()
        {
            return BinaryLeft(Xfrom);
        }

        /// <summary>
        /// Left entry index with binary search.
        /// </summary>
        private int BinaryLeft(double Search)
        {
            // Lower-bound search: returns the first index whose key is at or above Search, or
            // Count if none is. For example, keys 10, 20, 20, 30 and Search 20 give 1.
            int Left = 0, Right = Data.Count;
            while (Left < Right)
            {
                int Middle = (int)Math.Floor((Left + Right) / 2.0);
                if (Data[Middle].Key < Search)
                    Left = Middle + 1;
                else
                    Right = Middle;
            }
            return Left;
        }

        /// <summary>
        /// Right entry index with binary search.
        /// </summary>
        private int BinaryRight()
        {
            return BinaryRight(Xto);
        }

        /// <summary>
        /// Right entry index with binary search.
        /// </summary>
        private int BinaryRight(double Search)
        {
            // Upper-bound search: returns the first index whose key is strictly greater than
            // Search, or Count if none is. For example, keys 10, 20, 20, 30 and Search 20 give 3.
            int Left = 0, Right = Data.Count;
            while (Left < Right)
            {
                int Middle = (int)Math.Floor((Left + Right) / 2.0);
                if (Data[Middle].Key > Search)
                    Right = Middle;
                else
                    Left = Middle + 1;
            }
            return Left;
        }

        /// <summary>
        /// The readout always sits at the horizontal centre of the canvas; the method finds the
        /// time there and the data index closest to it.
        /// </summary>
        private void GetHighlightedX(out int highlightedIndex, out double centerX)
        {
            var parts = 2;
            centerX = ((double)this.width / parts);

            // Pivot about rhe middle of the currently displayed graph
            var desiredX = (this.Xto - this.Xfrom) / parts + this.Xfrom;

            // Find the nearest measurement. Ideally we'd find the nearest neighbour but it's not a big enough issue
            var nearest = this.BinaryLeft(desiredX);

            // Just make sure that we don't out an outindex of bounds
            nearest = Math.Min(this.Data.Count, nearest);

            // Before the first point the first index is used, and past the last point the last
            // index is used.
            if (nearest < 1)
            {
                highlightedIndex = 0;
            }
            else if (nearest == this.Data.Count)
            {
                highlightedIndex = this.Data.Count - 1;
            }
            else
            {
                // Picks the closer of the two neighbours around the lower bound, and ties go to
                // the earlier one. For example, keys 100, 200, 300 and a centre time of 240 give
                // index 1, since 40 is less than 60.
                highlightedIndex = Math.Abs(desiredX - this.Data[nearest].Key) < Math.Abs(desiredX - this.Data[nearest - 1].Key) ? nearest : nearest - 1;
            }
        }

        /// <summary>
        /// Converts a base-unit value, Celsius or pascals, to the unit chosen in Preferences; other
        /// measurement types pass through unchanged.
        /// </summary>
        private double DisplayValue(double value)
        {
            switch (MeasurementType)
            {
                case MeasurementType.Temperature:
                    return TemperatureUnitExtended.FromCelsius(Preferences.Temperature, value);
                case MeasurementType.Pressure:
                    return PressureUnitExtended.FromPa(Preferences.Pressure, value);
                default:
                    return value;
            }
        }

        /// <summary>
        /// Inverse of DisplayValue, used to turn ticks chosen in display units back into base units
        /// for plotting.
        /// </summary>
        private double BaseValue(double value)
        {
            switch (MeasurementType)
            {
                case MeasurementType.Temperature:
                    return TemperatureUnitExtended.ToCelsius(Preferences.Temperature, value);
                case MeasurementType.Pressure:
                    return PressureUnitExtended.ToPa(Preferences.Pressure, value);
                default:
                    return value;
            }
        }

        /// <summary>
        /// A function determing the line spacing for the x-axis
        /// based on the currently visible time span.
        /// </summary>
        private List<double> VerticalTicks()
        {
            double tickInterval;

            double span = this.Xto - this.Xfrom;

            // Each threshold picks a coarser interval as the span grows, which keeps the number of
            // time ticks roughly constant. For example, a 3-day span uses daily ticks.
            if (span > TimeSpan.FromDays(7.5).TotalSeconds)
            {
                tickInterval = TimeSpan.FromDays(3).TotalSeconds;
            }
            else if (span > TimeSpan.FromDays(4).TotalSeconds)
            {
                tickInterval = TimeSpan.FromDays(2).TotalSeconds;
            }
            else if (span > TimeSpan.FromDays(2).TotalSeconds)
            {
                tickInterval = TimeSpan.FromDays(1).TotalSeconds;
            }
            else if (span > TimeSpan.FromHours(12).TotalSeconds)
            {
                tickInterval = TimeSpan.FromHours(8).TotalSeconds;
            }
            else if (span > TimeSpan.FromHours(6).TotalSeconds)
            {
                tickInterval = TimeSpan.FromHours(2).TotalSeconds;
            }
            else if (span > TimeSpan.FromHours(3).TotalSeconds)
            {
                tickInterval = TimeSpan.FromHours(1).TotalSeconds;
            }
            else if (span > TimeSpan.FromHours(1).TotalSeconds)
            {
                tickInterval = TimeSpan.FromMinutes(30).TotalSeconds;
            }
            else if (span > TimeSpan.FromMinutes(30).TotalSeconds)
            {
                tickInterval = TimeSpan.FromMinutes(10).TotalSeconds;
            }
            else
            {
                tickInterval = TimeSpan.FromMinutes(5).TotalSeconds;
            }

            var ticks = new List<double>();

            // Aligns the first tick to a multiple of the interval in Unix seconds. For example, an
            // interval of 3600 and Xfrom 7300 start at 7200, which is just left of the plot edge.
            var bias = this.Xfrom % tickInterval;

            for (double i = Xfrom - bias; i < Xto; i += tickInterval)
            {
                ticks.Add(i);
            }

            return ticks;
        }


        /// <summary>
        /// Populate the Y ticks onto the y-axis which is displaed to the left. The Y ticks represent a numeric scale, be it temperature or Co2 levels etc.
        /// The accuracy of the ticks directly correlate to the heigh of the physical device.
        /// </summary>
        private List<double> HorizontalTicks()
        {
            var maxValue = ymax;

            var minValue = ymin;

            // Ticks are chosen in display units so the labels come out as round numbers in the
            // user's unit.
            switch (MeasurementType)
            {
                case MeasurementType.Temperature:
                    minValue = TemperatureUnitExtended.FromCelsius(Preferences.Temperature, minValue);
                    maxValue = TemperatureUnitExtended.FromCelsius(Preferences.Temperature, maxValue);
                    break;
                case MeasurementType.Pressure:
                    minValue = PressureUnitExtended.FromPa(Preferences.Pressure, minValue);
                    maxValue = PressureUnitExtended.FromPa(Preferences.Pressure, maxValue);
                    break;
            }

            // Keeps minValue at or below maxValue whichever way the conversion orders them, so the
            // tick loop below always runs upward.
            if (minValue > maxValue)
            {
                double temp = minValue;
                minValue = maxValue;
                maxValue = temp;
            }

            int targetSteps = 200; // Steps by pixels
            double range = maxValue - minValue;
            // One tick for roughly every 200 pixels of height, and at least 3. For example, a
            // height of 1000 wants 5.
            int stepDesired = Math.Max(height / targetSteps, 3);

            // 5*2
            var niceFractions = new double[] { Math.Log10(5), Math.Log10(2), Math.Log10(1) };

            // How precise do we need to be?
            double absRange = Math.Abs(range);
            double digits = Math.Log10(absRange);
            int exponent = (int)digits;
            double fractionPart = digits % 1;

            // calculate our exponent factor
            double stepExponent = exponent;

            // Lowers the step through the steps 5, 2, 1 times a power of ten until the range holds
            // at least stepDesired steps. For example, a range of 37 with stepDesired 5 tries 20,
            // then 10, then 5, and stops at 5 because 37/5 = 7.4.
            while (absRange / Math.Pow(10, exponent + fractionPart) < stepDesired)
            {
                if (fractionPart <= 0)
                {
                    exponent -= 1;
                    fractionPart = niceFractions[0];
                }
                else
                {
                    for (uint i = 0; i < niceFractions.Length; i++)
                    {
                        if (fractionPart > niceFractions[i])
                        {
                            fractionPart = niceFractions[i];
                            break;
                        }
                    }
                }
                stepExponent = exponent + fractionPart;
            }

            int decimals = 0;
            // A negative exponent means the step is below 1, so rounding keeps that many decimals.
            // For example, stepExponent = log10(5) - 2 gives a step of 0.05 rounded to 2 decimals.
            if (stepExponent < 0)
            {
                decimals = (int)(-Math.Floor(stepExponent));
            }

            // Rounding removes floating-point noise from the power of ten, so the ticks add up to
            // clean values.
            double yInterval = Math.Round(Math.Pow(10, stepExponent), decimals);
            // Snaps the first tick to a multiple of the interval at or above minValue. For
            // example, a minimum of 12 with interval 5 gives 10, which the loop then raises to 15.
            double bias = (minValue) % yInterval;
            double tick = minValue - bias;
            while (tick < minValue)
                tick += yInterval;

            var ticks = new List<double>();
            while (tick <= maxValue)
            {
                // Ticks are stored in base units so y() can place them against ymin/ymax;
                // Foreground converts them back with DisplayValue for the labels.
                ticks.Add(BaseValue(tick));
                tick += yInterval;
            }

            return ticks;
        }

        #endregion Private

        #endregion
    }
}
