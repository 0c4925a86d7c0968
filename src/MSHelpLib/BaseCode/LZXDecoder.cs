using System;
using System.IO;

namespace MSHelpLib.BaseCode
{
	/// <summary>
	/// LZX decompressor as .chm and .hxs files use it: output comes in frames of 0x8000 bytes,
	/// and the caller resets the decoder at each reset-table interval
	/// </summary>
	public class LZXDecoder
	{
		/// <summary>
		/// Uncompressed size of one frame
		/// </summary>
		public const int FrameSize = 0x8000;

		private const int BlockVerbatim = 1;
		private const int BlockAligned = 2;
		private const int BlockUncompressed = 3;
		private const int MaxMainElements = 256 + 50 * 8;
		private const int LengthElements = 249;

		private static readonly int[] extraBits = new int[50];
		private static readonly uint[] positionBase = new uint[51];

		private byte[] window;
		private int windowMask;
		private int windowPos;
		private int framePos;
		private int mainElements;

		private uint R0, R1, R2;
		private bool headerRead;
		private int e8FileSize;
		private int e8Pos;
		private int frameCount;
		private int blockType;
		private int blockLength;
		private int blockRemaining;

		private byte[] preLens = new byte[20];
		private byte[] mainLens = new byte[MaxMainElements];
		private byte[] lengthLens = new byte[LengthElements];
		private byte[] alignedLens = new byte[8];
		private HuffTable preTable = new HuffTable();
		private HuffTable mainTable = new HuffTable();
		private HuffTable lengthTable = new HuffTable();
		private HuffTable alignedTable = new HuffTable();

		private byte[] input;
		private int inPos;
		private int inEnd;
		private uint bitBuf;
		private int bitCount;

		static LZXDecoder()
		{
			for (int i = 0; i < extraBits.Length; i++)
				extraBits[i] = i < 4 ? 0 : Math.Min((i - 2) / 2, 17);
			for (int i = 0; i < extraBits.Length; i++)
				positionBase[i + 1] = positionBase[i] + (1u << extraBits[i]);
		}

		/// <summary>
		/// Creates a decoder for a window of 2^windowBits bytes (15..21)
		/// </summary>
		public LZXDecoder(int windowBits)
		{
			if (windowBits < 15 || windowBits > 21)
				throw new ArgumentOutOfRangeException("windowBits");

			window = new byte[1 << windowBits];
			windowMask = window.Length - 1;
			int slots = windowBits == 21 ? 50 : (windowBits == 20 ? 42 : windowBits * 2);
			mainElements = 256 + slots * 8;
			Reset();
		}

		/// <summary>
		/// Starts afresh, as at a reset point of the compressed stream
		/// </summary>
		public void Reset()
		{
			R0 = R1 = R2 = 1;
			headerRead = false;
			e8FileSize = 0;
			e8Pos = 0;
			frameCount = 0;
			blockType = 0;
			blockLength = 0;
			blockRemaining = 0;
			windowPos = 0;
			framePos = 0;
			Array.Clear(mainLens, 0, mainLens.Length);
			Array.Clear(lengthLens, 0, lengthLens.Length);
		}

		/// <summary>
		/// Sets the compressed bytes the next frames are read from
		/// </summary>
		public void SetInput(byte[] data, int offset, int length)
		{
			input = data;
			inPos = offset;
			inEnd = offset + length;
			bitBuf = 0;
			bitCount = 0;
		}

		/// <summary>
		/// Decodes the next frame (FrameSize bytes, or fewer for the last frame) into output
		/// </summary>
		public void DecodeFrame(byte[] output, int outputOffset, int frameLength)
		{
			if (!headerRead)
			{
				if (ReadBits(1) == 1)
				{
					int high = ReadBits(16);
					e8FileSize = (high << 16) | ReadBits(16);
				}
				headerRead = true;
			}

			int todo = framePos + frameLength - windowPos;
			while (todo > 0)
			{
				if (blockRemaining == 0)
					ReadBlockHeader();

				int run = Math.Min(blockRemaining, todo);
				int done = blockType == BlockUncompressed ? CopyStored(run) : DecodeRun(run);
				if (done > blockRemaining)
					throw new InvalidDataException("LZX: match runs past the end of its block");
				blockRemaining -= done;
				todo -= done;
			}

			Buffer.BlockCopy(window, framePos, output, outputOffset, frameLength);

			if (e8FileSize != 0)
			{
				if (frameLength > 10 && frameCount < 32768)
					UndoE8(output, outputOffset, frameLength);
				e8Pos += frameLength;
			}
			frameCount++;

			// The next frame starts on a 16-bit boundary of the input
			RemoveBits(bitCount & 15);

			framePos += frameLength;
			if (framePos == window.Length)
				framePos = 0;
			if (windowPos == window.Length)
				windowPos = 0;
		}

