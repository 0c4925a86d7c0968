/*
 * Reads the optional header that follows the COFF header, choosing between the PE32 and PE32+
 * layouts by its first field, and then reads its list of data directories. The reader is left just
 * after the last directory entry, which is where PEFile reads the section table.
 */
using System.IO;
using System.Collections;

namespace MSHelpLib.HXS
{
	/// <summary>
	/// Summary description for OptionalHeader.
	/// </summary>
	public class OptionalHeader
	{
		public bool bPE32Plus;
		public ushort Magic;
		public byte MajorLinkerVersion;
		public byte MinorLinkerVersion;
		public uint SizeOfCode;
		public uint SizeOfInitData;
		public uint SizeOfUnInitData;
		public uint AddressOfEntryPoint;
		public uint BaseOfCode;
		public uint BaseOfData;
		public ulong ImageBase;
		public uint SectionAlignment;
		public uint FileAlignment;
		public ushort MajorOperatingSystemVersion;
		public ushort MinorOperatingSystemVersion;
		public ushort MajorImageVersion;
		public ushort MinorImageVersion;
		public ushort MajorSubsystemVersion;
		public ushort MinorSubsystemVersion;
		public uint  Reserved;
		public uint SizeOfImage;
		public uint SizeOfHeaders;
		public uint CheckSum;
		public ushort Subsystem;
		public ushort DLLCharacteristics;
		public ulong SizeOfStackReserve;
		public ulong SizeOfStackCommit;
		public ulong SizeOfHeapReserve;
		public ulong SizeOfHeapCommit;
		public uint LoaderFlags;
		public uint NumberOfRvaAndSizes;
		public ArrayList DataDirectories;
		
		public bool ReadHeader(BinaryReader st)
		{
			Magic = st.ReadUInt16();
			// Any other magic value leaves bPE32Plus as it was, which is false on a new instance,
			// so the PE32 layout is read.
			if ( Magic == 0x10b) //0x10b == 267
			{
				this.bPE32Plus = false;
			}
			if (Magic == 0x20b)//0x20b == 523
			{
				this.bPE32Plus = true;
			}
			MajorLinkerVersion = st.ReadByte();
			MinorLinkerVersion = st.ReadByte();
			SizeOfCode = st.ReadUInt32();
			SizeOfInitData = st.ReadUInt32();
			SizeOfUnInitData = st.ReadUInt32();
			AddressOfEntryPoint = st.ReadUInt32();
			BaseOfCode = st.ReadUInt32();
			// BaseOfData exists only in PE32; PE32+ drops it and widens ImageBase to 8 bytes, so
			// both layouts reach SectionAlignment at byte offset 32.
			if (!bPE32Plus)
				BaseOfData = st.ReadUInt32();
			if (bPE32Plus)
				ImageBase = st.ReadUInt64();
			else
				ImageBase = st.ReadUInt32();
			SectionAlignment = st.ReadUInt32();
			FileAlignment = st.ReadUInt32();
			MajorOperatingSystemVersion = st.ReadUInt16();
			MinorOperatingSystemVersion = st.ReadUInt16();
			MajorImageVersion = st.ReadUInt16();
			MinorImageVersion = st.ReadUInt16();
			MajorSubsystemVersion = st.ReadUInt16();
			MinorSubsystemVersion = st.ReadUInt16();
			Reserved = st.ReadUInt32();
			SizeOfImage = st.ReadUInt32();
			SizeOfHeaders = st.ReadUInt32();
			CheckSum = st.ReadUInt32();
			Subsystem = st.ReadUInt16();
			DLLCharacteristics = st.ReadUInt16();
			// The four stack and heap sizes are 8 bytes each in PE32+ and 4 bytes each in PE32,
			// which makes the fixed part of the header 112 bytes versus 96 bytes.
			if (bPE32Plus)
			{
				SizeOfStackReserve = st.ReadUInt64();
				SizeOfStackCommit = st.ReadUInt64();
				SizeOfHeapReserve = st.ReadUInt64();
				SizeOfHeapCommit = st.ReadUInt64();
			}
			else
			{
				SizeOfStackReserve = st.ReadUInt32();
				SizeOfStackCommit = st.ReadUInt32();
				SizeOfHeapReserve = st.ReadUInt32();
				SizeOfHeapCommit = st.ReadUInt32();
			}
			LoaderFlags = st.ReadUInt32();
			NumberOfRvaAndSizes = st.ReadUInt32();
			DataDirectories = new ArrayList();
			// Each entry is 8 bytes, so 16 directories add 128 bytes; a count above int.MaxValue
			// becomes negative in the cast, and then no entries are read.
			for (int i = 0; i < (int)NumberOfRvaAndSizes; i++)
			{
				DataDirectoryEntry dde = new DataDirectoryEntry();
				dde.ReadHeader(st);
				DataDirectories.Add(dde);
			}
			return true;
		}
	}
}
