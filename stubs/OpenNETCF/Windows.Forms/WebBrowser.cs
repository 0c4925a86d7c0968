// A stand-in for the device's HTML control, OpenNETCF.Windows.Forms.WebBrowser, for running on
// Mono. It is no renderer: it shows a page's text, its images and its links in reading order, one
// paragraph under another. Choosing a link raises Navigating with the href as the page writes it
// and IsHotSpot set, as the device's control did; Navigate loads a local file (file://...).
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using HtmlAgilityPack;
using HtmlDocument = HtmlAgilityPack.HtmlDocument;

namespace OpenNETCF.Windows.Forms
{
	public delegate void WebBrowserNavigatingEventHandler(object sender, WebBrowserNavigatingEventArgs e);
	public delegate void WebBrowserNavigatedEventHandler(object sender, WebBrowserNavigatedEventArgs e);
	public delegate void WebBrowserDocumentCompletedEventHandler(object sender, WebBrowserDocumentCompletedEventArgs e);

	/// <summary>
	/// Url is where the browser goes; IsHotSpot tells a link the user chose from Navigate's own.
	/// </summary>
	public class WebBrowserNavigatingEventArgs : EventArgs
	{
		private string m_Url;
		private bool m_IsHotSpot;

		public WebBrowserNavigatingEventArgs(string url, bool isHotSpot)
		{
			m_Url = url;
			m_IsHotSpot = isHotSpot;
		}

		public string Url
		{
			get { return m_Url; }
		}

		public bool IsHotSpot
		{
			get { return m_IsHotSpot; }
		}
	}

	public class WebBrowserNavigatedEventArgs : EventArgs
	{
	}

	public class WebBrowserDocumentCompletedEventArgs : EventArgs
	{
	}

	/// <summary>
	/// The page: each paragraph a LinkLabel (its links are the page's links), each image a
	/// PictureBox (clickable inside a link), laid out top to bottom in a scrolling panel.
	/// </summary>
	public class WebBrowser : Control
	{
		/// <summary>
		/// Text sizes for ZoomLevel 0 (smallest) to 4 (largest)
		/// </summary>
		private static readonly float[] TextSizes = { 7f, 8f, 9f, 11f, 13f };

		private Panel m_Page;
		private string m_Source = "";
		private string m_Folder = "";
		private string m_Title = "";
		private string m_Anchor = "";
		private int m_ZoomLevel = 2;
		private bool m_EnableShrink = false;
		private Hashtable m_Anchors = new Hashtable();

		// The paragraph being gathered while a page is shown
		private StringBuilder m_Text = new StringBuilder();
		private ArrayList m_Links = new ArrayList();
		private string m_Href = null;

		public event WebBrowserNavigatingEventHandler Navigating;
		public event WebBrowserNavigatedEventHandler Navigated;
		public event WebBrowserDocumentCompletedEventHandler DocumentCompleted;
		public event EventHandler DocumentTitleChanged;

		// Kept only: nothing here draws with ClearType, runs scripts or opens a context menu
		public bool EnableClearType;
		public bool EnableScripting;
		public bool EnableContextMenu;

		public WebBrowser()
		{
			// HTMLView sizes the control to its whole window; here the window's frame and menu take
			// part of that, so it fills the window's client area instead.
			Dock = DockStyle.Fill;
			m_Page = new Panel();
			m_Page.Dock = DockStyle.Fill;
			m_Page.AutoScroll = true;
			m_Page.BackColor = Color.White;
			m_Page.Resize += new EventHandler(Page_Resize);
			Controls.Add(m_Page);
		}

		public BorderStyle BorderStyle
		{
			get { return m_Page.BorderStyle; }
			set { m_Page.BorderStyle = value; }
		}

		public int ZoomLevel
		{
			get { return m_ZoomLevel; }
			set
			{
				m_ZoomLevel = value;
				ShowPage();
			}
		}

		/// <summary>
		/// Fit To Window: images wider than the page are shrunk to its width.
		/// </summary>
		public bool EnableShrink
		{
			get { return m_EnableShrink; }
			set
			{
				m_EnableShrink = value;
				LayoutPage();
			}
		}

		/// <summary>
		/// The page's HTML text; setting it shows that page.
		/// </summary>
		public string Source
		{
			get { return m_Source; }
			set
			{
				m_Source = value == null ? "" : value;
				ShowPage();
				JumpToAnchor(m_Anchor);
			}
		}

