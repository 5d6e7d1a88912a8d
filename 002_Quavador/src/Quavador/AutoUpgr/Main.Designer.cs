namespace Quavador.AutoUpgr
{
    partial class Main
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Main));
            this.pgrsUpgrade = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // pgrsUpgrade
            // 
            this.pgrsUpgrade.Dock = System.Windows.Forms.DockStyle.Top;
            this.pgrsUpgrade.Location = new System.Drawing.Point(0, 0);
            this.pgrsUpgrade.Name = "pgrsUpgrade";
            this.pgrsUpgrade.Size = new System.Drawing.Size(358, 23);
            this.pgrsUpgrade.TabIndex = 0;
            // 
            // Main
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(358, 28);
            this.Controls.Add(this.pgrsUpgrade);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Main";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Upgrading...";
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.ProgressBar pgrsUpgrade;
    }
}
