using System;
using System.IO;
using System.Text;
using MSHelpLib.BaseCode;

namespace MSHelpLib.CHM.Decoding
{
	/// <summary>
	/// Reads the container of a .chm file (ITSF): its directory, the uncompressed section 0 and
	/// the LZX-compressed section 1 ("MSCompressed")
	/// </summary>
	public class CHMStream : ContainerStream
	{
		private const string CompressedPath = "::DataSpace/Storage/MSCompressed/";
		private const string ResetTablePath = CompressedPath + "Transform/{7FC28940-9D31-11D0-9B27-00A0C91E9C7C}/InstanceData/ResetTable";

		/// <summary>
		/// Opens the .chm file and reads its directory
		/// </summary>
		public CHMStream(string fileName, IHelpFile helpFile) : base(fileName, helpFile)
		{
		}

		protected override void ReadDirectory(FileStream stream)
		{
			byte[] header = ReadBytes(stream, 0, 0x60);
			if (Encoding.ASCII.GetString(header, 0, 4) != "ITSF")
				throw new InvalidDataException(FileName + " is not a CHM file");
			int version = BitConverter.ToInt32(header, 4);
			long dirOffset = BitConverter.ToInt64(header, 72);
			long dirLength = BitConverter.ToInt64(header, 80);
			// Version 2 has no content offset: the content follows the directory
			m_ContentOffset = version >= 3 ? BitConverter.ToInt64(header, 88) : dirOffset + dirLength;

			byte[] itsp = ReadBytes(stream, dirOffset, 0x54);
			if (Encoding.ASCII.GetString(itsp, 0, 4) != "ITSP")
				throw new InvalidDataException("CHM directory not found");
			int itspLength = BitConverter.ToInt32(itsp, 8);
			int chunkSize = BitConverter.ToInt32(itsp, 16);
			int chunkCount = BitConverter.ToInt32(itsp, 44);

			byte[] chunks = ReadBytes(stream, dirOffset + itspLength, (long)chunkSize * chunkCount);
			for (int c = 0; c < chunkCount; c++)
			{
				// Only listing chunks (PMGL) hold entries; index chunks (PMGI) are skipped
				if (Encoding.ASCII.GetString(chunks, c * chunkSize, 4) == "PMGL")
					ReadListingChunk(chunks, c * chunkSize, chunkSize, 20);
			}

			SetCompressedSection(stream, Entry(CompressedPath + "Content"), Entry(CompressedPath + "ControlData"), Entry(ResetTablePath));
		}
	}
}
