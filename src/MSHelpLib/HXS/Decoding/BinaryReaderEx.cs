using System;
using System.IO;
using System.Text;

namespace MSHelpLib.HXS.Decoding
{
	/// <summary>
	/// A BinaryReader over an extracted file that also tells where it stands
	/// </summary>
	internal class BinaryReaderEx : BinaryReader
	{
		public BinaryReaderEx(MemoryStream stream) : base(stream)
		{
		}

		public bool EOF
		{
			get
			{
				return BaseStream.Position >= BaseStream.Length;
			}
		}

		public long Position
		{
			get
			{
				return BaseStream.Position;
			}
		}

		/// <summary>
		/// How much of the stream has been read, 0 to 100
		/// </summary>
		public int PercentageRead
		{
			get
			{
				if (BaseStream.Length == 0)
					return 100;
				return (int)(BaseStream.Position * 100 / BaseStream.Length);
			}
		}

		public long Seek(long offset, SeekOrigin origin)
		{
			return BaseStream.Seek(offset, origin);
		}

		/// <summary>
		/// Reads a string in the given encoding: length bytes, or when length is 0 up to a zero
		/// character (two zero bytes for UTF-16). A zero terminator is read but not returned.
		/// </summary>
		public string ExtractUTF16String(int length, bool zeroTerminated, Encoding encoding)
		{
			int charSize = (encoding is UnicodeEncoding) ? 2 : 1;
			MemoryStream bytes = new MemoryStream();
			if (length > 0)
			{
				byte[] data = ReadBytes(length);
				bytes.Write(data, 0, data.Length);
			}
			else
			{
				while (!EOF)
				{
					byte[] c = ReadBytes(charSize);
					if (c.Length < charSize || (c[0] == 0 && c[c.Length - 1] == 0))
						break;
					bytes.Write(c, 0, c.Length);
				}
			}
			string s = encoding.GetString(bytes.ToArray());
			if (zeroTerminated && s.IndexOf('\0') >= 0)
				s = s.Substring(0, s.IndexOf('\0'));
			return s;
		}
	}
}
