// Stand-in for MetroFramework.Fonts.FontResolver (MetroFramework assembly): gives the asked font,
// or the generic sans-serif family with the same size and style when that family is not installed.
using System.Drawing;
using System.Linq;

namespace MetroFramework.Fonts
{
    public class FontResolver
    {
        public Font ResolveFont(string familyName, float emSize, FontStyle fontStyle, GraphicsUnit unit)
        {
            bool installed = FontFamily.Families.Any(f => string.Equals(f.Name, familyName, System.StringComparison.OrdinalIgnoreCase));
            FontFamily family = installed ? new FontFamily(familyName) : FontFamily.GenericSansSerif;
            if (!family.IsStyleAvailable(fontStyle))
                fontStyle = FontStyle.Regular;
            return new Font(family, emSize, fontStyle, unit);
        }
    }
}
