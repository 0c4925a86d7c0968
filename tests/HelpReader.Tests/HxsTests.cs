/*
 * Each test builds a small Help 2 archive in its own temp folder with HxsWriter, opens it through
 * HelpSystem, and checks the contents tree, keywords, full-text search, page extraction or
 * quick-load cache. Write lays down the pages and picks the index form: a binary .hxi beside
 * help.hxs, or text .hxt and .hxk inside it. xUnit creates a new instance per test, so the
 * constructor's folder and Dispose's recursive delete bracket exactly one test. Open fails the
 * test at once if HelpSystem cannot open the file.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using MSHelpLib;
using MSHelpLib.BaseCode;
using Xunit;

namespace HelpReader.Tests
{
	/// <summary>
	/// Help 2 files written by HxsWriter, opened through HelpSystem as the reader opens them
	/// </summary>
	public class HxsTests : IDisposable
	{
		private const string Intro = "<html><head><link rel=\"stylesheet\" href=\"style.css\"></head>\n<body><img src=\"dot.gif\">\n<p>Welcome to the help file</p>\n</body></html>\n";
		private static readonly byte[] Gif = { 0x47, 0x49, 0x46, 0x38, 0x39, 0x61, 1, 0, 1, 0, 0, 0, 0, 0x3B };

		private readonly string m_Dir = Path.Combine(Path.GetTempPath(), "hxstest" + Guid.NewGuid().ToString("N"));
		private readonly string m_Hxs;

		public HxsTests()
		{
			Directory.CreateDirectory(m_Dir);
			m_Hxs = Path.Combine(m_Dir, "help.hxs");
		}

		public void Dispose()
		{
			Directory.Delete(m_Dir, true);
		}

		/// <summary>
		/// Writes help.hxs with the pages and either help.hxi with the binary index files or,
		/// in the .hxs, the text .hxt and .hxk. The padding puts setup.htm across the reset
		/// point at frame 2 of the LZX section.
		/// </summary>
		private void Write(bool binary)
		{
			HxsWriter hxs = new HxsWriter();
			hxs.Add("/html/intro.htm", Intro, true);
			// Intro plus this padding is always 0x10000 - 10 = 65526 characters, whatever Intro's
			// length. So setup.htm begins 10 bytes before 65536 and runs across that point.
			hxs.Add("/html/pad.txt", new string(' ', 0x10000 - 10 - Intro.Length), true);
			hxs.Add("/html/setup.htm", "<html><body><h1>Setup</h1>\n<p>A purple giraffe installs the reader.</p>\n</body></html>\n", true);
			hxs.Add("/html/tips.htm", "<html><body><h1>Tips</h1>\n<p>Choose purple text.</p>\n</body></html>\n", true);
			// Stored as code page 1252 bytes with no UTF-8 mark, so the é is the single byte 0xE9
			// and reads back correctly only when decoded in that code page.
			hxs.Add("/html/notes.html", System.Text.Encoding.GetEncoding(1252).GetBytes("<html><body><p>Caf\u00e9 orchids</p></body></html>\n"), true);
			hxs.Add("/html/dot.gif", Gif, false);
			hxs.Add("/html/style.css", "body { font-family: sans-serif; }", false);
			if (binary)
			{
				Help2Index index = new Help2Index();
				// Topic returns the id that the later TocEntry and Keyword calls refer to.
				int intro = index.Topic("Introduction", "html/intro.htm");
				int setup = index.Topic("Setup", "html/setup.htm");
				int tips = index.Topic("Tips", "html/tips.htm");
				index.TocEntry(intro, null, false);
				// Id 0 with a title and true opens a level that has no topic; AssertContents
				// expects Setup and Tips under it.
				index.TocEntry(0, "Using the reader", true);
				index.TocEntry(setup, null, false);
				index.TocEntry(tips, null, false);
				index.Keyword("installing", setup);
				// One keyword may list several topics. In the binary form "purple" gets a child
				// per topic, Setup then Tips, as KeywordsFromBinaryIndex checks.
				index.Keyword("purple", setup, tips);
				HxsWriter hxi = new HxsWriter();
				index.AddTo(hxi);
				// The .hxi shares help.hxs's base name. QuickLoadArchiveIsReadBack deletes it by
				// this same path.
				hxi.Save(Path.ChangeExtension(m_Hxs, ".hxi"));
			}
			else
			{
				hxs.Add("/help.hxt", "<?xml version=\"1.0\"?>\n<!DOCTYPE HelpTOC>\n<HelpTOC DTDVersion=\"1.0\">\n"
					+ "<HelpTOCNode Title=\"Introduction\" Url=\"html/intro.htm\"/>\n<HelpTOCNode Title=\"Using the reader\">\n"
					+ "<HelpTOCNode Title=\"Setup\" Url=\"html/setup.htm\"/>\n<HelpTOCNode Title=\"Tips\" Url=\"html/tips.htm\"/>\n"
					+ "</HelpTOCNode>\n</HelpTOC>\n", true);
				// "giraffe" and "violet" nest under "purple", and "violet" has no Jump. The file
				// lists purple before installing, yet AssertKeywords expects installing first.
				hxs.Add("/help.hxk", "<?xml version=\"1.0\"?>\n<!DOCTYPE HelpIndex>\n<HelpIndex Name=\"K\" DTDVersion=\"1.0\">\n"
					+ "<Keyword Term=\"purple\"><Jump Url=\"html/tips.htm\"></Jump><Keyword Term=\"giraffe\"><Jump Url=\"html/setup.htm\"/></Keyword><Keyword Term=\"violet\"/></Keyword>\n"
					+ "<Keyword Term=\"installing\"><Jump Url=\"html/setup.htm\"/></Keyword>\n</HelpIndex>\n", false);
			}
			hxs.Save(m_Hxs);
		}

		private HelpSystem Open(ParseFlags flags)
		{
			HelpSystem helpSystem = new HelpSystem();
			Assert.True(helpSystem.Open(m_Hxs, (int)flags));
			return helpSystem;
		}

		private static string[] Names(ArrayList items)
		{
			return items.Cast<TOCItem>().Select(i => i.Name).ToArray();
		}

		private void AssertContents(HelpSystem helpSystem)
		{
			Assert.True(helpSystem.HasTableOfContents);
			ArrayList toc = ((BaseHelpFile)helpSystem.GetHelpFile(0)).TOC;
			Assert.Equal(new[] { "Introduction", "Using the reader" }, Names(toc));
			TOCItem folder = (TOCItem)toc[1];
			Assert.Equal(new[] { "Setup", "Tips" }, Names(folder.Children));
			Assert.Same(folder, ((TOCItem)folder.Children[0]).Parent);
			// The URL is ms-help:, then m_Hxs exactly as passed to Open, then the page path after
			// "::".
			Assert.Equal("ms-help:" + m_Hxs + "::/html/setup.htm", ((TOCItem)folder.Children[0]).Url);
		}

		private static IndexItem2 AssertKeywords(HelpSystem helpSystem)
		{
			ArrayList keywords = helpSystem.Index.KLinks;
			Assert.Equal(new[] { "installing", "purple" }, keywords.Cast<IndexItem2>().Select(i => i.Title).ToArray());
			Assert.EndsWith("html/setup.htm", ((IndexItem2)keywords[0]).FullURL);
			return (IndexItem2)keywords[1];
		}

		[Fact]
		public void ContentsFromBinaryIndex()
		{
			Write(true);
			AssertContents(Open(ParseFlags.Defaults));
		}

		[Fact]
		public void ContentsFromHxt()
		{
			Write(false);
			HelpSystem helpSystem = Open(ParseFlags.Defaults);
			AssertContents(helpSystem);
			// A file without A-links is disposed of
			((IDisposable)helpSystem.GetHelpFile(0)).Dispose();
		}

		[Fact]
		public void BinaryContentsCountRecordsThatMakeNoEntry()
		{
			Write(true);
			// A missing topic that opens a level, and a topic and a name that are placeholders,
			// make no entry; the ids after them still match the parent fields
			Help2Index index = new Help2Index();
			int setup = index.Topic("Setup", "html/setup.htm");
			int zero = index.Topic("0", "html/tips.htm");
			index.TocEntry(setup, null, false);
			index.TocEntry(99, null, true);
			index.TocEntry(zero, null, false);
			index.TocEntry(0, "0", false);
			index.TocEntry(0, "Folder", true);
			index.TocEntry(0, "Sub", true);
			// Records count from 0 with skipped ones included: Folder is record 4 and Sub is
			// record 5, so the 5 here puts this Setup under Sub.
			index.TocEntry(setup, null, false, 5);
			index.TocEntry(0, "Last", false);
			HxsWriter hxi = new HxsWriter();
			index.AddTo(hxi);
			hxi.Save(Path.ChangeExtension(m_Hxs, ".hxi"));

			ArrayList toc = ((BaseHelpFile)Open(ParseFlags.Defaults).GetHelpFile(0)).TOC;
			Assert.Equal(new[] { "Setup", "Folder" }, Names(toc));
			TOCItem folder = (TOCItem)toc[1];
			Assert.Equal(new[] { "Sub", "Last" }, Names(folder.Children));
			Assert.Equal(new[] { "Setup" }, Names(((TOCItem)folder.Children[0]).Children));
		}

		[Fact]
		public void KeywordsFromBinaryIndex()
		{
			Write(true);
			IndexItem2 purple = AssertKeywords(Open(ParseFlags.Defaults));
			Assert.Equal("ms-help:" + m_Hxs + "::/html/setup.htm", ((IndexItem2)purple.Children[0]).FullURL);
			Assert.Equal(new[] { "Setup", "Tips" }, purple.Children.Cast<IndexItem2>().Select(i => i.Title).ToArray());
		}

		[Fact]
		public void KeywordsFromHxk()
		{
			Write(false);
			IndexItem2 purple = AssertKeywords(Open(ParseFlags.Defaults));
			// Keywords from the .hxk keep the Jump Url as written, so FullURL has the bare name
			// help.hxs and no leading slash, unlike the binary form's full path.
			Assert.Equal("ms-help:help.hxs::html/tips.htm", purple.FullURL);
			Assert.Equal("giraffe", ((IndexItem2)purple.Children[0]).Title);
		}

		[Fact]
		public void SearchFindsThePageWithBothWords()
		{
			Write(true);
			HelpSystem helpSystem = Open(ParseFlags.Defaults | ParseFlags.ReadIndexTree);
			helpSystem.InitSearch();
			SearchResultsTable hits = helpSystem.PerformSearch("purple giraffe");
			Assert.Single(hits.Rows);
			Assert.Equal("ms-help:" + m_Hxs + "::/html/setup.htm", ((SearchResultsRow)hits.Rows[0]).URL);
			// A .html page is indexed too; repeated and trailing spaces only part words
			Assert.Single(helpSystem.PerformSearch("orchids").Rows);
			Assert.Single(helpSystem.PerformSearch("purple  giraffe ").Rows);
		}

		[Fact]
		public void SearchForAWordOnNoPageFindsNothing()
		{
			Write(true);
			HelpSystem helpSystem = Open(ParseFlags.Defaults | ParseFlags.ReadIndexTree);
			// No hit returns null, not an empty table, so a caller must check before reading Rows.
			Assert.Null(helpSystem.PerformSearch("zebra"));
			// Every word must be on the page
			Assert.Null(helpSystem.PerformSearch("purple zebra"));
		}

		[Fact]
		public void PageIsExtractedWithItsImageAndStyleSheet()
		{
			Write(true);
			HelpSystem helpSystem = Open(ParseFlags.Defaults);
			TOCItem intro = (TOCItem)((BaseHelpFile)helpSystem.GetHelpFile(0)).TOC[0];
			string workDir = Path.Combine(m_Dir, "work");
			string page = new HelpPageProcessing(helpSystem, intro.Url, workDir, "").Process();
			Assert.Contains("Welcome to the help file", File.ReadAllText(page));
			Assert.Equal(Gif, File.ReadAllBytes(Path.Combine(workDir, "html", "dot.gif")));
			Assert.Contains("sans-serif", File.ReadAllText(Path.Combine(workDir, "html", "style.css")));
			// An anchor on the topic URL survives: the written page is MSHelpPage.htm, and #top is
			// appended to the returned path.
			Assert.EndsWith("MSHelpPage.htm#top", new HelpPageProcessing(helpSystem, intro.Url + "#top", workDir, "").Process());
			// Without a UTF-8 mark, a page is read in the file's text encoding
			Assert.Contains("Caf\u00e9", helpSystem.ExtractAsText(helpSystem.FindFile("notes.html")));
			// A link as written in the page finds its topic, and so does a path in either form
			Assert.Equal("/html/setup.htm", helpSystem.FindFile("setup.htm").FileName);
			Assert.Equal("/html/setup.htm", helpSystem.FindFile(@"\HTML\Setup.htm").FileName);
		}

		[Fact]
		public void QuickLoadArchiveIsReadBack()
		{
			Write(true);
			// The first open writes the cache, including the search data InitSearch builds. The
			// second open must then rebuild contents, keywords and search from that cache alone.
			Open(ParseFlags.Defaults | ParseFlags.WriteQuickLoadCache).InitSearch();
			// Without the .hxi, the contents and keywords can only come from help.msh
			File.Delete(Path.ChangeExtension(m_Hxs, ".hxi"));
			HelpSystem helpSystem = Open(ParseFlags.Defaults | ParseFlags.ReadQuickLoadCache);
			AssertContents(helpSystem);
			AssertKeywords(helpSystem);
			helpSystem.InitSearch();
			Assert.Single(helpSystem.PerformSearch("purple giraffe").Rows);
		}
	}
}
