/*
 * Reads the 64-byte DOS header from the reader's current position, one field at a time in file
 * order, so the reads must not be reordered. PEFile reads this header first and then seeks to
 * lfanew, where the PE signature should be.
 */
using System.IO;

namespace MSHelpLib.HXS
{
	/// <summary>
	/// Summary description for DOSHeader.
	/// </summary>
	public class DOSHeader
	{
		public ushort magic;
		public ushort	cblp;
		public ushort	cp;
		public ushort	crlc;
		public ushort cparhdr;

		public ushort minalloc;
		public ushort maxalloc;
		public ushort ss;
		public ushort sp;
		public ushort csum;
		public ushort ip;
		public ushort cs;
		public ushort lfarlc;
		public ushort ovno;
		public ushort[] res;
		public ushort oemid;
		public ushort oeminfo;
		public ushort[] res2;
		/// <summary>
		/// Offset of the PE signature from the start of the file, stored as the last field of the
		/// header; PEFile seeks to this absolute position.
		/// </summary>
		public uint lfanew;
		
		public bool ReadHeader(BinaryReader st)
		{
			magic = st.ReadUInt16();
			cblp = st.ReadUInt16();
			cp = st.ReadUInt16();
			crlc = st.ReadUInt16();
			cparhdr = st.ReadUInt16();
			minalloc = st.ReadUInt16();
			maxalloc = st.ReadUInt16();
			ss = st.ReadUInt16();
			sp = st.ReadUInt16();
			csum = st.ReadUInt16();
			ip= st.ReadUInt16();
			cs = st.ReadUInt16();
			lfarlc = st.ReadUInt16();
			ovno = st.ReadUInt16();
			res = new ushort[4];
			res[0] = st.ReadUInt16();
			res[1] = st.ReadUInt16();
			res[2] = st.ReadUInt16();
			res[3] = st.ReadUInt16();
			oemid = st.ReadUInt16();
			oeminfo = st.ReadUInt16();
			res2 = new ushort[10];
			res2[0] = st.ReadUInt16();
			res2[1] = st.ReadUInt16();
			res2[2] = st.ReadUInt16();
			res2[3] = st.ReadUInt16();
			res2[4] = st.ReadUInt16();
			res2[5] = st.ReadUInt16();
			res2[6] = st.ReadUInt16();
			res2[7] = st.ReadUInt16();
			res2[8] = st.ReadUInt16();
			res2[9] = st.ReadUInt16();
			lfanew = st.ReadUInt32();
			// Always true; if the stream holds fewer than 64 bytes, BinaryReader throws
			// EndOfStreamException instead.
			return true;
		}
	
	}
}
