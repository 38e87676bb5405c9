/*
 * Holds the app's color strings as mutable static fields: light-theme values, their dark-theme
 * counterparts, and the focus and background colors that the converters in this namespace return
 * directly.
 */
namespace ZalsaRio.Views
{
    public static class Colors
    {
        /// <summary>
        /// An eight-digit value carries a leading alpha byte, so this is a partly transparent shade
        /// of a six-digit color.
        /// </summary>
        public static string InactiveText = "#4D333333";
        public static string ActiveText = "#333333";
        public static string ActiveTextUnits = "#333333";
        public static string DashBackground = "#F0F0F0";
        public static string TextBackground = "#FFFFFF";
        public static string StatusBar = "#2D9397";

        public static string InactiveDarkText = "#4DE1E1E1";
        public static string ActiveDarkText = "#E1E1E1";
        public static string DashDarkBackground = "#242526";
        public static string TextDarkBackground = "#333333";
        public static string DarkStatusBar = "#242526";
        
        public static string Focus = "#2D9397";
        public static string Background = "#FFFFFF";
    }
}
