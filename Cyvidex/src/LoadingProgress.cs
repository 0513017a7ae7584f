using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

namespace Cyvidex
{
	/// <summary>
	/// Borderless splash form showing a logo, a label and a progress bar sized to NumSteps. Each
	/// call to Step advances the bar by one, shows the message, and pumps the message queue so the
	/// form repaints while the caller keeps the UI thread busy. The Paint handler draws a one-pixel
	/// black frame in place of the missing border.
	/// </summary>
	public class LoadingProgress : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ProgressBar progressBar1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.ComponentModel.IContainer components = null;

		public LoadingProgress(int NumSteps)
		{
			InitializeComponent();
			progressBar1.Value = 0;
			// With Step set to 1, NumSteps calls fill the bar. Further calls leave it at Maximum,
			// since PerformStep clamps to that value.
			progressBar1.Maximum = NumSteps;
		}


		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LoadingProgress));
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.label1 = new System.Windows.Forms.Label();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.SuspendLayout();
			// 
			// progressBar1
			// 
			this.progressBar1.Location = new System.Drawing.Point(12, 75);
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(389, 23);
			this.progressBar1.Step = 1;
			this.progressBar1.TabIndex = 0;
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(9, 56);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(389, 16);
			this.label1.TabIndex = 1;
			// 
			// pictureBox1
			// 
			this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
			this.pictureBox1.Location = new System.Drawing.Point(15, 8);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(210, 45);
			this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.pictureBox1.TabIndex = 11;
			this.pictureBox1.TabStop = false;
			// 
			// LoadingProgress
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(413, 110);
			this.Controls.Add(this.pictureBox1);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.progressBar1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Name = "LoadingProgress";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Loading Progress";
			this.Load += new System.EventHandler(this.LoadingProgress_Load);
			this.Paint += new System.Windows.Forms.PaintEventHandler(this.LoadingProgress_Paint);
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		private void LoadingProgress_Load(object sender, EventArgs e)
		{
		}
		public void Step( string Message )
		{
			this.progressBar1.PerformStep();
			this.label1.Text = Message;
			System.Windows.Forms.Application.DoEvents();
  	}

		private void LoadingProgress_Paint(object sender, PaintEventArgs e)
		{
			// Subtracting one keeps the right and bottom edges of the rectangle inside the form.
			e.Graphics.DrawRectangle( Pens.Black, new Rectangle( 0, 0, this.Width-1, this.Height-1 ));
		}
		


	}
}
