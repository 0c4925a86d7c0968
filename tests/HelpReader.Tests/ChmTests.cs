// Data/chm/sample.chm is built from the sources beside it with Debian's chmcmd (fp-utils-3.2.2):
//   cd tests/HelpReader.Tests/Data/chm && chmcmd --no-html-scan sample.hhp
// Its pages, .hhc and .hhk are stored in the LZX-compressed section (Huffman-coded blocks).
using System;
using System.Collections;
using System.IO;
using MSHelpLib;
using MSHelpLib.BaseCode;
using Xunit;

namespace HelpReader.Tests
{
	/// <summary>
	/// A .chm file opened through HelpSystem
	/// </summary>
	public class ChmTests
	{
		/// <summary>
		/// Resolved from the test run's base directory, so the data folder must be copied beside
		/// the test assembly.
		/// </summary>
		private static readonly string ChmPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "chm", "sample.chm");

		private static HelpSystem Open(ParseFlags flags)
		{
			HelpSystem helpSystem = new HelpSystem();
			// The flags go in as an int. A false return fails the test at once, not in some later
			// assertion.
			Assert.True(helpSystem.Open(ChmPath, (int)flags));
			return helpSystem;
		}

		/// <summary>
		/// Section 1 is the LZX-compressed one
		/// </summary>
		private static void AssertCompressed(HelpSystem helpSystem, string name)
		{
			// Checking the section first makes a test fail early if the file under test was not
			// actually read through decompression.
			Assert.Equal(1, ((ChmFileInfo)helpSystem.FindFile(name)).Section);
		}

		private static ArrayList Names(ArrayList items)
		{
			ArrayList names = new ArrayList();
			foreach (TOCItem item in items)
				names.Add(item.Name);
			return names;
		}

		[Fact]
		public void ContentsTreeFromHhc()
		{
			HelpSystem helpSystem = Open(ParseFlags.Defaults);
			AssertCompressed(helpSystem, "sample.hhc");
			Assert.True(helpSystem.HasTableOfContents);
			ArrayList toc = ((BaseHelpFile)helpSystem.GetHelpFile(0)).TOC;
			// Only top-level names are listed here; the two pages under "Using the reader" sit in
			// its Children, not in toc.
			Assert.Equal(new object[] { "Introduction", "Using the reader", "Tips" }, Names(toc).ToArray());
			TOCItem folder = (TOCItem)toc[1];
			Assert.Equal(new object[] { "Setup", "Usage" }, Names(folder.Children).ToArray());
			TOCItem setup = (TOCItem)folder.Children[0];
			Assert.Same(folder, setup.Parent);
			// The URL joins the ms-its: scheme, the archive's full path and the page's path inside
			// the archive after "::".
			Assert.Equal("ms-its:" + Path.GetFullPath(ChmPath) + "::/html/setup.htm", setup.Url);
		}

		[Fact]
		public void KeywordIndexFromHhk()
		{
			HelpSystem helpSystem = Open(ParseFlags.Defaults);
			AssertCompressed(helpSystem, "sample.hhk");
			Assert.True(helpSystem.HasIndex);
			ArrayList titles = new ArrayList();
			foreach (IndexItem2 item in helpSystem.Index.KLinks)
				titles.Add(item.Title);
			// KLinks holds only the top-level keywords, in this order. "purple" is nested under
			// "giraffe" and so is absent here.
			Assert.Equal(new object[] { "contents tree", "giraffe", "installing" }, titles.ToArray());
			IndexItem2 giraffe = (IndexItem2)helpSystem.Index.KLinks[1];
			Assert.Equal("purple", ((IndexItem2)giraffe.Children[0]).Title);
			Assert.EndsWith("::/html/tips.htm", giraffe.FullURL);
		}

		[Fact]
		public void SearchFindsThePageWithBothWords()
		{
			HelpSystem helpSystem = Open(ParseFlags.ReadIndexTree);
			helpSystem.InitSearch();
			AssertCompressed(helpSystem, "html/setup.htm");
			// Exactly one hit, and it is setup.htm, so only that page matched both words.
			SearchResultsTable hits = helpSystem.PerformSearch("purple giraffe");
			Assert.Single(hits.Rows);
			Assert.EndsWith("::/html/setup.htm", ((SearchResultsRow)hits.Rows[0]).URL);
		}

		[Fact]
		public void PageIsExtractedWithItsImageAndStyleSheet()
		{
			HelpSystem helpSystem = Open(ParseFlags.Defaults);
			AssertCompressed(helpSystem, "html/dot.gif");
			TOCItem intro = (TOCItem)((BaseHelpFile)helpSystem.GetHelpFile(0)).TOC[0];
			// A fresh folder per run (a GUID without dashes) keeps runs from sharing files; the
			// finally block removes it even when an assertion fails.
			string workDir = Path.Combine(Path.GetTempPath(), "chmtest" + Guid.NewGuid().ToString("N"));
			try
			{
				// Process writes the page into workDir and returns its path. The image and style
				// sheet it links land under workDir/html, mirroring their paths in the archive.
				string page = new HelpPageProcessing(helpSystem, intro.Url, workDir, "").Process();
				Assert.Contains("compiled help file", File.ReadAllText(page));
				Assert.Equal(43, new FileInfo(Path.Combine(workDir, "html", "dot.gif")).Length);
				Assert.Contains("sans-serif", File.ReadAllText(Path.Combine(workDir, "html", "style.css")));
			}
			finally
			{
				if (Directory.Exists(workDir))
					Directory.Delete(workDir, true);
			}
		}
	}
}