		/// <summary>
		/// Turns the absolute call targets of E8 (x86 call) bytes back into relative ones
		/// </summary>
		private void UndoE8(byte[] data, int start, int length)
		{
			int curpos = e8Pos;
			int end = start + length - 10;
			int i = start;
			while (i < end)
			{
				if (data[i++] != 0xE8)
				{
					curpos++;
					continue;
				}

				int abs = data[i] | (data[i + 1] << 8) | (data[i + 2] << 16) | (data[i + 3] << 24);
				if (abs >= -curpos && abs < e8FileSize)
				{
					int rel = abs >= 0 ? abs - curpos : abs + e8FileSize;
					data[i] = (byte)rel;
					data[i + 1] = (byte)(rel >> 8);
					data[i + 2] = (byte)(rel >> 16);
					data[i + 3] = (byte)(rel >> 24);
				}
				i += 4;
				curpos += 5;
			}
		}

		private void ReadBlockHeader()
		{
			// An odd-sized stored block is followed by one padding byte
			if (blockType == BlockUncompressed && (blockLength & 1) == 1)
				inPos++;

			blockType = ReadBits(3);
			int high = ReadBits(16);
			blockLength = (high << 8) | ReadBits(8);
			blockRemaining = blockLength;

			switch (blockType)
			{
				case BlockAligned:
					for (int i = 0; i < 8; i++)
						alignedLens[i] = (byte)ReadBits(3);
					alignedTable.Build(alignedLens, 8);
					ReadTrees();
					break;
				case BlockVerbatim:
					ReadTrees();
					break;
				case BlockUncompressed:
					// Skip 1 to 16 bits to reach a 16-bit boundary, then read R0, R1, R2 as bytes
					EnsureBits(16);
					if (bitCount > 16)
						inPos -= 2;
					bitBuf = 0;
					bitCount = 0;
					R0 = ReadUInt32();
					R1 = ReadUInt32();
					R2 = ReadUInt32();
					break;
				default:
					throw new InvalidDataException("LZX: bad block type " + blockType);
			}
		}

		private void ReadTrees()
		{
			ReadLengths(mainLens, 0, 256);
			ReadLengths(mainLens, 256, mainElements);
			mainTable.Build(mainLens, mainElements);
			ReadLengths(lengthLens, 0, LengthElements);
			lengthTable.Build(lengthLens, LengthElements);
		}

		/// <summary>
		/// Reads code lengths [first, last) as deltas from their old values, through a pretree
		/// </summary>
		private void ReadLengths(byte[] lens, int first, int last)
		{
			for (int i = 0; i < 20; i++)
				preLens[i] = (byte)ReadBits(4);
			preTable.Build(preLens, 20);

			int x = first;
			while (x < last)
			{
				int z = DecodeSymbol(preTable);
				int count = 1;
				int value;
				if (z == 17)
				{
					count = ReadBits(4) + 4;
					value = 0;
				}
				else if (z == 18)
				{
					count = ReadBits(5) + 20;
					value = 0;
				}
				else if (z == 19)
				{
					count = ReadBits(1) + 4;
					z = DecodeSymbol(preTable);
					value = (lens[x] - z + 17) % 17;
				}
				else
				{
					value = (lens[x] - z + 17) % 17;
				}

				while (count-- > 0 && x < lens.Length)
					lens[x++] = (byte)value;
			}
		}

