using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Cyvidex.Tests
{
    /// <summary>
    /// The main window and the menus as Application joins them (needs a display).
    /// </summary>
    public class WindowTests
    {
        static ProgramChannel Channel(string id)
        {
            ProgramChannel channel = new ProgramChannel();
            channel.ChannelId = id;
            channel.ShortName = id;
            channel.ChannelType = "TV";
            return channel;
        }

        /// <summary>
        /// The player window as Init makes it, over the main menu, run from the program's folder.
        /// </summary>
        internal static MainVideoWindow Window(ApplicationMainMenu menu)
        {
            EntryAssembly.Ensure();
            Directory.SetCurrentDirectory(Path.GetDirectoryName(typeof(Application).Assembly.Location));
            typeof(Application).GetField("mainMenu", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Application.GetApplication(), menu);
            MainVideoWindow window = new MainVideoWindow("MainVideoWindow");
            window.AddObserver(menu);
            return window;
        }

        [Fact]
        public void MainMenuHoldsChecksAndEnablesChannels()
        {
            ApplicationMainMenu menu = new ApplicationMainMenu();
            ProgramChannel news = Channel("news");
            menu.OnNewChannel(Channel("sport"));
            menu.OnNewChannel(news);
            MenuItem channels = menu.Menu.MenuItems[0];
            MenuItem audio = menu.Menu.MenuItems[2];
            Menu.MenuItemCollection tv = channels.MenuItems[0].MenuItems;
            Assert.Equal(new[] { "news", "sport" }, tv.Cast<MenuItem>().Select(i => i.Text));
            menu.OnChannelChanged(news);
            Assert.True(tv[0].Checked && !tv[1].Checked);

            menu.EnableMenuItems(false);
            Assert.False(channels.Enabled);
            menu.EnableMenuItems(true);
            Assert.True(channels.Enabled);
            Assert.False(audio.Enabled);
            menu.OnFormShown(null, null);
            Assert.True(audio.Enabled);
            menu.OnFormHidden(null, null);
            Assert.False(audio.Enabled);
        }

        [Fact]
        public void ZoomResizesThePictureAndChecksTheZoomItem()
        {
            ApplicationMainMenu menu = new ApplicationMainMenu();
            using (MainVideoWindow window = Window(menu))
            {
                window.Zoom(150);
                Assert.Equal(new Size(768, 432), window.ClientSize);
                Menu.MenuItemCollection zoom = menu.Menu.MenuItems[1].MenuItems[1].MenuItems;
                Assert.Equal(new[] { "1.5x" }, zoom.Cast<MenuItem>().Where(i => i.Checked).Select(i => i.Text));
            }
        }

        [Fact]
        public void ClosingTheWindowHidesIt()
        {
            using (MainVideoWindow window = Window(new ApplicationMainMenu()))
            {
                window.Navigate("http://127.0.0.1:4445/Silverlight/main.htm");
                window.ShowWindow();
                window.Close();
                Assert.False(window.Visible || window.IsDisposed);
                window.CloseWindow();
                Assert.True(window.IsDisposed);
            }
        }

        [Fact]
        public void TheSavedWindowSizeComesBackOnTheNextStart()
        {
            MainVideoWindow first = Window(new ApplicationMainMenu());
            Size saved = first.Size;
            first.Dispose();
            using (MainVideoWindow window = Window(new ApplicationMainMenu()))
            {
                Assert.Equal(saved, window.Size);
            }
        }

        [Fact]
        public void RightButtonDownOfAnotherWindowPassesTheFilter()
        {
            using (MainVideoWindow window = Window(new ApplicationMainMenu()))
            using (Control other = new Control())
            {
                Message down = Message.Create(other.Handle, 0x204, IntPtr.Zero, IntPtr.Zero); // WM_RBUTTONDOWN
                Assert.False(window.PreFilterMessage(ref down));
            }
        }
    }
}
