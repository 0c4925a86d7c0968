using System;
using System.Collections;
using System.IO;
using System.Text;
using MSHelpLib.BaseCode;

namespace MSHelpLib.HXS.Decoding
{
	/// <summary>
	/// Reads the container of a .hxs or .hxi file (ITOL/ITLS): the header, the directory (its
	/// AOLL listing chunks), the uncompressed section 0 and the LZX-compressed section 1.
	/// The file stays open from the first Extract until Close (a later Extract opens it again).
	/// </summary>
	public class HXSStream : IHelpStream
	{
		private string m_FileName;
		private IHelpFile m_HelpFile;
		private FileStream m_Stream;
		// Where section 0 starts in the file
		private long m_ContentOffset;
		// The stored files ("/..."), in directory order
		private ArrayList m_Files = new ArrayList();
		// Every entry, the "::DataSpace/..." ones too, by lower-case name
		private Hashtable m_Names = new Hashtable();
		// The compressed section's place in section 0, its control data and its reset table
		private ChmFileInfo m_Content;
		private byte[] m_ControlData;
		private byte[] m_ResetTable;
		// Kept between reads, so that reading on through the section goes on decoding from
		// where the last read stopped
		private LZXSection m_Compressed;

		/// <summary>
		/// Opens the .hxs or .hxi file and reads its directory
		/// </summary>
		public HXSStream(string fileName, IHelpFile helpFile)
		{
			m_FileName = Path.GetFullPath(fileName);
			m_HelpFile = helpFile;
			using (FileStream stream = OpenFile())
			{
				ReadDirectory(stream);
			}
		}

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

		private void ReadDirectory(FileStream stream)
		{
			byte[] header = ReadBytes(stream, 0, 0x28);
			if (Encoding.ASCII.GetString(header, 0, 8) != "ITOLITLS")
				throw new InvalidDataException(m_FileName + " is not a Help 2 file");

			// The header section table: offset and length of each section, 16 bytes apiece.
			// Section 1 is the directory; the post-header that follows the table leads to CAOL.
			int tableOffset = BitConverter.ToInt32(header, 12);
			int sections = BitConverter.ToInt32(header, 16);
			byte[] table = ReadBytes(stream, tableOffset, sections * 16 + 8);
			long dirOffset = BitConverter.ToInt64(table, 16);
			long postHeader = tableOffset + sections * 16;
			long caolOffset = postHeader + BitConverter.ToUInt32(table, sections * 16 + 4);

			// CAOL holds an ITSF part whose 64-bit field gives where section 0 starts
			byte[] caol = ReadBytes(stream, caolOffset, 0x50);
			if (Encoding.ASCII.GetString(caol, 0, 4) != "CAOL" || BitConverter.ToInt32(caol, 8) < 0x50 || Encoding.ASCII.GetString(caol, 0x30, 4) != "ITSF")
				throw new InvalidDataException(m_FileName + ": unsupported Help 2 directory");
			m_ContentOffset = BitConverter.ToInt64(caol, 0x40);

			// IFCM: signature, version, chunk size, 3 unknown values, number of chunks
			byte[] ifcm = ReadBytes(stream, dirOffset, 0x20);
			if (Encoding.ASCII.GetString(ifcm, 0, 4) != "IFCM")
				throw new InvalidDataException(m_FileName + ": Help 2 directory not found");
			int chunkSize = BitConverter.ToInt32(ifcm, 8);
			int chunkCount = BitConverter.ToInt32(ifcm, 24);

			byte[] chunks = ReadBytes(stream, dirOffset + 0x20, (long)chunkSize * chunkCount);
			for (int c = 0; c < chunkCount; c++)
			{
				int start = c * chunkSize;
				// Listing chunks (AOLL) hold the entries, from byte 48 up to the quickref area
				// at the chunk's end; index chunks (AOLI) are not needed to list them all
				if (Encoding.ASCII.GetString(chunks, start, 4) != "AOLL")
					continue;
				int end = start + chunkSize - BitConverter.ToInt32(chunks, start + 4);
				int pos = start + 48;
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

			FindCompressedSection(stream);
		}

		/// <summary>
		/// Section 1 is named by the second name in ::DataSpace/NameList; its files sit under
		/// ::DataSpace/Storage/name/
		/// </summary>
		private void FindCompressedSection(FileStream stream)
		{
			ChmFileInfo nameList = (ChmFileInfo)m_Names["::dataspace/namelist"];
			if (nameList == null)
				return;

			// A 16-bit length, the number of names, then each name as a 16-bit length, its UTF-16
			// characters and a zero character
			byte[] names = ReadSection0(stream, nameList);
			if (BitConverter.ToUInt16(names, 2) < 2)
				return;
			int first = BitConverter.ToUInt16(names, 4);
			int at = 6 + first * 2 + 2;
			int length = BitConverter.ToUInt16(names, at);
			string prefix = ("::DataSpace/Storage/" + Encoding.Unicode.GetString(names, at + 2, length * 2) + "/").ToLower();

			m_Content = (ChmFileInfo)m_Names[prefix + "content"];
			ChmFileInfo controlData = (ChmFileInfo)m_Names[prefix + "controldata"];
			ChmFileInfo resetTable = null;
			foreach (DictionaryEntry entry in m_Names)
			{
				string name = (string)entry.Key;
				if (name.StartsWith(prefix + "transform/") && name.EndsWith("/instancedata/resettable"))
					resetTable = (ChmFileInfo)entry.Value;
			}
			if (m_Content == null || controlData == null || resetTable == null)
				return;

			m_ControlData = ReadSection0(stream, controlData);
			m_ResetTable = ReadSection0(stream, resetTable);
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

		private byte[] ReadSection0(FileStream stream, ChmFileInfo fileInfo)
		{
			return ReadBytes(stream, m_ContentOffset + fileInfo.Offset, fileInfo.Length);
		}

		private byte[] ReadBytes(FileStream stream, long offset, long length)
		{
			byte[] data = new byte[length];
			stream.Seek(offset, SeekOrigin.Begin);
			int read = 0;
			while (read < data.Length)
			{
				int n = stream.Read(data, read, data.Length - read);
				if (n <= 0)
					throw new EndOfStreamException(m_FileName + " is truncated");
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
