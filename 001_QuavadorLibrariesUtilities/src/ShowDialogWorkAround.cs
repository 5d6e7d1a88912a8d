/*
 * Form that serves as a topmost owner for a common dialog: ShowMyDialog marks the form TopMost and
 * top-level, shows the dialog with the form as owner, closes the form and returns the dialog's
 * result.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace Quavador.Libraries.Utilities
{
    [System.Obsolete("Use Windows dialogs with new docker")]
    public class ShowDialogWorkAround : Form
    {
        private System.ComponentModel.IContainer components;

        public ShowDialogWorkAround()
        {
            InitializeComponent();
        }

        public DialogResult ShowMyDialog(System.Windows.Forms.CommonDialog dialog)
        {
            TopMost = true;
            TopLevel = true;
            DialogResult res = dialog.ShowDialog(this);
            Close();
            return res;
        }


        /// <summary>
        /// Disposes designer components only on an explicit dispose, then lets the base form
        /// release the rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // LicTest
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(104, 0);
            this.Name = "LicTest";
            this.Text = "LicTest";
            this.ResumeLayout(false);
        }
        #endregion
    }

}
