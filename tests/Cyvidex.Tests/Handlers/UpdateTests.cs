using System;
using System.IO;
using System.Text;
using System.Collections;
using OrganicBit.Zip;
using Pelbeza.Handlers.Javascript;
using Pelbeza.Handlers.Update;
using Pelbeza.Services.ChannelManager;
using Xunit;

namespace Cyvidex.Tests
{
    /// <summary>
    /// The update and javascript handlers, and the update helpers: unzipping into the working
    /// directory through the OrganicBit.Zip stub, and version comparison.
    /// </summary>
    public class UpdateTests : IDisposable
    {
        private string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private string cwd = Directory.GetCurrentDirectory();

        public UpdateTests()
        {
            Directory.CreateDirectory(dir);
            Directory.SetCurrentDirectory(dir);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(cwd);
            Directory.Delete(dir, true);
        }

        internal static void WriteZip(string path, params string[] nameAndText)
        {
            ZipWriter zip = new ZipWriter(path);
            for (int i = 0; i < nameAndText.Length; i += 2)
            {
                byte[] data = Encoding.UTF8.GetBytes(nameAndText[i + 1]);
                zip.AddEntry(new ZipEntry(nameAndText[i]));
                zip.Write(data, 0, data.Length);
            }
            zip.Close();
        }

        [Fact]
        public void UnzipsIntoTheWorkingDirectoryAndSkipsEntriesOutsideIt()
        {
            string big = new string('x', 10000);
            string zip = Path.Combine(dir, "u.zip");
            WriteZip(zip, "Logs/a.log", big, "top.txt", "top", "../evil.txt", "no");
            string target = Directory.CreateDirectory(Path.Combine(dir, "target")).FullName;
            Directory.SetCurrentDirectory(target);

            FileUtils.UnzipIntoCwd(zip);

            Assert.Equal(big, File.ReadAllText(Path.Combine(target, "Logs", "a.log")));
            Assert.Equal("top", File.ReadAllText(Path.Combine(target, "top.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "evil.txt")));
        }

        [Fact]
        public void ComparesVersionsPartByPart()
        {
            Assert.True(FileUtils.CompareVersions("1.2", "1.2.1") < 0);
            Assert.True(FileUtils.CompareVersions("1.2.1", "1.2") > 0);
            Assert.Equal(0, FileUtils.CompareVersions("2.0.1beta", "2.0.1"));
        }
    
        [Fact]
        public void UpdateMessageDownloadsTheZipAndUnpacksItOnlyWithTheRightMd5()
        {
            string name = "U" + Guid.NewGuid().ToString("N") + ".99.0.1";
            WriteZip(name + ".zip", "new.txt", "v99");
            byte[] zip = File.ReadAllBytes(name + ".zip");
            string md5 = new string('0', 32);
            using (LoopbackHttp http = new LoopbackHttp(delegate(System.Net.HttpListenerContext c, string body)
            {
                byte[] data = c.Request.Url.AbsolutePath.EndsWith(".md5") ? Encoding.ASCII.GetBytes(md5 + "  " + name + ".zip\n") : zip;
                c.Response.ContentLength64 = data.Length;
                c.Response.OutputStream.Write(data, 0, data.Length);
            }))
            {
                ControlMessage message = new ControlMessage();
                message.AddHeader("url", http.Url + name + ".zip");
                new UpdateContentTypeHandler().HandleContent(message, null);
                Assert.False(File.Exists("new.txt"));

                md5 = BitConverter.ToString(System.Security.Cryptography.MD5.Create().ComputeHash(zip)).Replace("-", "").ToLower();
                new UpdateContentTypeHandler().HandleContent(message, null);
                Assert.Equal("v99", File.ReadAllText("new.txt"));
            }
            File.Delete(Path.Combine(Path.GetTempPath(), name + ".zip"));
            File.Delete(Path.Combine(Path.GetTempPath(), name + ".md5"));
        }

        [Fact]
        public void JavascriptMessageCallsThePageFunctionsLineByLine()
        {
            ArrayList calls = new ArrayList();
            JavascriptContentTypeHandler.JsExec = delegate(string fcnName, string args) { calls.Add(fcnName + "|" + args); };
            ControlMessage message = new ControlMessage();
            message.Body = "ShowText('a(b)');\nReload\n";
            new JavascriptContentTypeHandler().HandleContent(message, null);
            JavascriptContentTypeHandler.JsExec = null;
            Assert.Equal(new object[] { "ShowText|'a(b)'", "Reload|" }, calls.ToArray());
        }
    }
}
