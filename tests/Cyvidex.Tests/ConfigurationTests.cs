using System;
using System.Collections;
using System.IO;
using System.Reflection;
using Pelbeza.Configuration;
using Pelbeza.Security;
using Xunit;

namespace Cyvidex.Tests
{
    /// <summary>
    /// AppConfig finds its files next to the assembly that created it; in the test run that is
    /// the test output folder, so each test writes its own uniquely named settings file there.
    /// </summary>
    public class ConfigurationTests
    {
        private static string ExeDir
        {
            get { return Path.GetDirectoryName(typeof(AppConfig).Assembly.Location); }
        }

        private static void WriteFile(string relative, string xml)
        {
            string path = Path.Combine(ExeDir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, xml);
        }

        [Fact]
        public void ReadsTypedValuesFromTheEntryNamedFile()
        {
            WriteFile("CfgRead.xml",
                "<CfgRead><configuration><name>relay.local</name><port>6500</port><flag> True </flag>" +
                "<tips><tip>one</tip><tip>two</tip></tips></configuration></CfgRead>");
            AppConfig config = AppConfig.GetConfig;

            Assert.Equal("relay.local", config.ReadString("CfgRead/configuration/name"));
            Assert.Equal(6500, config.ReadInt32("CfgRead/configuration/port"));
            Assert.Equal(6500, config.ReadInt32("CfgRead/configuration/port", 1));
            Assert.True(config.ReadBoolean("CfgRead/configuration/flag", false));
            ArrayList tips = config.ReadArrayList("CfgRead/configuration/tips/tip");
            Assert.Equal(new object[] { "one", "two" }, tips.ToArray());

            Assert.Equal("fallback", config.ReadString("CfgRead/configuration/missing", "fallback"));
            Assert.Equal(42, config.ReadInt32("CfgRead/configuration/missing", 42));
            Assert.Throws<Exception>(() => config.ReadInt32("CfgRead/configuration/missing"));
        }

        [Fact]
        public void WalksFoldersToTheSegmentFile()
        {
            WriteFile(Path.Combine("CfgWalk", "Inner.xml"), "<Inner><value>deep</value></Inner>");

            Assert.Equal("deep", AppConfig.GetConfig.ReadString("CfgWalk/Inner/value"));
        }

        [Fact]
        public void DeveloperModePicksTheDeveloperFile()
        {
            WriteFile("CfgDev.xml", "<CfgDev><value>normal</value></CfgDev>");
            WriteFile("CfgDev.developer.xml", "<CfgDev><value>developer</value></CfgDev>");
            try
            {
                AppConfig.developerMode = true;
                Assert.Equal("developer", AppConfig.GetConfig.ReadString("CfgDev/value"));
            }
            finally
            {
                AppConfig.developerMode = false;
            }
            Assert.Equal("normal", AppConfig.GetConfig.ReadString("CfgDev/value"));
        }

        [Fact]
        public void WriteValueSavesBackToTheSameFile()
        {
            WriteFile("CfgSave.xml", "<CfgSave><value>old</value></CfgSave>");

            AppConfig.GetConfig.WriteValue("CfgSave/value", "new");

            Assert.Contains("<value>new</value>", File.ReadAllText(Path.Combine(ExeDir, "CfgSave.xml")));
        }

        [Fact]
        public void UserFolderFileComesFirstAndTheProgramsFileFillsTheRest()
        {
            // As for a second client, whose user folder holds only the ports that must differ.
            WriteFile("CfgUser.xml", "<CfgUser><node><localPort>22480</localPort><relay>127.0.0.1</relay></node><tips><tip>one</tip></tips></CfgUser>");
            string user = Path.Combine(AppConfig.GetConfig.CurrentUserAppDataDir, "CfgUser.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(user));
            File.WriteAllText(user, "<CfgUser><node><localPort>22481</localPort></node></CfgUser>");
            try
            {
                Assert.Equal(22481, AppConfig.GetConfig.ReadInt32("CfgUser/node/localPort"));
                Assert.Equal("127.0.0.1", AppConfig.GetConfig.ReadString("CfgUser/node/relay"));
                Assert.Equal(new object[] { "one" }, AppConfig.GetConfig.ReadArrayList("CfgUser/tips/tip").ToArray());
            }
            finally
            {
                File.Delete(user);
            }
        }

        [Fact]
        public void VerifyRefusesAWrongSignature()
        {
            string signature = Convert.ToBase64String(new byte[128]);

            Assert.False(BasicSecurity.Verify("<message>hello</message>", signature));
        }
    }
}
