using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace HelpReader.Tests
{
	/// <summary>
	/// Writes a Help 2 container (.hxs or .hxi, ITOL/ITLS): files in the uncompressed section 0
	/// and in the LZX-compressed section 1, whose LZX stream is made of stored (uncompressed-type)
	/// blocks, one a 0x8000-byte frame, with a reset every two frames
	/// </summary>
	internal class HxsWriter
	{
		private const int ChunkSize = 0x2000;
		private const int FrameSize = 0x8000;
		private const string Storage = "::DataSpace/Storage/MSCompressed/";
		// The Help 2 LZX transform
		private static readonly Guid LzxGuid = new Guid("0A9007C6-4076-11D3-8789-0000F8105754");

		private class Entry
		{
			public string Name;
			public int Section;
			public long Offset;
			public long Length;
		}

		private List<Entry> m_Entries = new List<Entry>();
		private MemoryStream m_Section0 = new MemoryStream();
		private MemoryStream m_Section1 = new MemoryStream();

		/// <summary>
		/// Adds a file: compressed puts it in the LZX section
		/// </summary>
		public void Add(string name, byte[] data, bool compressed)
		{
			MemoryStream section = compressed ? m_Section1 : m_Section0;
			m_Entries.Add(new Entry { Name = name, Section = compressed ? 1 : 0, Offset = section.Length, Length = data.Length });
			section.Write(data, 0, data.Length);
		}

		public void Add(string name, string text, bool compressed)
		{
			Add(name, Encoding.UTF8.GetBytes(text), compressed);
		}

		public void Save(string path)
		{
			byte[] uncompressed = m_Section1.ToArray();
			List<long> frames = new List<long>();
			byte[] lzx = Lzx(uncompressed, frames);

			MemoryStream names = new MemoryStream();
			BinaryWriter w = new BinaryWriter(names);
			w.Write((ushort)0);
			w.Write((ushort)2);
			foreach (string section in new string[] { "Uncompressed", "MSCompressed" })
			{
				w.Write((ushort)section.Length);
				w.Write(Encoding.Unicode.GetBytes(section));
				w.Write((ushort)0);
			}
			names.Position = 0;
			w.Write((ushort)(names.Length / 2));
			Add("::DataSpace/NameList", names.ToArray(), false);
			Add(Storage + "Content", lzx, false);
			Add(Storage + "ControlData", Ints(6, 0x43585A4C, 2, 2, 2, 0, 0), false); // "LZXC", version 2, reset interval and window 2 frames
			Add(Storage + "SpanInfo", BitConverter.GetBytes((long)uncompressed.Length), false);
			Add(Storage + "Transform/List", LzxGuid.ToByteArray(), false);

			MemoryStream table = new MemoryStream();
			w = new BinaryWriter(table);
			w.Write(Ints(2, frames.Count, 8, 0x28));
			w.Write((long)uncompressed.Length);
			w.Write((long)lzx.Length);
			w.Write((long)FrameSize);
			foreach (long offset in frames)
				w.Write(offset);
			Add(Storage + "Transform/{" + LzxGuid.ToString().ToUpper() + "}/InstanceData/ResetTable", table.ToArray(), false);

			m_Entries.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
			List<byte[]> chunks = Chunks();

			// Layout: header, section table (5 entries), post-header with CAOL, section 0 (file
			// size), section 1 (IFCM directory), sections 2-4 (empty), then the content
			const int section0 = 0x160;
			long directory = section0 + 0x18;
			long content = directory + 0x20 + (long)chunks.Count * ChunkSize;
			long fileSize = content + m_Section0.Length;

			using (BinaryWriter f = new BinaryWriter(File.Create(path)))
			{
				f.Write(Encoding.ASCII.GetBytes("ITOLITLS"));
				f.Write(Ints(1, 0x28, 5, 0x98 + 0x50));
				f.Write(new Guid("0A9007C1-4076-11D3-8789-0000F8105754").ToByteArray());
				long[] sections = { section0, 0x18, directory, content - directory, content, 0, content, 0, content, 0 };
				foreach (long value in sections)
					f.Write(value);

				// Post-header: directory and directory index information, then CAOL at 0x98
				f.Write(Ints(2, 0x98));
				f.Write(Longs(-1, 0, chunks.Count - 1, 0));
				f.Write(Ints(ChunkSize, 2, 0, 1));
				f.Write(Longs(0, m_Entries.Count, -1, 0, 0, 0));
				f.Write(Ints(0x200, 2, 0, 1));
				f.Write(Longs(0, chunks.Count));
				f.Write(Ints(0x100000, 0x20000));
				f.Write(0L);
				f.Write(Encoding.ASCII.GetBytes("CAOL"));
				f.Write(Ints(2, 0x50, 0, 0, ChunkSize, 0x200, 0x100000, 0x20000, 0, 0, 0));
				f.Write(Encoding.ASCII.GetBytes("ITSF"));
				f.Write(Ints(4, 0x20, 1));
				f.Write(content);
				f.Write(Ints(0, 0x409));

				f.Write(Ints(0x1FE, 0));
				f.Write(fileSize);
				f.Write(Ints(0, 0));

				f.Write(Encoding.ASCII.GetBytes("IFCM"));
				f.Write(Ints(1, ChunkSize, 0x100000, -1, -1, chunks.Count, 0));
				foreach (byte[] chunk in chunks)
					f.Write(chunk);
				f.Write(m_Section0.ToArray());
			}
		}

		/// <summary>
		/// The directory as AOLL listing chunks: a 48-byte header, the entries, free space, and
		/// the number of entries in the chunk's last two bytes
		/// </summary>
		private List<byte[]> Chunks()
		{
			List<byte[]> chunks = new List<byte[]>();
			MemoryStream entries = new MemoryStream();
			int count = 0;
			int first = 0;
			for (int i = 0; i <= m_Entries.Count; i++)
			{
				byte[] entry = null;
				if (i < m_Entries.Count)
				{
					Entry e = m_Entries[i];
					byte[] name = Encoding.UTF8.GetBytes(e.Name);
					MemoryStream m = new MemoryStream();
					EncInt(m, name.Length);
					m.Write(name, 0, name.Length);
					EncInt(m, e.Section);
					EncInt(m, e.Offset);
					EncInt(m, e.Length);
					entry = m.ToArray();
				}
				if (entry == null || 48 + entries.Length + entry.Length + 2 > ChunkSize)
				{
					int number = chunks.Count;
					bool last = entry == null;
					MemoryStream chunk = new MemoryStream(new byte[ChunkSize]);
					BinaryWriter w = new BinaryWriter(chunk);
					w.Write(Encoding.ASCII.GetBytes("AOLL"));
					w.Write((int)(ChunkSize - 48 - entries.Length));
					w.Write(Longs(number, number - 1, last ? -1 : number + 1, first));
					w.Write(Ints(1, 0));
					w.Write(entries.ToArray());
					chunk.Position = ChunkSize - 2;
					w.Write((ushort)count);
					chunks.Add(chunk.ToArray());
					entries = new MemoryStream();
					first = i;
					count = 0;
				}
				if (entry != null)
				{
					entries.Write(entry, 0, entry.Length);
					count++;
				}
			}
			return chunks;
		}

		/// <summary>
		/// An LZX stream of stored blocks, one a frame; notes where each frame starts. Every
		/// frame is whole: the last is padded with zeros, as readers decode whole frames and
		/// take the real length from the reset table.
		/// </summary>
		private static byte[] Lzx(byte[] data, List<long> frames)
		{
			BitWriter bits = new BitWriter();
			for (int start = 0; start < data.Length; start += FrameSize)
			{
				frames.Add(bits.Stream.Length);
				int length = Math.Min(FrameSize, data.Length - start);
				if (frames.Count % 2 == 1)
					bits.Write(0, 1); // reset point: no E8 translation
				bits.Write(3, 3); // stored block
				bits.Write(FrameSize >> 8, 16);
				bits.Write(FrameSize & 0xFF, 8);
				bits.Align();
				bits.Stream.Write(Ints(1, 1, 1), 0, 12); // R0, R1, R2
				bits.Stream.Write(data, start, length);
				bits.Stream.Write(new byte[FrameSize - length], 0, FrameSize - length);
			}
			return bits.Stream.ToArray();
		}

		/// <summary>
		/// LZX bits: most significant first, in 16-bit little-endian words
		/// </summary>
		private class BitWriter
		{
			public MemoryStream Stream = new MemoryStream();
			private int m_Word;
			private int m_Count;

			public void Write(int value, int count)
			{
				for (int i = count - 1; i >= 0; i--)
				{
					m_Word = (m_Word << 1) | ((value >> i) & 1);
					if (++m_Count == 16)
						Flush();
				}
			}

			/// <summary>
			/// Pads with 1 to 16 zero bits to a 16-bit boundary, as a stored block's header ends
			/// </summary>
			public void Align()
			{
				Write(0, 16 - m_Count);
			}

			private void Flush()
			{
				Stream.WriteByte((byte)m_Word);
				Stream.WriteByte((byte)(m_Word >> 8));
				m_Word = 0;
				m_Count = 0;
			}
		}

		private static void EncInt(Stream s, long value)
		{
			int bytes = 1;
			while ((value >> (7 * bytes)) != 0)
				bytes++;
			for (int i = bytes - 1; i >= 0; i--)
				s.WriteByte((byte)(((value >> (7 * i)) & 0x7F) | (i > 0 ? 0x80 : 0)));
		}

		/// <summary>
		/// The values as little-endian 32-bit integers
		/// </summary>
		internal static byte[] Ints(params int[] values)
		{
			byte[] data = new byte[values.Length * 4];
			for (int i = 0; i < values.Length; i++)
				BitConverter.GetBytes(values[i]).CopyTo(data, i * 4);
			return data;
		}

		private static byte[] Longs(params long[] values)
		{
			byte[] data = new byte[values.Length * 8];
			for (int i = 0; i < values.Length; i++)
				BitConverter.GetBytes(values[i]).CopyTo(data, i * 8);
			return data;
		}
	}

	/// <summary>
	/// Builds the binary index files of a Help 2 title the way HXSFile reads them: $System naming
	/// the binary table of contents, $Strings, $URLSTR, $TOPICS, the table of contents and the
	/// keyword index K/$LEAVES
	/// </summary>
	internal class Help2Index
	{
		public const string TocName = "/$INDEX/$TOC";

		private MemoryStream m_Strings = new MemoryStream();
		private MemoryStream m_Urls = new MemoryStream();
		private MemoryStream m_Topics = new MemoryStream();
		private MemoryStream m_Toc = new MemoryStream();
		private MemoryStream m_Leaves = new MemoryStream();
		private int m_TocId;
		private int m_Parent;

		public Help2Index()
		{
			// Headers: 4 bytes of $Strings, 2 of $URLSTR, 0x30 of the table of contents; topic 0
			// stays unused, as the table of contents takes 0 for "no topic"
			Write(m_Strings, new byte[4]);
			Write(m_Urls, new byte[2]);
			Write(m_Toc, new byte[0x30]);
			Write(m_Topics, new byte[16]);
		}

		/// <summary>
		/// A topic: its title and its page; returns its id
		/// </summary>
		public int Topic(string title, string url)
		{
			// $URLSTR record: its size, 10 bytes, the zero-terminated URL
			int urlAt = (int)m_Urls.Length;
			byte[] text = Text(url);
			Write(m_Urls, HxsWriter.Ints(4 + 10 + text.Length));
			Write(m_Urls, new byte[10]);
			Write(m_Urls, text);
			Write(m_Topics, HxsWriter.Ints(String(title), urlAt, 0, 0));
			return (int)(m_Topics.Length / 16) - 1;
		}

		/// <summary>
		/// A table of contents entry: a topic, or for topic 0 a title without a page; opens
		/// makes the entries that follow its children (flags 1 and 8); closesTo, when not 0,
		/// names the entry whose children follow this one (flag 16)
		/// </summary>
		public void TocEntry(int topic, string title, bool opens, int closesTo = 0)
		{
			m_TocId++;
			if (closesTo != 0)
				m_Parent = closesTo;
			Write(m_Toc, HxsWriter.Ints(topic, topic == 0 ? String(title) : 0, 0, (opens ? 9 : 0) | (closesTo != 0 ? 16 : 0), m_TocId, m_Parent, 0, 0));
			if (opens)
				m_Parent = m_TocId;
		}

		/// <summary>
		/// A keyword and the topics it links to: size, depth 0, control bits 4 (has topics),
		/// number of topics, the keyword, the topic ids
		/// </summary>
		public void Keyword(string term, params int[] topics)
		{
			byte[] text = Text(term);
			int size = 6 + text.Length + 4 * topics.Length;
			Write(m_Leaves, new byte[] { (byte)size, (byte)(size >> 8), 0, 4, (byte)topics.Length, 0 });
			Write(m_Leaves, text);
			Write(m_Leaves, HxsWriter.Ints(topics));
		}

		/// <summary>
		/// Adds the files, in the LZX section
		/// </summary>
		public void AddTo(HxsWriter hxs)
		{
			MemoryStream system = new MemoryStream();
			Write(system, HxsWriter.Ints(8));
			Write(system, Text(TocName));
			hxs.Add("/$INDEX/$System", system.ToArray(), true);
			hxs.Add("/$INDEX/$Strings", m_Strings.ToArray(), true);
			hxs.Add("/$INDEX/$URLSTR", m_Urls.ToArray(), true);
			hxs.Add("/$INDEX/$TOPICS", m_Topics.ToArray(), true);
			hxs.Add(TocName, m_Toc.ToArray(), true);
			hxs.Add("/$INDEX/K/$LEAVES", m_Leaves.ToArray(), true);
		}

		/// <summary>
		/// Adds a string to $Strings; returns its offset
		/// </summary>
		private int String(string s)
		{
			int at = (int)m_Strings.Length;
			Write(m_Strings, Text(s));
			return at;
		}

		private static byte[] Text(string s)
		{
			return Encoding.UTF8.GetBytes(s + "\0");
		}

		private static void Write(MemoryStream stream, byte[] data)
		{
			stream.Write(data, 0, data.Length);
		}
	}
}
