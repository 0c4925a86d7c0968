/*
 * Shows one HTML page in an embedded OpenNETCF browser on Windows CE and tells the caller what to
 * do once the form closes, through WhereNext and Link. The constructor builds the browser, hooks
 * up its events and restores text size, ClearType and fit-to-window from the current user's
 * registry key. Each Set method writes its value back to that key and updates the menu checks. The
 * caller loads content with SetHTMLText or SetUrl, then optionally calls SetAnchor and SetTitle,
 * before showing the form, because Load applies the anchor and the URL. The Prev, Next and
 * hotspot-link actions record the choice and close the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using WinCE;

namespace PPCHelpReader
{
	public class HTMLView : System.Windows.Forms.Form
	{
		/// <summary>
		/// The caller reads this after the form closes. Load and every non-script navigation reset
		/// it to Close.
		/// </summary>
		public EnumWhereNext WhereNext = EnumWhereNext.Close;
		/// <summary>
		/// Holds the last non-javascript URL the browser started to open. It is meaningful when
		/// WhereNext is Link.
		/// </summary>
		public string		 Link = "";
		/// <summary>
		/// SetHTMLText and SetUrl both clear this, so SetAnchor must come after them.
		/// </summary>
		private string		 m_Anchor = "";

		private MainMenu mainMenu1;
		private MenuItem	mnuTools;
		private MenuItem		mnuTextSize;
		private MenuItem			mnuSmallest;
		private MenuItem			mnuSmall;
		private MenuItem			mnuMedium;
		private MenuItem			mnuLarge;
		private MenuItem			mnuLargest;
		private MenuItem		mnuClearType;
		private MenuItem		mnuFitToWindow;
		private MenuItem		mnuAbout;
		private MenuItem		mnuHelp;
		private MenuItem		mnuPrev;
		private MenuItem		mnuNext;

		private OpenNETCF.Windows.Forms.WebBrowser webBrowser1;
 
		private string		 regClearType = "ClearType";
		private string		 regTextSize = "TextSize";
		private string		 regFitToWindow = "FitToWindow";

		private MenuItem menuLocation;
		private string LocationString="";
		private string m_Url="";

		public HTMLView()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			webBrowser1 = new OpenNETCF.Windows.Forms.WebBrowser();
			webBrowser1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			webBrowser1.Location = new System.Drawing.Point(0,0);
			// The browser is created in code rather than by the designer, so it is sized here to
			// the form's height minus one.
			webBrowser1.Size = new System.Drawing.Size(this.Width,this.Height-1);
			webBrowser1.Text = "PPCHelpReader";
			webBrowser1.EnableScripting = true;
			webBrowser1.EnableContextMenu = true;

			webBrowser1.Navigating += new OpenNETCF.Windows.Forms.WebBrowserNavigatingEventHandler(Navigating);
			webBrowser1.Navigated += new OpenNETCF.Windows.Forms.WebBrowserNavigatedEventHandler(Navigated);
			webBrowser1.DocumentCompleted += new OpenNETCF.Windows.Forms.WebBrowserDocumentCompletedEventHandler(DocumentCompleted);
			webBrowser1.DocumentTitleChanged += new System.EventHandler(DocumentTitleChanged);
			this.Controls.Add(webBrowser1);

			// The wait cursor stays until the Navigated or DocumentCompleted handler resets it.
			System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;
			OpenNETCF.Win32.RegistryKey cu = null;
			try
			{
				// The key is created when it is not there yet, so the defaults below apply; each
				// Set call below writes its value back through its own key. If reading fails, the
				// catch skips the remaining settings, so the menus and browser keep their defaults.
				cu = OpenNETCF.Win32.Registry.CurrentUser.CreateSubKey("Software\\PPCHelpReader.NET");

				// A missing value defaults to 2, which is Medium. Converting through ToString
				// accepts whatever type the registry returns.
				SetTextSize(Convert.ToInt32(cu.GetValue(regTextSize, 2).ToString()) );
				bool bValue = false;
				int iValue;
				// Any nonzero stored value means enabled, so 0 is off and 1 is on.
				iValue = Convert.ToInt32( cu.GetValue( regClearType, 0 ) );
				if( iValue != 0 )
				{
					bValue = true;
				}
				SetClearType( bValue );

				bValue = false;
				iValue = Convert.ToInt32( cu.GetValue( regFitToWindow, 0 ) );
				if( iValue != 0 )
				{
					bValue = true;
				}
				SetFitToWindow( bValue );


				cu.Close();
			}
			catch(Exception)
			{
				if( cu != null )
				{
					cu.Close();
				}
			}
		}
		/// <summary>
		/// This only stores the text. The Loc menu shows it, and the window caption is left
		/// unchanged.
		/// </summary>
		public void SetTitle(string Title)
		{
			LocationString=Title;
		}
		public void SetHTMLText(string HTMLText)
		{
			m_Anchor="";
			// m_Url is left as it was, so a URL set earlier is still opened by Load.
			webBrowser1.Source = HTMLText;
		}
		public void SetUrl(string Url)
		{
			m_Anchor="";
			// Nothing is opened here. Load navigates to the stored URL, so this must be called
			// before the form is shown.
			m_Url = Url;
		}

		public void NavButtons(bool bEnableNavButtons)
		{
			mnuNext.Enabled = bEnableNavButtons;
			mnuPrev.Enabled = bEnableNavButtons;
		}


		#region Windows Form Designer generated code
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}


		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.mnuTools = new System.Windows.Forms.MenuItem();
			this.mnuClearType = new System.Windows.Forms.MenuItem();
			this.mnuTextSize = new System.Windows.Forms.MenuItem();
			this.mnuSmallest = new System.Windows.Forms.MenuItem();
			this.mnuSmall = new System.Windows.Forms.MenuItem();
			this.mnuMedium = new System.Windows.Forms.MenuItem();
			this.mnuLarge = new System.Windows.Forms.MenuItem();
			this.mnuLargest = new System.Windows.Forms.MenuItem();
			this.mnuFitToWindow = new System.Windows.Forms.MenuItem();
			this.mnuPrev = new System.Windows.Forms.MenuItem();
			this.mnuNext = new System.Windows.Forms.MenuItem();
			this.menuLocation = new System.Windows.Forms.MenuItem();
			this.mnuHelp = new System.Windows.Forms.MenuItem();
			this.mnuAbout = new System.Windows.Forms.MenuItem();
			this.SuspendLayout();
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.Add(this.mnuTools);
			this.mainMenu1.MenuItems.Add(this.mnuPrev);
			this.mainMenu1.MenuItems.Add(this.mnuNext);
			this.mainMenu1.MenuItems.Add(this.menuLocation);
			this.mainMenu1.MenuItems.Add(this.mnuHelp);
			// 
			// mnuTools
			// 
			this.mnuTools.MenuItems.Add(this.mnuClearType);
			this.mnuTools.MenuItems.Add(this.mnuTextSize);
			this.mnuTools.MenuItems.Add(this.mnuFitToWindow);
			this.mnuTools.Text = "Tools";
			// 
			// mnuClearType
			// 
			this.mnuClearType.Text = "ClearType";
			this.mnuClearType.Click += new System.EventHandler(this.mnuClearType_Click);
			// 
			// mnuTextSize
			// 
			this.mnuTextSize.MenuItems.Add(this.mnuSmallest);
			this.mnuTextSize.MenuItems.Add(this.mnuSmall);
			this.mnuTextSize.MenuItems.Add(this.mnuMedium);
			this.mnuTextSize.MenuItems.Add(this.mnuLarge);
			this.mnuTextSize.MenuItems.Add(this.mnuLargest);
			this.mnuTextSize.Text = "Text Size";
			// 
			// mnuSmallest
			// 
			this.mnuSmallest.Text = "Smallest";
			this.mnuSmallest.Click += new System.EventHandler(this.mnuSmallest_Click);
			// 
			// mnuSmall
			// 
			this.mnuSmall.Text = "Small";
			this.mnuSmall.Click += new System.EventHandler(this.mnuSmall_Click);
			// 
			// mnuMedium
			// 
			this.mnuMedium.Text = "Medium";
			this.mnuMedium.Click += new System.EventHandler(this.mnuMedium_Click);
			// 
			// mnuLarge
			// 
			this.mnuLarge.Text = "Large";
			this.mnuLarge.Click += new System.EventHandler(this.mnuLarge_Click);
			// 
			// mnuLargest
			// 
			this.mnuLargest.Text = "Largest";
			this.mnuLargest.Click += new System.EventHandler(this.mnuLargest_Click);
			// 
			// mnuFitToWindow
			// 
			this.mnuFitToWindow.Text = "Fit To Window";
			this.mnuFitToWindow.Click += new System.EventHandler(this.mnuFitToWindow_Click);
			// 
			// mnuPrev
			// 
			this.mnuPrev.Text = " < ";
			this.mnuPrev.Click += new System.EventHandler(this.mnuPrev_Click);
			// 
			// mnuNext
			// 
			this.mnuNext.Text = " > ";
			this.mnuNext.Click += new System.EventHandler(this.mnuNext_Click);
			// 
			// menuLocation
			// 
			this.menuLocation.Text = "Loc";
			this.menuLocation.Click += new System.EventHandler(this.menuLocation_Click);
			// 
			// mnuHelp
			// 
			this.mnuHelp.MenuItems.Add(this.mnuAbout);
			this.mnuHelp.Text = "Help";
			// 
			// mnuAbout
			// 
			this.mnuAbout.Text = "About PPCHelpReader.Net";
			this.mnuAbout.Click += new System.EventHandler(this.mnuAbout_Click);
			// 
			// HTMLView
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.MaximizeBox = false;
			this.Menu = this.mainMenu1;
			this.MinimizeBox = false;
			this.Name = "HTMLView";
			this.Text = "PPCHelpReader.NET";
			this.Closed += new System.EventHandler(this.HTMLView_Closed);
			this.GotFocus += new System.EventHandler(this.HTMLView_GotFocus);
			this.Load += new System.EventHandler(this.HTMLView_Load);
			this.ResumeLayout(false);

		}
		#endregion

 
		private void mnuAbout_Click(object sender, System.EventArgs e)
		{
			// Dialogs.ShowDialog moves this form's caption onto the About box, restores it
			// afterwards and then reactivates this form.
			Dialogs.ShowDialog(new About(), this);
		}

		/// <summary>
		/// The flag is stored as 0 or 1, so the constructor's read and the stored value stay in the
		/// same format.
		/// </summary>
		private void SetClearType(bool bEnableClearType)
		{
			OpenNETCF.Win32.RegistryKey cu = OpenNETCF.Win32.Registry.CurrentUser.CreateSubKey("Software\\PPCHelpReader.NET");
			cu.SetValue(regClearType, Convert.ToInt32(bEnableClearType));
			cu.Close();

			mnuClearType.Checked = bEnableClearType;
			webBrowser1.EnableClearType = bEnableClearType;
		}
		private void mnuClearType_Click(object sender, System.EventArgs e)
		{
			SetClearType(!mnuClearType.Checked);
		}

		private void SetFitToWindow(bool bEnableFitToWindow)
		{
			OpenNETCF.Win32.RegistryKey cu = OpenNETCF.Win32.Registry.CurrentUser.CreateSubKey("Software\\PPCHelpReader.NET");
			cu.SetValue(regFitToWindow, Convert.ToInt32(bEnableFitToWindow));
			cu.Close();
			webBrowser1.EnableShrink = bEnableFitToWindow;
			mnuFitToWindow.Checked = bEnableFitToWindow;
		}
		private void mnuFitToWindow_Click(object sender, System.EventArgs e)
		{
			SetFitToWindow(!mnuFitToWindow.Checked);
		}



		/// <summary>
		/// Levels 0 to 4 match the five menu items. For example, 2 checks only Medium. A value
		/// outside that range is still stored and passed to the browser, but it leaves no item
		/// checked.
		/// </summary>
		private void SetTextSize(int ZoomLevel)
		{
			OpenNETCF.Win32.RegistryKey cu = OpenNETCF.Win32.Registry.CurrentUser.CreateSubKey("Software\\PPCHelpReader.NET");
			cu.SetValue(regTextSize, ZoomLevel);
			cu.Close();

			webBrowser1.ZoomLevel = ZoomLevel;

			mnuSmallest.Checked = ZoomLevel == 0;
			mnuSmall.Checked    = ZoomLevel == 1;
			mnuMedium.Checked   = ZoomLevel == 2;
			mnuLarge.Checked    = ZoomLevel == 3;
			mnuLargest.Checked  = ZoomLevel == 4;

		}



		private void mnuSmallest_Click(object sender, System.EventArgs e)
		{
			SetTextSize(0);
		}

		private void mnuSmall_Click(object sender, System.EventArgs e)
		{
			SetTextSize(1);
		}

		private void mnuMedium_Click(object sender, System.EventArgs e)
		{
			SetTextSize(2);
		}

		private void mnuLarge_Click(object sender, System.EventArgs e)
		{
			SetTextSize(3);
		}

		private void mnuLargest_Click(object sender, System.EventArgs e)
		{
			SetTextSize(4);
		}

		private void mnuPrev_Click(object sender, System.EventArgs e)
		{
			// The caller acts on Prev or Next after the form closes.
			WhereNext = EnumWhereNext.Prev;
			this.Close();
		}

		private void mnuNext_Click(object sender, System.EventArgs e)
		{
			WhereNext = EnumWhereNext.Next;
			this.Close();
		}

		private void HTMLView_Closed(object sender, System.EventArgs e)
		{
			this.Close();
		}
		public void SetAnchor(string Anchor)
		{
			m_Anchor = Anchor;
		}

		private void Navigating(object sender, OpenNETCF.Windows.Forms.WebBrowserNavigatingEventArgs e)
		{
			// Script links are ignored here so they neither change Link nor close the form.
			if( e.Url.ToLower().StartsWith("javascript:" ) )
			{
				return;
			}
			Link = e.Url;
			WhereNext = EnumWhereNext.Close;
			// Only a user-clicked hotspot closes the form with Link. Any other navigation leaves
			// WhereNext at Close.
			if( e.IsHotSpot == true )
			{
				WhereNext = EnumWhereNext.Link;
				this.Close();
			}
		}

		private void Navigated(object sender, OpenNETCF.Windows.Forms.WebBrowserNavigatedEventArgs e)
		{
			System.Windows.Forms.Cursor.Current = Cursors.Default;
		}

		private void DocumentCompleted(object sender, OpenNETCF.Windows.Forms.WebBrowserDocumentCompletedEventArgs e)
		{
			System.Windows.Forms.Cursor.Current = Cursors.Default;
		}
		private void DocumentTitleChanged(object sender, System.EventArgs e)
		{
		}

		private void HTMLView_Load(object sender, System.EventArgs e)
		{
			// The order matters: the anchor jump runs on the current content, and then a non-empty
			// m_Url is opened.
			WhereNext = EnumWhereNext.Close;
			webBrowser1.JumpToAnchor(m_Anchor);
			webBrowser1.Focus();
			if(m_Url != "")
			{
				webBrowser1.Navigate(m_Url);
			}
		}

		private void menuLocation_Click(object sender, System.EventArgs e)
		{
			// Nothing is shown until SetTitle has supplied text.
			if(LocationString!="")
				MessageBox.Show(LocationString, "Location");
		}

		private void HTMLView_GotFocus(object sender, System.EventArgs e)
		{
			// Focus is passed to the browser so that keys scroll the page.
			webBrowser1.Focus();
		}

	}
}
