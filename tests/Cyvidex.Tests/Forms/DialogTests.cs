using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Cyvidex.Forms;
using Pelbeza.Configuration;
using Pelbeza.Services.TwitterClient;
using Xunit;

namespace Cyvidex.Tests
{
    /// <summary>
    /// The sign-in, update and Twitter dialogs, driven through their own handlers under Xvfb.
    /// </summary>
    public class DialogTests
    {
        private static readonly byte[] Mac = { 1, 2, 3, 4, 5, 6 };

        private static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }

        private static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        private static void SetField(object target, string name, object value)
        {
            target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
        }

        /// <summary>A Login over a LoginManager that reads the service address from the settings file.</summary>
        private static Login NewLogin(string soapUrl, string email, string password)
        {
            EntryAssembly.Ensure();
            AppConfig.GetConfig.WriteValue(Application.Name + "/configuration/channel/soapservice", soapUrl);
            Login login = new Login();
            login.LoginManager = new LoginManager();
            login.PasswordStore = new PasswordStore();
            login.Settings = new UserSettings();
            login.MACAddress = Mac;
            Field<TextBox>(login, "EmailBox").Text = email;
            Field<TextBox>(login, "PasswordBox").Text = password;
            return login;
        }

        private static LoopbackHttp LoginServer(string result, Action<string> request)
        {
            return new LoopbackHttp((context, body) =>
            {
                request(body);
                LoopbackHttp.AnswerSoap(context, result);
            });
        }

        [Fact]
        public void LoginRefusesABadEmailOrShortPasswordWithoutCallingTheService()
        {
            int calls = 0;
            using (LoopbackHttp server = LoginServer("<authenticated>true</authenticated>", body => calls++))
            {
                Login login = NewLogin(server.Url, "not-an-email", "secret");
                Call(login, "SignInButton_Click", null, EventArgs.Empty);
                Assert.Equal("Please enter a valid email address.", Field<Label>(login, "MessageLabel").Text);

                Field<TextBox>(login, "EmailBox").Text = "ann@example.org";
                Field<TextBox>(login, "PasswordBox").Text = "abc";
                Call(login, "SignInButton_Click", null, EventArgs.Empty);
                Assert.Equal("The password is too short.", Field<Label>(login, "MessageLabel").Text);
                Assert.Equal(DialogResult.None, login.DialogResult);
                Assert.Equal(0, calls);
            }
        }

        [Fact]
        public void LoginSignsInWithTheServiceOrShowsItsRefusal()
        {
            string sent = null;
            using (LoopbackHttp server = LoginServer("<authenticated>false</authenticated><message>Wrong password</message>", body => sent = body))
            {
                Login login = NewLogin(server.Url, "ann@example.org", "secret");
                Call(login, "SignInButton_Click", null, EventArgs.Empty);
                Assert.Equal("Wrong password", Field<Label>(login, "MessageLabel").Text);
                Assert.Equal(DialogResult.None, login.DialogResult);
                Assert.Equal("", login.NodeId);
            }
            string login64 = sent.Substring(sent.IndexOf("<login>") + 7, sent.IndexOf("</login>") - sent.IndexOf("<login>") - 7);
            Assert.StartsWith("ann@example.org secret ", Encoding.UTF8.GetString(Convert.FromBase64String(login64)));

            using (LoopbackHttp server = LoginServer("<authenticated>true</authenticated><response_code>0</response_code>", body => { }))
            {
                Login login = NewLogin(server.Url, "ann@example.org", "secret");
                Call(login, "SignInButton_Click", null, EventArgs.Empty);
                Assert.Equal(DialogResult.OK, login.DialogResult);
                byte[] hash = new MD5CryptoServiceProvider().ComputeHash(Encoding.UTF8.GetBytes("ann@example.org010203040506"));
                Assert.Equal(BitConverter.ToString(hash).Replace("-", "").ToLower(), login.NodeId);
                Assert.Equal("ann@example.org", login.Address);
            }
        }

        [Fact]
        public void UpdateFormAcceptsTheDownloadOnlyWithItsMd5()
        {
            byte[] installer = Encoding.ASCII.GetBytes("new installer");
            string md5 = BitConverter.ToString(new MD5CryptoServiceProvider().ComputeHash(installer)).Replace("-", "").ToLower();
            string md5sum = new string('0', 32);
            using (LoopbackHttp server = new LoopbackHttp((context, body) =>
            {
                bool sum = context.Request.Url.AbsolutePath.EndsWith(".md5");
                LoopbackHttp.Answer(context, "application/octet-stream", sum ? md5sum + "  setup.exe\n" : Encoding.ASCII.GetString(installer));
            }))
            {
                foreach (string answer in new string[] { new string('0', 32), md5 })
                {
                    md5sum = answer;
                    UpdateForm box = new UpdateForm();
                    box.UpdateUrl = server.Url + "cyvidex-test-setup.exe";
                    box.UpdateMD5 = server.Url + "cyvidex-test-setup.exe.md5";
                    box.Show();
                    Button update = Field<Button>(box, "UpdateButton");
                    update.PerformClick();
                    Wait.Until(() => update.Enabled || box.DialogResult == DialogResult.OK);
                    if (answer == md5)
                    {
                        Assert.Equal(DialogResult.OK, box.DialogResult);
                        Assert.Equal(installer, File.ReadAllBytes(box.UpdateFilename));
                    }
                    else
                    {
                        Assert.Equal("The download is damaged. Please try again.", Field<Label>(box, "StatusLabel").Text);
                        Assert.Equal("", box.UpdateFilename);
                    }
                    box.Close();
                }
            }
        }

        /// <summary>Once the modal loop shows a T, fills it in and presses its accept button.</summary>
        private static void AnswerDialog<T>(Action<T> fill) where T : Form
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 50;
            timer.Tick += delegate
            {
                foreach (Form form in System.Windows.Forms.Application.OpenForms)
                {
                    if (form is T && form.Visible)
                    {
                        timer.Dispose();
                        fill((T)form);
                        ((Button)form.AcceptButton).PerformClick();
                        return;
                    }
                }
            };
            timer.Start();
        }

        [Fact]
        public void TickingAutoTweetTweetsTheChannelThatPlaysAtOnce()
        {
            Application app = new Application();
            PlayerController player = (PlayerController)FormatterServices.GetUninitializedObject(typeof(PlayerController));
            ProgramChannel news = new ProgramChannel();
            news.ShortName = "News";
            SetField(player, "activeChannel", news);
            SetField(app, "mainChannel", player);
            Tweeter tweeter = new Tweeter();
            SetField(app, "tweeter", tweeter);
            string tweeted = null;
            tweeter.Tweeted += (tweet, auto, ok, temporary, error) => { if (auto) tweeted = tweet; };

            // Without an account the tweet is refused at once, before anything is posted.
            AnswerDialog<ConfigureTwitter>(box => Field<CheckBox>(box, "AutoTwitterBox").Checked = true);
            app.OnConfigureTwitter(null, EventArgs.Empty);
            Assert.True(app.Settings.AutoTwitter);
            Assert.Equal("Watching News on Quasazo", tweeted);
        }
    }
}
