using System;
using System.Collections;
using System.IO;
using System.Text;

namespace MSHelpLib.BaseCode
{
	/// <summary>
	/// What the .chm (ITSF) and .hxs (ITOL/ITLS) containers share: a directory of entries, each
	/// stored in the uncompressed section 0 or in the LZX-compressed section 1. A subclass reads
	/// its own header, hands each listing chunk to ReadListingChunk and names the compressed
	/// section's files with SetCompressedSection. The file stays open from the first Extract
	/// until Close (a later Extract opens it again).
	/// </summary>
	public abstract class ContainerStream : IHelpStream
	{
		/// <summary>
		/// Where section 0 starts in the file
		/// </summary>
		protected long m_ContentOffset;
		/// <summary>
		/// Every entry, the container's own "::DataSpace/..." ones too, by lower-case name
		/// </summary>
		protected Hashtable m_Names = new Hashtable();

		private string m_FileName;
		private IHelpFile m_HelpFile;
		private FileStream m_Stream;
		// The stored files ("/..."), in directory order
		private ArrayList m_Files = new ArrayList();
		// The compressed section's place in section 0, its control data and its reset table
		private ChmFileInfo m_Content;
		private byte[] m_ControlData;
		private byte[] m_ResetTable;
		// Kept between reads, so that reading on through the section goes on decoding from
		// where the last read stopped
		private LZXSection m_Compressed;

		/// <summary>
		/// Opens the container file and reads its directory
		/// </summary>
		protected ContainerStream(string fileName, IHelpFile helpFile)
		{
			m_FileName = Path.GetFullPath(fileName);
			m_HelpFile = helpFile;
			using (FileStream stream = OpenFile())
			{
				ReadDirectory(stream);
			}
		}

		/// <summary>
		/// Reads the header and the directory
		/// </summary>
		protected abstract void ReadDirectory(FileStream stream);

		/// <summary>
		/// Full path of the container file
		/// </summary>
		public string FileName
		{
			get
			{
				return m_FileName;
			}
		}

		public IHelpFile HelpFile
		{
			get
			{
				return m_HelpFile;
			}
		}

		/// <summary>
		/// Number of stored files, not counting the container's own "::DataSpace" entries
		/// </summary>
		public int NumberOfFiles
		{
			get
			{
				return m_Files.Count;
			}
		}

