using System.Windows;
using System.Windows.Media;

namespace Bridetia.Ralvovik.DeviceConnector.Display
{
    public static class Helper
    {
        /// <summary>
        /// A colour name or #hex, read as WPF's BrushConverter reads it.
        /// </summary>
        public static Brush GetBrush(string colour)
        {
            return (Brush)new BrushConverter().ConvertFromString(colour);
        }

        /// <summary>
        /// A null or empty name gives the default font.
        /// </summary>
        public static FontFamily GetFont(string font)
        {
            if (string.IsNullOrEmpty(font))
                return SystemFonts.MessageFontFamily;

            return new FontFamily(font);
        }
    }
}
