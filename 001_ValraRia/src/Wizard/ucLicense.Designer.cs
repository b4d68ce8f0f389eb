using System.Drawing;

namespace ValraRia.Wizard
{
    partial class ucLicense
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

        private System.Windows.Forms.Label lblHeading;
        private System.Windows.Forms.Label lblSub;
        internal System.Windows.Forms.WebBrowser webBrowserLicense;
        internal System.Windows.Forms.CheckBox chkAccept;

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.lblHeading = new System.Windows.Forms.Label();
            this.lblSub = new System.Windows.Forms.Label();
            this.webBrowserLicense = new System.Windows.Forms.WebBrowser();
            this.chkAccept = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // ucLicense
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.lblHeading);
            this.Controls.Add(this.lblSub);
            this.Controls.Add(this.webBrowserLicense);
            this.Controls.Add(this.chkAccept);
            this.Name = "ucLicense";
            this.Size = new System.Drawing.Size(800, 540);
            // 
            // lblHeading
            // 
            this.lblHeading.AutoSize = true;
            this.lblHeading.Font = UIConstants.CreateBoldFont(14F);
            this.lblHeading.ForeColor = System.Drawing.Color.FromArgb((int)((byte)(30)), (int)((byte)(58)), (int)((byte)(95)));
            this.lblHeading.Location = new System.Drawing.Point(20, 15);
            this.lblHeading.Name = "lblHeading";
            this.lblHeading.Text = "License Agreement";
            // 
            // lblSub
            // 
            this.lblSub.AutoSize = true;
            this.lblSub.Font = UIConstants.CreateFont(9F, System.Drawing.FontStyle.Regular);
            this.lblSub.ForeColor = System.Drawing.Color.FromArgb((int)((byte)(102)), (int)((byte)(102)), (int)((byte)(102)));
            this.lblSub.Location = new System.Drawing.Point(20, 45);
            this.lblSub.Name = "lblSub";
            this.lblSub.Text = "Please read the following license agreement carefully.";
            // 
            // webBrowserLicense
            // 
            this.webBrowserLicense.Location = new System.Drawing.Point(20, 70);
            this.webBrowserLicense.Name = "webBrowserLicense";
            this.webBrowserLicense.ScriptErrorsSuppressed = true;
            this.webBrowserLicense.Size = new System.Drawing.Size(760, 430);
            this.webBrowserLicense.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            // 
            // chkAccept
            // 
            this.chkAccept.AutoSize = true;
            this.chkAccept.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.chkAccept.Font = UIConstants.CreateFont(10F, System.Drawing.FontStyle.Regular);
            this.chkAccept.ForeColor = System.Drawing.Color.FromArgb((int)((byte)(51)), (int)((byte)(51)), (int)((byte)(51)));
            this.chkAccept.Location = new System.Drawing.Point(20, 508);
            this.chkAccept.Name = "chkAccept";
            this.chkAccept.Text = "I accept the terms of the license agreement";
            this.chkAccept.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.chkAccept.CheckedChanged += new System.EventHandler(this.chkAccept_CheckedChanged);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
