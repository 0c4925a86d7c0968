using System;
using System.IO;

namespace MSHelpLib.BaseCode
{
	/// <summary>
	/// The uncompressed bytes of an LZX-compressed content section of a .chm or .hxs container
	/// </summary>
	public class LZXSection
	{
		private Stream m_Stream;
		private long m_ContentOffset;
		private long m_ContentLength;
		private long m_Length;
		private long[] m_FrameOffsets;
		private int m_FramesPerReset;
		private LZXDecoder m_Decoder;

		// The frame the decoder gives next, -1 when it must start at a reset point
		private long m_NextFrame = -1;
		// The last frame decoded
		private byte[] m_Frame = new byte[LZXDecoder.FrameSize];
		private long m_FrameIndex = -1;

		/// <summary>
		/// Opens a section from its place in the container, its control data ("LZXC") and its reset table
		/// </summary>
		public LZXSection(Stream stream, long contentOffset, long contentLength, byte[] controlData, byte[] resetTable)
		{
			m_Stream = stream;
			m_ContentOffset = contentOffset;
			m_ContentLength = contentLength;

			// ControlData: size in DWORDs, "LZXC", version, reset interval, window size, cache size
			if (controlData == null || controlData.Length < 20 || controlData[4] != 'L' || controlData[5] != 'Z' || controlData[6] != 'X' || controlData[7] != 'C')
				throw new InvalidDataException("LZX control data not found");
			uint version = BitConverter.ToUInt32(controlData, 8);
			long resetInterval = BitConverter.ToUInt32(controlData, 12);
			long windowSize = BitConverter.ToUInt32(controlData, 16);
			if (version == 2)
			{
				resetInterval *= LZXDecoder.FrameSize;
				windowSize *= LZXDecoder.FrameSize;
			}
			int windowBits = 15;
			while (windowBits < 21 && (1L << windowBits) < windowSize)
				windowBits++;

			// ResetTable: version, entry count, entry size, header size, uncompressed length,
			// compressed length, frame size, then the compressed offset of each frame
			int entries = BitConverter.ToInt32(resetTable, 4);
			int entrySize = BitConverter.ToInt32(resetTable, 8);
			int headerSize = BitConverter.ToInt32(resetTable, 12);
			m_Length = BitConverter.ToInt64(resetTable, 16);
			m_FrameOffsets = new long[entries];
			for (int i = 0; i < entries; i++)
			{
				int at = headerSize + i * entrySize;
				m_FrameOffsets[i] = entrySize == 8 ? BitConverter.ToInt64(resetTable, at) : BitConverter.ToUInt32(resetTable, at);
			}

			m_FramesPerReset = (int)(resetInterval / LZXDecoder.FrameSize);
			if (m_FramesPerReset <= 0)
				m_FramesPerReset = int.MaxValue;

			m_Decoder = new LZXDecoder(windowBits);
		}

		/// <summary>
		/// The uncompressed bytes [offset, offset + length)
		/// </summary>
		public byte[] Read(long offset, long length)
		{
			if (offset < 0 || length < 0 || offset + length > m_Length)
				throw new ArgumentOutOfRangeException("offset");

			byte[] result = new byte[length];
			long done = 0;
			while (done < length)
			{
				long pos = offset + done;
				long frame = pos / LZXDecoder.FrameSize;
				GetFrame(frame);
				int inFrame = (int)(pos - frame * LZXDecoder.FrameSize);
				int count = (int)Math.Min(length - done, FrameLength(frame) - inFrame);
				Buffer.BlockCopy(m_Frame, inFrame, result, (int)done, count);
				done += count;
			}
			return result;
		}

		private int FrameLength(long frame)
		{
			return (int)Math.Min(LZXDecoder.FrameSize, m_Length - frame * LZXDecoder.FrameSize);
		}

		/// <summary>
		/// Puts the given frame into m_Frame, decoding from its reset point unless the decoder
		/// already stands at or before it in the same interval
		/// </summary>
		private void GetFrame(long frame)
		{
			if (frame == m_FrameIndex)
				return;

			if (m_NextFrame < 0 || frame < m_NextFrame || frame / m_FramesPerReset != m_NextFrame / m_FramesPerReset)
				m_NextFrame = frame - frame % m_FramesPerReset;

			while (m_NextFrame <= frame)
			{
				long next = m_NextFrame;
				// Left at -1 if decoding fails, so the next read starts again at a reset point
				m_NextFrame = -1;
				m_FrameIndex = -1;
				if (next % m_FramesPerReset == 0)
					StartInterval(next);
				m_Decoder.DecodeFrame(m_Frame, 0, FrameLength(next));
				m_FrameIndex = next;
				m_NextFrame = next + 1;
			}
		}

		/// <summary>
		/// Reads the compressed bytes of the reset interval that starts at the given frame and
		/// resets the decoder
		/// </summary>
		private void StartInterval(long frame)
		{
			long start = m_FrameOffsets[frame];
			long end = m_ContentLength;
			long next = frame + m_FramesPerReset;
			if (next < m_FrameOffsets.Length)
				end = m_FrameOffsets[next];

			byte[] input = ContainerStream.ReadBytes(m_Stream, m_ContentOffset + start, end - start, "LZX content");
			m_Decoder.Reset();
			m_Decoder.SetInput(input, 0, input.Length);
		}
	}
}
