using System.IO;

namespace MSHelpLib.HXS
{
	/// <summary>
	/// Summary description for DataDirectoryEntry.
	/// </summary>
	public class DataDirectoryEntry
	{
		public uint RVA;
		public uint Size;
		/// <summary>
		/// Each directory entry is 8 bytes: an RVA and a size.
		/// </summary>
		public bool ReadHeader(BinaryReader st)
		{
			RVA = st.ReadUInt32();
			Size = st.ReadUInt32();
			return true;
		}
	}
}
