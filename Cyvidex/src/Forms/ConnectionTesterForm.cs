/*
 * Runs an HTTP download speed test in a small dialog. The button starts ConnectionTester.TestHTTP.
 * The tester's progress event updates the label and the progress bar, and its completion event
 * shows the final rate or the error and re-enables the button.
 */
using System;
using System.Windows.Forms;
using Cyvidex.Support;

namespace Cyvidex.Forms
{
    public partial class ConnectionTesterForm : Form
    {
        public ConnectionTesterForm()
        {
            InitializeComponent();
            // The Tester field initializer runs before this constructor body, so these
            // subscriptions attach to a live instance.
            Tester.TestHTTPCompleted += new EventHandler(Tester_TestHTTPCompleted);
            Tester.TestHTTPProgressChanged += new EventHandler(Tester_TestHTTPProgressChanged);
        }

        private void Tester_TestHTTPProgressChanged(object sender, EventArgs e)
        {
            // Byte counts use integer division, so 524288 bytes shows as 512 kb. The rate keeps
            // two decimals, so 153600 bytes/s shows as 150.00 kb/s.
            label1.Text = "Downloaded " + Tester.Bytes / 1024 + " kb of " +
                Tester.TotalBytes / 1024 + " kb at " +
                (Tester.DownloadRate / 1024.0).ToString("N2") + " kb/s";
            progressBar1.Value = Tester.DownloadPercent;
        }

        ConnectionTester Tester = new ConnectionTester();

        private void TestButton_Click(object sender, EventArgs e)
        {
            TestButton.Enabled = false;
            progressBar1.Visible = true;
            progressBar1.Value = 0;
            // If starting the test throws, the button and the progress bar are restored here
            // instead of by the completion handler.
            try
            {
                Tester.TestHTTP();
            }
            catch (Exception)
            {
                TestButton.Enabled = true;
                progressBar1.Visible = false;
            }
        }

        private void Tester_TestHTTPCompleted(object sender, EventArgs e)
        {
            if (Tester.DownloadSucceeded)
            {
                label1.Text = "Download rate was " + (Tester.DownloadRate / 1024.0).ToString("N2") + " kb/s";
            }
            else
            {
                label1.Text = Tester.DownloadError;
            }

            TestButton.Enabled = true;
            progressBar1.Visible = false;
        }

        private void ConnectionTesterForm_Load(object sender, EventArgs e)
        {

        }
    }
}
