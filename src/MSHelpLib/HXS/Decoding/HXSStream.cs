using System;
using System.IO;
using MSHelpLib.BaseCode;

namespace MSHelpLib.HXS.Decoding
{
	/// <summary>
	/// Reads the container of a .hxs or .hxi file (ITOL/ITLS)
	/// </summary>
	public class HXSStream : IHelpStream
	{
		private string m_FileName;
		private IHelpFile m_HelpFile;

		public HXSStream(string fileName, IHelpFile helpFile)
		{
			m_FileName = fileName;
			m_HelpFile = helpFile;
		}

		public string FileName { get { return m_FileName; } }
		public IHelpFile HelpFile { get { return m_HelpFile; } }
		public int NumberOfFiles { get { return 0; } }
		public IFileInfo FindFile(string FileName) { return null; }
		public IFileInfo FindFileByExt(string ext) { return null; }
		public MemoryStream Extract(IFileInfo fileInfo) { return null; }
		public int ProcessAllFiles(ProcessAllFilesDelegate processAllFiles) { return 0; }
		public void Close() { }
	}
}
