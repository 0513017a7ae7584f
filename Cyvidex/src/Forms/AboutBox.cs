using System;
using System.Drawing;
using System.Windows.Forms;
using Pelbeza.Handlers.Update;

namespace Cyvidex.Forms
{
    /// <summary>
    /// The program's name and the file version of Cyvidex.exe.
    /// </summary>
    public class AboutBox : Form
    {
        private Label ProductLabel;
        private Label VersionLabel;
        private Button OKButton;

        public AboutBox()
        {
            InitializeComponent();
            VersionLabel.Text = "Version " + FileUtils.GetCyvidexVersion();
        }

        private void InitializeComponent()
        {
            this.ProductLabel = new Label();
            this.VersionLabel = new Label();
            this.OKButton = new Button();
            this.SuspendLayout();
            // 
            // ProductLabel
            // 
            this.ProductLabel.AutoSize = true;
            this.ProductLabel.Font = new Font("Arial", 14F, FontStyle.Bold);
            this.ProductLabel.Location = new Point(12, 12);
            this.ProductLabel.Name = "ProductLabel";
            this.ProductLabel.Text = "Quasazo";
            // 
            // VersionLabel
            // 
            this.VersionLabel.AutoSize = true;
            this.VersionLabel.Location = new Point(14, 44);
            this.VersionLabel.Name = "VersionLabel";
            // 
            // OKButton
            // 
            this.OKButton.Location = new Point(197, 76);
            this.OKButton.Name = "OKButton";
            this.OKButton.Size = new Size(75, 23);
            this.OKButton.Text = "OK";
            this.OKButton.Click += new EventHandler(this.OKButton_Click);
            // 
            // AboutBox
            // 
            this.AcceptButton = this.OKButton;
            this.CancelButton = this.OKButton;
            this.ClientSize = new Size(284, 111);
            this.Controls.Add(this.ProductLabel);
            this.Controls.Add(this.VersionLabel);
            this.Controls.Add(this.OKButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AboutBox";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "About Quasazo";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void OKButton_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
