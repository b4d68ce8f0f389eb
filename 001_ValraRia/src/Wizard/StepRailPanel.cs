/*
 * Draws the wizard's step list itself on every paint: a title, then one circle and label per entry
 * of Steps. The row at ActiveStep is highlighted, and rows in CompletedSteps get a tick instead of
 * their number. Callers set ActiveStep or change CompletedSteps and then must invalidate the
 * control, since neither change repaints it.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ValraRia.Wizard
{
    /// <summary>
    /// The wizard's left rail: one row per step, the active step highlighted and completed steps
    /// ticked.
    /// </summary>
    public class StepRailPanel : Control
    {
        /// <summary>
        /// Indexes 0 to 7 are what ActiveStep and CompletedSteps refer to. Inserting a step shifts
        /// every later index and makes the rail 44 pixels taller.
        /// </summary>
        private static readonly string[] Steps = { "Welcome", "License", "Install Mode", "Database", "Website", "Optional Features", "Review", "Installing" };

        public StepRailPanel()
        {
            // Double buffering with all painting in WM_PAINT avoids flicker, and ResizeRedraw
            // repaints on resize so the highlight spans the new Width.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = UIConstants.Primary;
        }

        public int ActiveStep { get; set; }

        public HashSet<int> CompletedSteps { get; } = new HashSet<int>();

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.Clear(BackColor);
            using (Font title = UIConstants.CreateBoldFont(13f))
            using (Font normal = UIConstants.CreateFont(10f, FontStyle.Regular))
            using (Font active = UIConstants.CreateBoldFont(10f))
            {
                TextRenderer.DrawText(e.Graphics, "PELRIMEX Setup", title, new Point(16, 20), Color.White);
                for (int i = 0; i < Steps.Length; i++)
                {
                    // Rows start 80 pixels down and are 44 apart. For example, index 3 (Database)
                    // sits at y 212, and its highlight covers 204 to 240.
                    int y = 80 + i * 44;
                    bool isActive = i == ActiveStep;
                    // A step that is both completed and active is drawn as active, showing its
                    // number rather than the tick.
                    bool isDone = CompletedSteps.Contains(i) && !isActive;
                    if (isActive)
                    {
                        using (var highlight = new SolidBrush(Color.FromArgb(52, 86, 130)))
                            e.Graphics.FillRectangle(highlight, 0, y - 8, Width, 36);
                    }
                    Color circle = isActive ? Color.White : isDone ? Color.FromArgb(102, 187, 106) : Color.FromArgb(120, 144, 170);
                    using (var brush = new SolidBrush(circle))
                        e.Graphics.FillEllipse(brush, 16, y, 20, 20);
                    // Numbers shown are one-based, so index 0 is drawn as 1.
                    string mark = isDone ? "✓" : (i + 1).ToString();
                    TextRenderer.DrawText(e.Graphics, mark, normal, new Rectangle(16, y, 20, 20), isActive ? UIConstants.Primary : Color.White,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    TextRenderer.DrawText(e.Graphics, Steps[i], isActive ? active : normal, new Point(46, y + 1),
                        isActive || isDone ? Color.White : Color.FromArgb(190, 205, 220));
                }
            }
        }
    }
}
