/*
 * Reads one 40-byte section table entry. PEFile reads NumberOfSections of these in a row, matches
 * FieldName case-insensitively and seeks to PointerToRawData of the match.
 */
using System.IO;
using System.Text;

namespace MSHelpLib.HXS
{
	/// <summary>
	/// Summary description for SectionHeader.
	/// </summary>
	public class SectionHeader
	{
		public string FieldName;
		public uint VirtualSize;
		public uint VirtualAddress;
		public uint SizeOfRawData;
		public uint PointerToRawData;
		public uint PointerToRelocations;
		public uint PointerToLineNumbers;
		public ushort NumberOfRelocations;
		public ushort NumberOfLineNumbers;
		public uint Characteristics;
	
		public bool ReadHeader(BinaryReader st)
		{
			byte[] name = st.ReadBytes(8);
			int i=0;
			// The name is cut at its first zero byte, and with no zero all 8 bytes are used; for
			// example, five letters followed by three zeros leave i at 5.
			for (i=0;i<name.Length;i++)
			{
				if (name[i] == 0)
					break;
			}
			FieldName = ASCIIEncoding.ASCII.GetString(name, 0, i);
			VirtualSize = st.ReadUInt32();
			VirtualAddress = st.ReadUInt32();
			SizeOfRawData = st.ReadUInt32();
			PointerToRawData = st.ReadUInt32();
			PointerToRelocations = st.ReadUInt32();
			PointerToLineNumbers = st.ReadUInt32();
			NumberOfRelocations = st.ReadUInt16();
			NumberOfLineNumbers = st.ReadUInt16();
			Characteristics =  st.ReadUInt32();
			return true;//must put return in or it will fail to compile.
		}

	}
}
