// Stand-in for MetroFramework.Forms.MetroForm (MetroFramework assembly): a plain WinForms form
// with the two switches its users set, DisplayHeader and Resizable.
using System.Drawing;
using System.Windows.Forms;

namespace MetroFramework.Forms
{
    public class MetroForm : Form
    {
        private bool _displayHeader = true;
        private bool _resizable = true;

        public MetroForm()
        {
            BackColor = Color.White;
        }

        /// <summary>Shows the window caption (title bar) when true.</summary>
        public bool DisplayHeader
        {
            get { return _displayHeader; }
            set { _displayHeader = value; ApplyBorder(); }
        }

        /// <summary>Lets the user resize the window when true.</summary>
        public bool Resizable
        {
            get { return _resizable; }
            set { _resizable = value; ApplyBorder(); }
        }

        private void ApplyBorder()
        {
            if (!_displayHeader)
                FormBorderStyle = FormBorderStyle.None;
            else
                FormBorderStyle = _resizable ? FormBorderStyle.Sizable : FormBorderStyle.FixedSingle;
            MaximizeBox = _resizable;
        }
    }
}

namespace MetroFramework
{
    /// <summary>Colours the stand-in controls use when no custom colour is asked for.</summary>
    internal static class MetroColors
    {
        public static readonly Color Back = Color.FromArgb(230, 230, 230);
        public static readonly Color Fore = Color.FromArgb(51, 51, 51);
        public static readonly Color Accent = Color.FromArgb(0, 174, 219);
    }
}

namespace MetroFramework.Components
{
    /// <summary>Present so that the namespace named by the callers' usings exists.</summary>
    internal static class ComponentsNamespace { }
}
