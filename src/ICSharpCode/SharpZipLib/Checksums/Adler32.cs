namespace ICSharpCode.SharpZipLib.Checksums
{
	using System;

	/// <summary>
	/// Computes Adler32 checksum for a stream of data. An Adler32
	/// checksum is not as reliable as a CRC32 checksum, but a lot faster to
	/// compute.
	/// 
	/// The specification for Adler32 may be found in RFC 1950.
	/// ZLIB Compressed Data Format Specification version 3.3)
	/// 
	/// 
	/// From that document:
	/// 	
	/// 	"ADLER32 (Adler-32 checksum)
	/// 	This contains a checksum value of the uncompressed data
	/// 	(excluding any dictionary data) computed according to Adler-32
	/// 	algorithm. This algorithm is a 32-bit extension and improvement
	/// 	of the Fletcher algorithm, used in the ITU-T X.224 / ISO 8073
	/// 	standard.
	/// 
	/// 	Adler-32 is composed of two sums accumulated per byte: s1 is
	/// 	the sum of all bytes, s2 is the sum of all s1 values. Both sums
	/// 	are done modulo 65521. s1 is initialized to 1, s2 to zero.  The
	/// 	Adler-32 checksum is stored as s2*65536 + s1 in most-
	/// 	significant-byte first (network) order."
	/// 	
	/// "8.2. The Adler-32 algorithm
	/// 
	/// The Adler-32 algorithm is much faster than the CRC32 algorithm yet
	/// still provides an extremely low probability of undetected errors.
	/// 
	/// The modulo on unsigned long accumulators can be delayed for 5552
	/// bytes, so the modulo operation time is negligible.  If the bytes
	/// are a, b, c, the second sum is 3a + 2b + c + 3, and so is position
	/// and order sensitive."
	/// 
	/// A usage example:
	/// 
	/// Adler32 adler = new Adler32();
	/// adler.Update('a');
	/// Console.WriteLine(adler.Value);         // prints 00620062 for literal "a"
	/// adler.Reset();
	/// adler.Update(Encoding.ASCII.GetBytes("abc"));
	/// Console.WriteLine(adler.Value);         // prints 024d0127
	/// 
	/// </summary>
	public sealed class Adler32 : IChecksum
	{
		/// <summary>
		/// largest prime smaller than 65536
		/// </summary>
		private static readonly uint BASE = 65521;
		
		/// <summary>
		/// the current checksum
		/// </summary>
		uint checksum;
		
		
		
		/// <returns>
		/// returns the Adler32 checksum.
		/// 
		/// </returns>
		public long Value {
			// The value always lies in 0..2^32-1, so the long is never negative.
			get {
				return (long)checksum;
			}
		}
		
		
		/// <summary>
		/// creates a new instance of the Adler32 class.
		/// The checksum starts off with a value of 1.
		/// </summary>
		public Adler32() {
			// A new instance has s1 = 1 and s2 = 0, so an empty input gives the checksum 1.
			Reset();
		}
		
		
		/// <summary>
		/// resets the Adler32 checksum to the initial value.
		/// </summary>
		public void Reset() {
			// s2 lives in the high 16 bits and s1 in the low 16 bits, so 1 means s1 = 1 and s2 =
			// 0.
			checksum = 1;//Initialize to 1
		}
		
		
		/// <summary>
		/// updates the checksum with the int bval.
		/// 
		/// the data in bval is cast to
		/// a byte.
		/// 
		/// </summary>
		/// <param name="bval">
		/// the 8bit byte is taken from the lowest byte in bval
		/// 
		/// </param>
		public void Update(int bval) {
			// We could make a length 1 byte array and call update again, but I
			// would rather not have that overhead
			uint s1 = checksum & 0xFFFF;
			// The sums are unpacked from one uint. Example for 'a' (97) from the start value: s1 =
			// 1 + 97 = 98 = 0x62, s2 = 0 + 98 = 0x62, so the checksum is 0x00620062.
			uint s2 = checksum >> 16;
			
			// Only the low byte of bval counts, so 0x161 updates the same as 0x61.
			s1 = (s1 + ((uint)bval & 0xFF)) % BASE;
			s2 = (s1 + s2) % BASE;
			
			// Both sums are already reduced below 65521, so shifting s2 left by 16 cannot lose
			// bits.
			checksum = (s2 << 16) + s1;
		}

		/// <summary>
		/// updates the checksum with an array of bytes.
		/// 
		/// </summary>
		/// <param name="buffer">
		/// an array of bytes
		/// </param>
		public void Update(byte[] buffer) {
			// A null buffer throws here on buffer.Length rather than in the range check below.
			Update(buffer, 0, buffer.Length);
		}
		
		/// <summary>
		/// Updates the checksum with the bytes taken from the array. 
		///
		/// </summary>
		/// <param name="buf">
		/// an array of bytes
		/// </param>
		/// <param name="off">
		/// the start of the data used for this update
		/// </param>
		/// <param name="len">
		/// the number of bytes to use for this update
		/// </param>
		public void Update(byte[] buf, int off, int len) 
		{
			if ( buf == null ) 
			{
				throw new ArgumentNullException("buf");
			}
			
			// len == 0 passes the check and leaves the checksum unchanged.
			if ( off < 0 || len < 0 || off + len > buf.Length) 
			{
				throw new ArgumentOutOfRangeException();
			}

			// The bytes are summed in blocks of at most 3800. The sums are reduced only once per
			// block, which keeps the uint accumulators from overflowing.
			uint s1 = checksum & 0xFFFF;
			uint s2 = checksum >> 16;
			
			while ( len > 0 ) 
			{
				// We can defer the modulo operation:
				// s1 maximally grows from 65521 to 65521 + 255 * 3800
				// s2 maximally grows by 3800 * median(s1) = 2090079800 < 2^31
				int n = 3800;
				
				if ( n > len ) 
				{
					n = len;
				}
				len -= n;
				
				while ( --n >= 0 ) {
					s1 = s1 + (uint)(buf[off++] & 0xFF);
					s2 = s2 + s1;
				}
				// Get s1 & s2 down to the range 0..BASE
				s1 %= BASE;
				s2 %= BASE;	
			}
			/* Return recombined sums. */
			checksum = (s2 << 16) | s1;
		}

	}
}
