using System;
using System.Drawing;
using System.Windows.Forms;

namespace PeldaZo.AutoTraq
{
    /// <summary>
    /// The hidden host of the message loop. Program runs the start in its Load handler, so the form
    /// is really shown (Load fires on the first show), but borderless, 1x1, transparent, off screen and
    /// out of the taskbar. It owns the dialogs of the start; closing it ends Application.Run.
    /// </summary>
    internal class frmShell : Form
    {
        public frmShell()
        {
            this.InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // frmShell
            // 
            this.ClientSize = new Size(1, 1);
            this.ControlBox = false;
            this.FormBorderStyle = FormBorderStyle.None;
            this.Location = new Point(-32000, -32000);
            this.Name = "frmShell";
            this.Opacity = 0;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.Manual;
            this.Text = "AutoTraq";
            this.ResumeLayout(false);
        }
    }
}
