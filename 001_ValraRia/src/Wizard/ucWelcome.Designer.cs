using System.Drawing;

namespace ValraRia.Wizard
{
    partial class ucWelcome
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.Windows.Forms.Label lblTitle;
        private System.Windows.Forms.Label lblTagline;
        private System.Windows.Forms.Panel pnlDivider;
        internal System.Windows.Forms.Label lblVersion;
        private System.Windows.Forms.Label lblWelcomeText;

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.lblTitle = new System.Windows.Forms.Label();
            this.lblTagline = new System.Windows.Forms.Label();
            this.pnlDivider = new System.Windows.Forms.Panel();
            this.lblVersion = new System.Windows.Forms.Label();
            this.lblWelcomeText = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // ucWelcome
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.lblTitle);
            this.Controls.Add(this.lblTagline);
            this.Controls.Add(this.pnlDivider);
            this.Controls.Add(this.lblVersion);
            this.Controls.Add(this.lblWelcomeText);
            this.Name = "ucWelcome";
            this.Size = new System.Drawing.Size(800, 540);
            // 
            // lblTitle
            // 
            this.lblTitle.AutoSize = false;
            this.lblTitle.Font = UIConstants.CreateBoldFont(48F);
            this.lblTitle.ForeColor = System.Drawing.Color.OrangeRed;
            this.lblTitle.Location = new System.Drawing.Point(0, 80);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(800, 70);
            this.lblTitle.Text = "PELRIMEX";
            this.lblTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblTagline
            // 
            this.lblTagline.AutoSize = false;
            this.lblTagline.Font = UIConstants.CreateFont(16F, System.Drawing.FontStyle.Regular);
            this.lblTagline.ForeColor = System.Drawing.Color.FromArgb((int)((byte)(90)), (int)((byte)(122)), (int)((byte)(154)));
            this.lblTagline.Location = new System.Drawing.Point(0, 155);
            this.lblTagline.Name = "lblTagline";
            this.lblTagline.Size = new System.Drawing.Size(800, 30);
            this.lblTagline.Text = "Installation Wizard";
            this.lblTagline.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // pnlDivider
            // 
            this.pnlDivider.BackColor = System.Drawing.Color.FromArgb((int)((byte)(224)), (int)((byte)(224)), (int)((byte)(224)));
            this.pnlDivider.Location = new System.Drawing.Point(200, 200);
            this.pnlDivider.Name = "pnlDivider";
            this.pnlDivider.Size = new System.Drawing.Size(400, 1);
            // 
            // lblVersion
            // 
            this.lblVersion.AutoSize = false;
            this.lblVersion.Font = UIConstants.CreateFont(10F, System.Drawing.FontStyle.Regular);
            this.lblVersion.ForeColor = System.Drawing.Color.FromArgb((int)((byte)(136)), (int)((byte)(136)), (int)((byte)(136)));
            this.lblVersion.Location = new System.Drawing.Point(0, 220);
            this.lblVersion.Name = "lblVersion";
            this.lblVersion.Size = new System.Drawing.Size(800, 22);
            this.lblVersion.Text = "Version Unknown";
            this.lblVersion.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblWelcomeText
            // 
            this.lblWelcomeText.AutoSize = false;
            this.lblWelcomeText.Font = UIConstants.CreateFont(10F, System.Drawing.FontStyle.Regular);
            this.lblWelcomeText.ForeColor = System.Drawing.Color.FromArgb((int)((byte)(51)), (int)((byte)(51)), (int)((byte)(51)));
            this.lblWelcomeText.Location = new System.Drawing.Point(100, 260);
            this.lblWelcomeText.Name = "lblWelcomeText";
            this.lblWelcomeText.Size = new System.Drawing.Size(600, 60);
            this.lblWelcomeText.Text = "This wizard will guide you through installing PELRIMEX on this computer.\r\n\r\nClick Next" +
    " to continue.";
            this.lblWelcomeText.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.ResumeLayout(false);

        }

        #endregion
    }
}
