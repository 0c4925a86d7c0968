using System;
using System.Collections;

namespace MSHelpLib.BaseCode
{
	/// <summary>
	/// The keyword (K) and associative (A) links of a help file
	/// </summary>
	public class Index
	{
		private ArrayList m_KLinks;
		private ArrayList m_ALinks;

		public Index(ArrayList kLinks, ArrayList aLinks)
		{
			m_KLinks = kLinks != null ? kLinks : new ArrayList();
			m_ALinks = aLinks != null ? aLinks : new ArrayList();
		}

		public ArrayList KLinks
		{
			get
			{
				return m_KLinks;
			}
		}

		public ArrayList ALinks
		{
			get
			{
				return m_ALinks;
			}
		}
	}

	/// <summary>
	/// The table of contents of a help file: its top-level TOCItems
	/// </summary>
	public class TableOfContents
	{
		private ArrayList m_TOC;

		public TableOfContents(ArrayList toc)
		{
			m_TOC = toc;
		}

		public ArrayList TOC
		{
			get
			{
				return m_TOC;
			}
		}
	}
}
