using System;
using System.Collections;
using System.IO;
using System.Text;
using MSHelpLib.BaseCode;

namespace MSHelpLib.HXS.Decoding
{
	/// <summary>
	/// Reads the container of a .hxs or .hxi file (ITOL/ITLS): the header, the directory (its
	/// AOLL listing chunks), the uncompressed section 0 and the LZX-compressed section 1
	/// </summary>
	public class HXSStream : ContainerStream
	{
		/// <summary>
		/// Opens the .hxs or .hxi file and reads its directory
		/// </summary>
		public HXSStream(string fileName, IHelpFile helpFile) : base(fileName, helpFile)
		{
		}

		protected override void ReadDirectory(FileStream stream)
		{
			byte[] header = ReadBytes(stream, 0, 0x28);
			if (Encoding.ASCII.GetString(header, 0, 8) != "ITOLITLS")
				throw new InvalidDataException(FileName + " is not a Help 2 file");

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
				throw new InvalidDataException(FileName + ": unsupported Help 2 directory");
			m_ContentOffset = BitConverter.ToInt64(caol, 0x40);

			// IFCM: signature, version, chunk size, 3 unknown values, number of chunks
			byte[] ifcm = ReadBytes(stream, dirOffset, 0x20);
			if (Encoding.ASCII.GetString(ifcm, 0, 4) != "IFCM")
				throw new InvalidDataException(FileName + ": Help 2 directory not found");
			int chunkSize = BitConverter.ToInt32(ifcm, 8);
			int chunkCount = BitConverter.ToInt32(ifcm, 24);

			byte[] chunks = ReadBytes(stream, dirOffset + 0x20, (long)chunkSize * chunkCount);
			for (int c = 0; c < chunkCount; c++)
			{
				// Listing chunks (AOLL) hold the entries from byte 48 on; index chunks (AOLI)
				// are not needed to list them all
				if (Encoding.ASCII.GetString(chunks, c * chunkSize, 4) == "AOLL")
					ReadListingChunk(chunks, c * chunkSize, chunkSize, 48);
			}

			FindCompressedSection(stream);
		}

		/// <summary>
		/// Section 1 is named by the second name in ::DataSpace/NameList; its files sit under
		/// ::DataSpace/Storage/name/
		/// </summary>
		private void FindCompressedSection(FileStream stream)
		{
			ChmFileInfo nameList = Entry("::DataSpace/NameList");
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

			ChmFileInfo resetTable = null;
			foreach (DictionaryEntry entry in m_Names)
			{
				string name = (string)entry.Key;
				if (name.StartsWith(prefix + "transform/") && name.EndsWith("/instancedata/resettable"))
					resetTable = (ChmFileInfo)entry.Value;
			}
			SetCompressedSection(stream, Entry(prefix + "content"), Entry(prefix + "controldata"), resetTable);
		}
	}
}
