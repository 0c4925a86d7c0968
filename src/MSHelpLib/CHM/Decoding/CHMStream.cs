using System;
using System.Collections;
using System.IO;
using System.Text;
using MSHelpLib.BaseCode;

namespace MSHelpLib.CHM.Decoding
{
	/// <summary>
	/// Reads the container of a .chm file (ITSF): its directory, the uncompressed section 0 and
	/// the LZX-compressed section 1 ("MSCompressed")
	/// </summary>
	public class CHMStream : IHelpStream
	{
		private const string CompressedPath = "::DataSpace/Storage/MSCompressed/";
		private const string ResetTablePath = CompressedPath + "Transform/{7FC28940-9D31-11D0-9B27-00A0C91E9C7C}/InstanceData/ResetTable";

		private string m_FileName;
		private IHelpFile m_HelpFile;
		private FileStream m_Stream;
		private long m_ContentOffset;
		// ChmFileInfo in directory order, and the same by lower-case name
		private ArrayList m_Files = new ArrayList();
		private Hashtable m_Names = new Hashtable();
		private LZXSection m_Compressed;

		/// <summary>
		/// Opens the .chm file and reads its directory
		/// </summary>
		public CHMStream(string fileName, IHelpFile helpFile)
		{
			m_FileName = Path.GetFullPath(fileName);
			m_HelpFile = helpFile;
			m_Stream = new FileStream(m_FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
			try
			{
				ReadDirectory();
			}
			catch
			{
				m_Stream.Close();
				throw;
			}
		}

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

		public int NumberOfFiles
		{
			get
			{
				return m_Files.Count;
			}
		}

		private void ReadDirectory()
		{
			byte[] header = ReadBytes(0, 0x60);
			if (Encoding.ASCII.GetString(header, 0, 4) != "ITSF")
				throw new InvalidDataException(m_FileName + " is not a CHM file");
			int version = BitConverter.ToInt32(header, 4);
			long dirOffset = BitConverter.ToInt64(header, 72);
			long dirLength = BitConverter.ToInt64(header, 80);
			// Version 2 has no content offset: the content follows the directory
			m_ContentOffset = version >= 3 ? BitConverter.ToInt64(header, 88) : dirOffset + dirLength;

			byte[] itsp = ReadBytes(dirOffset, 0x54);
			if (Encoding.ASCII.GetString(itsp, 0, 4) != "ITSP")
				throw new InvalidDataException("CHM directory not found");
			int itspLength = BitConverter.ToInt32(itsp, 8);
			int chunkSize = BitConverter.ToInt32(itsp, 16);
			int chunkCount = BitConverter.ToInt32(itsp, 44);

			byte[] chunks = ReadBytes(dirOffset + itspLength, (long)chunkSize * chunkCount);
			for (int c = 0; c < chunkCount; c++)
			{
				int start = c * chunkSize;
				// Only listing chunks (PMGL) hold entries; index chunks (PMGI) are skipped
				if (Encoding.ASCII.GetString(chunks, start, 4) != "PMGL")
					continue;
				int end = start + chunkSize - BitConverter.ToInt32(chunks, start + 4);
				int pos = start + 20;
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
					m_Files.Add(fileInfo);
					m_Names[name.ToLower()] = fileInfo;
				}
			}
		}

		/// <summary>
		/// A variable-length integer: 7 bits a byte, most significant first, high bit set on all but the last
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

		private byte[] ReadBytes(long offset, long length)
		{
			byte[] data = new byte[length];
			m_Stream.Seek(offset, SeekOrigin.Begin);
			int read = 0;
			while (read < data.Length)
			{
				int n = m_Stream.Read(data, read, data.Length - read);
				if (n <= 0)
					throw new EndOfStreamException(m_FileName + " is truncated");
				read += n;
			}
			return data;
		}

		/// <summary>
		/// Finds a file by name: case and "\" or "/" do not matter. Without an exact entry, a
		/// relative name (a page's link) finds the entry that ends in "/" + name
		/// </summary>
		public IFileInfo FindFile(string FileName)
		{
			if (FileName == null || FileName.Length == 0)
				return null;

			string name = FileName.Replace('\\', '/').ToLower();
			if (!name.StartsWith("/") && !name.StartsWith("::"))
				name = "/" + name;

			ChmFileInfo found = (ChmFileInfo)m_Names[name];
			if (found != null)
				return found;

			// "../img/a.gif" and "./a.htm" are matched by what follows the dots
			string tail = name;
			while (tail.StartsWith("/") || tail.StartsWith("./") || tail.StartsWith("../"))
				tail = tail.Substring(tail.IndexOf('/') + 1);
			tail = "/" + tail;
			foreach (ChmFileInfo fileInfo in m_Files)
			{
				if (fileInfo.FileName.ToLower().EndsWith(tail))
					return fileInfo;
			}
			return null;
		}

		/// <summary>
		/// The first file whose name ends with the extension (e.g. ".hhc")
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
		/// The bytes of a file, or null when fileInfo is null
		/// </summary>
		public MemoryStream Extract(IFileInfo fileInfo)
		{
			ChmFileInfo chmFileInfo = fileInfo as ChmFileInfo;
			if (chmFileInfo == null)
				return null;

			byte[] data;
			if (chmFileInfo.Section == 0)
			{
				data = ReadBytes(m_ContentOffset + chmFileInfo.Offset, chmFileInfo.Length);
			}
			else
			{
				if (m_Compressed == null)
					m_Compressed = OpenCompressed();
				data = m_Compressed.Read(chmFileInfo.Offset, chmFileInfo.Length);
			}
			return new MemoryStream(data, 0, data.Length, true, true);
		}

		private LZXSection OpenCompressed()
		{
			ChmFileInfo content = (ChmFileInfo)m_Names[(CompressedPath + "Content").ToLower()];
			ChmFileInfo controlData = (ChmFileInfo)m_Names[(CompressedPath + "ControlData").ToLower()];
			ChmFileInfo resetTable = (ChmFileInfo)m_Names[ResetTablePath.ToLower()];
			if (content == null || controlData == null || resetTable == null)
				throw new InvalidDataException("CHM compressed section not found");

			return new LZXSection(m_Stream, m_ContentOffset + content.Offset, content.Length,
				ReadBytes(m_ContentOffset + controlData.Offset, controlData.Length),
				ReadBytes(m_ContentOffset + resetTable.Offset, resetTable.Length));
		}

		/// <summary>
		/// Calls the delegate for each file until it answers Stop; returns the number of files visited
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
			m_Stream.Close();
		}
	}
}
