using System;
using System.IO;
using System.Collections;

namespace MSHelpLib.HXS
{
	/// <summary>
	/// Summary description for PEFile.
	/// </summary>
	public class PEFile
	{
		private BinaryReader st;
		private long m_StartPos;
		DOSHeader dosHeader;
		CoffHeader coffHeader;
		OptionalHeader optionalHeader;
		public ArrayList SectionTable;	    /*  Section table */
	
		
		public PEFile (BinaryReader stream)
		{
			st = stream;
			if (st == null) 
			  throw new System.ArgumentNullException("st", "Parameter st is null");
			m_StartPos = st.BaseStream.Position;
		}
	
		/// <summary>
		/// Reads two bytes and then rewinds to absolute offset 0, so the next header read starts at
		/// the beginning of the file.
		/// </summary>
		public bool IsMZFile()
		{
			byte[] buffer = st.ReadBytes(2) ;
			this.st.BaseStream.Seek(0, SeekOrigin.Begin);
			if ((buffer[0] == 0x4D) && (buffer[1] == 0x5A))//'M' and 'Z'
				return true;
			return false;
		}

		/// <summary>
		/// The header is cached: a second call returns true without reading, so the stream position
		/// does not move.
		/// </summary>
		public bool ReadDosImageHeader()
		{
			if (this.dosHeader != null)
				return true;
			this.dosHeader = new DOSHeader();
			return this.dosHeader.ReadHeader(this.st);//never returns false, only true or throws an exception
		}

		/// <summary>
		/// Not cached, so every call consumes 4 bytes from the current position.
		/// </summary>
		public bool ReadPESig()
		{
			byte[] buffer = st.ReadBytes(4) ;
			
			if ((buffer[0] == 0x50) && 
				(buffer[1] == 0x45) 
				&& (buffer[2] == 0x00) 
				&& (buffer[3] == 0x00))// means "PE\0\0"
				return true;
			return false;
		}

		public bool ReadCOFFHeader()
		{
			if (coffHeader != null)
				return true;
			coffHeader = new CoffHeader();
			return coffHeader.ReadHeader(this.st);//never returns false, only true or throws an exception
		}

		/// <summary>
		/// Needs the COFF header first, because OptionalHeaderSize comes from it. A size of 0
		/// returns true without reading anything.
		/// </summary>
		public bool ReadOptionalHeader()
		{
			if (this.optionalHeader != null)
				return true;
			if (this.coffHeader == null)
				return false;
			if (coffHeader.OptionalHeaderSize == 0)
				return true;
			optionalHeader = new OptionalHeader();
			return optionalHeader.ReadHeader(this.st);//never returns false, only true or throws an exception
		}

		/// <summary>
		/// Section headers are read from the current position, which must be just past the optional
		/// header. A zero NumberOfSections gives an empty table.
		/// </summary>
		public bool ReadSectionHeaders()
		{
			if (this.SectionTable != null)
				return true;
			if (this.coffHeader == null)
				return false;
			this.SectionTable = new ArrayList();
			for (int i = 0; i < coffHeader.NumberOfSections;i++)
			{
				SectionHeader sectionHeader = new SectionHeader();
				sectionHeader.ReadHeader(this.st);
				this.SectionTable.Add(sectionHeader);
			}
			return true;
		}

		public bool MoveToStartOfSection(string SectionName)
		{
			// The order matters: each step reads from where the previous one stopped, and the
			// signature from where the DOS header points.
			if (!this.ReadDosImageHeader())//start at beginning of file
				return false;
			this.st.BaseStream.Seek(this.dosHeader.lfanew, SeekOrigin.Begin);//the PE signature
			if (!this.ReadPESig())
				return false;
			if (!this.ReadCOFFHeader())
				return false;
			if (!this.ReadOptionalHeader())
				return false;//move past the optional headers
			if (!this.ReadSectionHeaders())//move past the section headers & read them
				return false;
			foreach (SectionHeader sh in SectionTable)
			{
				// Names are compared case-insensitively, and the first match in table order wins.
				if ( 0 == sh.FieldName.ToLower().CompareTo(SectionName.ToLower()))
				{
					//found our section!
					this.st.BaseStream.Seek(sh.PointerToRawData, SeekOrigin.Begin);
					return true;
				}
			}
			// No section matched the name.
			return false;
		}
	}
}
