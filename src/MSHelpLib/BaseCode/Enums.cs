using System;

namespace MSHelpLib.BaseCode
{
	/// <summary>
	/// Status levels used while the search index is built
	/// </summary>
	public enum ProgressBarStatus
	{
		Index = 0,
		ProcessFile = 1
	}

	/// <summary>
	/// Status levels of page processing; the reader shows each level in its own label
	/// </summary>
	public enum ProcessingLevel
	{
		Applictation_Level = 0,
		FilesList_Level = 1,
		File_Level = 2
	}

	public enum IndexType
	{
		None,
		KeywordLinks,
		AssociativeLinks
	}

	/// <summary>
	/// Page processing options; the reader adds these bits for its registry options
	/// </summary>
	[Flags]
	public enum HelpFlags
	{
		MSHELP_FLAG_DELETE_CACHE = 32,
		MSHELP_FLAG_STRIP_XML_TAGS = 64,
		MSHELP_FLAG_STRIP_JAVASCRIPT = 128,
		MSHELP_FLAG_HTTPDECODE_PAGE = 1024,
		MSHELP_FLAG_STRIPIMAGES_AND_LINKS_FROM_XML = 2048
	}

	/// <summary>
	/// How a help file is opened. Bit 1 (system data only) and bits 8 and 16 (build the search
	/// index, 16 also saves it) are read by BaseHelpFile too.
	/// </summary>
	[Flags]
	public enum ParseFlags
	{
		Defaults = 2,
		ReadQuickLoadCache = 4,
		ReadIndexTree = 8,
		WriteQuickLoadCache = 16
	}
}
