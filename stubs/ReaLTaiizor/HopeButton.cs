// Stand-in for ReaLTaiizor.Controls.HopeButton (ReaLTaiizor assembly): a flat, filled button whose
// text turns to HoverTextColor (and the fill lightens) while the mouse is over it.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ReaLTaiizor.Controls
{
    public class HopeButton : Button
    {
        private bool _hovering;

        public HopeButton()
        {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            BackColor = Color.FromArgb(64, 158, 255);
            ForeColor = Color.White;
            Cursor = Cursors.Hand;
        }

        /// <summary>Text colour while the mouse is over the button.</summary>
        public Color HoverTextColor { get; set; } = Color.White;

        protected override void OnMouseEnter(EventArgs e)
        {
            _hovering = true;
            base.OnMouseEnter(e);
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _hovering = false;
            base.OnMouseLeave(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Color fill = !Enabled ? Color.FromArgb(200, 200, 200) : _hovering ? ControlPaint.Light(BackColor) : BackColor;
            Color text = _hovering && Enabled ? HoverTextColor : ForeColor;
            using (var brush = new SolidBrush(fill))
                e.Graphics.FillRectangle(brush, ClientRectangle);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
