/*
 * Runs a Windows CE form that opens CHM or HXS help files through HelpSystem and shows the file's
 * table of contents, keyword index and full-text search on three tabs, each filled the first time
 * it is selected. Main registers the file associations, then the constructor lays out the
 * controls, reads options with LoadParams and opens a file given on the command line. OpenHelpFile
 * builds a flag set from registry options, opens the file, adds a tab only for each feature the
 * file has, and clears the three init flags so every tab is rebuilt for the new file. Choosing a
 * topic calls DisplayPage, which renders it to a temp file and loops through modal HTMLView
 * windows for next, previous and link navigation. While work is in progress, ShowProgress swaps
 * the tabs for status labels and a progress bar that HelpSystem events update.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;
using System.Reflection;
using System.IO;
using CF = Microsoft.WindowsCE.Forms;
using WinCE;
using OpenNETCF.Win32;
using MruMenu;

using MSHelpLib;
using MSHelpLib.BaseCode;

namespace PPCHelpReader
{
    /// <summary>
    /// Windows CE Help View based on CHMs or HXS
    /// </summary>

    public class PPCHelpReader : System.Windows.Forms.Form
    {
        /// <summary>
        /// Fallback base folder for extracted pages. LoadParams appends \HelpReaderTemp to
        /// whichever base it reads, so by default the working folder is \Temp\HelpReaderTemp.
        /// </summary>
        private const string TempDirDefault = @"\Temp";
        /// <summary>
        /// Holds only the base folder until LoadParams runs and the full working folder after it.
        /// HelpPageProcessing writes pages under it, and it is deleted recursively when
        /// bWipeTempDir is set.
        /// </summary>
        string TempDir = TempDirDefault ;

        /// <summary>
        /// Mirrors the WipeTempDir registry value. When true, the temp folder is deleted after each
        /// file is opened and again from the Close menu.
        /// </summary>
        private bool         bWipeTempDir = false ;

        /// <summary>
        /// Last search result table. lvSearch rows are added in this table's DefaultView order, so
        /// lvSearch_ItemActivate can map a selected row number back through the same view; the list
        /// and this table must change together.
        /// </summary>
        private SearchResultsTable _hits ;
        /// <summary>
        /// The open help file, or null before any file has opened. tabControl1_SelectedIndexChanged
        /// returns early while it is null.
        /// </summary>
        private HelpSystem helpSystem ;
        /// <summary>
        /// Tab control height recorded at construction and restored when the input panel closes.
        /// </summary>
        private int TabOriginalHeight ;
        /// <summary>
        /// Desktop area not covered by the soft input panel. Its height sizes the tabs while the
        /// panel is up.
        /// </summary>
        private System.Drawing.Rectangle VisibleRect ;
        public System.Collections.ArrayList _arrIndex ;
        /// <summary>
        /// Code base path of the running assembly. The first RegisterFileType call fills it, and
        /// later calls reuse it for the icon and open-command values.
        /// </summary>
        private static string Program = "" ;

        private System.Windows.Forms.MenuItem mnuFile;
        private System.Windows.Forms.MenuItem mnuOpen;
        private System.Windows.Forms.MenuItem mnuClose;
        private System.Windows.Forms.MenuItem mnuHelp;
        private System.Windows.Forms.MenuItem mnuAbout;

        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabContents;
        private System.Windows.Forms.TabPage tabSearch;
        private System.Windows.Forms.TabPage tabIndex;

        private System.Windows.Forms.TextBox txtIndex;
        private System.Windows.Forms.TextBox txtSearch;
        private System.Windows.Forms.Button btnSearch;

        private System.Windows.Forms.ColumnHeader colTitle;
        private System.Windows.Forms.ColumnHeader colRank;
        private System.Windows.Forms.MainMenu mainMenu1;

        /// <summary>
        /// Soft keyboard. It stays null when it cannot be created, so every use is guarded by a
        /// null check.
        /// </summary>
        private CF.InputPanel inputPanel1;
        
        private System.Windows.Forms.TreeView    tvContents ;
        private System.Windows.Forms.ListBox    lbIndex;
        private System.Windows.Forms.ListView    lvSearch;
        private System.Windows.Forms.MenuItem    mnuOptions;
        private System.Windows.Forms.MenuItem    menuItem1;
        private System.Windows.Forms.MenuItem    menuItem3;
        private System.Windows.Forms.MenuItem    mnuRecent;
        private System.Windows.Forms.ColumnHeader colLocation;

        /// <summary>
        /// Recent-files list kept under mnuRecent and saved to the registry each time OpenHelpFile
        /// changes it.
        /// </summary>
        private MruMenu.MruMenu mruMenu;
        /// <summary>
        /// Set to the file passed to OpenHelpFile even if that file did not exist. Its name builds
        /// the location prefix shown in page titles.
        /// </summary>
        private System.IO.FileInfo             fi ;
        
        /// <summary>
        /// The status labels and progress bar are created in the constructor rather than in
        /// InitializeComponent. They share the client area with the tab control, and ShowProgress
        /// shows only one of the two groups at a time.
        /// </summary>
        private System.Windows.Forms.Label     lbInfo ;
        private System.Windows.Forms.Label     lbInfo2 ;
        private System.Windows.Forms.Label     lbInfo3 ;
        private System.Windows.Forms.Button     btnGo;
        private System.Windows.Forms.MenuItem menuLocation;

        /// <summary>
        /// Capitalized name of the open file, shown by the Loc menu. It is empty until a file
        /// opens, and the menu then does nothing.
        /// </summary>
        private string         LocationString = "" ;
        private System.Windows.Forms.ProgressBar PrgBar;

        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        /// <summary>
        /// One-pixel-high gradient built on first paint and drawn behind the form while no tabs or
        /// labels are shown.
        /// </summary>
        private System.Drawing.Bitmap m_BackgroundImage ;
        /// <summary>
        /// Builds the form, lays out every control from ClientRectangle, shows the loading labels,
        /// reads the options and opens a single command-line file if one is given. The tabs are
        /// shown and enabled only if a help system ended up open.
        /// </summary>
        public PPCHelpReader(string[] args)
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
            // Creating the input panel can fail on a device without a soft keyboard. Any exception
            // leaves inputPanel1 null, and all keyboard resizing is then skipped.
            try
            {
                inputPanel1 = new CF.InputPanel();
                inputPanel1.EnabledChanged +=new System.EventHandler(this.inputPanel1_EnabledChanged);
            }
            catch
            {
                inputPanel1 = null ;
            }

            // Sizes are recomputed from the actual client area rather than the designer's 240 by
            // 268 layout. Each text box takes the full width less its button, with Go 20 pixels
            // wide and Search 56 pixels wide, and the lists begin 20 pixels down.
            tabControl1.Size = new System.Drawing.Size( ClientRectangle.Width, ClientRectangle.Height );
            tvContents.Location = new System.Drawing.Point( 0, 0 );
            tvContents.Size = new System.Drawing.Size( ClientRectangle.Width, ClientRectangle.Height );

            txtIndex.Location = new System.Drawing.Point( 0, 0 );
            txtIndex.Size = new System.Drawing.Size( ClientRectangle.Width - 20, 20 );
            btnGo.Location = new System.Drawing.Point( ClientRectangle.Width - 20, 0 );
            btnGo.Size = new System.Drawing.Size( 20, 20 );
            lbIndex.Location = new System.Drawing.Point( 0, 20 );
            lbIndex.Size = new System.Drawing.Size( ClientRectangle.Width, ClientRectangle.Height - 20);

            txtSearch.Location = new System.Drawing.Point( 0, 0 );
            txtSearch.Size = new System.Drawing.Size( ClientRectangle.Width - 56, 20 );
            btnSearch.Location = new System.Drawing.Point( ClientRectangle.Width - 56, 0 );
            btnSearch.Size = new System.Drawing.Size( 56, 20);
            lvSearch.Location = new System.Drawing.Point( 0, 20 );
            lvSearch.Size = new System.Drawing.Size( ClientRectangle.Width, ClientRectangle.Height - 20);
            // Column widths split the list width in the ratio 2:1:1, with Rank 2 pixels narrower.
            // For a 240-pixel list, 240/4*2 gives 120 for Title, 60 for Location and 58 for Rank.
            colTitle.Width = lvSearch.Width / 4 * 2;
            colLocation.Width = lvSearch.Width / 4 ;
            colRank.Width = lvSearch.Width / 4 - 2;

            // Recorded after the resize above so that inputPanel1_EnabledChanged can restore this
            // height when the keyboard closes.
            TabOriginalHeight = tabControl1.Height ;
            if( inputPanel1 != null )
            {
                VisibleRect = inputPanel1.VisibleDesktop ;
            }

            // All pages are removed and the control is hidden until a file is opened. OpenHelpFile
            // adds back only the pages the file supports.
            tabControl1.TabPages.Clear();
            tabControl1.Enabled = false ;
            tabControl1.Visible = false ;
            Update();
            
            // The loading labels sit at 10, 60 and 100 pixels down and the bar at 150, each as
            // wide as the form less 20. helpSystem_StatusHandlerEvent writes application,
            // file-list and file-level status to the three labels in that order.
            lbInfo = new System.Windows.Forms.Label();
            lbInfo.Location = new System.Drawing.Point( 10, 10 );
            lbInfo.Size = new System.Drawing.Size(Width-20, 50);
            Controls.Add(lbInfo);
            lbInfo.Text = "Please Wait... PPCHelpReader Loading...";
            lbInfo.Update();

            lbInfo2 = new System.Windows.Forms.Label();
            lbInfo2.Location = new System.Drawing.Point( 10, 60 );
            lbInfo2.Size = new System.Drawing.Size(Width-20, 40);
            Controls.Add(lbInfo2);
            lbInfo2.Text = "" ;
            lbInfo2.Update();

            lbInfo3 = new System.Windows.Forms.Label();
            lbInfo3.Location = new System.Drawing.Point( 10, 100 );
            lbInfo3.Size = new System.Drawing.Size(Width-20, 40);
            Controls.Add(lbInfo3);
            lbInfo3.Text = "";
            lbInfo3.Update();

            PrgBar = new System.Windows.Forms.ProgressBar();
            PrgBar.Location = new System.Drawing.Point(10, 150);
            PrgBar.Size = new System.Drawing.Size(Width-20, 16);
            Controls.Add(PrgBar);
            PrgBar.Update() ;

            Text = "PPCHelpReader";

            // The MRU list is stored under its own registry path, separate from the options key.
            // Choosing an entry calls mruMenu_MRUHandlerEvent.
            mruMenu = new MruMenu.MruMenu( mnuRecent, @"SOFTWARE\MSHelpReader.NET\MRU" );
            this.mruMenu.MRUHandlerEvent += new MruMenu.MruMenu.MRUHandler( mruMenu_MRUHandlerEvent ) ; 

            // Options are loaded before any file opens, so TempDir and bWipeTempDir are final when
            // OpenHelpFile runs below.
            LoadParams();
  
            // A file is opened only when there is exactly one argument. With no arguments or
            // several, the reader starts empty.
            if( args != null )
            {
                if( args.Length == 1 )
                {
                    string FileNameToOpen = args[0] ;
                    FileInfo Info = new FileInfo( FileNameToOpen ) ;
                    if( Info.Extension.ToLower() == ".chi" || Info.Extension.ToLower() == ".chw" || Info.Extension.ToLower() == ".chq" )
                    {
                        // Companion extensions (.chi, .chw, .chq) are mapped to .chm, and .hxi to
                        // .hxs, so opening any of them loads the main help file. Only the
                        // extension of the lower-cased path is changed.
                        FileNameToOpen = Path.ChangeExtension( FileNameToOpen.ToLower(), ".chm" );
                    }
                    
                    // Info still holds the path as given, so this test sees the argument's own
                    // extension and not the one changed above.
                    if( Info.Extension.ToLower() == ".hxi" )
                    {
                        FileNameToOpen = Path.ChangeExtension( FileNameToOpen.ToLower(), ".hxs" );
                    }
                    // Under Mono the tabs are filled (SelectedIndexChanged) only once their control has a window
                    IntPtr tabsHandle = tabControl1.Handle ;
                    // If the file is missing, OpenHelpFile shows a message and returns, leaving
                    // helpSystem null.
                    OpenHelpFile( new FileInfo( FileNameToOpen ) ) ;
                }
            }
            
            // ShowProgress(false) makes the tabs visible, so the next two lines hide and disable
            // them again when no file was opened.
            ShowProgress( false ) ;
            tabControl1.Visible = helpSystem != null ;
            tabControl1.Enabled = helpSystem != null ;
        }
        /// <summary>
        /// Reopens a recent file. The entry number is not used, and a file that no longer exists is
        /// removed from the list inside OpenHelpFile.
        /// </summary>
        private void mruMenu_MRUHandlerEvent( int number, string FileName )
        {
            OpenHelpFile( new FileInfo( FileName) ) ;
        }
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            base.Dispose( disposing );
        }

        /// <summary>
        /// Required method for Windows Form Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.mnuFile = new System.Windows.Forms.MenuItem();
            this.mnuOpen = new System.Windows.Forms.MenuItem();
            this.menuItem3 = new System.Windows.Forms.MenuItem();
            this.mnuRecent = new System.Windows.Forms.MenuItem();
            this.mnuOptions = new System.Windows.Forms.MenuItem();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.mnuClose = new System.Windows.Forms.MenuItem();
            this.menuLocation = new System.Windows.Forms.MenuItem();
            this.mnuHelp = new System.Windows.Forms.MenuItem();
            this.mnuAbout = new System.Windows.Forms.MenuItem();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabContents = new System.Windows.Forms.TabPage();
            this.tvContents = new System.Windows.Forms.TreeView();
            this.tabSearch = new System.Windows.Forms.TabPage();
            this.lvSearch = new System.Windows.Forms.ListView();
            this.colTitle = new System.Windows.Forms.ColumnHeader();
            this.colLocation = new System.Windows.Forms.ColumnHeader();
            this.colRank = new System.Windows.Forms.ColumnHeader();
            this.btnSearch = new System.Windows.Forms.Button();
            this.txtSearch = new System.Windows.Forms.TextBox();
            this.tabIndex = new System.Windows.Forms.TabPage();
            this.lbIndex = new System.Windows.Forms.ListBox();
            this.btnGo = new System.Windows.Forms.Button();
            this.txtIndex = new System.Windows.Forms.TextBox();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.tabControl1.SuspendLayout();
            this.tabContents.SuspendLayout();
            this.tabSearch.SuspendLayout();
            this.tabIndex.SuspendLayout();
            this.SuspendLayout();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.mnuFile);
            this.mainMenu1.MenuItems.Add(this.menuLocation);
            this.mainMenu1.MenuItems.Add(this.mnuHelp);
            // 
            // mnuFile
            // 
            this.mnuFile.MenuItems.Add(this.mnuOpen);
            this.mnuFile.MenuItems.Add(this.menuItem3);
            this.mnuFile.MenuItems.Add(this.mnuRecent);
            this.mnuFile.MenuItems.Add(this.mnuOptions);
            this.mnuFile.MenuItems.Add(this.menuItem1);
            this.mnuFile.MenuItems.Add(this.mnuClose);
            this.mnuFile.Text = "File";
            // 
            // mnuOpen
            // 
            this.mnuOpen.Text = "Open";
            this.mnuOpen.Click += new System.EventHandler(this.mnuOpen_Click);
            // 
            // menuItem3
            // 
            this.menuItem3.Text = "-";
            // 
            // mnuRecent
            // 
            this.mnuRecent.Text = "Recent ";
            // 
            // mnuOptions
            // 
            this.mnuOptions.Text = "Options";
            this.mnuOptions.Click += new System.EventHandler(this.mnuOptions_Click);
            // 
            // menuItem1
            // 
            this.menuItem1.Text = "-";
            // 
            // mnuClose
            // 
            this.mnuClose.Text = "Close";
            this.mnuClose.Click += new System.EventHandler(this.mnuClose_Click);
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
            this.mnuAbout.Text = "About...";
            this.mnuAbout.Click += new System.EventHandler(this.mnuAbout_Click);
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabContents);
            this.tabControl1.Controls.Add(this.tabSearch);
            this.tabControl1.Controls.Add(this.tabIndex);
            this.tabControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl1.Location = new System.Drawing.Point(0, 0);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(240, 268);
            this.tabControl1.TabIndex = 0;
            this.tabControl1.SelectedIndexChanged += new System.EventHandler(this.tabControl1_SelectedIndexChanged);
            // 
            // tabContents
            // 
            this.tabContents.Controls.Add(this.tvContents);
            this.tabContents.Location = new System.Drawing.Point(0, 0);
            this.tabContents.Name = "tabContents";
            this.tabContents.Size = new System.Drawing.Size(240, 245);
            this.tabContents.Text = "Contents";
            // 
            // tvContents
            // 
            this.tvContents.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tvContents.Indent = 31;
            this.tvContents.Location = new System.Drawing.Point(0, 0);
            this.tvContents.Name = "tvContents";
            this.tvContents.Size = new System.Drawing.Size(240, 245);
            this.tvContents.TabIndex = 0;
            this.tvContents.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.tvContents_AfterSelect);
            // 
            // tabSearch
            // 
            this.tabSearch.Controls.Add(this.lvSearch);
            this.tabSearch.Controls.Add(this.btnSearch);
            this.tabSearch.Controls.Add(this.txtSearch);
            this.tabSearch.Location = new System.Drawing.Point(0, 0);
            this.tabSearch.Name = "tabSearch";
            this.tabSearch.Size = new System.Drawing.Size(232, 242);
            this.tabSearch.Text = "Search";
            // 
            // lvSearch
            // 
            this.lvSearch.Columns.Add(this.colTitle);
            this.lvSearch.Columns.Add(this.colLocation);
            this.lvSearch.Columns.Add(this.colRank);
            this.lvSearch.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lvSearch.FullRowSelect = true;
            this.lvSearch.Location = new System.Drawing.Point(0, 46);
            this.lvSearch.Name = "lvSearch";
            this.lvSearch.Size = new System.Drawing.Size(232, 196);
            this.lvSearch.TabIndex = 0;
            this.lvSearch.View = System.Windows.Forms.View.Details;
            this.lvSearch.ItemActivate += new System.EventHandler(this.lvSearch_ItemActivate);
            this.lvSearch.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.lvSearch_ColumnClick);
            // 
            // colTitle
            // 
            this.colTitle.Text = "Title";
            this.colTitle.Width = 112;
            // 
            // colLocation
            // 
            this.colLocation.Text = "Location";
            this.colLocation.Width = 115;
            // 
            // colRank
            // 
            this.colRank.Text = "Rank";
            this.colRank.Width = 78;
            // 
            // btnSearch
            // 
            this.btnSearch.Dock = System.Windows.Forms.DockStyle.Top;
            this.btnSearch.Location = new System.Drawing.Point(0, 21);
            this.btnSearch.Name = "btnSearch";
            this.btnSearch.Size = new System.Drawing.Size(232, 25);
            this.btnSearch.TabIndex = 1;
            this.btnSearch.Text = "Search";
            this.btnSearch.Click += new System.EventHandler(this.btnSearch_Click);
            // 
            // txtSearch
            // 
            this.txtSearch.Dock = System.Windows.Forms.DockStyle.Top;
            this.txtSearch.Location = new System.Drawing.Point(0, 0);
            this.txtSearch.Name = "txtSearch";
            this.txtSearch.Size = new System.Drawing.Size(232, 21);
            this.txtSearch.TabIndex = 2;
            this.txtSearch.GotFocus += new System.EventHandler(this.txtSearch_GotFocus);
            this.txtSearch.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtSearch_KeyPress);
            this.txtSearch.LostFocus += new System.EventHandler(this.txtSearch_LostFocus);
            // 
            // tabIndex
            // 
            this.tabIndex.Controls.Add(this.lbIndex);
            this.tabIndex.Controls.Add(this.btnGo);
            this.tabIndex.Controls.Add(this.txtIndex);
            this.tabIndex.Location = new System.Drawing.Point(0, 0);
            this.tabIndex.Name = "tabIndex";
            this.tabIndex.Size = new System.Drawing.Size(232, 242);
            this.tabIndex.Text = "Index";
            // 
            // lbIndex
            // 
            this.lbIndex.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lbIndex.Location = new System.Drawing.Point(0, 48);
            this.lbIndex.Name = "lbIndex";
            this.lbIndex.Size = new System.Drawing.Size(232, 184);
            this.lbIndex.TabIndex = 1;
            this.lbIndex.SelectedIndexChanged += new System.EventHandler(this.lbIndex_SelectedIndexChanged);
            // 
            // btnGo
            // 
            this.btnGo.Dock = System.Windows.Forms.DockStyle.Top;
            this.btnGo.Location = new System.Drawing.Point(0, 21);
            this.btnGo.Name = "btnGo";
            this.btnGo.Size = new System.Drawing.Size(232, 27);
            this.btnGo.TabIndex = 0;
            this.btnGo.Text = "Go";
            this.btnGo.Click += new System.EventHandler(this.btnGo_Click);
            // 
            // txtIndex
            // 
            this.txtIndex.Dock = System.Windows.Forms.DockStyle.Top;
            this.txtIndex.Location = new System.Drawing.Point(0, 0);
            this.txtIndex.Name = "txtIndex";
            this.txtIndex.Size = new System.Drawing.Size(232, 21);
            this.txtIndex.TabIndex = 2;
            this.txtIndex.TextChanged += new System.EventHandler(this.txtIndex_TextChanged);
            this.txtIndex.GotFocus += new System.EventHandler(this.txtIndex_GotFocus);
            this.txtIndex.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtIndex_KeyPress);
            this.txtIndex.LostFocus += new System.EventHandler(this.txtIndex_LostFocus);
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.Filter = "All Help Files|*.chm;*.hxs|CHM Help Files|*.chm|HXS Help Files|*.HXS";
            // 
            // PPCHelpReader
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(192)), ((System.Byte)(192)), ((System.Byte)(255)));
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.tabControl1);
            this.Menu = this.mainMenu1;
            this.Name = "PPCHelpReader";
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.PPCHelpReader_Paint);
            this.tabControl1.ResumeLayout(false);
            this.tabContents.ResumeLayout(false);
            this.tabSearch.ResumeLayout(false);
            this.tabIndex.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        /// <summary>
        /// Load the initial values that have been set by the Options Dialog
        /// </summary>
        private void LoadParams()
        {
            // CreateSubKey makes the options key if it is absent, so on a first run the defaults 0
            // and TempDirDefault apply. Any registry error is caught, and bWipeTempDir is assigned
            // only once its value has been read.
            RegistryKey key = null;
            try
            {
                key = Registry.CurrentUser.CreateSubKey(@"Software\PPCHelpReader.NET");

                bool bTmpWipeTempDir = false ;
                // Any non-zero stored value turns wiping on.
                int i = Convert.ToInt32( key.GetValue("WipeTempDir", 0) );
                if( i != 0 )
                {
                    bTmpWipeTempDir = true ;
                }
                bWipeTempDir = bTmpWipeTempDir ;

                TempDir = Convert.ToString( key.GetValue("TempDir", TempDirDefault ));
            }
            catch { }
            finally
            {
                if( key != null )
                {
                    key.Close();
                }
            }

            // An empty stored path falls back to the default base.
            if( TempDir == "" )
            {
                TempDir = TempDirDefault ;
            }
            
            // The suffix is added to the value just read. For example, a stored base of \Storage
            // Card gives \Storage Card\HelpReaderTemp.
            TempDir += @"\HelpReaderTemp" ;  
        }
        /// <summary>
        /// Register the file type, which allows the reader to appear in the 'Open With' dialog
        /// and the ability to load help files directly from the file explorer instead of firstly loading
        /// the reader and then opening the file.
        /// </summary>
        /// <param name="FileExt"></param>
        /// <param name="IconNumber"></param>
        private static void RegisterFileType( string FileExt, int IconNumber )
        {
            // The path is resolved once per process and shared by all later calls.
            if( Program == "" )
            {
                Assembly thisExe = System.Reflection.Assembly.GetExecutingAssembly();
                AssemblyName Name = thisExe.GetName() ;
                Program = Name.CodeBase;
            }   
            
            // Opens the classes root for writing. Each extension key's default value names a class
            // key, ExtFile, which holds the description, the icon and the open command.
            RegistryKey classesRoot = Registry.ClassesRoot.OpenSubKey( @"\", true );
                
            // For chm, this writes .chm with the default value chmFile, then creates chmFile with
            // DefaultIcon and Shell\Open\Command subkeys.
            RegistryKey Ext = classesRoot.CreateSubKey( "." + FileExt );
            Ext.SetValue("", FileExt + "File" );
            Ext.Close();
            RegistryKey File = classesRoot.CreateSubKey( FileExt + "File" );
            File.SetValue("", "Help File" );

            RegistryKey Icon = File.CreateSubKey(@"DefaultIcon");
            Icon.SetValue("", Program + "," + IconNumber.ToString() );
            Icon.Close();
            RegistryKey Command = File.CreateSubKey(@"Shell\Open\Command");
            // The program path and %1 are both quoted, so a path with spaces reaches the
            // constructor as the single argument it expects.
            Command.SetValue("", "\"" + Program + "\" \"%1\"");
            Command.Close();
            File.Close();
            classesRoot.Close();
        }

		/// <summary>
		/// Registers the file types, then runs the form. An exception during construction or the
		/// message loop shows the version and message before the application exits.
		/// </summary>
		static void Main(string[] args)
		{
            //register the FileTypes with the OS each time the application loads. This way if another Help viewer Program
            //registers its own file types the PPCHelpReader is reregistered
            RegisterFileType( "chm", 0 ) ;
            // All seven extensions use icon 0. The constructor maps chi, chw and chq back to .chm
            // and hxi back to .hxs; msh is opened as given.
            RegisterFileType( "chw", 0 ) ;
            RegisterFileType( "chi", 0 ) ;
            RegisterFileType( "chq", 0 ) ;
            RegisterFileType( "hxs", 0 ) ;
            RegisterFileType( "hxi", 0 ) ;
            RegisterFileType( "msh", 0 ) ;

            PPCHelpReader helpReader = null ;
            try
            {
                helpReader = new PPCHelpReader( args );
                System.Windows.Forms.Application.Run( helpReader );
            }
            catch( Exception E )
            {
                // The message joins the three-part assembly version with the exception text.
                string Msg = "PPCHelpReader V";
                Assembly thisExe = System.Reflection.Assembly.GetExecutingAssembly();
                Msg += thisExe.GetName().Version.ToString(3) ;
                Msg += "\n\rException Message : " + E.Message ;
                MessageBox.Show( Msg ) ;
                Application.Exit();
            }
            finally
            {
                // The form is closed and disposed whether Run ended normally or threw.
                if( helpReader != null )
                {
                    helpReader.Close();
                    helpReader.Dispose();
                }
                helpReader = null;
            }
        }
        /// <summary>
        /// Show a file open dialog to get a .chm file to open.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void mnuOpen_Click(object sender, System.EventArgs e)
        {
            // The dialog starts in the folder saved last time. The chosen file's folder is saved
            // before opening, so the next dialog starts there even if opening fails.
            string FileName = "";
            openFileDialog1.InitialDirectory = GetInitialDir() ;
            if( openFileDialog1.ShowDialog() == DialogResult.OK  ) 
            {
                // The open file is let go only once another is chosen, so a cancel keeps it
                if( helpSystem != null )
                {
                    helpSystem = null ;
                }
                Cursor.Current  =  Cursors.WaitCursor;

                FileName = openFileDialog1.FileName ;
                FileInfo Info = new FileInfo( FileName ) ;
                SaveInitialDir( Info.DirectoryName ) ;
                Update() ;
                OpenHelpFile( Info );
                Info = null ;

                Cursor.Current  =  Cursors.Default;
            }
        }
        /// <summary>
        /// Get the initial directory where the user has decided to look for .chm files
        /// </summary>
        /// <returns>the directory where the user has decided to look for .chm files</returns>
        private string GetInitialDir()
        {
            // Falls back to \My Documents when no folder has been saved or the registry read
            // throws.
            string DefaultDir = @"\My Documents" ;
            string ReturnValue = DefaultDir ;
            RegistryKey key = null;

            try
            {
                // CreateSubKey makes the key if it is absent, so a first run reads the default.
                key = Registry.CurrentUser.CreateSubKey(@"Software\PPCHelpReader.NET");   
                ReturnValue = key.GetValue("HelpReaderDir", DefaultDir).ToString();
                key.Close();
            }
            catch (Exception)
            {
                ReturnValue = DefaultDir ;
            }

            return ReturnValue;
        }
        /// <summary>
        /// Save where the user has got the .chm file from.
        /// </summary>
        /// <param name="Dir">the dir that the .chm file has come from, e.g. {My Device}\host\foo\bar</param>
        private void SaveInitialDir( string Dir )
        {
            // Registry errors are ignored. The next dialog then starts in the previously saved
            // folder or the default one.
            RegistryKey key = null;
            
            try
            {
                key = Registry.CurrentUser.CreateSubKey(@"Software\PPCHelpReader.NET");   
                key.SetValue( "HelpReaderDir", Dir );      
                key.Close();
            }
            catch (Exception)
            {
                
            }
        }
        /// <summary>
        /// close the PPCHelpReader. If the flag to delete the temp files after exit is set then
        /// delete the temp files.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void mnuClose_Click(object sender, System.EventArgs e)
        {
            // The tabs are hidden before Close. The temp folder is deleted afterwards only when
            // the wipe option is on, and errors such as a missing folder are ignored.
            tabControl1.Enabled = false ;
            tabControl1.Visible = false ;

            Close();

            if( bWipeTempDir )
            {
                try
                {
                    Directory.Delete( TempDir, true );
                }
                catch( Exception ) {}
            }
        }
        /// <summary>
        /// Show the about dialog
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void mnuAbout_Click(object sender, System.EventArgs e)
        {
            Dialogs.ShowDialog( new About(), this );
        }
        /// <summary>
        /// Attempt to open the specified file and show the contents and index in tabs.
        /// </summary>
        /// <param name="FileInfo"></param>
        private void OpenHelpFile(FileInfo FileInfo)
        {
            // fi is set before the existence check, so it refers to this file even when opening
            // fails.
            fi = FileInfo ;

            // A missing file is dropped from the recent list and reported. The help system and
            // tabs already open are left as they were.
            if( !File.Exists( fi.FullName  ) )
            {
                mruMenu.RemoveFile( fi.FullName );
                mruMenu.SaveToRegistry() ; 

                MessageBox.Show("Failed to find " + FileInfo.FullName );
                return;
            }

            // AddFile followed by MakeFileFirst puts this file at the top of the recent list,
            // which is saved at once.
            mruMenu.AddFile( fi.FullName );
            mruMenu.MakeFileFirst( fi.FullName );
            mruMenu.SaveToRegistry() ;

            Cursor.Current = Cursors.WaitCursor  ; 

            if( helpSystem != null )
            {
                helpSystem = null ;
            }
            // The location text is the file name in lower case with its first letter capitalized,
            // so HELP.CHM becomes Help.chm. The selection handlers use the same rule to build the
            // title prefix.
            string s = FileInfo.Name.ToLower() ;
            s = s.Substring(0, 1).ToUpper() + s.Substring( 1 );
            LocationString = s ;
            // The loading view is shown while the file is parsed, and HelpSystem status and
            // progress events fill it.
            ShowProgress( true ) ;

            tabControl1.TabPages.Clear();

            Update() ;

            // Clearing the three init flags and the lists makes each tab rebuild from the new file
            // when it is first selected.
            m_bContentsInit = false;
            tvContents.Nodes.Clear();	

            m_bIndexInit=false;
            txtIndex.Text = "";
            lbIndex.Items.Clear();

            m_bSearchInit = false;
            txtSearch.Text = "";
            lvSearch.Items.Clear();

            // The handlers are attached before Open so that status reported during parsing reaches
            // the labels.
            helpSystem = new HelpSystem() ;
            helpSystem.StatusHandlerEvent +=new StatusHandler( helpSystem_StatusHandlerEvent );
            helpSystem.ProgressHandlerEvent +=new ProgressHandler( helpSystem_ProgressHandlerEvent );
            // Flags is a bit set passed to HelpSystem.Open. It starts at Defaults and each enabled
            // registry option adds its bit. CreateSearch is three-way: 0 adds WriteQuickLoadCache,
            // 1 adds ReadIndexTree, and any other value adds neither. RemoveDisplayNone adds 768,
            // which sets two bits.
            int Flags = (int)ParseFlags.Defaults ;
            RegistryKey key = null;

            try
            {
                // OpenSubKey returns null when the key is absent, and then only the base flag
                // Defaults is used. LoadParams instead creates the key.
                key = Registry.CurrentUser.OpenSubKey (@"Software\PPCHelpReader.NET");
                if( key != null )
                {
                    // With no values stored, AllowCHB defaults to 1 and adds ReadQuickLoadCache,
                    // and CreateSearch defaults to 1 and adds ReadIndexTree. Every other option
                    // defaults to 0 and adds nothing.
                    int i = Convert.ToInt32( key.GetValue("AllowCHB", 1) );
                    if( i != 0 )
                    {
                        Flags += (int)ParseFlags.ReadQuickLoadCache;
                    }
                
                    i = Convert.ToInt32( key.GetValue("WipeTempDir", 0) );
                    if( i != 0 )
                    {
                        Flags += (int)HelpFlags.MSHELP_FLAG_DELETE_CACHE;
                    }
                
                    i = Convert.ToInt32( key.GetValue("CreateSearch", 1) );
                    if( i == 0 )
                    {
                        Flags += (int)ParseFlags.WriteQuickLoadCache;
                    }
                    if( i == 1 )
                    {
                        Flags += (int)ParseFlags.ReadIndexTree;
                    }

                    i = Convert.ToInt32( key.GetValue("RemoveScriptTags", 0) );
                    if( i != 0 )
                    {
                        Flags += (int)HelpFlags.MSHELP_FLAG_STRIP_JAVASCRIPT;
                    }

                    i = Convert.ToInt32( key.GetValue("RemoveXMLTags", 0) );
                    if( i != 0 )
                    {
                        Flags += (int)HelpFlags.MSHELP_FLAG_STRIP_XML_TAGS;
                    }

                    i = Convert.ToInt32( key.GetValue("RemoveDisplayNone", 0) );
                    if( i != 0 )
                    {
                        Flags += 768 ;
                    }

                    i = Convert.ToInt32( key.GetValue("UseHTTPDecode", 0) );
                    if( i != 0 )
                    {
                        Flags += (int)HelpFlags.MSHELP_FLAG_HTTPDECODE_PAGE;
                    }

                    i = Convert.ToInt32( key.GetValue("IgnoreImages", 0) );
                    if( i != 0 )
                    {
                        Flags += (int)HelpFlags.MSHELP_FLAG_STRIPIMAGES_AND_LINKS_FROM_XML;
                    }
                }
            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                }
            }

            // Open parses the file before returning, using the flags built above.
            helpSystem.Open( FileInfo.FullName, Flags );

            // Pages are added in the order Contents, Index, Search, skipping any the file lacks.
            // Tab positions therefore vary by file, and code always finds a page with IndexOf.
            tabControl1.TabPages.Clear();

            if( helpSystem.HasTableOfContents )
            {
                tabControl1.TabPages.Add( tabContents );
                tabContents.Text = "Contents"  ;
                Update() ;
            }

            if( helpSystem.HasIndex )
            {
                tabControl1.TabPages.Add( tabIndex );
                tabIndex.Text = "Index";
                Update() ;
            }

            if( helpSystem.CanSearch )
            {
                tabControl1.TabPages.Add( tabSearch );
                tabSearch.Text = "Search";
                Update() ;
            }

            ShowProgress( false ) ;
            // Setting -1 first makes the next assignment a real change, so SelectedIndexChanged
            // fires and fills the Contents tab. If the file has no contents, IndexOf returns -1
            // and no tab is selected.
            tabControl1.SelectedIndex = -1 ;
 
            if( tabControl1.TabPages.Count > 0 )
            {
                tabControl1.SelectedIndex = tabControl1.TabPages.IndexOf( tabContents );
            }
            // The temp folder is wiped after each open when the option is on, and delete errors
            // are ignored.
            if( bWipeTempDir )
            {
                try
                {
                    Directory.Delete( TempDir, true );
                }
                catch( Exception ) {}
            }

            Cursor.Current = Cursors.Default;
        }
        /// <summary>
        /// Take a TOC URL, e.g. ../foo/bar, and make sure it begins with '/'. e.g. /foo/bar
        /// </summary>
        /// <param name="Url"></param>
        /// <returns></returns>
        private string CheckURL( string Url )
        {
            // Null and empty input pass through unchanged. Otherwise every leading ../ is stripped
            // and a / is added if missing, so ../../html/a.htm becomes /html/a.htm and /x.htm
            // stays as it is.
            if( Url == null )
            {
                return null;
            }
            if( Url == "" )
            {
                return "" ;
            }

            string URL = Url ;

            while( true )
            {
                if( URL.StartsWith("../") )
                {
                    URL = URL.Substring(3);
                }
                else 
                {
                    break ;
                }
            }
            if( !URL.StartsWith("/") )
            {
                URL = "/" + URL;
            }

            return URL ;
        }
        /// <summary>
        /// Find the TOC item in the TOC tree given a partial or full URL
        /// The Url may be partial and start with ../../ , which necessitates removal
        /// to get the raw Url.
        /// </summary>
        /// <param name="Url">e.g. /html/dirs.htm</param>
        /// <returns>a valid matching TOCItem or null</returns>
        private TOCItem FindTOCItem( string Url )
        {
            // A file without contents has an empty tree, and nothing is found. The search walks
            // the TOCItem Next chain from the first item, not the tree nodes.
            if( tvContents.Nodes.Count == 0 )
            {
                return null;
            }
            // The first root node's tag starts the chain. Both the target and each item are
            // compared in CheckURL's normalized form.
            TOCItem TOC = (TOCItem)tvContents.Nodes[0].Tag;
            Url = CheckURL( Url );

            while( TOC != null )
            {
                string SearchTOC = CheckURL( TOC.Local );
                // An item matches when Url is a suffix of its path, that is, when the first
                // occurrence starts at or after the item's length minus Url's length. For /a.htm
                // against /html/a.htm, 6 <= 11 and IndexOf gives 5, which is >= 11 - 6. The first
                // match in chain order is returned.
                if( Url.Length <= SearchTOC.Length )
                {
                    if( SearchTOC.IndexOf( Url ) >= SearchTOC.Length - Url.Length )
                    {
                        break ;
                    }
                }
                // When nothing matches, the loop ends and null is returned.
                TOC = TOC.Next;
            }
            
            return TOC ;
        }
        /// <summary>
        /// Display a help Topic
        /// </summary>
        /// <param name="_Url">The local Url</param>
        /// <param name="Title">The Local title, used to show where the topic was found</param>
        private void DisplayPage(string _Url, string Title)
        {
            DisplayPage( _Url, Title, false, "" );
        }
        /// <summary>
        /// Same as the two-argument form, but passes the article name on to page processing.
        /// </summary>
        private void DisplayPage( string _Url, string Title, string ArticalName )
        {
            DisplayPage( _Url, Title, false, ArticalName );
        }
        /// <summary>
        /// Display a help Topic
        /// </summary>
        /// <param name="_Url">The local Url</param>
        /// <param name="Title">The Local title, used to show where the topic was found</param>
        /// <param name="bEnableNavButtons">whether or not to show >> << buttons</param>
        private void DisplayPage(string _Url, string Title, bool bEnableNavButtons, string ArticalName )
        {
            // _Url2 is the page currently being shown and changes as the user navigates; _Url is
            // checked only once.
            string       _Url2 = _Url ;

            bool        bEnd = false ;
            bool        bLoop = true ;
            TOCItem     NewTOC = null ;
            string      tmpTopic = "" ;

            // An empty URL shows nothing.
            if( _Url == "" )
            {
                return;
            }
            
            // The contents tree's selected node is used only while the Contents tab is the
            // selected tab (a file without contents has none). Here SelectedNode is assumed to be
            // non-null.
            if( tabControl1.TabPages.Contains( tabContents ) && tabControl1.SelectedIndex == tabControl1.TabPages.IndexOf( tabContents ) )
            {
                TOCItem Node = (TOCItem)tvContents.SelectedNode.Tag ;
                if( Node != null )
                {
                    tmpTopic = tvContents.SelectedNode.Text ;
                }
            }

            // Each outer pass renders _Url2 into a new HTMLView. Passes repeat until the view
            // reports Close or None.
            while( bLoop )
            {
                HTMLView newHTMLView = new HTMLView();
                
                newHTMLView.NavButtons( bEnableNavButtons );
            
                m_bInLoop = true;
                Cursor.Current = Cursors.WaitCursor;
                ShowProgress( true ) ;
                // HelpPageProcessing writes the topic under TempDir and returns the local file
                // path, which the view loads as a file URL. The progress view stays up while this
                // runs.
                HelpPageProcessing helpProc = new HelpPageProcessing( helpSystem, _Url2, TempDir, ArticalName );
                string LocalFilename = helpProc.Process();  //may take a while to return, so the progressBar is shown
                ShowProgress( false ) ;
                newHTMLView.SetUrl( "file://" + LocalFilename );
                // The title is the location prefix followed by the current topic name, which stays
                // empty unless it was taken from the contents tree or a TOC match.
                newHTMLView.SetTitle( Title + tmpTopic );

                //enters a endless PageTurn loop, if the user navigates to previous or next topic.
                //if a user clicks on a link inside the Topic the HTMLView is closed and a new HTMLView opened with the
                //new Topic.
                bool bNavigating = false ;
                // The inner loop shows the same view again only after an in-page bookmark jump.
                // Every other outcome disposes the view, and the outer loop then either renders a
                // new page or ends.
                do
                {
                    bNavigating = false;
                    
                    Cursor.Current = Cursors.Default;
                    Dialogs.ShowDialog( newHTMLView, this );
                    newHTMLView.Text = "PPCHelpReader" ;
                    Cursor.Current = Cursors.WaitCursor;

                    TreeNode CurrentNode = null ;
                    switch( newHTMLView.WhereNext )
                    {
                        // Next walks the TOC chain from the selected node, skipping entries whose
                        // Url ends in ::/, which this reader treats as having no page. The tree
                        // selection moves to the entry found, and because m_bInLoop is set,
                        // tvContents_AfterSelect does not open a nested view for it.
                        case EnumWhereNext.Next:
                            CurrentNode = tvContents.SelectedNode ;
                            NewTOC = (TOCItem)CurrentNode.Tag ;
                            if( NewTOC != null )
                            {
                                while( NewTOC != null && NewTOC.Next != null )
                                {
                                    _Url2 = NewTOC.Next.Url ;
                                    if( !_Url2.EndsWith( "::/" ) )
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        NewTOC = NewTOC.Next ;
                                    }
                                }
                                if( NewTOC.Next != null )
                                {
                                    tvContents.SelectedNode = NewTOC.Next.treeNode;
                                    tmpTopic = NewTOC.Next.Name ;
                                    ArticalName = NewTOC.Next.Name ;
                                }
                            }
                            break ;
                        // Prev mirrors Next, following the Prev links instead.
                        case EnumWhereNext.Prev:
                            CurrentNode = tvContents.SelectedNode ;
                            NewTOC = (TOCItem)CurrentNode.Tag ;
                            if( NewTOC != null )
                            {
                                while( NewTOC != null &&  NewTOC.Prev != null )
                                {
                                    _Url2 = NewTOC.Prev.Url ;
                                    if( !_Url2.EndsWith( "::/" ) )
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        NewTOC = NewTOC.Prev ;
                                    }
                                }
                                if( NewTOC.Prev != null )
                                {
                                    tvContents.SelectedNode = NewTOC.Prev.treeNode;
                                    tmpTopic = NewTOC.Prev.Name ;
                                    ArticalName = NewTOC.Prev.Name ;
                                }
                            }
                            break ;
                        // Close and None both end the outer loop once this view has been disposed.
                        case EnumWhereNext.Close:
                            bEnd = true ;
                            break ;  
                        case EnumWhereNext.None:
                            bEnd = true ;
                            break ;  
                        case EnumWhereNext.Link:
                            _Url2 = newHTMLView.Link;   //get the URL navigated to in the HTMLView, and make new HTMLView
                            if( _Url2.StartsWith("#") )
                            {
                                bNavigating = true ;   //bookmark navigation within current Topic
                                newHTMLView.SetAnchor( _Url2.Substring(1) );
                                tmpTopic = "" ;
                                ArticalName = "";
                            }
                            else
                            {
                                bNavigating = false;    //new Topic to display

                                // A link that matches a TOC entry selects that entry and uses its
                                // own Url and name. Otherwise the link is rendered as given,
                                // keeping the previous topic name.
                                NewTOC = FindTOCItem( _Url2 );
                                if( NewTOC != null )
                                {
                                    tvContents.SelectedNode = NewTOC.treeNode;
                                    _Url2 = NewTOC.Url ;
                                    tmpTopic = NewTOC.Name ;
                                    ArticalName = NewTOC.Name ;
                                }
                            }
                            break ;
                        default:
                            break ;  
                    }
                }
                while( bNavigating );                
                
                // Each view is disposed before the next one is built.
                newHTMLView.Dispose();
                newHTMLView = null;

                if( bEnd )
                {
                    bLoop = false ;
                }
            }
            // Clearing this flag lets tree selections open pages again.
            m_bInLoop = false;
           
            Cursor.Current = Cursors.Default;
        }
        /// <summary>
        /// Each flag is set once its tab has been filled for the current file, and OpenHelpFile
        /// clears all three.
        /// </summary>
        bool m_bContentsInit = false;
        bool m_bIndexInit=false;
        bool m_bSearchInit = false;
        private void tabControl1_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            if (helpSystem == null)
            {
                return ;
            }

            Cursor.Current = Cursors.WaitCursor;
            // On the first visit, Contents is filled with MSHelper.FillTree, and the first node is
            // selected with m_bMovingSelection set so that no page opens.
            if( (tabControl1.SelectedIndex == tabControl1.TabPages.IndexOf( tabContents  )) && !m_bContentsInit && helpSystem.HasTableOfContents )
            {
                MSHelper.FillTree(helpSystem, tvContents);
                tabContents.Show();

                m_bMovingSelection = true;
                tvContents.SelectedNode = tvContents.Nodes[0];
                m_bMovingSelection = false;

                m_bContentsInit = true;
            }

            // Index items come from the file's KLinks and show their Title. The first item is
            // preselected without opening a page, and the flag is set even when the file has no
            // index.
            if( (tabControl1.SelectedIndex == tabControl1.TabPages.IndexOf( tabIndex )) && !m_bIndexInit )
            {
                lbIndex.Items.Clear();
                lbIndex.DisplayMember = "Title";

                if( helpSystem.HasIndex )
                {
                    MSHelper.BuildIndex(helpSystem.Index.KLinks, lbIndex);
                }

                if( lbIndex.Items.Count > 0 )
                {
                    m_bMovingSelection = true;
                    lbIndex.SelectedIndex = 0;
                    m_bMovingSelection = false;
                }

                m_bIndexInit = true;
            }
            // Search needs InitSearch once. PrgBar.Maximum is set to the file count after
            // ShowProgress has reset it to 100. If the file cannot be searched the flag stays
            // false, so the check runs again on the next visit.
            if( (tabControl1.SelectedIndex == tabControl1.TabPages.IndexOf( tabSearch )) && !m_bSearchInit )
            {
                lvSearch.Items.Clear();

                if( helpSystem.CanSearch == true )
                {
                    ShowProgress( true ) ;  
                    PrgBar.Maximum = helpSystem.NumberOfFiles ;

                    helpSystem.InitSearch();
                    m_bSearchInit = true;

                    ShowProgress( false ) ;
                }
            }
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// The soft keyboard opens when txtIndex or txtSearch gains focus and closes when it loses
        /// focus; each change triggers inputPanel1_EnabledChanged.
        /// </summary>
        private void txtIndex_GotFocus(object sender, System.EventArgs e)
        {
            if( inputPanel1 != null )
            {
                inputPanel1.Enabled = true;
            }
        }

        private void txtIndex_LostFocus(object sender, System.EventArgs e)
        {
            if( inputPanel1 != null )
            {
                inputPanel1.Enabled = false;
            }
        }

        private void txtSearch_GotFocus(object sender, System.EventArgs e)
        {
            if( inputPanel1 != null )
            {
                inputPanel1.Enabled = true;
            }
        }

        private void txtSearch_LostFocus(object sender, System.EventArgs e)
        {
            if( inputPanel1 != null )
            {
                inputPanel1.Enabled = false;
            }
        }

        /// <summary>
        /// When the panel opens, the tabs shrink to the visible desktop height; when it closes,
        /// they return to the saved height. Each list is then resized to end 2 pixels above the
        /// bottom of its page.
        /// </summary>
        private void inputPanel1_EnabledChanged(object sender, System.EventArgs e)
        {
            if( inputPanel1 != null )
            {
                if( inputPanel1.Enabled == false )
                {
                    VisibleRect = inputPanel1.VisibleDesktop ;
                    tabControl1.Height = this.TabOriginalHeight ;
                }
                else
                {
                    VisibleRect = inputPanel1.VisibleDesktop ;
                    tabControl1.Height = VisibleRect.Height ;
                }

                tvContents.Height = tabContents.Bottom - tvContents.Top - 2 ;
                lbIndex.Height = tabIndex.Bottom - lbIndex.Top - 2;
                lvSearch.Height = tabSearch.Bottom - lvSearch.Top - 2;
            }
        }
        /// <summary>
        /// m_bMovingSelection marks selection changes made by code so that the handlers skip
        /// opening pages. m_bInLoop is true while DisplayPage runs its view loop.
        /// </summary>
        bool m_bMovingSelection = false;
        bool m_bInLoop = false ;

        private void tvContents_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
        {
            if (m_bMovingSelection)
            {
                return ;
            }

            // Only user clicks and keys open pages; expand, collapse and unknown actions are
            // ignored.
            if( e.Action == TreeViewAction.Expand || 
                e.Action == TreeViewAction.Collapse || 
                e.Action == TreeViewAction.Unknown )
            {
                return ;
            }

            if( !m_bInLoop )
            {
                TOCItem Node = (TOCItem)tvContents.SelectedNode.Tag ;
                string Btw = "";
                // Builds a path from the file name and each ancestor's text. A node under Setup,
                // which is under Guide, gets Help.chm\Guide\Setup\ as its title.
                TreeNode parent = e.Node.Parent;
                while (parent != null)
                {
                    Btw = parent.Text + @"\" + Btw;
                    parent = parent.Parent;
                }
                string S = fi.Name.ToLower() ;
                S = S.Substring(0, 1).ToUpper() + S.Substring( 1 );
                Btw =  S + @"\" + Btw;
                // Entries whose Url ends in ::/ open nothing.
                if( Node.Url.EndsWith( "::/" ) )
                {
                    return;
                }
              
                // The tree path becomes the title, the node name is passed as the article name,
                // and the next and previous buttons are enabled.
                DisplayPage( Node.Url, Btw, true, Node.Name );
            }
        }

        /// <summary>
        /// A linear prefix search. The first item whose lower-cased title starts with the trimmed,
        /// lower-cased text is selected without opening a page, so typing Op selects Open if it
        /// comes before Options. Empty text matches the first item, and no match leaves the
        /// selection unchanged.
        /// </summary>
        private void txtIndex_TextChanged(object sender, System.EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            int Index = -1 ;
            string Text = txtIndex.Text.Trim().ToLower() ;
            int Len = Text.Length ;
            foreach (IndexItem2 it in lbIndex.Items)
            {
                Index++;
                string s = it.Title ;
                s = s.ToLower();
                // Len is the trimmed text's length, so a typed leading or trailing space is
                // ignored. The first title that matches is selected.
                if( Len <= s.Length )
                {
                    if( s.Substring( 0, Len ) == Text )
                    {
                        m_bMovingSelection = true;	// hack: so we don't produce Help pages while moving selection
                        lbIndex.SelectedIndex = Index;
                        m_bMovingSelection = false;
                        Cursor.Current = Cursors.Default;
                        return;
                    }
                }
            }
            Cursor.Current = Cursors.Default;
        }
        
        private void txtIndex_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
        {
            // Enter opens the selected entry by calling the selection handler directly and marks
            // the key as handled. With nothing selected the key passes on.
            if( e.KeyChar == '\r' )
            {
                if( lbIndex.SelectedIndex >= 0 )
                {
                    lbIndex_SelectedIndexChanged(sender, EventArgs.Empty );
                    e.Handled = true ;
                }
            }
        }

        /// <summary>
        /// Selections made by code are ignored. A user selection opens the item's FullURL with the
        /// file name and the item title as the title.
        /// </summary>
        private void lbIndex_SelectedIndexChanged(object sender, System.EventArgs e)
        {   
            if( m_bMovingSelection )  
            {
                return;
            }
            IndexItem2 item = (IndexItem2)lbIndex.SelectedItem;
            if( item == null )  
            {
                return ;
            }

            string s = fi.Name.ToLower() ;
            s = s.Substring(0, 1).ToUpper() + s.Substring( 1 );
            // Items with an empty FullURL open nothing.
            if( item != null && item.FullURL  != "" )
            {
                DisplayPage( item.FullURL , s + @"\" + item.Title );
            }
        }

        /// <summary>
        /// The list is always cleared first. Empty text, or a file that cannot be searched, stops
        /// there. Otherwise the results are sorted by rank, highest first, before SetResults fills
        /// the list.
        /// </summary>
        private void btnSearch_Click(object sender, System.EventArgs e)
        {
            lvSearch.Items.Clear();
            if( txtSearch.Text == "" )
            {
                return ;
            }
            if( helpSystem.CanSearch == false )
            {
                return ;
            }

            Cursor.Current = Cursors.WaitCursor;

            SearchResultsTable hits = helpSystem.PerformSearch( txtSearch.Text );  
            if( hits != null )
            {
                hits.DefaultView.RowFilter = "";
                hits.DefaultView.Sort = "rank desc";
            }
            SetResults( hits);

            Cursor.Current = Cursors.Default;
        }

        private void lvSearch_ItemActivate(object sender, System.EventArgs e)
        {
            if( lvSearch.SelectedIndices.Count != 1 )
            {
                return ;
            }
            // The list's row order matches _hits.DefaultView as SetResults built it, so the
            // selected index maps straight to a view row.
            SearchResultsRow row = (SearchResultsRow)this._hits.DefaultView[lvSearch.SelectedIndices[0]].Row;
            string url = row.URL;
            string s = row.Title;
  
            string L = fi.Name.ToLower() ;
            L = L.Substring( 0, 1 ).ToUpper() + L.Substring( 1 );
            // The result title is used both as the title suffix and as the article name.
            DisplayPage( url, L + @"\" + s, s );
        }

        private void txtSearch_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
        {
            if( e.KeyChar == '\r' )
            {
                btnSearch_Click(sender, e) ;
            }
        }

        /// <summary>
        /// Clears the row filter and lists the rows in the view's current sort order. The Location
        /// column shows only the text after the last backslash, so a\b\c shows c. A null table
        /// shows a message and leaves the list empty.
        /// </summary>
        public void SetResults( SearchResultsTable hits ) 
        {
            lvSearch.Items.Clear();

            this._hits = hits ;
            if( _hits != null )
            {
                _hits.DefaultView.RowFilter = "" ;
                for( int index=0; index< this._hits.DefaultView.Count; index++)
                {
                    SearchResultsRow row = (SearchResultsRow)this._hits.DefaultView[index].Row;
                    ListViewItem item = new ListViewItem( row.Title );
                    string[] Loc2 = row.Location.Split( '\\') ;
                    item.SubItems.Add( Loc2[Loc2.Length - 1] );                    
                    item.SubItems.Add( row.Rank.ToString() );
                    lvSearch.Items.Add( item );
                }
            }
            else
            {
                MessageBox.Show("No results found");
            }
        }
        bool ascSort = true ;
        private void lvSearch_ColumnClick(object sender, System.Windows.Forms.ColumnClickEventArgs e)
        {
            // Column 0 sorts by Title, 1 by Location and 2 by Rank. The direction alternates on
            // every click across all columns, starting with ascending.
            string sort = "Title " + (ascSort ? "ASC" : "DESC") ;
            if( e.Column == 1 )
            {
                sort = "Location " + (ascSort ? "ASC" : "DESC") ;
            }
            if( e.Column == 2 )
            {
                sort = "Rank " + (ascSort ? "ASC" : "DESC") ;
            }

            ascSort = !ascSort;
            if( _hits != null )
            {
                _hits.DefaultView.Sort = sort;
                SetResults( _hits );
            }
        }
        private void MakeBackgroundImage( )
        {
            /////////////////////////////////////////////////////////////////////////////////
            //make a background image 1 pixel high, 1 wide, colour fading from 255,255,255 towards blue
            //this is stretched to the fit the size of the form
            m_BackgroundImage= new Bitmap( this.Width, 1 ) ;
            // Red and green fall from 255 towards 0 across the width, while blue falls only half
            // as far. For a 240-pixel form, step is 1.0625 and the last pixel, at x 239, gets 1,
            // 1, 128.
            double step = (double)255 /  this.Width ;
            for( int x = 0; x < this.Width; x+=1 )
            {
                int R = 255 - Convert.ToInt32( step * x ) ;
                int B = 255 - Convert.ToInt32( step * x ) / 2 ;
                int G = R;

                Color c = Color.FromArgb(  R, G, B ) ;
                m_BackgroundImage.SetPixel( x, 0, c ) ;
            }
            //////////////////////////////////////////////////////////////////////////////////
        }
        /// <summary>
        /// whenever the form needs to be painted onscreen i.e. on a .refresh() or .Update()
        /// an image attribute is set-up and an image of RGB gradients.
        /// This image is then drawn to the form.
        /// </summary>
        private void PPCHelpReader_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
        {
            // The gradient is painted only when neither the loading labels nor the tabs are
            // visible.
            if( !lbInfo.Visible && !tabControl1.Visible )
            {
                if( m_BackgroundImage == null )
                {
                    MakeBackgroundImage() ;
                }
                //////////////////////////////////////////////
                //use an image attribute to allow stretching
                System.Drawing.Imaging.ImageAttributes attibutes = new System.Drawing.Imaging.ImageAttributes() ;
                attibutes.SetWrapMode( System.Drawing.Drawing2D.WrapMode.TileFlipXY ) ;
                // The one-pixel row is stretched over the whole form through the image attributes.
                e.Graphics.DrawImage( m_BackgroundImage, new Rectangle( 0, 0, this.Width, this.Height ), 0, 0, this.Width, 1, GraphicsUnit.Pixel, attibutes );
            }
        }

        private void mnuOptions_Click(object sender, System.EventArgs e)
        {
            // The options are read again after the dialog closes. OpenHelpFile reads its own flags
            // fresh each time a file is opened.
            Dialogs.ShowDialog( new Options(), this );
            LoadParams() ;
        }
        /// <summary>
        /// Each processing level writes to its own label: application to the first, file list to
        /// the second and single file to the third. Other levels are ignored.
        /// </summary>
        private void helpSystem_StatusHandlerEvent(int Level, string Info )
        {
            if( Level == (int)ProcessingLevel.Applictation_Level && lbInfo != null )
            {
                lbInfo.Text = Info ;
                lbInfo.Update();
                Refresh();
            }
            if( Level == (int)ProcessingLevel.FilesList_Level && lbInfo2 != null )
            {
                lbInfo2.Text = Info ;
                lbInfo2.Update();
                Refresh();
            }
            if( Level == (int)ProcessingLevel.File_Level && lbInfo3 != null )
            {
                lbInfo3.Text = Info ;
                lbInfo3.Update();
                Refresh();
            }
        }
        private void helpSystem_ProgressHandlerEvent(int Value, int MaxValue )
        {
            if( PrgBar != null )
            {
                // Maximum follows each event and Value is capped at it, so 120 of 100 shows a full
                // bar.
                PrgBar.Maximum = MaxValue ;
                if( Value > PrgBar.Maximum )
                {
                    Value = PrgBar.Maximum ;
                }
                PrgBar.Value = Value ;
                PrgBar.Update();
                Refresh();
            }
        }
        private void btnGo_Click(object sender, System.EventArgs e)
        {
            if( lbIndex.SelectedItem == null )
            {
                return ;
            }
            IndexItem2 Item = (IndexItem2)lbIndex.SelectedItem; 
            if( Item.Url != "" )
            {
                DisplayPage( Item.FullURL, Item.Title, false, Item.Title );
            }
        }

        private void menuLocation_Click(object sender, System.EventArgs e)
        {
            if( LocationString != "" )
            {
                MessageBox.Show( LocationString, "Location" );
            }
        }
        /// <summary>
        /// Switches between the tabs and the loading view. Showing the loading view resets its text
        /// and sets the bar to 0 of 100.
        /// </summary>
        private void ShowProgress( bool bShowProgress )
        {
            tabControl1.Enabled = !bShowProgress;
            tabControl1.Visible = !bShowProgress;
            

            lbInfo.Visible = bShowProgress;
            lbInfo2.Visible = bShowProgress;
            lbInfo3.Visible = bShowProgress;
            PrgBar.Visible = bShowProgress ;

            if( bShowProgress )
            {
                lbInfo.Text = "Please Wait..." ;
                lbInfo2.Text = "";
                lbInfo3.Text = ""; 
                PrgBar.Value = 0 ;
                PrgBar.Maximum = 100 ;
                PrgBar.Minimum  = 0 ;
            }
            Refresh();
        }

        private void menuLicence_Click(object sender, System.EventArgs e)
        {
      
        }
    }
}