		private FileStream OpenFile()
		{
			return new FileStream(m_FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
		}

		/// <summary>
		/// Reads the entries of one listing chunk (PMGL or AOLL): from entriesStart up to the
		/// quickref area at the chunk's end, each a name, its section, offset and length.
		/// Folders are left out.
		/// </summary>
		protected void ReadListingChunk(byte[] chunks, int start, int chunkSize, int entriesStart)
		{
			int end = start + chunkSize - BitConverter.ToInt32(chunks, start + 4);
			int pos = start + entriesStart;
			while (pos < end)
			{
				int nameLength = (int)ReadEncInt(chunks, ref pos);
				string name = Encoding.UTF8.GetString(chunks, pos, nameLength);
				pos += nameLength;
				int section = (int)ReadEncInt(chunks, ref pos);
				long offset = ReadEncInt(chunks, ref pos);
				long length = ReadEncInt(chunks, ref pos);
				if (name.EndsWith("/"))
					continue;

				ChmFileInfo fileInfo = new ChmFileInfo(this, name, section, offset, length);
				m_Names[name.ToLower()] = fileInfo;
				if (name.StartsWith("/"))
					m_Files.Add(fileInfo);
			}
		}

		/// <summary>
		/// A variable-length integer: 7 bits a byte, most significant first, the high bit set on
		/// every byte but the last
		/// </summary>
		private static long ReadEncInt(byte[] data, ref int pos)
		{
			long value = 0;
			byte b;
			do
			{
				b = data[pos++];
				value = (value << 7) | (long)(b & 0x7F);
			}
			while ((b & 0x80) != 0);
			return value;
		}

		/// <summary>
		/// The entry of that name (case ignored), or null
		/// </summary>
		protected ChmFileInfo Entry(string name)
		{
			return (ChmFileInfo)m_Names[name.ToLower()];
		}

		/// <summary>
		/// Keeps the compressed section's content entry and reads its control data and reset
		/// table; without all three, section 1 cannot be read
		/// </summary>
		protected void SetCompressedSection(FileStream stream, ChmFileInfo content, ChmFileInfo controlData, ChmFileInfo resetTable)
		{
			if (content == null || controlData == null || resetTable == null)
				return;

			m_Content = content;
			m_ControlData = ReadSection0(stream, controlData);
			m_ResetTable = ReadSection0(stream, resetTable);
		}

		protected byte[] ReadSection0(FileStream stream, ChmFileInfo fileInfo)
		{
			return ReadBytes(stream, m_ContentOffset + fileInfo.Offset, fileInfo.Length);
		}

		protected byte[] ReadBytes(FileStream stream, long offset, long length)
		{
			return ReadBytes(stream, offset, length, m_FileName);
		}

		/// <summary>
		/// Exactly length bytes from offset; what names the data in the error when the stream
		/// ends first
		/// </summary>
		internal static byte[] ReadBytes(Stream stream, long offset, long length, string what)
		{
			byte[] data = new byte[length];
			stream.Seek(offset, SeekOrigin.Begin);
			int read = 0;
			while (read < data.Length)
			{
				int n = stream.Read(data, read, data.Length - read);
				if (n <= 0)
					throw new EndOfStreamException(what + " is truncated");
				read += n;
			}
			return data;
		}

		/// <summary>
		/// Finds a stored file. Case does not matter, "\" is taken as "/" and a missing leading
		/// "/" is added. Without such an entry, a page's relative link (e.g. "setup.htm" or
		/// "../html/setup.htm") finds the first file whose path ends in "/" + the link.
		/// </summary>
		public IFileInfo FindFile(string FileName)
		{
			if (FileName == null || FileName.Trim() == "")
				return null;

			string name = FileName.Replace('\\', '/').ToLower();
			if (!name.StartsWith("/") && !name.StartsWith("::"))
				name = "/" + name;
			ChmFileInfo found = (ChmFileInfo)m_Names[name];
			if (found != null)
				return found;

			string tail = name;
			while (tail.StartsWith("/") || tail.StartsWith("./") || tail.StartsWith("../"))
				tail = tail.Substring(tail.IndexOf('/') + 1);
			if (tail == "")
				return null;
			tail = "/" + tail;
			foreach (ChmFileInfo fileInfo in m_Files)
			{
				if (fileInfo.FileName.ToLower().EndsWith(tail))
					return fileInfo;
			}
			return null;
		}

		/// <summary>
		/// The first stored file with that extension (e.g. ".hxt"), or null
		/// </summary>
		public IFileInfo FindFileByExt(string ext)
		{
			ext = ext.ToLower();
			foreach (ChmFileInfo fileInfo in m_Files)
			{
				if (fileInfo.FileName.ToLower().EndsWith(ext))
					return fileInfo;
			}
			return null;
		}

		/// <summary>
		/// The bytes of a stored file, or null for a null fileInfo
		/// </summary>
		public MemoryStream Extract(IFileInfo fileInfo)
		{
			ChmFileInfo info = fileInfo as ChmFileInfo;
			if (info == null)
				return null;

			if (m_Stream == null)
				m_Stream = OpenFile();

			byte[] data;
			if (info.Section == 0)
			{
				data = ReadSection0(m_Stream, info);
			}
			else
			{
				if (info.Section != 1 || m_Content == null)
					throw new InvalidDataException(m_FileName + ": " + info.FileName + " is in a section that cannot be read");
				if (m_Compressed == null)
					m_Compressed = new LZXSection(m_Stream, m_ContentOffset + m_Content.Offset, m_Content.Length, m_ControlData, m_ResetTable);
				data = m_Compressed.Read(info.Offset, info.Length);
			}
			return new MemoryStream(data);
		}

		/// <summary>
		/// Calls the delegate for each stored file until it answers Stop; returns the number of
		/// files it was called for
		/// </summary>
		public int ProcessAllFiles(ProcessAllFilesDelegate processAllFiles)
		{
			int count = 0;
			foreach (ChmFileInfo fileInfo in m_Files)
			{
				count++;
				if (processAllFiles(fileInfo) == PAFEnum.Stop)
					break;
			}
			return count;
		}

		public void Close()
		{
			if (m_Stream != null)
				m_Stream.Close();
			m_Stream = null;
			m_Compressed = null;
		}
	}
}