		/// <summary>
		/// Decodes at least run bytes of a verbatim or aligned block; returns the number decoded
		/// </summary>
		private int DecodeRun(int run)
		{
			int done = 0;
			while (done < run)
			{
				int sym = DecodeSymbol(mainTable);
				if (sym < 256)
				{
					window[windowPos++] = (byte)sym;
					done++;
					continue;
				}

				sym -= 256;
				int matchLength = sym & 7;
				if (matchLength == 7)
					matchLength += DecodeSymbol(lengthTable);
				matchLength += 2;

				int slot = sym >> 3;
				uint offset;
				if (slot == 0)
				{
					offset = R0;
				}
				else if (slot == 1)
				{
					offset = R1;
					R1 = R0;
					R0 = offset;
				}
				else if (slot == 2)
				{
					offset = R2;
					R2 = R0;
					R0 = offset;
				}
				else
				{
					int extra = extraBits[slot];
					offset = positionBase[slot] - 2;
					if (blockType == BlockAligned && extra >= 3)
					{
						offset += (uint)ReadBits(extra - 3) << 3;
						offset += (uint)DecodeSymbol(alignedTable);
					}
					else
					{
						offset += (uint)ReadBits(extra);
					}
					R2 = R1;
					R1 = R0;
					R0 = offset;
				}

				if (windowPos + matchLength > window.Length || offset > window.Length)
					throw new InvalidDataException("LZX: match outside the window");

				int src = (windowPos - (int)offset) & windowMask;
				for (int i = 0; i < matchLength; i++)
				{
					window[windowPos++] = window[src];
					src = (src + 1) & windowMask;
				}
				done += matchLength;
			}
			return done;
		}

		/// <summary>
		/// Copies run bytes of a stored block into the window
		/// </summary>
		private int CopyStored(int run)
		{
			if (inPos + run > inEnd)
				throw new InvalidDataException("LZX: stored block past the end of the input");
			Buffer.BlockCopy(input, inPos, window, windowPos, run);
			inPos += run;
			windowPos += run;
			return run;
		}

		private uint ReadUInt32()
		{
			if (inPos + 4 > inEnd)
				throw new InvalidDataException("LZX: input too short");
			uint value = (uint)(input[inPos] | (input[inPos + 1] << 8) | (input[inPos + 2] << 16) | (input[inPos + 3] << 24));
			inPos += 4;
			return value;
		}

		/// <summary>
		/// Fills the bit buffer with 16-bit little-endian words (zeros past the input's end)
		/// </summary>
		private void EnsureBits(int count)
		{
			while (bitCount < count)
			{
				int word = 0;
				if (inPos < inEnd)
					word = input[inPos];
				if (inPos + 1 < inEnd)
					word |= input[inPos + 1] << 8;
				inPos += 2;
				bitBuf |= (uint)word << (16 - bitCount);
				bitCount += 16;
			}
		}

		private void RemoveBits(int count)
		{
			bitBuf <<= count;
			bitCount -= count;
		}

		private int ReadBits(int count)
		{
			if (count == 0)
				return 0;
			EnsureBits(count);
			int value = (int)(bitBuf >> (32 - count));
			RemoveBits(count);
			return value;
		}

		private int DecodeSymbol(HuffTable table)
		{
			if (table.Bits == 0)
				throw new InvalidDataException("LZX: symbol from an empty tree");
			EnsureBits(table.Bits);
			int sym = table.Symbols[bitBuf >> (32 - table.Bits)];
			if (sym == 0xFFFF)
				throw new InvalidDataException("LZX: bad Huffman code");
			RemoveBits(table.Lengths[sym]);
			return sym;
		}

		/// <summary>
		/// Canonical Huffman decoding table indexed by the next Bits bits of input
		/// </summary>
		private class HuffTable
		{
			public int Bits;
			public ushort[] Symbols;
			public byte[] Lengths;

			public void Build(byte[] lens, int count)
			{
				Lengths = lens;
				Bits = 0;
				for (int i = 0; i < count; i++)
					Bits = Math.Max(Bits, lens[i]);
				if (Bits == 0)
					return;

				int size = 1 << Bits;
				if (Symbols == null || Symbols.Length < size)
					Symbols = new ushort[size];
				for (int i = 0; i < size; i++)
					Symbols[i] = 0xFFFF;

				int code = 0;
				for (int len = 1; len <= Bits; len++)
				{
					for (int sym = 0; sym < count; sym++)
					{
						if (lens[sym] != len)
							continue;
						int fill = 1 << (Bits - len);
						int start = code * fill;
						if (start + fill > size)
							throw new InvalidDataException("LZX: over-full Huffman tree");
						for (int i = 0; i < fill; i++)
							Symbols[start + i] = (ushort)sym;
						code++;
					}
					code <<= 1;
				}
			}
		}
	}
}
