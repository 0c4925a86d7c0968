/*
 * Turns a help URL into a local HTML page. It splits the URL into help file, topic and anchor,
 * then finds or opens the help file that holds the topic and extracts the topic's text.
 * HtmlAgilityPack rewrites that text: it can drop xml and script content, converts mshelp:link
 * elements to anchors, and points src and link href values at copies under the work folder. The
 * page is then saved there as MSHelpPage.htm. The files the page refers to are extracted as well,
 * and .htm/.html ones at shallow depth are rewritten the same way. Process must run first, because
 * it fills the current directory, help file name, folder and prefix fields that ProcessFind and
 * the rewriting read.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Web;
using System.IO;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using MSHelpLib.BaseCode;

namespace MSHelpLib
{
	public class HelpPageProcessing
	{
		/// <summary>
		/// Root of the work folder. Process makes it end in a backslash, and every output path is
		/// built by concatenating onto it.
		/// </summary>
		private string m_TempDir="";
		private string m_URL="";
		/// <summary>
		/// These four switches are reread from the help system's Flags by SetFlags, which both the
		/// constructor and Process call, so the initial values here are always replaced.
		/// </summary>
		private bool m_bRemoveXMLTags=false;
		private bool m_bRemoveScriptTags = true;
		private bool m_bHTTPDecode = false;
		private bool m_bIgnoreImages = false;
		
		/// <summary>
		/// Folder of the current topic, ending in a backslash; PathMgr resolves relative links
		/// against it.
		/// </summary>
		private string m_CurrentDir="";
		private string m_helpFileDir="";
		/// <summary>
		/// Lower-cased name of the page's help file, compared with parsed help file names in
		/// ProcessFind. While it is empty, GetURLParts falls back to help file 0.
		/// </summary>
		private string m_helpFileName="";
		private string m_helpFileFullName="";
		private string m_helpPageName="";
		/// <summary>
		/// UrlPrefix of the page's help file. ProcessFind treats links starting with it as help
		/// URLs and prepends it to all others.
		/// </summary>
		private string m_helpPrefix = "";
		/// <summary>
		/// Holds the anchor including its '#', exactly as GetURLParts cut it.
		/// </summary>
		private string m_Anchor="";
		private string m_ArticalName="";

		private IHelpSystem			m_HelpSystem=null;

		public string ArticalName
		{
			get
			{
				return m_ArticalName;
			}

			set
			{
				m_ArticalName = value;
			}

		}

		/// <summary>
		/// Static, so it is shared by every instance: only the first construction in the process
		/// tries to remove TempDir. Directory.Delete without the recursive flag only succeeds on an
		/// empty folder, and any failure is ignored.
		/// </summary>
		static bool m_bFirst= true;
		public HelpPageProcessing(IHelpSystem hs, string Url, string TempDir, string ArticalName)
		{
			m_URL = Url;
			m_ArticalName = ArticalName;
			m_TempDir = TempDir;
			m_HelpSystem = hs;
			SetFlags();

			if (m_bFirst)
			{
				m_bFirst = false;
				try
				{
					if (System.IO.Directory.Exists(TempDir))
					{
						System.IO.Directory.Delete(TempDir);
					}
				}
				catch
				{}
			}
		}

		/// <summary>
		/// Each switch mirrors one bit of Flags; for example, Flags holding only
		/// MSHELP_FLAG_STRIP_JAVASCRIPT leaves only m_bRemoveScriptTags true.
		/// </summary>
		private void SetFlags()
		{
			
			if ((m_HelpSystem.Flags & (int)HelpFlags.MSHELP_FLAG_STRIP_XML_TAGS) != 0)
			{
				m_bRemoveXMLTags = true;
			}
			else
			{
				m_bRemoveXMLTags = false;
			}
			if ((m_HelpSystem.Flags & (int)HelpFlags.MSHELP_FLAG_STRIP_JAVASCRIPT) != 0)
			{
				m_bRemoveScriptTags = true;			
			}
			else
			{
				m_bRemoveScriptTags = false;
			}
			if ((m_HelpSystem.Flags & (int)HelpFlags.MSHELP_FLAG_HTTPDECODE_PAGE) != 0)
			{
				m_bHTTPDecode = true;			
			}
			else
			{
				m_bHTTPDecode = false;
			}
			if ((m_HelpSystem.Flags & (int)HelpFlags.MSHELP_FLAG_STRIPIMAGES_AND_LINKS_FROM_XML) != 0)
			{
				m_bIgnoreImages = true;			
			}
			else
			{
				m_bIgnoreImages = false;
			}
		}

		/// <summary>
		/// Returns the path of the saved page, with the anchor appended, or "" when GetURLParts
		/// reports failure. Lookup and extraction errors become an HTML error page saved in place
		/// of the topic.
		/// </summary>
		public string Process()
		{
			// Flags are read again because they may have changed since construction.
			SetFlags();
			if (!m_TempDir.EndsWith(@"\")) m_TempDir += @"\";
			// Clearing the cache deletes the whole work folder recursively and recreates it,
			// ignoring errors from either step.
			if ((m_HelpSystem.Flags & (int)HelpFlags.MSHELP_FLAG_DELETE_CACHE) != 0)
			{
				m_HelpSystem.OnStatus((int)ProcessingLevel.Applictation_Level,"Clearing old work files");
				try
				{
					System.IO.Directory.Delete(m_TempDir,true);
				}
				catch
				{
				}
				try
				{
					System.IO.Directory.CreateDirectory(m_TempDir);
				}
				catch
				{
				}
			}
			m_HelpSystem.OnStatus((int)ProcessingLevel.Applictation_Level,"Processing URL");
			if (!GetURLParts(m_URL, ref m_helpFileFullName, ref m_helpPageName, ref m_Anchor))
			{
				return "";
			}
			// For topic "/html/page.htm" this gives "\html\". A topic with no folder gives "" and
			// then "\".
			m_CurrentDir = Path.GetDirectoryName(m_helpPageName);
			if (!m_CurrentDir.EndsWith(@"\"))
				m_CurrentDir += @"\";

			string FileName = m_TempDir + m_CurrentDir +"MSHelpPage.htm";
			FileName = FileName.Replace("/",@"\");
			// Collapses the doubled separator; for example "C:\Work\" + "\" + "MSHelpPage.htm"
			// becomes "C:\Work\MSHelpPage.htm".
			FileName  = FileName.Replace(@"\\",@"\");

			
			FileInfo fi = new FileInfo(m_helpFileFullName);
			m_helpFileName = fi.Name.ToLower();
			IHelpFile hf=null;
			// A loaded help file is matched by file name alone, ignoring case and folder.
			for(int i = 0; i < m_HelpSystem.FilesLoaded; i++)
			{
				IHelpFile h = m_HelpSystem.GetHelpFile(i);
				if (h != null)
				{
					if (h.FInfo.Name.ToLower() == fi.Name.ToLower())
					{
						hf = h;
						break;
					}
				}
			}
			// If not found..
			if (hf == null)
			{
				// When the file is not loaded, it is assumed to sit beside help file 0; after
				// Open, the last loaded file is taken to be the new one.
				IHelpFile hf1 = m_HelpSystem.GetHelpFile(0);
				string FullFileName = hf1.FInfo.DirectoryName + @"\"+ m_helpFileFullName; 
				m_HelpSystem.Open(FullFileName);
				hf = m_HelpSystem.GetHelpFile(m_HelpSystem.FilesLoaded -1);
			}
			m_helpFileDir = hf.FInfo.DirectoryName;
			if (!m_helpFileDir.EndsWith(@"\"))
				m_helpFileDir +=@"\";
			m_helpPrefix = hf.UrlPrefix;

			string Text = "";
			ArrayList FileNames=null;
			m_HelpSystem.OnStatus((int)ProcessingLevel.Applictation_Level,"Searching for content");
			IFileInfo fiApp = m_HelpSystem.FindFile(m_helpPageName);
			// An error page stored in Text is still saved below, and a non-empty Text makes the
			// extraction block skip its work.
			if (fiApp == null)
			{
				Text = "<Html><H1>Error</H1><br>Failed to find file : " + m_helpPageName + @"</html>";
			}
			else if (fiApp.Length <= 0)
			{
				Text = "<Html><H1>Error</H1><br>Found file : "+ m_helpPageName + @" but it has a length <=0</html>";
			}

			// Extract the HtmlPage
			try
			{

				if (Text == "")
				{
					if (this.m_ArticalName == "")
					{
						m_HelpSystem.OnStatus((int)ProcessingLevel.Applictation_Level,"Extracting Help Page");
					}
					else
					{
						m_HelpSystem.OnStatus((int)ProcessingLevel.Applictation_Level,"Extracting '" + this.m_ArticalName + "'");
					}	
					// Empty extracted text is treated as a failure to extract.
					Text = m_HelpSystem.ExtractAsText(fiApp);
					if (Text == "")
					{
						Text = "<H1>Error</H1><br>Failed to extract file from help file : " + fiApp.FileName;
					}
					else
					{
						if (m_bHTTPDecode)
						{
							if (this.m_ArticalName == "")
							{
								m_HelpSystem.OnStatus((int)ProcessingLevel.Applictation_Level,"Decoding HTML Page");
							}
							else
							{
								m_HelpSystem.OnStatus((int)ProcessingLevel.Applictation_Level,"Decoding '" + this.m_ArticalName + "'");
							}	
	
							Text = HttpUtility.HtmlDecode(Text);
						}

						// Scan the page.. getting a list of all the links we need to extend
						if (this.m_ArticalName == "")
						{
							m_HelpSystem.OnStatus((int)ProcessingLevel.Applictation_Level,"Scanning HTML Page");
						}
						else
						{
							m_HelpSystem.OnStatus((int)ProcessingLevel.Applictation_Level,string.Format("Scanning '{0}'",this.m_ArticalName));
						}
					
						// Rewrites Text in place and returns the help URLs of the resources it
						// refers to.
						FileNames= GetListOfFilesInHTMLPage(ref Text);
						if (FileNames != null)
						{
							if (FileNames.Count > 0)
							{
								if (this.m_ArticalName == "")
								{
									m_HelpSystem.OnStatus((int)ProcessingLevel.Applictation_Level,"Extracting extra files required");
								}
								else
								{
									m_HelpSystem.OnStatus((int)ProcessingLevel.Applictation_Level,"Extracting extra files required for '" + this.m_ArticalName + "'");
								}
							
								// Level 0 marks this page's direct references; ExtractFilesForURL
								// counts depth from here.
								ExtractFilesForURL(FileNames,0);
							}
						}
					}
				}
			}
			catch(Exception exp)
			{
				Text = "<H1>Error</H1><br>An error has occured while processing page : " + fiApp.FileName+"<br><br>Error Message:<br>" + exp.Message;
				if (FileNames != null)
					FileNames.Clear();
			}

			try
			{
				m_HelpSystem.OnStatus((int)ProcessingLevel.Applictation_Level,"Saving HTML Page");
				// The page name comes from the URL, so the resolved path is checked before
				// anything is written.
				if (!IsInsideTempDir(FileName))
				{
					throw new IOException("Page path lies outside the work folder : " + m_helpPageName);
				}
				FileInfo fileinfo = new FileInfo(FileName);
				if (!Directory.Exists(fileinfo.DirectoryName))
				{
					Directory.CreateDirectory(fileinfo.DirectoryName);
				}
				StreamWriter s = new StreamWriter(FileName,false);
				s.WriteLine(Text);
				s.Close();
			}
			catch(Exception exp)
			{
				Text = "<H1>Error</H1><br>"+exp.Message;
				if (FileNames != null)
					FileNames.Clear();
			}

			// The anchor keeps its '#'.
			if (m_Anchor != "")
			{
				// For example "C:\Work\html\MSHelpPage.htm" becomes
				// "C:\Work\html\MSHelpPage.htm#top".
				FileName = FileName + m_Anchor;
			}
			return FileName;
		}

		/// <summary>
		/// Worked example: "ms-its:help.chm::/html/page.htm#top" skips 7 characters, splits at "::"
		/// into "help.chm" and "/html/page.htm#top", then at "#" into topic "/html/page.htm" and
		/// anchor "#top". The prefix test ignores case, and the method always returns true.
		/// </summary>
		public bool  GetURLParts(string Url, ref string HelpFileName, ref string FileName, ref string Anchor)
		{
			HelpFileName = "";
			FileName="";
			Anchor = "";
			int i = -1;
			int j = 0;

			if (Url.ToLower().StartsWith("ms-help:"))
			{
				j = 8;
			}
			if (Url.ToLower().StartsWith("ms-its:"))
			{
				j = 7;
			}

			string x = Url.Substring(j);
			i = x.IndexOf("::");
			if (i != -1)
			{
				HelpFileName = x.Substring(0,i);
				x = x.Substring(i+2);
			}
			i = x.IndexOf("#");
			if (i != -1)
			{
				Anchor = x.Substring(i);
				FileName = x.Substring(0,i);
			}
			else
			{
				FileName = x;
			}
			// A runtime path keeps only its file name, and its help file is fixed to
			// hxruntime.hxs.
			if (FileName.ToLower().StartsWith("//hx/hxruntime/"))
			{
				HelpFileName = "hxruntime.hxs";
				FileInfo fi = new FileInfo(FileName);
				FileName = fi.Name;
			}
			// With no "::" part, the page's own help file is used; before Process has set it, help
			// file 0 is used instead.
			if (HelpFileName == "")
			{
				HelpFileName = this.m_helpFileName;
				if (HelpFileName == "")
				{
					IHelpFile h = m_HelpSystem.GetHelpFile(0);
					HelpFileName = h.FileName;
				}
			}
			HelpFileName = HelpFileName.Replace(@"\\",@"\");
			FileName = FileName.Replace(@"\\",@"\");
			return true;
		}

		private string ReplaceFileName(Match m)
		{
			string S = m.ToString();
			if (m.Groups["FileName"] == null)
				return S;
			string FileName = m.Groups["FileName"].Value;
			if (ProcessFind(FileName) == "")
				return "";

			string HelpFileName = "";
			string Topic = "";
			string Anchor="";
			GetURLParts(ProcessFind(FileName), ref HelpFileName, ref Topic, ref Anchor);
			
			string NewFile = m_TempDir + Topic;
			NewFile = NewFile.Replace("/",@"\");
			NewFile = NewFile.Replace(@"\\",@"\");
			NewFile = "file://" + NewFile;

			S = S.Replace(FileName, NewFile);
			return S;
		}
		
		/// <summary>
		/// Regex match evaluator that leaves file:, http:, https:, mailto: and '#' links alone and
		/// qualifies any other name with the page's help URL and current folder.
		/// </summary>
		private string ReplaceFileName2(Match m)
		{
			string S = m.ToString();
			if (m.Groups["FileName"] == null)
				return S;
			string FileName = m.Groups["FileName"].Value;
			if (FileName.ToLower().StartsWith("file:"))
				return S;
			if (FileName.ToLower().StartsWith("http:"))
				return S;
			if (FileName.ToLower().StartsWith("https:"))
				return S;
			if (FileName.ToLower().StartsWith("mailto:"))
				return S;
			if (FileName.StartsWith(@"#"))
				return S;
			
			string NewFile = m_helpPrefix + m_helpFileFullName + @"::" + m_CurrentDir + @"\" + FileName;
			S = S.Replace(FileName, NewFile);
			return S;
		}

		private string CreateNewFileName(string FileName)
		{
			// Filter out non-help based URLS eg. http://
			if (ProcessFind(FileName) == "")
				return "";
			
			string BaseString = FileName;
			string HelpFileName = "";
			string Topic = "";
			string Anchor="";
			GetURLParts(ProcessFind(FileName), ref HelpFileName, ref Topic, ref Anchor);
			
			string NewFile = m_TempDir + Topic;
			NewFile = NewFile.Replace("/",@"\");
			NewFile = NewFile.Replace(@"\\",@"\");
			NewFile = "file://" + NewFile;
            
			BaseString = BaseString.Replace(FileName, NewFile);
			return BaseString;
		}

		private string ProcessFind(string FileName)
		{
			string delimStr = "\n\r";
			FileName = FileName.Trim().Trim(delimStr.ToCharArray());
			if (FileName == "")
				return "";
			if (FileName.ToLower().StartsWith("http://") || FileName.ToLower().StartsWith("https://"))
				return "";
			
			string HelpFileName = "";
			string Topic = "";
			string Anchor="";
			PathMgr pm2 = new PathMgr(this.m_CurrentDir);
			if (FileName.ToLower().StartsWith(m_helpPrefix))
			{
				GetURLParts(FileName, ref HelpFileName, ref Topic, ref Anchor);
				// The "/../" form names another help file by its first segment;
				// "/../other/a/b.htm" becomes prefix + "other.HXS::a/b.htm".
				if (Topic.StartsWith("/../"))
				{
					Topic = Topic.Substring(4);
					string[] tokens = Topic.Split('/');
					FileName = m_helpPrefix + tokens[0] + ".HXS::";
					for(int i = 1; i < tokens.GetLength(0); i++)
					{
						if (i > 1)
							FileName += @"/";
						FileName += tokens[i];
					}
				}
				else if (HelpFileName.ToLower() == this.m_helpFileName)
				{
					 pm2.CombinePath (Topic);
					FileName = pm2.Path;
				}
				else
				{
					FileName = m_helpPrefix + 
						HelpFileName 
						+ "::" 
						+ Topic;
				}
			}
			else
			{
				// A link without the prefix is treated as relative to the current topic's folder.
				pm2.CombinePath (FileName);
				FileName = pm2.Path;
			}
			// The prefix must be present so that GetURLParts below can split the help file name
			// from the topic.
			if (!FileName.ToLower().StartsWith(m_helpPrefix))
			{
				FileName = m_helpPrefix + FileName;
			}
			GetURLParts(FileName, ref HelpFileName, ref Topic, ref Anchor);
			
			// Parent-relative topics still left in the page's own help file are resolved against
			// the current folder.
			if (HelpFileName.ToLower() == this.m_helpFileName)
			{
				if (Topic.StartsWith("..") || Topic.StartsWith("/.."))
				{
					PathMgr pm = new PathMgr(this.m_CurrentDir);
					pm.CombinePath (Topic);
					
					Topic = pm.Path;
				}
			}
			// The help file name is always placed under m_helpFileDir, the folder of the page's
			// own help file.
			FileName = m_helpPrefix + m_helpFileDir + HelpFileName + @"::" + Topic;
			return FileName;
		}
		/// <summary>
		/// Order matters: removals come first, then mshelp:link conversion, then src and link href
		/// rewriting. The returned list has no duplicates and no .js names, and Text is replaced by
		/// the serialized result.
		/// </summary>
		public ArrayList GetListOfFilesInHTMLPage(ref string Text)
		{
			ArrayList al = new ArrayList();
			HtmlDocument doc = new HtmlDocument();
			doc.LoadHtml(Text);
			HtmlDocSearch EditCSS = new HtmlDocSearch(doc);
			if (m_bRemoveXMLTags)
			{
				HtmlNodeCollection nodes = EditCSS.SearchForTags("xml");

				foreach(HtmlNode nod in nodes)
				{
					if (nod != null)
					{
						// Whole xml elements are removed along with their content.
						nod.ParentNode.RemoveChild(nod);
					}
				}
			}

			if (m_bRemoveScriptTags)
			{
				HtmlNodeCollection script = EditCSS.SearchForTags("script");
				foreach(HtmlNode nod in script)
				{
					if (nod != null)
					{
						nod.ParentNode.RemoveChild(nod);
					}
				}

			
				try
				{
					// Event handler attributes are kept but their values are emptied; errors
					// during this are ignored.
					string[] scripts = new string[]{"OnSave","OnClick","OnLoad","OnMouseOver","OnMouseIn","OnMouseOut","OnUnLoad","OnDblclick","OnMouseDOwn","OnMouseUp","OnMouseMove","OnFocus","OnBlur","OnKeyPress","OnKeyDown","OnKeyUp","OnSubmit","OnReset","OnSelect","OnChange"};
					foreach(string script1 in scripts)
					{
						HtmlAttributeCollection OnAttributes = EditCSS.SearchForAttributes(script1);						
						foreach(HtmlAttribute nod in OnAttributes)
						{
							try
							{
								nod.Value="" ;
							}
							catch (Exception)
							{
								// ignore
							}							
						}
					}
				}
				catch (Exception)
				{
					// ignore
				}
			}

			HtmlNodeCollection mshlinks = EditCSS.SearchForTags("mshelp:link");
			
			foreach(HtmlNode nod in mshlinks)
			{
				// An mshelp:link becomes an ordinary anchor whether or not it has keywords.
				nod.Name = "a";
				// A keywords value of "foo" becomes href "foo.htm"; a link without one keeps no href.
				if (nod.Attributes["keywords"] == null)
					continue;
				string keyword =nod.Attributes["keywords"].Value;
				
				nod.Attributes["keywords"].Name = "href";
				nod.Attributes["keywords"].Value = keyword + ".htm" ;
			}


	
			if (!m_bIgnoreImages)
			{
				HtmlAttributeCollection SrcSearch = EditCSS.SearchForAttributes("src");
				foreach(HtmlAttribute att in SrcSearch)
				{
					string FileName = ProcessFind(att.Value);
					// A web address is left as it is.
					if (FileName == "")
						continue;
					if (!al.Contains(FileName))
					{
						if (!FileName.ToUpper().EndsWith(".JS"))
						{
							al.Add(FileName);
						}
					}

					string NewFileName = CreateNewFileName(FileName);
					att.Value = NewFileName;
				}
			}

			// Find the href's	
			HtmlAttributeCollection table = EditCSS.SearchForAttributes("href");
			foreach(HtmlAttribute att in table)
			{
				// Only link elements, such as stylesheets, are collected; anchor hrefs are left as
				// they are.
				if (att.OwnerNode.Name.ToLower() != "link")
					continue;
				
				string FileName = ProcessFind(att.Value);
				if (FileName == "")
					continue;
				if (!al.Contains(FileName))
				{
					if (!FileName.ToUpper().EndsWith(".JS"))
					{
						al.Add(FileName);
					}
				}
				
				string NewFileName = CreateNewFileName(FileName);
				att.Value = NewFileName;
			}
			
			// Saves the edited DOM back into the caller's string through the ref parameter.
			StringWriter sw = new StringWriter();
			doc.Save(sw);
			Text=sw.ToString();
			sw.Close();
			
			return al;
		}

		/// <summary>
		/// Compares full paths ignoring case; FileInfo resolves a relative name against the
		/// process's current directory.
		/// </summary>
		public bool FileLoaded(string FileName)
		{
			FileInfo fi = new FileInfo(FileName);
			for(int i = 0; i < m_HelpSystem.FilesLoaded; i++)
			{
				IHelpFile h = m_HelpSystem.GetHelpFile(i);
				FileInfo fi2 = new FileInfo(h.FileName);
				if (fi2.FullName.ToLower() == fi.FullName.ToLower())
				{
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// For each URL it reports progress, opens its help file if needed and skips topics already
		/// on disk. HTML topics at Level 0 and 1 are rewritten and have their own references
		/// extracted at Level + 1, and anything deeper or not HTML is copied as raw bytes, so
		/// recursion stops at Level 2.
		/// </summary>
		public void ExtractFilesForURL(ArrayList FileList, int Level)
		{
			// Help file 0 supplies the prefix given to URLs that lack one.
			IHelpFile h= m_HelpSystem.GetHelpFile(0);
			if (FileList == null)
				return;
			if (FileList.Count == 0)
				return;
				
			int i = 1;
			int Total =FileList.Count;

			foreach(string csFile in FileList)
			{
				m_HelpSystem.OnStatus((int)ProcessingLevel.FilesList_Level,string.Format("Extracting File {0} of {1}", i,Total));
				m_HelpSystem.OnProgress(i++,Total);
				
				// remember the def prefix
				string csFile2 = csFile;
				if (!csFile2.ToLower().StartsWith(h.UrlPrefix))
				{
					csFile2 = h.UrlPrefix + csFile2;
				}

				string HelpFileName="";
				string FileName="";
				string Anchors = "";
				if (GetURLParts(csFile2, ref HelpFileName, ref FileName, ref Anchors))
				{
					if (!FileLoaded(HelpFileName))
					{
						try
						{
							m_HelpSystem.Open(HelpFileName);
						}
						catch
						{
						}
						
					}
				}
				// Drops a query string, so "page.htm?x=1" is stored as "page.htm".
				int Pos = FileName.IndexOf("?");
				if (Pos != -1)
				{
					FileName = FileName.Substring(0,Pos);
				}
				// The topic's own path under the work folder, where ExtractFile writes it too, so
				// duplicates can be checked
				string NewTempPath =  m_TempDir + FileName;
				NewTempPath = NewTempPath.Replace("/",@"\");
				NewTempPath = NewTempPath.Replace(@"\\",@"\");
				// An existing file is treated as already extracted and skipped.
				if (!File.Exists(NewTempPath))
				{
					if (FileName.ToLower().EndsWith(".htm") || FileName.ToLower().EndsWith(".html"))
					{
						if (Level < 2)
						{
							string strText2 ="";
							IFileInfo fi2 = null;
							fi2 = m_HelpSystem.FindFile(FileName);

							if (fi2 == null)
							{
								continue;
							}

							strText2 = m_HelpSystem.ExtractAsText(fi2);

							ArrayList ExtraFiles=null;
							// Text starting with "##-" is not parsed: those three characters are
							// dropped and the rest is written unchanged.
							if (!strText2.StartsWith("##-"))
							{
								ExtraFiles=GetListOfFilesInHTMLPage(ref strText2);
								ExtractFilesForURL(ExtraFiles, Level + 1);
							}
							else
							{
								strText2 = strText2.Substring(3);
							}
							if (!IsInsideTempDir(NewTempPath))
							{
								continue;
							}
							// Recursive extraction may already have written this path, so the copy
							// is deleted and the rewritten version replaces it.
							if (File.Exists(NewTempPath))
							{
								File.Delete(NewTempPath);
							}
							
							StreamWriter sw2 = new StreamWriter(NewTempPath);
							sw2.WriteLine(strText2);
							sw2.Close();
						}
						else
						{
							ExtractFile(FileName, true);
						}
					}
					else
					{
						ExtractFile(FileName, true);
					}

				}
			}
		}

		/// <summary>
		/// For "html/img/a.gif", bMakeDirectory true gives "C:\Work\html\img\a.gif" and false gives
		/// "C:\Work\a.gif". Returns true if the file exists or was written, and false when it is
		/// outside the work folder, not found, or an exception occurs.
		/// </summary>
		private bool ExtractFile(string TopicName, bool bMakeDirectory)
		{
			try
			{
				string tmp = TopicName;
				// Forward slashes are used for the help system lookup and for FileInfo.
				tmp = tmp.Replace(@"\", @"/");
				FileInfo fi = new FileInfo(tmp);
				string NewFile="";
				if (bMakeDirectory)
				{
					NewFile = m_TempDir + Path.GetDirectoryName(TopicName) + @"\" + fi.Name;
				}
				else
				{
					NewFile = m_TempDir + fi.Name;
				}
				if (!IsInsideTempDir(NewFile))
				{
					return false;
				}
				if (bMakeDirectory)
				{
					Directory.CreateDirectory(Path.GetDirectoryName(NewFile));
				}
				if (File.Exists(NewFile))
				{
					return true;
				}
				IFileInfo fi2 = m_HelpSystem.FindFile(tmp);
				if (fi2 == null)
				{
					return false;
				}
				FileStream FS = null;
				try
				{
					m_HelpSystem.OnStatus((int)ProcessingLevel.File_Level,"Extracting '"+fi2.FileName+"'");
					// CreateNew throws if the file exists; that case already returned true above.
					FS = new FileStream(NewFile,FileMode.CreateNew);
					MemoryStream iString = m_HelpSystem.Extract(fi2);
					if (iString != null)
					{
						FS.Write(iString.ToArray(),0,(int)iString.Length);
					}
					FS.Close();
					m_HelpSystem.OnStatus((int)ProcessingLevel.File_Level,"");
					return true;
				}
				catch (Exception)
				{
					if (FS != null)
						FS.Close();
					return false;
				}
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Both paths go through GetFullPath, so ".." segments are collapsed before the prefix
		/// test. The trailing separator stops a sibling such as "C:\Work2" from matching the base
		/// "C:\Work". The comparison ignores case.
		/// </summary>
		private bool IsInsideTempDir(string path)
		{
			string baseDir = Path.GetFullPath(m_TempDir);
			if (!baseDir.EndsWith(@"\") && !baseDir.EndsWith("/"))
				baseDir += @"\";
			string fullPath = Path.GetFullPath(path);
			return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
		}
	}
}
