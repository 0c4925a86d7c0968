namespace ICSharpCode.SharpZipLib.Zip.Compression 
{
/// This class stores the pending output of the Deflater.
public class DeflaterPending : PendingBuffer
	{
	/// <summary>
	/// Pending compressed output is held in a 65536-byte (64 KiB) buffer.
	/// </summary>
	public DeflaterPending() : base(65536)
        {
	}
}
} 
