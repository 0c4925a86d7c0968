/*
 * Reads the 20-byte COFF file header that follows the PE signature, one field at a time in file
 * order using BinaryReader's little-endian integers. PEFile then uses NumberOfSections and
 * OptionalHeaderSize to decide its next reads.
 */
using System.IO;

namespace MSHelpLib.HXS
{
	/// <summary>
	/// Summary description for CoffHeader.
	/// </summary>
	public class CoffHeader
	{
		public ushort MachineType;
		public ushort NumberOfSections;
		public uint DateTimeStamp;
		public uint PointerToSymbolTable;
		public uint NumberOfSymbols;
		public ushort OptionalHeaderSize;
		public ushort Characteristics;
	
		public bool ReadHeader(BinaryReader st)
		{
			MachineType= st.ReadUInt16();
			NumberOfSections= st.ReadUInt16();
			DateTimeStamp= st.ReadUInt32();
			PointerToSymbolTable= st.ReadUInt32();
			NumberOfSymbols= st.ReadUInt32();
			OptionalHeaderSize= st.ReadUInt16();
			Characteristics= st.ReadUInt16();
			return true;
		}

	}
}