		/// <summary>
		/// Raises Navigating, shows the local file that the file:// URL names at its #anchor (else
		/// at the anchor last asked for by JumpToAnchor), then raises Navigated and
		/// DocumentCompleted.
		/// </summary>
		public void Navigate(string url)
		{
			if (Navigating != null)
				Navigating(this, new WebBrowserNavigatingEventArgs(url, false));

			string path = url;
			int hash = path.IndexOf('#');
			if (hash >= 0)
			{
				m_Anchor = path.Substring(hash + 1);
				path = path.Substring(0, hash);
			}
			if (path.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
				path = path.Substring(7);
			m_Folder = path.Substring(0, Math.Max(0, path.LastIndexOfAny(new char[] { '/', '\\' })));

			string html;
			try
			{
				html = File.ReadAllText(path);
			}
			catch (Exception e)
			{
				html = "<p>" + HtmlDocument.HtmlEncode("Cannot show " + url + ": " + e.Message) + "</p>";
			}
			Source = html;

			if (Navigated != null)
				Navigated(this, new WebBrowserNavigatedEventArgs());
			if (DocumentCompleted != null)
				DocumentCompleted(this, new WebBrowserDocumentCompletedEventArgs());
		}

		/// <summary>
		/// Scrolls to the named anchor (a name or id in the page), now or when the page is shown.
		/// </summary>
		public void JumpToAnchor(string anchor)
		{
			m_Anchor = anchor == null ? "" : anchor;
			if (m_Anchor == "" || !m_Anchors.Contains(m_Anchor.ToLower()))
				return;
			int index = Math.Min((int)m_Anchors[m_Anchor.ToLower()], m_Page.Controls.Count - 1);
			if (index >= 0)
				m_Page.AutoScrollPosition = new Point(0, m_Page.Controls[index].Top - m_Page.AutoScrollPosition.Y);
		}

		private void ShowPage()
		{
			m_Page.SuspendLayout();
			m_Page.AutoScrollPosition = new Point(0, 0);
			while (m_Page.Controls.Count > 0)
				m_Page.Controls[0].Dispose();
			m_Anchors.Clear();
			m_Text.Length = 0;
			m_Links.Clear();
			m_Href = null;

			string title = "";
			if (m_Source != "")
			{
				HtmlDocument doc = new HtmlDocument();
				doc.LoadHtml(m_Source);
				HtmlNode titleNode = doc.DocumentNode.SelectSingleNode("//title");
				if (titleNode != null)
					title = HtmlEntity.DeEntitize(titleNode.InnerText).Trim();
				HtmlNode body = doc.DocumentNode.SelectSingleNode("//body");
				AddNode(body != null ? body : doc.DocumentNode, false);
				Flush(false);
			}
			m_Page.ResumeLayout();
			LayoutPage();

			if (title != m_Title)
			{
				m_Title = title;
				if (DocumentTitleChanged != null)
					DocumentTitleChanged(this, EventArgs.Empty);
			}
		}

		private void AddNode(HtmlNode node, bool pre)
		{
			if (node.NodeType == HtmlNodeType.Text)
			{
				string text = HtmlEntity.DeEntitize(((HtmlTextNode)node).Text);
				if (!pre)
				{
					text = System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ");
					if (m_Text.Length == 0 || m_Text[m_Text.Length - 1] == ' ' || m_Text[m_Text.Length - 1] == '\n')
						text = text.TrimStart();
				}
				m_Text.Append(text);
				return;
			}
			if (node.NodeType == HtmlNodeType.Comment)
				return;

			string name = node.Name.ToLower();
			if (name == "script" || name == "style" || name == "head" || name == "title")
				return;

			string anchor = node.GetAttributeValue("name", node.GetAttributeValue("id", ""));
			if (anchor != "" && !m_Anchors.Contains(anchor.ToLower()))
				m_Anchors[anchor.ToLower()] = m_Page.Controls.Count;

			switch (name)
			{
				case "br":
					m_Text.Append('\n');
					return;
				case "img":
					AddImage(node.GetAttributeValue("src", ""));
					return;
				case "td":
				case "th":
					m_Text.Append("  ");
					break;
				case "li":
					Flush(false);
					m_Text.Append("\u2022 ");
					break;
			}

			bool block = Array.IndexOf(new string[] { "p", "div", "h1", "h2", "h3", "h4", "h5", "h6", "ul", "ol", "dl",
				"dt", "dd", "table", "tr", "pre", "blockquote", "hr", "center", "form" }, name) >= 0;
			if (block)
				Flush(false);

			string href = name == "a" ? node.GetAttributeValue("href", null) : null;
			int start = m_Text.Length;
			if (href != null)
				m_Href = href;
			foreach (HtmlNode child in node.ChildNodes)
				AddNode(child, pre || name == "pre");
			if (href != null)
			{
				m_Href = null;
				start = Math.Min(start, m_Text.Length);
				if (m_Text.Length > start)
					m_Links.Add(new object[] { start, m_Text.Length - start, href });
			}

			if (block || name == "li")
				Flush(name.Length == 2 && name[0] == 'h' && Char.IsDigit(name[1]));
		}

		/// <summary>
		/// Ends the paragraph gathered so far: a LinkLabel with its text and links.
		/// </summary>
		private void Flush(bool heading)
		{
			string text = m_Text.ToString();
			if (text.Trim() != "")
			{
				int trimmed = text.Length - text.TrimStart().Length;
				LinkLabel label = new LinkLabel();
				label.Text = text.Trim();
				label.Font = new Font(FontFamily.GenericSansSerif, TextSizes[Math.Max(0, Math.Min(4, m_ZoomLevel))],
					heading ? FontStyle.Bold : FontStyle.Regular);
				label.Links.Clear();
				foreach (object[] link in m_Links)
				{
					int start = Math.Max(0, (int)link[0] - trimmed);
					int length = Math.Min((int)link[1], label.Text.Length - start);
					if (length > 0)
						label.Links.Add(start, length, link[2]);
				}
				label.LinkClicked += new LinkLabelLinkClickedEventHandler(Link_Clicked);
				m_Page.Controls.Add(label);
			}
			m_Text.Length = 0;
			m_Links.Clear();
		}

		/// <summary>
		/// An image from the file that src names (file://path, or beside the page)
		/// </summary>
		private void AddImage(string src)
		{
			string path = src;
			if (path.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
				path = path.Substring(7);
			else if (path.IndexOf(':') < 0 && !path.StartsWith("/") && !path.StartsWith("\\"))
				path = m_Folder + "/" + path;

			Image image;
			try
			{
				// A 32-bit copy: libgdiplus leaves some 24-bit images undrawn at their own size
				image = new Bitmap(Image.FromStream(new MemoryStream(File.ReadAllBytes(path))));
			}
			catch (Exception)
			{
				return;
			}
			Flush(false);
			PictureBox picture = new PictureBox();
			picture.Image = image;
			picture.SizeMode = PictureBoxSizeMode.StretchImage;
			if (m_Href != null)
			{
				picture.Tag = m_Href;
				picture.Cursor = Cursors.Hand;
				picture.Click += new EventHandler(Picture_Click);
			}
			m_Page.Controls.Add(picture);
		}

		private void LayoutPage()
		{
			int width = Math.Max(40, m_Page.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 8);
			int y = m_Page.AutoScrollPosition.Y + 4;
			foreach (Control control in m_Page.Controls)
			{
				Size size;
				if (control is PictureBox)
				{
					size = ((PictureBox)control).Image.Size;
					if (m_EnableShrink && size.Width > width)
						size = new Size(width, size.Height * width / size.Width);
				}
				else
				{
					size = TextRenderer.MeasureText(control.Text, control.Font, new Size(width, 0), TextFormatFlags.WordBreak);
					size = new Size(width, size.Height + 2);
				}
				control.Bounds = new Rectangle(4, y, size.Width, size.Height);
				y += size.Height + 6;
			}
		}

		private void Page_Resize(object sender, EventArgs e)
		{
			LayoutPage();
		}

		private void HotSpot(string href)
		{
			if (Navigating != null)
				Navigating(this, new WebBrowserNavigatingEventArgs(href, true));
		}

		private void Link_Clicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			HotSpot((string)e.Link.LinkData);
		}

		private void Picture_Click(object sender, EventArgs e)
		{
			HotSpot((string)((Control)sender).Tag);
		}
	}
}
