using System;
using System.Collections;
using System.IO;

namespace MSHelpLib.BaseCode
{
	/// <summary>
	/// Summary description for PathMgr.
	/// </summary>
	public class PathMgr
	{
		public PathMgr(string Path)
		{
			// Forward slashes are normalised, so "a/b" and "a\b" parse the same way.
			m_Path = Path.Replace("/", @"\");
			segs = new ArrayList();
			m_Dir = m_Path;
			// Needs more than 2 characters, so a bare "C:" falls through to the relative branch.
			if (m_Path.Length > 2 && m_Path[1] == ':')
			{
					//then a drive was specified.
					m_Drive = m_Path.Substring(0, 2); // m_Drive is for example "C:"
					m_Dir = m_Path.Substring(3); //m_Dir is for example "foo\bar"
			}
			else if (m_Path.Length > 4 && m_Path.StartsWith(@"\\"))
			{
				// UNC path is in use.  Path is something like \\servername\dir\dir\file
				int index = m_Path.IndexOf(@"\", 2);
				if (index == -1)
				{
					this.m_ServerName = m_Path.Substring(2);
				}
				else
				{
					this.m_ServerName = m_Path.Substring(2, index - 2);
					this.m_Dir = m_Path.Substring(index + 1);
				}
			}
			else
			{
				//No drive.  In other words, a relative path was specified.
				m_Dir = m_Path;
				m_Path = "";
			}
			// Empty pieces are dropped, so "a\\b" and "\a\b\" both give the segments a and b.
			foreach(string s in m_Dir.Split('\\'))
			{
				if(s != "")
					segs.Add(s);
			}
		}

		public string Path
		{
			get
			{
				// This local hides the field of the same name, so the getter rebuilds the text
				// from the parts.
				string m_Path = "";
				if (m_ServerName != "")
				{
					m_Path += @"\\" + m_ServerName + @"\";
				}
				else if(m_Drive != "")
				{
					//the path was abolute, so add in the drive that was there.
					m_Path += m_Drive + @"\";
				}
				else
				{
					// the path was relative, so start with a "\"
					m_Path += @"\";
				}
							
				bool firstTime = true;
				foreach(string s in segs)
				{
					if (firstTime == false)
					{
						m_Path += @"\";
					}
					firstTime = false;
					m_Path += s;
				}
				return m_Path;
			}
		}

		/// <summary>
		/// At the top level this does nothing, so extra ".." segments are ignored.
		/// </summary>
		public void MoveUp()
		{
			if (this.segs.Count > 0)
			{
				this.segs.RemoveAt(this.segs.Count-1);
			}
		}
		
		/// <summary>
		/// An out-of-range index returns "" instead of throwing.
		/// </summary>
		public string GetSegment(int i)
		{
			if (i >= this.segs.Count)
				return "";
			if (i < 0)
				return "";
			return (string) this.segs[i];
		}

		public int SegmentCount
		{
			get {return segs.Count;}
		}

		/// <summary>
		/// Appends relativePath's segments. ".." removes one segment, and any other segment,
		/// including ".", is appended as is. Combining "..\c" onto segments a, b gives a, c. A
		/// false return leaves this path unchanged.
		/// </summary>
		public bool CombinePath(string relativePath)
		{
			PathMgr path = new PathMgr(relativePath);
			if (path.m_ServerName != "")//a UNC path can't be combined
				return false;
			if (path.m_Drive != "")//a path with a drive can't be combined
				return false;
			for (int i=0; i< path.SegmentCount; i++)
			{
				string s = path.GetSegment(i);
				if (s == "..")
				{
					this.MoveUp();
				}
				else
				{
					this.segs.Add(s);
				}
			}
			return true;
		}
		
		private ArrayList segs;
		private string m_Path = "";
		private string m_Dir = "";
		private string m_Drive = "";
		private string m_ServerName = "";
	}
}
