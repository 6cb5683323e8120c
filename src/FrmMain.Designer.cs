namespace ObdaNex
{
    using System.Drawing;
    using System.Windows.Forms;

    public partial class FrmMain : Form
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

        private void InitializeComponent()
        {
            this.lbl_Main = new System.Windows.Forms.Label();
            this.pb_LOGO = new System.Windows.Forms.PictureBox();
            this.Progress_Startup = new System.Windows.Forms.ProgressBar();
            this.lbl_Status = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pb_LOGO)).BeginInit();
            this.SuspendLayout();
            // 
            // lbl_Main
            // 
            this.lbl_Main.Font = new System.Drawing.Font("Tahoma", 26.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbl_Main.ForeColor = System.Drawing.Color.Gold;
            this.lbl_Main.Location = new System.Drawing.Point(143, 40);
            this.lbl_Main.Name = "lbl_Main";
            this.lbl_Main.Size = new System.Drawing.Size(295, 42);
            this.lbl_Main.TabIndex = 0;
            this.lbl_Main.Text = "TorviLix";
            this.lbl_Main.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // pb_LOGO
            // 
            this.pb_LOGO.Image = global::ObdaNex.Properties.Resources.torvilix125;
            this.pb_LOGO.Location = new System.Drawing.Point(12, 12);
            this.pb_LOGO.Name = "pb_LOGO";
            this.pb_LOGO.Size = new System.Drawing.Size(125, 125);
            this.pb_LOGO.TabIndex = 1;
            this.pb_LOGO.TabStop = false;
            // 
            // Progress_Startup
            // 
            this.Progress_Startup.Location = new System.Drawing.Point(12, 143);
            this.Progress_Startup.Name = "Progress_Startup";
            this.Progress_Startup.Size = new System.Drawing.Size(426, 23);
            this.Progress_Startup.TabIndex = 2;
            // 
            // lbl_Status
            // 
            this.lbl_Status.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbl_Status.Location = new System.Drawing.Point(143, 100);
            this.lbl_Status.Name = "lbl_Status";
            this.lbl_Status.Size = new System.Drawing.Size(295, 23);
            this.lbl_Status.TabIndex = 3;
            this.lbl_Status.Text = "Starte Fernwartung...";
            this.lbl_Status.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // FrmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ControlDarkDark;
            this.ClientSize = new System.Drawing.Size(450, 180);
            this.Controls.Add(this.lbl_Status);
            this.Controls.Add(this.Progress_Startup);
            this.Controls.Add(this.pb_LOGO);
            this.Controls.Add(this.lbl_Main);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "FrmMain";
            this.Text = "TorviLix";
            this.TopMost = true;
            ((System.ComponentModel.ISupportInitialize)(this.pb_LOGO)).EndInit();
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.Label lbl_Main;
        private System.Windows.Forms.PictureBox pb_LOGO;
        private System.Windows.Forms.ProgressBar Progress_Startup;
        private System.Windows.Forms.Label lbl_Status;
    }
}
