using System;
using System.Drawing;
using System.Linq;

namespace ValraRia.Wizard
{
    /// <summary>The wizard's fonts (Segoe UI, or the sans-serif default where it is missing) and colours.</summary>
    public static class UIConstants
    {
        public static readonly Color Primary = Color.FromArgb(30, 58, 95);
        public static readonly Color Success = Color.FromArgb(46, 125, 50);
        public static readonly Color Error = Color.Firebrick;

        private static readonly Lazy<FontFamily> Family = new Lazy<FontFamily>(() =>
            FontFamily.Families.FirstOrDefault(f => f.Name == "Segoe UI") ?? FontFamily.GenericSansSerif);

        public static Font CreateFont(float size, FontStyle style)
        {
            return new Font(Family.Value, size, style);
        }

        public static Font CreateBoldFont(float size)
        {
            return CreateFont(size, FontStyle.Bold);
        }
    }
}
