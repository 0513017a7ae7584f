using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using InstallSilverlight;
using Pelbeza.Sys.Net;
using Xunit;

namespace Cyvidex.Tests
{
    using Application = System.Windows.Forms.Application;

    /// <summary>
    /// Form1's own handlers. The download goes through a loopback proxy that refuses it, so no
    /// test reaches the vendor's host.
    /// </summary>
    public class Form1Tests
    {
        private static void Click(Form1 form, string handler)
        {
            typeof(Form1).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(form, new object[] { form, EventArgs.Empty });
        }

        [Fact]
        public void InstallEndsInTheErrorBoxWhenTheDownloadFails()
        {
            HttpServer proxy = new HttpServer();
            string asked = null;
            proxy.onRequest += delegate(object sender, HttpHeader headers)
            {
                asked = headers.Method + " " + headers.UrlRequest;
                ((Socket)sender).Send(Encoding.ASCII.GetBytes("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\n\r\n"));
                proxy.RemoveClient(sender);
            };
            proxy.Start(0);
            IWebProxy systemProxy = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + proxy.ListenPort);
            try
            {
                using (Form1 form = new Form1())
                using (Timer closer = new Timer())
                {
                    Button install = (Button)form.Controls["Install"];
                    Form box = null;
                    // The error box is modal: closed from its own message loop once it shows.
                    closer.Interval = 50;
                    closer.Tick += delegate
                    {
                        box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Microsoft Silverlight download failed");
                        if (box != null)
                            box.Close();
                    };
                    closer.Start();
                    Click(form, "Install_Click");
                    Assert.False(install.Enabled);
                    Assert.True(Wait.Until(() => box != null));

                    Assert.True(install.Enabled);
                    Assert.Equal("CONNECT www.microsoft.com:443", asked);
                }
            }
            finally
            {
                WebRequest.DefaultWebProxy = systemProxy;
                proxy.Stop();
            }
        }

        [Fact]
        public void CancelClosesWhenNothingIsDownloading()
        {
            using (Form1 form = new Form1())
            {
                Click(form, "Cancel_Click");

                Assert.Equal(DialogResult.Cancel, form.DialogResult);
            }
        }
    }
}
