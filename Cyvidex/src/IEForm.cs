/*
 * Hosts a WebBrowser ActiveX control in a window that starts borderless and shows a local web
 * page. It also links that page and the host in both directions: GetExternal hands the form itself
 * to page script, and JsExec runs named page functions on the form's thread. The constructor reads
 * per-form settings, sizes the window, creates a separate border window, registers the form as a
 * thread-wide message filter and navigates to about:blank. The Load handler then navigates to the
 * home URL, and DocumentComplete sets ieReady once a real page has finished, which gates every
 * JsExec call. Mouse and key messages are intercepted in PreFilterMessage to drag the window, show
 * the context menu, hide the cursor in full screen and route keys to the page or to application
 * commands. Show, hide, close, full screen and topmost changes raise the notification events and
 * call the registered IFormUIObserver objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using System.Threading;

using SHDocVw;
using AxSHDocVw;
using MsHtmHstInterop;
using Pelbeza.SplitStream.Interfaces;
using Microsoft.Win32;

using Pelbeza.Sys.OS;
using Pelbeza.Handlers.Update;
using Pelbeza.Sys.OS.Interop;
using Pelbeza.Configuration;
using Pelbeza.Services.Notification;

using Pelbeza.Storage;



namespace Cyvidex
{
	/// <summary>
	/// ComVisible lets COM see the form's public members when GetExternal returns it to page script
	/// as its external object.
	/// </summary>
	[ComVisible(true)]
	public class IEForm : Form, IDocHostUIHandler, IMessageFilter, IFormUI, IJsProxy
	{

		/// <summary>
		/// Runs no setup: no browser control, border, message filter or settings are created by
		/// this constructor.
		/// </summary>
		public IEForm()
		{
		}

		public IEForm(string FormName, MainMenu Menu)
		{
			formName = FormName;

			// The bitmap must exist before CreateBorder runs, because the border window takes it
			// as its image. The path is resolved against the current working directory.
			bitmap = new Bitmap("bits.png");
			// Creates axWebBrowser1 and hooks the form's event handlers. The DocumentComplete
			// subscription and the Navigate call at the end of the constructor both need the
			// browser to exist first.
			InitializeComponent();

			
			SuspendLayout();

			// Config

			homePort = AppConfig.GetConfig.ReadInt32(Application.Name + "/configuration/" + formName + "/homePort", 4445);
			// Each setting is read from Application.Name/configuration/formName/key, with the
			// second argument used when the key is absent, so forms with different names keep
			// separate values. homePort above follows the same pattern.
			homeServer = AppConfig.GetConfig.ReadString(Application.Name + "/configuration/" + formName + "/homeServer", "http://127.0.0.1");
			homeUrl = AppConfig.GetConfig.ReadString(Application.Name + "/configuration/" + formName + "/homeUrl", "/Silverlight/main.htm");
			title = AppConfig.GetConfig.ReadString(Application.Name + "/configuration/" + formName + "/title", "Quasazo");
			
			ieReady = false;
			silverlightReady = false;
			windowX = Application.GetApplication().Settings.WindowX;
			windowY = Application.GetApplication().Settings.WindowY;
			windowWidth = Application.GetApplication().Settings.WindowWidth;
			windowHeight = Application.GetApplication().Settings.WindowHeight;
			// Computed in double from the saved height: 288 gives 100, 576 gives 200, and the
			// default-sized height 330 gives about 114.58.
			percentageZoom = (windowHeight / 288.0) * 100.0;

			// The size is applied before CreateBorder, so UpdatePositions sizes the border from
			// these values.
			Width = windowWidth;
			Height = windowHeight;

			defaultMinWidth = AppConfig.GetConfig.ReadInt32(Application.Name + "/configuration/" + formName + "/MinWidth", 128);
			defaultMinHeight = AppConfig.GetConfig.ReadInt32(Application.Name + "/configuration/" + formName + "/MinHeight", 72);

			defaultWidth = AppConfig.GetConfig.ReadInt32(Application.Name + "/configuration/" + formName + "/defaultWidth", 512);
			defaultHeight = AppConfig.GetConfig.ReadInt32(Application.Name + "/configuration/" + formName + "/defaultHeight", 330);

			// Border is still null here, so the setter changes only the form's TopMost, updates
			// the menu check and raises UIAlwaysOnTopChanged.
			KeepOnTop = Application.GetApplication().Settings.KeepOnTop;
			
			showTaskbarButton = false;

			// The setter shifts Top and Left when the border style changes and sends window icons,
			// which needs the window handle. No border is shown yet and CloseUI is skipped because
			// IsReady is false.
			ShowTitleBar = Application.GetApplication().Settings.ShowTitleBar;
			ShowMenuBar = Application.GetApplication().Settings.ShowMenuBar;

			// The border is created hidden. Only ShowWindow or a later ShowTitleBar = false shows
			// it.
			CreateBorder();

			// MenuActive, kept by these two handlers, stops MouseHideTimer_Tick from hiding the
			// cursor while a menu is open.
			MenuStart += new EventHandler(IEForm_MenuStart);
			MenuComplete += new EventHandler(IEForm_MenuComplete);

			MinimumSize = new Size(defaultMinWidth, defaultMinHeight);
			Text = Title;
			ResumeLayout();
			// The form stays hidden until ShowWindow or LoadPage calls Show.
			Visible = false;
			// From here on, IEForm_SizeChanged applies its menu-bar width rule. Resizes made
			// during construction leave the menu alone.
			InitLayoutComplete = true;

			Application.GetApplication().CheckMenuItem("ShowMenuBarHandle", showMenuBar);

			// The filter sees messages for every window on this thread's message loop, not only
			// this form's, which is why PreFilterMessage first checks the target window.
			System.Windows.Forms.Application.AddMessageFilter(this);

			// In full screen the cursor hides 2.5 seconds after the last mouse move or click,
			// because each of those stops and restarts this timer.
			MouseHideTimer.Interval = 2500;
			MouseHideTimer.Tick += new EventHandler(MouseHideTimer_Tick);

			axWebBrowser1.Silent = false;
			axWebBrowser1.RegisterAsDropTarget = false;
			// DocumentComplete is the only place where ieReady becomes true.
			axWebBrowser1.DocumentComplete += new DWebBrowserEvents2_DocumentCompleteEventHandler(DocumentComplete);
			// about:blank gives the browser a document early. Its DocumentComplete installs the UI
			// handler but leaves ieReady false, because the URL is about:blank.
			Navigate("about:blank");
		}

		private void IEForm_MenuComplete(object sender, EventArgs e)
		{
			MenuActive = false;
		}

		private void IEForm_MenuStart(object sender, EventArgs e)
		{
			MenuActive = true;
		}

		/// <summary>
		/// Acts as a one-shot timer: the first tick hides the cursor and stops the timer. While a
		/// menu is open, it returns without stopping, so a later tick hides the cursor once the
		/// menu closes.
		/// </summary>
		private void MouseHideTimer_Tick(object sender, EventArgs e)
		{
			if (MenuActive) return;

			if (!CursorHidden)
			{
				Cursor.Hide();
				CursorHidden = true;
				log.Debug("Cursor Hidden");
			}
			MouseHideTimer.Stop();
		}

		/// <summary>
		/// Cached delegate that JsExec passes to Invoke when called from another thread. It is
		/// created on the first such call.
		/// </summary>
		JsExecDelegate JsExec2;
		/// <summary>
		/// Observers are kept in an ArrayList with no duplicate check, so an observer added twice
		/// is notified twice. RemoveObserver takes out one occurrence.
		/// </summary>
		public void AddObserver(IFormUIObserver observer)
		{
			observers.Add(observer);
		}
		public void RemoveObserver(IFormUIObserver observer)
		{
			observers.Remove(observer);
		}

		/// <summary>
		/// Runs for each completed document. Hiding body overflow removes the page's scrollbars.
		/// </summary>
		public void DocumentComplete(object sender, DWebBrowserEvents2_DocumentCompleteEvent e)
		{
			mshtml.IHTMLDocument2 mDoc = axWebBrowser1.Document as mshtml.IHTMLDocument2;
			mDoc.body.style.overflow = "hidden";
			// cDoc is set only once, so SetUIHandler is called only on the first completed
			// document, which is about:blank from the constructor.
			if (cDoc == null)
			{
				cDoc = (ICustomDoc)axWebBrowser1.Document;
				cDoc.SetUIHandler(this);
			}
			// Both a non-blank URL and a complete ready state are required. The UI thread then
			// sleeps half a second before ieReady lets JsExec and a waiting LoadPage continue.
			if (axWebBrowser1.LocationURL != "about:blank" && axWebBrowser1.ReadyState == tagREADYSTATE.READYSTATE_COMPLETE)
			{
				Thread.Sleep(500);
				ieReady = true;
			}
		}

		#region "IWebBrowserGeneric functions"
		/// <summary>
		/// The COM Navigate takes every argument by reference. Flags 0 and empty target frame, post
		/// data and headers make this a plain navigation.
		/// </summary>
		public void Navigate(String url)
		{
			object o = 0;
			object s = string.Empty;
			object s1 = string.Empty;
			object s2 = string.Empty;
			axWebBrowser1.Navigate(url, ref o, ref s, ref s1, ref s2);
		}
		#endregion
		#region IDocHostUIHandler Members

		public void EnableModeless(Int32 fEnable)
		{
			
		}

		public void FilterDataObject(MsHtmHstInterop.IDataObject pDO, out MsHtmHstInterop.IDataObject ppDORet)
		{
			ppDORet = null;
		}

		public void GetDropTarget(MsHtmHstInterop.IDropTarget pDropTarget, out MsHtmHstInterop.IDropTarget ppDropTarget)
		{
			ppDropTarget = null;
		}

		/// <summary>
		/// Returns the form itself, so page script reaches this object's public methods, such as
		/// SilverlightLoaded, Log, OpenUrl and JsRegisterCOMObject, through its external object.
		/// </summary>
		public void GetExternal(out object ppDispatch)
		{
			ppDispatch = this;
		}

		public void GetHostInfo(ref _DOCHOSTUIINFO pInfo)
		{
			// ORs three extra bits into the flags the browser passed in, keeping the bits it
			// already set.
			pInfo.dwFlags = pInfo.dwFlags | 0x00000001 | 0x00000004 | 0x00000008;
		}

		public void GetOptionKeyPath(out string pchKey, uint dw)
		{
			pchKey = null;
		}

		public void HideUI()
		{

		}

		public void OnDocWindowActivate(Int32 fActivate)
		{
			
		}

		public void OnFrameWindowActivate(Int32 fActivate)
		{
			
		}

		public void ResizeBorder(ref MsHtmHstInterop.tagRECT prcBorder, IOleInPlaceUIWindow pUIWindow, Int32 fRameWindow)
		{
			
		}

		public void ShowContextMenu(uint dwID, ref tagPOINT ppt, [MarshalAs(UnmanagedType.IUnknown)] object pcmdtReserved, [MarshalAs(UnmanagedType.IDispatch)] object pdispReserved)
		{
			// The thrown exception's error code becomes the HRESULT returned to the browser. 0
			// (S_OK) marks the menu as handled, so the browser shows none of its own. Right clicks
			// are handled in PreFilterRButtonDown instead.
			throw new COMException("", 0);
		}

		public void ShowUI(uint dwID, IOleInPlaceActiveObject pActiveObject, IOleCommandTarget pCommandTarget, IOleInPlaceFrame pFrame, IOleInPlaceUIWindow pDoc)
		{
			
		}

		public void TranslateAccelerator(ref MsHtmHstInterop.tagMSG lpmsg, ref Guid pguidCmdGroup, uint nCmdID)
		{
			
			// Message 256 is the same key-down value that PreFilterMessage routes as 0x100. For
			// wParam 116 or 117, or 78 or 80 while IsControlDown, HRESULT 0 is returned. Every
			// other message returns 1 and is left to the browser. IsControlDown comes from the
			// message filter, not from this message.
			if (lpmsg.message == 256 && (lpmsg.wParam == 116 || lpmsg.wParam == 117 || (lpmsg.wParam == 78 && IsControlDown)
				|| (lpmsg.wParam == 80 && IsControlDown)))
			{
				throw new COMException("", 0);
			}
			throw new COMException("", 1);
		}

		public void TranslateUrl(uint dwTranslate, ref ushort pchURLIn, IntPtr ppchURLOut)
		{
			throw new COMException("", 0);
		}

		public void UpdateUI()
		{
			
		}

		#endregion

		/// <summary>
		/// Other members overwrite this flag: ShowWindow, HideWindow and ToggleFullScreen set it,
		/// and PreFilterLButtonUp sets it back to true on every left-button release outside full
		/// screen.
		/// </summary>
		public void EnableDragging(bool bEnable)
		{
			bDraggingEnabled = bEnable;
		}

		public void OpenUrl(string Url)
		{
			Application.GetApplication().OpenUrl(Url);
		}

		protected string formName;
		protected int homePort;
		protected string homeUrl;
		protected string homeServer;
		protected string title;
		protected int windowX;
		protected int windowY;
		protected int windowWidth;
		protected int windowHeight;
		/// <summary>
		/// Set only by CloseWindow. WndProc passes WM_CLOSE to the base class only while it is
		/// true.
		/// </summary>
		private bool closing;

		/// <summary>
		/// The PreFullScreen fields are a snapshot taken when ToggleFullScreen enters full screen
		/// and read back when it leaves.
		/// </summary>
		protected bool PreFullScreenShowTitleBar = true;
		protected bool PreFullScreenShowMenuBar = true;
		protected bool PreFullScreenTopMost = false;
		protected bool PreFullScreenScreenSaver = false;
		protected Rectangle PreFullScreenRect = new Rectangle();
		/// <summary>
		/// The modifier flags follow key messages seen only while the form contains focus. A key
		/// released while another window has focus leaves its flag set.
		/// </summary>
		protected bool IsControlDown = false;
		protected bool IsShiftDown = false;
        protected bool IsAltDown = false;

		/// <summary>
		/// True for the whole of ToggleFullScreen, so the SizeChanged events raised by its bounds
		/// and menu changes skip the menu-bar width rule.
		/// </summary>
		protected bool ChangingFromFullScreen = false;
		protected bool CursorHidden = false;
		protected bool MenuActive = false;

		protected double percentageZoom = 100;
		protected FormWindowState PreFullScreenWindowState = FormWindowState.Normal;
		protected System.Windows.Forms.Timer MouseHideTimer = new System.Windows.Forms.Timer();

		protected bool fullScreen = false;
		protected bool showMenuBar = false;

		/// <summary>
		/// Separate window kept 15 pixels outside the form on each side by UpdatePositions and
		/// owned by the form. It is visible only in borderless mode.
		/// </summary>
		protected ResizeableLayeredForm Border = null;

		protected Point MouseDownPos = new Point();
		protected Point MouseDownFormPos = new Point();
		/// <summary>
		/// Holds the form's width in X and height in Y at mouse-down. The Size methods measure from
		/// these values.
		/// </summary>
		protected Point MouseDownFormSize = new Point();
		protected Point LastMousePos = Point.Empty;
		protected bool bDragging = false;
		protected bool bDraggingEnabled = false;
		protected bool bResizing = false;
		/// <summary>
		/// An empty string means no resize edge. Otherwise it holds one of the eight edge or corner
		/// names from SetResizeDir. PreFilterMouseMove moves the window only while it is empty.
		/// </summary>
		protected string ResizeDir = "";
		/// <summary>
		/// Width in pixels of the edge band that SetResizeDir and SetCursor treat as a resize zone.
		/// </summary>
		protected int BorderWidth = 10;
		protected IntPtr NativeRegion = IntPtr.Zero;

		/// <summary>
		/// The constructor replaces the minimums from configuration, with defaults 128 and 72. The
		/// Size methods clamp to them.
		/// </summary>
		public int defaultMinWidth = 100;
		public int defaultMinHeight = 60;
		public int defaultWidth = 512;
		public int defaultHeight = 330;

		protected bool ieReady = false;
		private bool silverlightReady = false;
		/// <summary>
		/// False until the first ShowWindow from the hidden state. That call raises UILoaded and
		/// restores the saved position; later calls raise UIShown.
		/// </summary>
		protected bool m_bShown = false;
		protected bool showTaskbarButton = true;
		protected ICustomDoc cDoc = null;
		/// <summary>
		/// Both icons are loaded from the working directory when the form is built. TaskBarIconSet
		/// sends them to the window.
		/// </summary>
		private Icon MainIconSmall = new Icon("main.ico");
		private Icon MainIconBig = new Icon("main32.ico");

		/// <summary>
		/// The field initializer runs on the thread that constructs the form. JsExec compares the
		/// calling thread with it to decide whether to marshal.
		/// </summary>
		public Thread threadOwner = Thread.CurrentThread;
		public ArrayList observers = new ArrayList();

		private Bitmap bitmap = null;

		#region Windows Form Designer generated code
		private bool InitLayoutComplete = false;
		

        #region Event Declarations

        /// <summary>
        /// Each event keeps its handlers in a private delegate field. add and remove are
        /// Synchronized, locking on the form instance, while the raise sites test the field for
        /// null and call it directly.
        /// </summary>
        private Pelbeza.Services.Notification.NotificationCentreEventHandler UIShownEventHandler;

		public event Pelbeza.Services.Notification.NotificationCentreEventHandler UIShownEvent
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
                UIShownEventHandler += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
                UIShownEventHandler -= value;
			}
		}

        private Pelbeza.Services.Notification.NotificationCentreEventHandler UIHiddenEventHandler;

		public event Pelbeza.Services.Notification.NotificationCentreEventHandler UIHiddenEvent
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
                UIHiddenEventHandler += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
                UIHiddenEventHandler -= value;
			}
		}

        private Pelbeza.Services.Notification.NotificationCentreEventHandler UIMinimizedEventHandler;

		public event Pelbeza.Services.Notification.NotificationCentreEventHandler UIMinimizedEvent
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
                UIMinimizedEventHandler += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
                UIMinimizedEventHandler -= value;
			}
		}

        private Pelbeza.Services.Notification.NotificationCentreEventHandler UIClosedEventHandler;

		public event Pelbeza.Services.Notification.NotificationCentreEventHandler UIClosedEvent
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
                UIClosedEventHandler += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
                UIClosedEventHandler -= value;
			}
		}

        private Pelbeza.Services.Notification.NotificationCentreEventHandler UILoadedEventHandler;

		public event Pelbeza.Services.Notification.NotificationCentreEventHandler UILoadedEvent
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
                UILoadedEventHandler += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
                UILoadedEventHandler -= value;
			}
		}

        private Pelbeza.Services.Notification.NotificationCentreEventHandler UIFullScreenChangedEventHandler;

		public event Pelbeza.Services.Notification.NotificationCentreEventHandler UIFullScreenChangedEvent
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
                UIFullScreenChangedEventHandler += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
                UIFullScreenChangedEventHandler -= value;
			}
		}

        private Pelbeza.Services.Notification.NotificationCentreEventHandler UIAlwaysOnTopEventHandler;

		public event Pelbeza.Services.Notification.NotificationCentreEventHandler UIAlwaysOnTopChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
                UIAlwaysOnTopEventHandler += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
                UIAlwaysOnTopEventHandler -= value;
			}
		}
	
        #endregion	
	
	
		protected IContainer components = null;

		/// <summary>
		/// Browser control created in InitializeComponent and kept the size of the client area by
		/// IEForm_SizeChanged.
		/// </summary>
		protected AxSHDocVw.AxWebBrowser axWebBrowser1;

		public string FormName
		{
			get { return formName; }
		}

		public int HomePort
		{
			get { return homePort; }
			set { homePort = value; }
		}

		/// <summary>
		/// IEForm_Load reads HomeServer, HomePort and HomeUrl to build the start URL. Setting them
		/// after Load has run does not navigate again.
		/// </summary>
		public string HomeUrl
		{
			get { return homeUrl; }
			set { homeUrl = value; }
		}

		public string HomeServer
		{
			get { return homeServer; }
			set { homeServer = value; }
		}

		public string Title
		{
			get { return title; }
			set { title = value; }
		}

		public bool FullScreen
		{
			get { return fullScreen; }
		}
		/// <summary>
		/// Switches between a borderless, topmost window covering one whole screen and the saved
		/// layout. Entering suspends the screen saver; leaving restores it. Either direction tells
		/// the page through OpenUI, raises UIFullScreenChangedEvent and updates the menu items.
		/// </summary>
		public void ToggleFullScreen()
		{
			ChangingFromFullScreen = true;
			if (!fullScreen)
			{
				// The screen saver is switched off only if it was on, and PreFullScreenScreenSaver
				// records that it must be switched back on when leaving.
				if (IsScreenSaverEnabled())
				{
					PreFullScreenScreenSaver = true;
					EnableScreenSaver(false);
				}
				else
					PreFullScreenScreenSaver = false;

				// Normal state is set first, so the Left, Top and ClientSize saved below are those
				// of a normal window.
				WindowState = FormWindowState.Normal;

				PreFullScreenShowTitleBar = ShowTitleBar;
				// The saved menu state is whether a menu is attached now, not the ShowMenuBar
				// setting.
				if (Menu != null)
					PreFullScreenShowMenuBar = true;
				else
					PreFullScreenShowMenuBar = false;
				PreFullScreenRect.X = Left;
				PreFullScreenRect.Y = Top;
				// Client size is saved rather than Width and Height, because the restore path sets
				// ClientSize.
				PreFullScreenRect.Width = ClientSize.Width;
				PreFullScreenRect.Height = ClientSize.Height;

				// Removing the title bar shifts the window and shows Border when there is one. The
				// next step hides Border again.
				ShowTitleBar = false;
				Menu = null;
				if (Border != null)
				{
					Border.Hide();
					log.Debug("ToggleFullscreen : Border Hidden");
				}

				// The screen is chosen by the window's centre: the first screen whose working area
				// contains it, or else Screen.FromPoint. For example, a 400x300 window at 1800,100
				// on two side-by-side 1920-wide screens has centre 2000,250 and goes to the second
				// screen.
				Point ScreenCentre = new Point(Left + (Width / 2), Top + (Height / 2));
				Screen displayScreen = null;

				foreach (Screen screen in Screen.AllScreens)
				{
					if (screen.WorkingArea.Contains(ScreenCentre))
					{
						displayScreen = screen;
						break;
					}
				}
				if (displayScreen == null)
					displayScreen = Screen.FromPoint(ScreenCentre);

				// Bounds is used rather than WorkingArea, so the window also covers any area the
				// taskbar takes.
				Top = displayScreen.Bounds.Top;
				Left = displayScreen.Bounds.Left;
				ClientSize = new Size(displayScreen.Bounds.Width, displayScreen.Bounds.Height);

				PreFullScreenTopMost = TopMost;
				TopMost = true;
				
	
					if(Border!=null ){Border.TopMost = true;}
			

				log.Debug("Window Topmost = " + TopMost.ToString());

				fullScreen = true;
				bDraggingEnabled = false;
				JsExec("OpenUI", "");
				// Starts the cursor-hide countdown. Mouse moves and clicks restart it.
				MouseHideTimer.Start();
				Focus();
			}
			else
			{
				MouseHideTimer.Stop();
				if (CursorHidden)
				{
					Cursor.Show();
					CursorHidden = false;
					log.Debug("Cursor Shown");
				}

				SuspendLayout();

				ShowTitleBar = PreFullScreenShowTitleBar;
				// The menu is put back only if one was attached on entry.
				if (PreFullScreenShowMenuBar)
					Menu = Application.GetApplication().MainMenu.Menu;

				ClientSize = new Size(PreFullScreenRect.Width, PreFullScreenRect.Height);
				Left = PreFullScreenRect.Left;
				Top = PreFullScreenRect.Top;

				WindowState = FormWindowState.Normal;

				TopMost = PreFullScreenTopMost;
				log.Debug("Window Topmost = " + TopMost.ToString());
				
	
					if(Border!=null)	{Border.TopMost = PreFullScreenTopMost;}
				

				bDraggingEnabled = true;
				fullScreen = false;
				ResumeLayout();

				JsExec("OpenUI", "");

				// Re-enabled only if this toggle switched it off on entry.
				if (PreFullScreenScreenSaver)
					EnableScreenSaver(true);
			}

			if (UIFullScreenChangedEventHandler != null)
			{
				UIFullScreenChangedEventHandler(this, new NotificationCentreEventArgs("uifullscreen"));
			}


			Application.GetApplication().CheckMenuItem("FullScreenHandle", fullScreen);
			Application.GetApplication().EnableMenuItem("ShowMenuBarHandle", !fullScreen);
			Application.GetApplication().EnableMenuItem("AlwaysOnTopHandle", !fullScreen);

			ChangingFromFullScreen = false;
			// Called after ChangingFromFullScreen is cleared, so the browser and border are
			// resized, observers get the new state, and the menu width rule applies again when
			// leaving.
			IEForm_SizeChanged(this, null);
		}

		/// <summary>
		/// Reads the ScreenSaveActive string under HKCU\Control Panel\Desktop. The result is true
		/// only for exactly "1". A missing key or value returns false.
		/// </summary>
		bool IsScreenSaverEnabled()
		{
			RegistryKey key = Registry.CurrentUser.OpenSubKey("Control Panel\\Desktop", true);
			if (key == null)
				return false;
			bool enabled = (string)key.GetValue("ScreenSaveActive") == "1";
			key.Close();
			return enabled;
		}

		/// <summary>
		/// Writes "1" or "0" only when the current value differs. Nothing is written if the key is
		/// missing.
		/// </summary>
		void EnableScreenSaver(bool bEnable)
		{
			RegistryKey key = Registry.CurrentUser.OpenSubKey("Control Panel\\Desktop", true);
			if (key == null)
				return;
			bool enabled = (string)key.GetValue("ScreenSaveActive") == "1";
			if (enabled != bEnable)
			{
				key.SetValue("ScreenSaveActive", bEnable ? "1" : "0");
			}
			key.Close();
		}

		/// <summary>
		/// The getter derives the state from the border style, so any style other than None counts
		/// as showing the title bar.
		/// </summary>
		public bool ShowTitleBar
		{
			get
			{
				return FormBorderStyle != FormBorderStyle.None;
			}
			set
			{
				// Adding the frame moves the window up by caption plus frame height and left by
				// the frame width, so the content stays put on screen. For example, with a caption
				// of 23 and a frame of 4, Top drops by 27. Removing the frame shifts it back. Both
				// branches send CloseUI to the page once it is ready.
				if (value)
				{
					SuspendLayout();
					if (FormBorderStyle == FormBorderStyle.None)
					{
						Top = Top - (SystemInformation.CaptionHeight + SystemInformation.FrameBorderSize.Height);
						Left = Left - SystemInformation.FrameBorderSize.Width;
					}
					FormBorderStyle = FormBorderStyle.Sizable;
					if (Border != null)
					{
						Border.Hide();
						log.Debug("ShowTitleBar : Border Hidden");
					}
					MinimizeBox = true;
					MaximizeBox = true;
					TaskBarIconSet();
					if (IsReady)
						JsExec("CloseUI", "");
					ResumeLayout();
				}
				else
				{
					SuspendLayout();
					if(FormBorderStyle != FormBorderStyle.None)
					{
						Top = Top + (SystemInformation.CaptionHeight + SystemInformation.FrameBorderSize.Height);
						Left = Left + SystemInformation.FrameBorderSize.Width;
					}
					FormBorderStyle = FormBorderStyle.None;
					if (Border != null)
					{
						Border.Show();
						log.Debug("ShowTitleBar : Border Shown");
					}
					TaskBarIconSet();
					if (IsReady)
						JsExec("CloseUI", "");
					ResumeLayout();
					Focus();
				}
			}
		}

		public bool ShowMenuBar
		{
			get { return showMenuBar; }
			// The flag is stored even when the menu is not attached. A menu is attached only when
			// the form is wider than the application's main menu.
			set
			{
				showMenuBar = value;

				SuspendLayout();

				if (value)
				{
					if (Width > Application.GetApplication().MainMenu.Width)
					{
						if (Menu == null)
						{
							// Adding the menu moves Top up and grows Height by the menu height, so
							// the client area keeps its position and size. For example, with a
							// menu height of 20, Top 100 and Height 330 become 80 and 350. Removal
							// does the reverse.
							Top -= SystemInformation.MenuHeight;
							Height += SystemInformation.MenuHeight;
						}
						Menu = Application.GetApplication().MainMenu.Menu;
					}
					else
					{
						if (Menu != null)
						{
							Top += SystemInformation.MenuHeight;
							Height -= SystemInformation.MenuHeight;
							Menu = null;
						}
					}
				}
				else
				{
					if (Menu != null)
					{
						Top += SystemInformation.MenuHeight;
						Height -= SystemInformation.MenuHeight;
					}
					Menu = null;
				}

				ResumeLayout();
			}
		}

		

        #region CleaUp code
		protected override void Dispose(bool disposing)
		{
			// Position and window size are written to settings on both dispose paths. The size is
			// restored as the window size, and ShowMenuBar adds the menu bar to it again.
			Application.GetApplication().Settings.WindowX = Left;
			Application.GetApplication().Settings.WindowY = Top;
			Application.GetApplication().Settings.WindowWidth = Width;
			Application.GetApplication().Settings.WindowHeight = Height - (Menu != null ? SystemInformation.MenuHeight : 0);

			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
        #endregion

        #region InitializeComponent


		/// <summary>
		/// Virtual, and called from the constructor. It builds the browser anchored to all four
		/// sides at the client origin, sets a black, borderless form and hooks the form event
		/// handlers.
		/// </summary>
		protected virtual void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(IEForm));
			this.axWebBrowser1 = new AxSHDocVw.AxWebBrowser();
			((System.ComponentModel.ISupportInitialize)(this.axWebBrowser1)).BeginInit();
			this.SuspendLayout();
			// 
			// axWebBrowser1
			// 
			this.axWebBrowser1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
						| System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.axWebBrowser1.Enabled = true;
			this.axWebBrowser1.Location = new System.Drawing.Point(0, 0);
			this.axWebBrowser1.TabIndex = 1;
			this.axWebBrowser1.TabStop = false;
			this.axWebBrowser1.AllowDrop = false;
			// 
			// IEForm
			// 
			this.BackColor = System.Drawing.Color.Black;
			this.Controls.Add(this.axWebBrowser1);
			this.ForeColor = System.Drawing.Color.Black;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Name = "IEForm";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
			this.Deactivate += new System.EventHandler(this.IEForm_Deactivate);
			this.SizeChanged += new System.EventHandler(this.IEForm_SizeChanged);
			this.Activated += new System.EventHandler(this.IEForm_Activated);
			this.LostFocus += new System.EventHandler(this.IEForm_LostFocus);
			this.GotFocus += new System.EventHandler(this.IEForm_GotFocus);
			this.Move += new System.EventHandler(this.IEForm_Move);
			this.Load += new System.EventHandler(this.IEForm_Load);
			this.Closed += new System.EventHandler(this.IEForm_FormClosed);
			this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.IEForm_KeyPress);
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.IEForm_KeyDown);
			this.AllowDrop = false;
			((System.ComponentModel.ISupportInitialize)(this.axWebBrowser1)).EndInit();
			this.ResumeLayout(false);
			this.ShowInTaskbar = true;
		}

        #endregion

        #endregion

        private void IEForm_KeyDown(object sender, KeyEventArgs e)
        {
        }

        private void IEForm_KeyPress(object sender, KeyPressEventArgs e)
        {
        }

		/// <summary>
		/// Writes the message both to log4net at Info level and to standard output.
		/// </summary>
		public void Log(String message)
		{
			log.Info(message);
			Console.WriteLine(message);
		}

		public bool KeepOnTop
		{
			get
			{
				return TopMost;
			}
			// Applies TopMost to the form and, when present, to Border. It then updates the menu
			// check and raises UIAlwaysOnTopChanged. Nothing here checks for full screen.
			set
			{
				TopMost = value;
	
				log.Debug("Keep On Top: Window Topmost = " + TopMost.ToString());
				
	
					if(Border!=null) 
					{
					Border.TopMost = value;
					log.Debug("Keep On Top: Border Topmost = " + Border.TopMost.ToString());
				}



				Application.GetApplication().CheckMenuItem("AlwaysOnTopHandle", TopMost);
				if (UIAlwaysOnTopEventHandler != null)
				{
					UIAlwaysOnTopEventHandler(this, new NotificationCentreEventArgs("uiontop"));
				}
			}
		}

		public bool IsCompact
		{
			get
			{
				// True whenever the form's ControlBox is off.
				return !ControlBox;
			}
		}

		/// <summary>
		/// Already-minimized windows are left alone. In full screen the toggle runs first, so the
		/// saved bounds, TopMost and screen saver setting are restored before the window is
		/// minimized.
		/// </summary>
		public void MinimizeWindow()
		{
			if (WindowState != FormWindowState.Minimized)
			{
				if (FullScreen)
				{
					ToggleFullScreen();
				}
				WindowState = FormWindowState.Minimized;
				log.Debug("IEForm was minimized");
			}
		}

		public void InstallSilverlight()
		{
			// Starts InstallSilverlight.exe from the directory of the running assembly, then shuts
			// the application down with code 0 without waiting for the installer.
			System.Diagnostics.Process.Start(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "InstallSilverlight.exe"));
			
			Application.GetApplication().Shutdown(0);
		}







		/// <summary>
		/// Disposes any earlier border so repeated calls leave a single one. The new border is
		/// owned by this form, hidden, cannot be moved, can be resized, and is placed by
		/// UpdatePositions.
		/// </summary>
		protected void CreateBorder()
		{
			if(Border != null)
			{
				Border.Dispose();
				Border = null;
			}

			Border = new ResizeableLayeredForm();

			if(Border != null)
			{
				Border.Text="Border Window";
				Border.Owner = this;
				Border.Bitmap = bitmap;
				Border.ShowInTaskbar = false;
				Border.Moveable = false;
				Border.Sizeable = true;
				Border.Visible = false;
				Border.Hide();
				log.Debug("Create Border : Border Hidden");
				UpdatePositions();
			}
		}

		public delegate void JsExecDelegate(string fcnName, string args);
		/// <summary>
		/// On the owner thread, it formats formName_fcnName(args); and runs it as JavaScript in the
		/// page window. For example, formName "main", fcnName "KeyDown" and args "'Up'" give
		/// main_KeyDown('Up');. It returns quietly while not ready or without a document or window,
		/// and script errors are only logged. From any other thread, Invoke blocks until the owner
		/// thread has run the same method, and a failure there is logged too.
		/// </summary>
		public void JsExec(string fcnName, string args)
		{
			if (threadOwner.Equals(Thread.CurrentThread))
			{
				if (!IsReady)
					return;

				// args is inserted unescaped, so callers must supply valid JavaScript, with string
				// values already quoted.
				string ExecString = string.Format("{0}_{1}({2});", formName, fcnName, args);
				try
				{
					mshtml.IHTMLDocument2 doc = axWebBrowser1.Document as mshtml.IHTMLDocument2;
					if (doc == null)
						return;
					mshtml.IHTMLWindow2 window = doc.parentWindow;
					if (window == null)
						return;
					window.execScript(ExecString, @"JavaScript");
				}catch(Exception e)
				{
                    log.Debug("JsExec failed in " + ExecString + " exception: " +  e.Message);
				}
			}
			else
			{
				if (JsExec2 == null)
				{
					JsExec2 = new JsExecDelegate(JsExec);
				}
				Object[] args2 = new Object[] { fcnName, args };
				try
				{

                    Invoke(JsExec2, args2);
				}
				catch(Exception e)
				{
                    log.Debug("JsExec failed in " + fcnName + " exception: " + e.Message);
				}
			}
		}

		/// <summary>
		/// The arguments are pasted in as they are, separated by commas.
		/// </summary>
		public void JsExec(string fcnName, object[] args)
		{
			// Each element goes through Convert.ToString, which gives an empty string for null.
			// For example, { 42, "'x'" } gives "42,'x'", and with formName "main" and fcnName "f"
			// the page runs main_f(42,'x');.
			string[] values = new string[args.Length];
			for (int i = 0; i < args.Length; i++)
			{
				values[i] = Convert.ToString(args[i]);
			}
			JsExec(fcnName, string.Join(",", values));
		}

		private object objectHelper;
		/// <summary>
		/// Keeps a single object, so a second call replaces the first. The page's registerCOMObject
		/// function is called with name inserted as raw script, and CurrentCOMObject then returns
		/// the stored object.
		/// </summary>
		public void JsRegisterCOMObject(string name, Object obj)
		{
			objectHelper = obj;
			JsExec("registerCOMObject", name); 
			log.Debug("JsRegisterCOMObject was called. Object Name: " + name + "Object: " + obj.ToString());
		}

		public object CurrentCOMObject
		{
			get
			{
				return objectHelper;
			}
		}


		protected static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		public bool IsReady
		{
			get { return ieReady; }
		}

		public void UIStateChanged(bool Visible)
		{
			
		}

		/// <summary>
		/// Marks the control as loaded and calls OnFormSilverlightReady on each observer with null
		/// event arguments.
		/// </summary>
		public virtual void SilverlightLoaded()
		{
			silverlightReady = true;
			log.Debug("Silverlight Control Loaded in form " + formName);
			
			// Inform the ui observers that silverlight is now available

			foreach(IFormUIObserver observer in observers)
			{
				observer.OnFormSilverlightReady(this, null);
			}

		}

		public void SetWindowTitle(string title)
		{
			Text=title;
		}





		public string getVersion()
		{
			return FileUtils.GetCyvidexVersion();
		}

		private void IEForm_Load(object sender, EventArgs e)
		{
			Visible = false;
			Navigate(homeServer + ":" + homePort.ToString() + homeUrl);
			TaskBarIconSet();
			log.Debug("Form " + formName + " Loaded");
		}

		/// <summary>
		/// Keeps the border 15 pixels outside each side of the form. For example, a 500x300 form at
		/// 100,100 gives a border at 85,85 of size 530x330. Only properties that differ are
		/// assigned, and TopMost is copied to the border as well.
		/// </summary>
		private void UpdatePositions()
		{
			if(Border != null)
			{
				Border.SuspendLayout();
				if(Border.Left != Left - 15)
					Border.Left = Left - 15;
				if(Border.Top != Top - 15)
					Border.Top = Top - 15;
				if(Border.Width != Width + 30)
					Border.Width = Width + 30;
				if(Border.Height != Height + 30)
					Border.Height = Height + 30;
				if(Border.TopMost != TopMost)
				{
					Border.TopMost = TopMost;
					log.Debug("UpdatePositions : Border Topmost = " + Border.TopMost.ToString());
				}
				Border.ResumeLayout();
			}
		}

		/// <summary>
		/// Also called directly with null arguments by ToggleFullScreen and PreFilterLButtonUp.
		/// Outside full screen, with ShowMenuBar on, a form narrower than the main menu loses its
		/// menu and a wide one gets it back. Unlike the ShowMenuBar setter, this step does not
		/// shift Top or Height.
		/// </summary>
		private void IEForm_SizeChanged(object sender, EventArgs e)
		{
			axWebBrowser1.Width = ClientRectangle.Width;
			axWebBrowser1.Height = ClientRectangle.Height;
			Refresh();
			UpdatePositions();

			if (ShowMenuBar && InitLayoutComplete && !ChangingFromFullScreen && !fullScreen)
			{
				if (Width < Application.GetApplication().MainMenu.Width)
					Menu = null;
				else if (Menu == null)
					Menu = Application.GetApplication().MainMenu.Menu;
			}

			foreach (IFormUIObserver observer in observers)
			{
				observer.OnFormWindowStateChanged(this, WindowState);
			}

			// UIMinimizedEvent is raised with null arguments on every size change made while
			// minimized.
			if (WindowState == FormWindowState.Minimized && UIMinimizedEventHandler != null)
			{
				UIMinimizedEventHandler(this, null);
			}
		}

		private void IEForm_Activated(object sender, EventArgs e)
		{
		}

		private void IEForm_Deactivate(object sender, EventArgs e)
		{
		}

		private void IEForm_GotFocus(object sender, EventArgs e)
		{
		}

		private void IEForm_LostFocus(object sender, EventArgs e)
		{
		}

		private void IEForm_Move(object sender, EventArgs e)
		{
			UpdatePositions();
		}

		/// <summary>
		/// Shows the form. In sync mode it then pumps messages with DoEvents until DocumentComplete
		/// sets ieReady, brings the form to the front and calls OnFormReady on each observer. In
		/// async mode it returns right after Show, with no observer calls.
		/// </summary>
		public virtual void LoadPage(string url, bool sync)
		{
			Show();
			if (!sync) return;
			while (!IsReady)
			{
				System.Windows.Forms.Application.DoEvents();
			}
			BringToFront();
			// Inform the ui observers that the form is now ready
			log.Debug("IEForm " + formName + " was loaded");
			foreach (IFormUIObserver observer in observers)
			{
				observer.OnFormReady(this, new EventArgs());
			}
		}

		/// <summary>
		/// A minimized window is restored first. A visible window is only brought to the front, and
		/// no events are raised. From the hidden state it shows the form, shows the border in
		/// borderless mode only, and enables dragging. The first time it raises UILoaded and moves
		/// the form to the saved position, pulled onto the screen. Later times raise UIShown.
		/// Observers get OnFormShown each time.
		/// </summary>
		public void ShowWindow()
		{
			if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;

			if (Visible)
				BringToFront();
			else
			{
				Show();
				if (Border != null && !ShowTitleBar)
				{
					Border.Show();
					log.Debug("Show Window : Border Shown");
				}
				bDraggingEnabled = true;

				log.Debug("IEForm " + formName + " was shown");

				if (m_bShown)
				{
					if (UIShownEventHandler != null)
					{

                        UIShownEventHandler(this, new NotificationCentreEventArgs("uishown"));
					}
				}
				else
				{
					if (UILoadedEventHandler != null)
					{
						UILoadedEventHandler(this, new NotificationCentreEventArgs("uiloaded"));
					}
					Left = windowX;
					Top = windowY;

					SuspendLayout();
					ForceOnScreen();
					ResumeLayout();
					m_bShown = true;
				}

				foreach (IFormUIObserver observer in observers)
				{
					observer.OnFormShown(this, null);
				}
			}
		}

		/// <summary>
		/// Keeps the form at least 5 pixels inside the bounding box of all working areas. That box
		/// can include gaps between monitors, and a position inside such a gap is not changed.
		/// </summary>
		public void ForceOnScreen()
		{
			int left = Left;
			int top = Top;

			// Bounding box of all working areas
			int minLeft = 0, maxRight = 0, minTop = 0, maxBottom = 0;
			bool first = true;
			foreach (Screen screen in Screen.AllScreens)
			{
				Rectangle area = screen.WorkingArea;
				if (first || area.Left < minLeft)
					minLeft = area.Left;
				if (first || area.Right > maxRight)
					maxRight = area.Right;
				if (first || area.Top < minTop)
					minTop = area.Top;
				if (first || area.Bottom > maxBottom)
					maxBottom = area.Bottom;
				first = false;
			}

			// The right check runs after the left check, so a form wider than the box ends up 5
			// pixels inside the right side. For example, with one 1920-wide area, a 512-wide form
			// at left 1600 moves to 1920 - 512 - 5 = 1403.
			if (left - 5 < minLeft)
				left = minLeft + 5;
			if (left + Width + 5 > maxRight)
				left = maxRight - Width - 5;
			if (top - 5 < minTop)
				top = minTop + 5;
			if (top + Height + 5 > maxBottom)
				top = maxBottom - Height - 5;

			Left = left;
			Top = top;
		}

		/// <summary>
		/// Hides both windows, disables dragging, raises UIHiddenEvent and calls OnFormHidden on
		/// each observer, even if the form was already hidden.
		/// </summary>
		public void HideWindow()
		{
			Hide();
			if (Border != null)
			{
				Border.Hide();
			}
			bDraggingEnabled = false;

			log.Debug("IEForm " + formName + " was hidden");
			if (UIHiddenEventHandler != null)
			{
				UIHiddenEventHandler(this, new NotificationCentreEventArgs("uihidden"));
			}

			foreach (IFormUIObserver observer in observers)
			{
				observer.OnFormHidden(this, null);
			}
		}

		/// <summary>
		/// UIClosedEvent is raised with null arguments before closing. closing is set so the
		/// WM_CLOSE from Close passes WndProc's check.
		/// </summary>
		public void CloseWindow()
		{
			log.Debug("IEForm " + formName + " was closed");
			
				if (UIClosedEventHandler != null)
				{
					UIClosedEventHandler(this, null);
				}
			
			closing = true;
			Close();
		}


		/// <summary>
		/// Passes the form's Closed event arguments on to each observer unchanged.
		/// </summary>
		private void IEForm_FormClosed(object sender, EventArgs e)
		{
			foreach (IFormUIObserver observer in observers)
			{
				observer.OnFormClosed(sender, e);
			}
		}
		int IFormUI.Width
		{
			get{return this.Width;}
			set{Width=value;}
		}
		int IFormUI.Height
		{
			get{return this.Height;}
			set{Height=value;}
		}
		/// <summary>
		/// Sends the 32-pixel icon with wParam 1 and the small icon with wParam 0. This is called
		/// again after border style changes.
		/// </summary>
		private void TaskBarIconSet()
		{
			User32.SendMessage(Handle, WM_SETICON, 1, (int)MainIconBig.Handle);
			User32.SendMessage(Handle, WM_SETICON, 0, (int)MainIconSmall.Handle);
		}

		protected override void WndProc(ref Message m)
		{
			// WM_CLOSE reaches the base handler only from CloseWindow. Otherwise the page is asked
			// to hide the window instead.
			if (m.Msg == WM_CLOSE && !closing)
			{
				log.Debug("IEForm was closed");
				JsExec("HideWindow", "");
				return;
			}
			// Mono sends its own WM_MOUSE_ENTER under the same number whenever the mouse enters.
			else if (m.Msg == WM_TRAY_ICON && Environment.OSVersion.Platform != PlatformID.Unix)
			{
				// Tray messages are consumed but ignored once application shutdown has begun.
				if (!Application.GetApplication().ShutdownBegun)
				{
					Application.GetApplication().OnShowQuasazo(null, null);
				}
				return;
			}

			// Shut down Quasazo on Windows shutdown
			if (m.Msg == WM_QUERYENDSESSION)
			{
				// There is no return after Shutdown, so the message still reaches base.WndProc.
				Application.GetApplication().Shutdown(0);
			}

			// Hide Quasazo before the system suspends and shut it down after the system resumes
			if (m.Msg == WM_POWERBROADCAST)
			{
				if ((short)(int)m.WParam == 4)//PBT_APMSUSPEND)
				{
					log.Debug("System was suspended");
					JsExec("HideWindow", "");
				}
				else if ((short)(int)m.WParam == 18)
				{
					Application.GetApplication().Shutdown(3);
				}
				// Every power broadcast is consumed here. Value 18 shuts the application down with
				// code 3, and other values do nothing.
				return;
			}

			base.WndProc(ref m);
		}

		#region Window Constants
		protected const int WM_CLOSE = 0x0010,
			WM_MOUSEMOVE = 0x0200,
			WM_LBUTTONDOWN = 0x0201,
			WM_LBUTTONUP = 0x0202,
			WM_LBUTTONDBLCLK = 0x0203,
			WM_RBUTTONDOWN = 0x0204,
			WM_RBUTTONUP = 0x0205,
			WM_QUERYENDSESSION = 0x0011,
			WM_SETICON = 0x0080,
			WM_TRAY_ICON = 0x401 /*WM_USER*/,
		    WM_POWERBROADCAST = 0x0218;
		

        #endregion

        #region IMessageFilter Functions

		/// <summary>
		/// Coordinates are relative to the window and compared with Width and Height. For example,
		/// with BorderWidth 10 and a 500x300 window, (3,150) gives "Left", (3,5) gives "TopLeft",
		/// (250,295) gives "Bottom" and (250,150) gives "". The second block only matches away from
		/// the left and right bands, so it never overwrites a corner.
		/// </summary>
		protected void SetResizeDir(Point MousePos)
		{
			ResizeDir = "";

			if (MousePos.X < BorderWidth || Width - MousePos.X < BorderWidth)
			{
				if (MousePos.Y >= BorderWidth && MousePos.Y < Height - BorderWidth)
				{
					if (MousePos.X < BorderWidth)
					{
						ResizeDir = "Left";
					}
					else
					{
						ResizeDir = "Right";
					}
				}
				else
				{
					if (MousePos.Y < BorderWidth)
					{
						if (MousePos.X < BorderWidth)
						{
							ResizeDir = "TopLeft";
						}
						else
						{
							ResizeDir = "TopRight";
						}
					}
					else
					{
						if (MousePos.X < BorderWidth)
						{
							ResizeDir = "BottomLeft";
						}
						else
						{
							ResizeDir = "BottomRight";
						}
					}
				}
			}
			if (MousePos.Y < BorderWidth || Height - MousePos.Y < BorderWidth)
			{
				if (MousePos.X >= BorderWidth && MousePos.X < Width - BorderWidth)
				{
					if (MousePos.Y < BorderWidth)
					{
						ResizeDir = "Top";
					}
					else
					{
						ResizeDir = "Bottom";
					}
				}
			}
		}

		/// <summary>
		/// Uses the same zones as SetResizeDir: horizontal arrows on the sides, vertical arrows on
		/// the top and bottom, diagonal arrows in the corners, and the normal arrow elsewhere.
		/// </summary>
		protected void SetCursor(Point MousePos)
		{
			if (MousePos.X < BorderWidth ||
				Width - MousePos.X < BorderWidth)
			{
				if (MousePos.Y >= BorderWidth && MousePos.Y < Height - BorderWidth)
				{
					Cursor = Cursors.SizeWE;
				}
				else
				{
					if (MousePos.Y < BorderWidth)
					{
						if (MousePos.X < BorderWidth)
						{
							Cursor = Cursors.SizeNWSE;
						}
						else
						{
							Cursor = Cursors.SizeNESW;
						}
					}
					else
					{
						if (MousePos.X < BorderWidth)
						{
							Cursor = Cursors.SizeNESW;
						}
						else
						{
							Cursor = Cursors.SizeNWSE;
						}
					}
				}
			}
			else
			{
				if (MousePos.Y < BorderWidth || Height - MousePos.Y < BorderWidth)
				{
					if (MousePos.X >= BorderWidth && MousePos.X < Width - BorderWidth)
					{
						Cursor = Cursors.SizeNS;
						return;
					}
				}
				Cursor = Cursors.Arrow;
			}
		}

		/// <summary>
		/// Positive Delta grows the form to the left, measured from the mouse-down snapshot rather
		/// than added to the current size. For example, with a width of 500 and a minimum of 128,
		/// Delta 50 gives width 550, and Delta -400 clamps to width 128 with Left moved right by
		/// 372, so the right edge stays fixed.
		/// </summary>
		protected void SizeLeft(int Delta)
		{
			if (MouseDownFormSize.X + Delta > defaultMinWidth)
			{
				Left = MouseDownFormPos.X - Delta;
				Width = MouseDownFormSize.X + Delta;
			}
			else
			{
				if (Width != defaultMinWidth)
				{
					Left = MouseDownFormPos.X + (MouseDownFormSize.X - defaultMinWidth);
					Width = defaultMinWidth;
				}
			}
		}

		protected void SizeTop(int Delta)
		{
			if (MouseDownFormSize.Y + Delta > defaultMinHeight)
			{
				Top = MouseDownFormPos.Y - Delta;
				Height = MouseDownFormSize.Y + Delta;
			}
			else
			{
				if (Height != defaultMinHeight)
				{
					Top = MouseDownFormPos.Y + (MouseDownFormSize.Y - defaultMinHeight);
					Height = defaultMinHeight;
				}
			}
		}

		/// <summary>
		/// Here Delta is subtracted, so a negative Delta grows the form to the right. For example,
		/// width 500 and Delta -60 give 560. Results at or below the minimum clamp to it while the
		/// left edge stays put.
		/// </summary>
		protected void SizeRight(int Delta)
		{
			if (MouseDownFormSize.X - Delta > defaultMinWidth)
			{
				Width = MouseDownFormSize.X - Delta;
			}
			else
			{
				if (Width != defaultMinWidth)
				{
					Width = defaultMinWidth;
				}
			}
		}

		protected void SizeBottom(int Delta)
		{
			if (MouseDownFormSize.Y - Delta > defaultMinHeight)
			{
				Height = MouseDownFormSize.Y - Delta;
			}
			else
			{
				if (Height != defaultMinHeight)
				{
					Height = defaultMinHeight;
				}
			}
		}

		#region PreFilter Functions


		/// <summary>
		/// In full screen, any click reveals the cursor and restarts the hide countdown. With
		/// dragging enabled and focus in the form, the mouse is captured and the screen position,
		/// form position and form size are saved for PreFilterMouseMove. It returns false, so the
		/// browser still gets the click.
		/// </summary>
		protected bool PreFilterLButtonDown(ref Message m)
		{

			if (FullScreen)
			{
				// Show the mouse cursor
				MouseHideTimer.Stop();
				if (CursorHidden)
				{
					Cursor.Show();
					CursorHidden = false;
					log.Debug("Cursor Shown");
				}
				MouseHideTimer.Start();
			}

			if (bDraggingEnabled && ContainsFocus)
			{
				Capture = true;
				Point pos = new Point();
				// lParam holds x in the low word and y in the high word, each cast to short to
				// keep negative values. For example, 0xFFFB gives -5. The browser sits at the
				// client origin, so child coordinates match the form's client coordinates for
				// PointToScreen.
				pos.X = (int)(short)((int)(IntPtr)m.LParam & 0xffff);
				pos.Y = (int)(short)((int)(IntPtr)m.LParam >> 16);
				pos = PointToScreen(pos);
				
					bDragging = true;
					MouseDownPos = pos;
					MouseDownFormPos.X = Left;
					MouseDownFormPos.Y = Top;
					MouseDownFormSize.X = Width;
					MouseDownFormSize.Y = Height;
			}
			return false;
		}


		/// <summary>
		/// Bit 1 of wParam is set while the left button is held. Without the button, capture or
		/// focus, dragging ends. Otherwise the window follows the mouse from the snapshot. For
		/// example, a press at screen point 400,300 with the form at 100,100, then a move to
		/// 450,280, gives Left 150 and Top 80. The page gets WindowDragging on each move.
		/// </summary>
		protected bool PreFilterMouseMove(ref Message m)
		{
			Point pos = new Point();
			pos.X = (int)(short)((int)(IntPtr)m.LParam & 0xffff);
			pos.Y = (int)(short)((int)(IntPtr)m.LParam >> 16);
			short key = (short)((int)m.WParam & 0x00000001);

			// Make the mouse cursor visible as long as it's on the window in fullscreen mode
			if (FullScreen && (LastMousePos == Point.Empty || pos.X != LastMousePos.X || pos.Y != LastMousePos.Y))
			{
				MouseHideTimer.Stop();
				if (CursorHidden)
				{
					Cursor.Show();
					CursorHidden = false;
					log.Debug("Cursor Shown");
				}
				MouseHideTimer.Start();
			}
			LastMousePos.X = pos.X;
			LastMousePos.Y = pos.Y;


			if (key == 0 || !Capture || !ContainsFocus)
			{
				bDragging = false;
				return false;
			}

			pos = PointToScreen(pos);
			if (bDragging && bDraggingEnabled && ResizeDir == "")
			{
				Top = MouseDownFormPos.Y + (pos.Y - MouseDownPos.Y);
				Left = MouseDownFormPos.X + (pos.X - MouseDownPos.X);

                Cursor = Cursors.Hand; 
                JsExec("WindowDragging", "");

			}
			return false;
		}

		/// <summary>
		/// Ends any drag or resize and releases capture. It then resizes the browser and border
		/// through IEForm_SizeChanged and saves the application settings. Outside full screen,
		/// dragging is always re-enabled here.
		/// </summary>
		protected bool PreFilterLButtonUp(ref Message m)
		{
			if (bDraggingEnabled)
			{
				Capture = false;
				bDragging = false;
				bResizing = false;
				ResizeDir = "";
				IEForm_SizeChanged(this, null);

                Application.GetApplication().Settings.Save(); 
				

			}
			
			if(!FullScreen)
			bDraggingEnabled = true;
			return false;
		}


		/// <summary>
		/// Uses the current cursor position rather than a message position. The hide countdown
		/// restarts only when the cursor had been hidden; otherwise it stays stopped until the next
		/// mouse move or click starts it. The form is brought to the foreground before the shared
		/// application menu is shown.
		/// </summary>
		protected void ShowContextMenu()
		{
			MouseHideTimer.Stop();
			if (CursorHidden)
			{
				Cursor.Show();
				CursorHidden = false;
				log.Debug("Cursor Shown");

				MouseHideTimer.Start();
			}

			User32.Point cursorPoint = new User32.Point();
			User32.GetCursorPos(ref cursorPoint);

			User32.SetForegroundWindow(Handle);
			Application.GetApplication().ContextMenu.Menu.Show(this, PointToClient(new Point(cursorPoint.x, cursorPoint.y)));
		}


		/// <summary>
		/// Returning true drops the message, so the browser never sees right clicks. The menu is
		/// placed at the current cursor position.
		/// </summary>
		protected bool PreFilterRButtonDown(ref Message m)
		{
			MouseHideTimer.Stop();
			if (CursorHidden)
			{
				Cursor.Show();
				CursorHidden = false;
				log.Debug("Cursor Shown");

				MouseHideTimer.Start();
			}

			Point pos = new Point();
			pos.X = (int)(short)((int)(IntPtr)m.LParam & 0xffff);
			pos.Y = (int)(short)((int)(IntPtr)m.LParam >> 16);

			User32.Point cursorPoint = new User32.Point();
			User32.GetCursorPos(ref cursorPoint);

			User32.SetForegroundWindow(Handle);
			Application.GetApplication().ContextMenu.Menu.Show(this, PointToClient(new Point(cursorPoint.x, cursorPoint.y)));
			return true;
		}

		/// <summary>
		/// Also returns true, so the matching button-up never reaches the browser either.
		/// </summary>
		protected bool PreFilterRButtonUp(ref Message m)
		{
			Point pos = new Point();
			pos.X = (int)(short)((int)(IntPtr)m.LParam & 0xffff);
			pos.Y = (int)(short)((int)(IntPtr)m.LParam >> 16);
			return true;
		}

		protected bool PreFilterLButtonDblClk(ref Message m)
		{
			return false;
		}

        #region Keycodes
        /// <summary>
        /// Clears IsAltDown when Alt (Keys.Menu) is released.
        /// </summary>
        protected bool PreFilterSysKeyUp(ref Message m)
        {
            if (ContainsFocus)
            {
                switch ((int)(IntPtr)m.WParam)
                {
                    case (int)Keys.Menu:
                        IsAltDown = false;
                        break;

                }
            }
            return false;
        }
		
		protected bool PreFilterKeyUp(ref Message m)
		{
			if (ContainsFocus)
			{
				switch ((int)(IntPtr)m.WParam)
				{
					case (int)Keys.ControlKey:
						IsControlDown = false;
						break;
					case (int)Keys.ShiftKey:
						IsShiftDown = false;
						break;
				}
			}
			return false;
		}

        /// <summary>
        /// Alt with Up or Down changes the volume. Up and Down in a system key message are consumed
        /// even when IsAltDown is false.
        /// </summary>
        protected bool PreFilterSysKeyDown(ref Message m)
        {
            if (ContainsFocus)
            {
                switch ((int)(IntPtr)m.WParam)
                {
                    case (int)Keys.Menu:
                        IsAltDown = true;
                        break;
                    case (int)Keys.Up:
                        {
                            // Increase the volume
                            if (IsAltDown)
                            {
                                Application.GetApplication().OnVolumeIncrease(this, new EventArgs());
                            }
                            return true;
                        }
                    case (int)Keys.Down:
                        {
                            // Decrease the volume
                            if (IsAltDown)
                            {

                                Application.GetApplication().OnVolumeDecrease(this, new EventArgs());

                            }
                            return true;
                        }

                }
            }
            return false;
        }
		
		/// <summary>
		/// Runs only while the form contains focus. Arrows, Enter, Space, Add, Subtract and Escape
		/// go to the page as KeyDown with the key's name and are consumed. Ctrl with X, F, T, M, A
		/// or W calls the application command, and the same letters without Ctrl pass on to the
		/// browser.
		/// </summary>
		protected bool PreFilterKeyDown(ref Message m)
		{
			if (ContainsFocus)
			{
				switch ((int)(IntPtr)m.WParam)
				{
					case (int)Keys.ControlKey:
						IsControlDown = true;
						break;
					case (int)Keys.ShiftKey:
						IsShiftDown = true;
						break;
					case (int)Keys.Up:
						{
							JsExec("KeyDown", "'Up'");
							return true;
						}
					case (int)Keys.Down:
						{
							JsExec("KeyDown", "'Down'");
							return true;
						}
					case (int)Keys.Left:
						{
							JsExec("KeyDown", "'Left'");
							return true;
						}
					case (int)Keys.Right:
						{
							JsExec("KeyDown", "'Right'");
							return true;
						}
					case (int)Keys.Enter:
						{
							JsExec("KeyDown", "'Enter'");
							return true;
						}
					case (int)Keys.Space:
						{
							JsExec("KeyDown", "'Space'");
							return true;
						}
					case (int)Keys.Add:
						{
							JsExec("KeyDown", "'Add'");
							return true;
						}
					case (int)Keys.Subtract:
						{
							JsExec("KeyDown", "'Subtract'");
							return true;
						}
					case (int)Keys.Apps:
						{
							ShowContextMenu();
							
							return true;
						}
					case (int)Keys.X:
						{
							// Close the application
							if (IsControlDown)
							{
								Application.GetApplication().WindowClose(this, new EventArgs());
								return true;
							}
							break;
						}
					case (int)Keys.F:
						{
							// Toggle fullscreen
							if (IsControlDown)
							{
								Application.GetApplication().OnFullScreen(this, new EventArgs());
								return true;
							}
							break;
						}
					case (int)Keys.T:
						{
							if (IsControlDown)
							{
								Application.GetApplication().OnTweet(this, new EventArgs());
								return true;
							}
							break;
						}
					case (int)Keys.M:
						{
							// Mute/Unmute the sound
							if (IsControlDown)
							{
								Application.GetApplication().OnMute(this, new EventArgs());
								return true;
							}
							break;
						}
					
					case (int)Keys.A:
						{
							// Always visible
							if (IsControlDown)
							{
								Application.GetApplication().OnChangeAlwaysOnTop(this, new EventArgs());
								return true;
							}
							break;
						}
					case (int)Keys.W:
						{
							// Menubar visible
							if (IsControlDown)
							{
								Application.GetApplication().OnChangeShowMenuBar(this, new EventArgs());
								return true;
							}
							break;
						}
						// Zoom Keys

					case (int)Keys.D1:
						{
							// Digits 1 to 8 choose zoom with or without Ctrl, in 25 percent steps:
							// 1 gives 25, 4 gives 100 and 8 gives 200.
							Application.GetApplication().OnZoom(new ZoomMenuItem("0.25x", 25, null), null);


							return true;
						}
					case (int)Keys.D2:
						{
							Application.GetApplication().OnZoom(new ZoomMenuItem("0.5x", 50, null), null);
							return true;
						}
					case (int)Keys.D3:
						{
							Application.GetApplication().OnZoom(new ZoomMenuItem("0.75x", 75, null), null);
							return true;
						}
					case (int)Keys.D4:
						{
							Application.GetApplication().OnZoom(new ZoomMenuItem("1x", 100, null), null);
							return true;
						}
					case (int)Keys.D5:
						{
							Application.GetApplication().OnZoom(new ZoomMenuItem("1.25x", 125, null), null);
							return true;
						}
					case (int)Keys.D6:
						{
							Application.GetApplication().OnZoom(new ZoomMenuItem("1.5x", 150, null), null);
							return true;
						}
					case (int)Keys.D7:
						{
							Application.GetApplication().OnZoom(new ZoomMenuItem("1.75x", 175, null), null);
							return true;
						}
					case (int)Keys.D8:
						{
							Application.GetApplication().OnZoom(new ZoomMenuItem("2x", 200, null), null);
							return true;
						}
	

					case (int)Keys.F1:
						{
							// F1 is always consumed: with Ctrl it goes to the page, and without
							// Ctrl it opens help.
							if (IsControlDown)
							{
								JsExec("KeyDown", "'CtrlF1'");
							}
							else
							{
								// Show Quasazo Help
								Application.GetApplication().OnHelp(this, new EventArgs());
							}
							return true;
						}
					case (int)Keys.F2:
						{
							// Ctrl+F2 through Ctrl+F8 reach the page only in DebugGUIMode.
							// Otherwise the key falls through unconsumed and reaches the browser,
							// including TranslateAccelerator.
							if (IsControlDown)
							{
								if (Application.GetApplication().DebugGUIMode)
								{
									JsExec("KeyDown", "'CtrlF2'");
									return true;
								}
							}
							break;
						}
					case (int)Keys.F3:
						{
							if (IsControlDown)
							{
								if (Application.GetApplication().DebugGUIMode)
								{
									JsExec("KeyDown", "'CtrlF3'");
									return true;
								}
							}
							break;
						}
					case (int)Keys.F4:
						{
							if (IsControlDown)
							{
								if (Application.GetApplication().DebugGUIMode)
								{
									JsExec("KeyDown", "'CtrlF4'");
									return true;
								}
							}
							break;
						}
					case (int)Keys.F5:
						{
							if (IsControlDown)
							{
								if (Application.GetApplication().DebugGUIMode)
								{
									JsExec("KeyDown", "'CtrlF5'");
									return true;
								}
							}
							break;
						}
					case (int)Keys.F6:
						{
							if (IsControlDown)
							{
								if (Application.GetApplication().DebugGUIMode)
								{
									JsExec("KeyDown", "'CtrlF6'");
									return true;
								}
							}
							break;
						}
					case (int)Keys.F7:
						{
							if (IsControlDown)
							{
								if (Application.GetApplication().DebugGUIMode)
								{
									JsExec("KeyDown", "'CtrlF7'");
									return true;
								}
							}
							break;
						}
					case (int)Keys.F8:
						{
							if (IsControlDown)
							{
								if (Application.GetApplication().DebugGUIMode)
								{
									JsExec("KeyDown", "'CtrlF8'");
									return true;
								}
							}
							break;
						}
					case (int)Keys.Escape:
						{
							JsExec("KeyDown", "'Escape'");
							return true;
						}
				}
			}
			return false;
		}

        #endregion

		public bool PreFilterMouseWheel(ref Message m)
		{
			// The wheel distance is in the high word of wParam, and the arithmetic shift keeps its
			// sign. One notch typically gives 120 or -120. The page receives the value as a quoted
			// string such as '120', and the message is always consumed.
			int iDelta = (int)m.WParam >> 16;
			JsExec("MouseWheelEvent", "'" + iDelta.ToString() + "'");
			return true;
		}


		public bool PreFilterMessage(ref Message m)
		{
			// Only this form's messages and its children's: under Mono the tray icon's clicks
			// come to this thread's filters as button messages of the icon's own window.
			Control target = Control.FromChildHandle(m.HWnd);
			// Control.FromChildHandle climbs to the nearest control, so the browser's inner
			// windows map to axWebBrowser1 and count as this form's. A handle with no control
			// gives null, and Contains returns false for it.
			if (target != this && !Contains(target))
			{
				return false;
			}
			// 0x100, 0x104, 0x101 and 0x105 are key-down, system-key-down, key-up and
			// system-key-up. A true result from a handler drops the message before it is
			// dispatched.
			switch (m.Msg)
			{
				case WM_LBUTTONDOWN:
					return PreFilterLButtonDown(ref m);
				case WM_MOUSEMOVE:
					return PreFilterMouseMove(ref m);
				case WM_LBUTTONUP:
					return PreFilterLButtonUp(ref m);
				case WM_RBUTTONDOWN:
					return PreFilterRButtonDown(ref m);
				case WM_RBUTTONUP:
					return PreFilterRButtonUp(ref m);
				case WM_LBUTTONDBLCLK:
					return PreFilterLButtonDblClk(ref m);
                case 0x100:
					return PreFilterKeyDown(ref m);
                case 0x104:
                    return PreFilterSysKeyDown(ref m);
				case 0x101:
                    return PreFilterKeyUp(ref m);
                case 0x105:
                    return PreFilterSysKeyUp(ref m);
				case 0x20A://WM_MOUSEWHEEL
					return PreFilterMouseWheel(ref m);

			}
			return false;
		}
        #endregion
        #endregion
	}
}
