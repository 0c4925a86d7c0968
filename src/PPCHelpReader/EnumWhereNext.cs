namespace PPCHelpReader
{
	/// <summary>
	/// What the page window asks for as it closes: the next or previous topic in the contents,
	/// the topic of a chosen link (HTMLView.Link), or nothing more (Close, None).
	/// </summary>
	public enum EnumWhereNext
	{
		None,
		Next,
		Prev,
		Close,
		Link
	}
}
