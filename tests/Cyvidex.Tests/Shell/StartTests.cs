using System;
using System.Linq;
using System.Net;
using System.Reflection;
using Pelbeza.Configuration;
using Pelbeza.Sys.Net;
using Xunit;

namespace Cyvidex.Tests
{
    /// <summary>
    /// The program's start: the settings files under SettingsStore/ and the seed programs.db
    /// answering the program's own queries.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void SettingsSaveAndLoadBack()
        {
            string email = Guid.NewGuid().ToString("N") + "@example.org";
            UserSettings settings = new UserSettings();
            settings.Load(email);
            Assert.Equal(512, settings.WindowWidth);
            settings.KeepOnTop = true;
            settings.WindowX = -20;
            settings.DefaultChannelId = "news";
            settings.Save();
            PasswordStore store = new PasswordStore();
            store.Load("passwords");
            store.LastEmail = email;
            store.SetPassword(email, "secret");
            store.Save();
            GlobalSettings global = new GlobalSettings();
            global.RunAtStartup = true;
            global.Save();

            UserSettings again = new UserSettings();
            again.Load(email);
            Assert.True(again.KeepOnTop);
            Assert.Equal(-20, again.WindowX);
            Assert.Equal("news", again.DefaultChannelId);
            Assert.Equal(288, again.WindowHeight);
            again.Load("other" + email);
            Assert.False(again.KeepOnTop);
            store = new PasswordStore();
            store.Load("passwords");
            Assert.Equal(email, store.LastEmail);
            Assert.Equal("secret", store.GetPassword(email));
            Assert.Equal("", store.GetPassword("other" + email));
            global = new GlobalSettings();
            global.Load();
            Assert.True(global.RunAtStartup);
        }

        [Fact]
        public void SeedDatabaseAnswersTheProgramsQueries()
        {
            ProgramChannelManager manager = ChannelTests.Manager();

            ProgramChannel news = (ProgramChannel)manager.Channels["news"];
            ProgramChannel radio = (ProgramChannel)manager.Channels["radio"];
            Assert.True(news.Enabled && news.HasEpg && news.IsTV);
            Assert.Equal(5.0, news.Exponent);
            Assert.Equal("mms://127.0.0.1:8091/news", news.GetMMSServerURL);
            Assert.Equal(new[] { 6, 12 }, news.Programs.Select(p => p.StartTime.Hour).ToArray());
            Assert.Equal(3600, news.Programs[1].Duration);
            Assert.True(radio.IsRadio && !radio.HasEpg);

            typeof(Application).GetMethod("InitDns", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Application.GetApplication(), null);
            bool resolved;
            Assert.Contains(IPAddress.Loopback, DnsCache.Instance.GetHostByName("localhost", out resolved));
        }
    }
}
