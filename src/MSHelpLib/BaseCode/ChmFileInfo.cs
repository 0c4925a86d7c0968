using System;

namespace MSHelpLib.BaseCode
{
	/// <summary>
	/// A directory entry of a .chm or .hxs container: the file's name, the content section that
	/// holds it, and its place in that section
	/// </summary>
	public class ChmFileInfo : IFileInfo
	{
		private IHelpStream m_HelpStream;
		private string m_FileName;
		private long m_Length;

		/// <summary>
		/// 0 is the uncompressed section, 1 the LZX-compressed one
		/// </summary>
		public int Section;
		/// <summary>
		/// Offset of the file inside its section
		/// </summary>
		public long Offset;

		public ChmFileInfo(IHelpStream helpStream, string fileName, int section, long offset, long length)
		{
			m_HelpStream = helpStream;
			m_FileName = fileName;
			Section = section;
			Offset = offset;
			m_Length = length;
		}

		public string FileName
		{
			get
			{
				return m_FileName;
			}
		}

		public long Length
		{
			get
			{
				return m_Length;
			}
		}

		public IHelpStream HelpStream
		{
			get
			{
				return m_HelpStream;
			}
		}
	}
}
