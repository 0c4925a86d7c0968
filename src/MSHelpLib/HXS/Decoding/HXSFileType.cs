namespace MSHelpLib.HXS.Decoding
{
	/// <summary>
	/// The two files of a Help 2 title: the index file (.hxi) and the content file (.hxs)
	/// </summary>
	internal enum HXSFileType
	{
		HXI,
		HXS
	}
}
