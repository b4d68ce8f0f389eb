// Stand-in for MetroFramework.Controls.MetroButton (MetroFramework assembly): a Button that uses
// the theme colours unless UseCustomBackColor/UseCustomForeColor are set, and draws an accent
// border when Highlight is set.
using System.Drawing;
using System.Windows.Forms;

namespace MetroFramework.Controls
{
    public class MetroButton : Button
    {
        private bool _useCustomBackColor;
        private bool _useCustomForeColor;
        private bool _highlight;
        private Color _customBack;
        private Color _customFore;

        public MetroButton()
        {
            // Drawing is left to the WinForms flat style with fixed colours, while
            // MetroFramework's button paints itself from its Theme and Style settings.
            FlatStyle = FlatStyle.Flat;
            _customBack = base.BackColor;
            _customFore = base.ForeColor;
            ApplyColors();
        }

        public bool UseCustomBackColor
        {
            get { return _useCustomBackColor; }
            set { _useCustomBackColor = value; ApplyColors(); }
        }

        public bool UseCustomForeColor
        {
            get { return _useCustomForeColor; }
            set { _useCustomForeColor = value; ApplyColors(); }
        }

        /// <summary>Whether the button can take the keyboard focus.</summary>
        public bool UseSelectable
        {
            get { return GetStyle(ControlStyles.Selectable); }
            set { SetStyle(ControlStyles.Selectable, value); TabStop = value; }
        }

        public bool Highlight
        {
            get { return _highlight; }
            set { _highlight = value; ApplyColors(); }
        }

        public override Color BackColor
        {
            get { return base.BackColor; }
            set { _customBack = value; ApplyColors(); }
        }

        public override Color ForeColor
        {
            get { return base.ForeColor; }
            set { _customFore = value; ApplyColors(); }
        }

        private void ApplyColors()
        {
            base.BackColor = _useCustomBackColor ? _customBack : MetroColors.Back;
            base.ForeColor = _useCustomForeColor ? _customFore : MetroColors.Fore;
            FlatAppearance.BorderSize = _highlight ? 2 : 1;
            FlatAppearance.BorderColor = _highlight ? MetroColors.Accent : Color.FromArgb(204, 204, 204);
        }
    }
}
