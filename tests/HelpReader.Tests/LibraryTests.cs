/*
 * Tests three library parts directly, each from fixed input with known results. The first finds a
 * section in a PE file by name. The second is SharpZipLib's Adler-32 checksum. The third is a path
 * manager that joins relative paths onto a base.
 */
using System;
using System.IO;
using System.Reflection;
using ICSharpCode.SharpZipLib.Checksums;
using MSHelpLib.BaseCode;
using MSHelpLib.HXS;
using Xunit;

namespace HelpReader.Tests
{
	/// <summary>
	/// Library calls that the reader itself does not make
	/// </summary>
	public class LibraryTests
	{
		[Fact]
		public void PEFileMovesToANamedSection()
		{
			// The library's own assembly serves as the PE input, so no data file is needed.
			string path = typeof(PEFile).Assembly.Location;
			using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
			{
				PEFile pe = new PEFile(reader);
				Assert.True(pe.IsMZFile());
				// The upper-case name still finds the section, so name matching ignores case; the
				// loop then picks the header by its exact lower-case name.
				Assert.True(pe.MoveToStartOfSection(".TEXT"));
				SectionHeader text = null;
				foreach (SectionHeader sh in pe.SectionTable)
				{
					if (sh.FieldName == ".text")
						text = sh;
				}
				// A successful move leaves the stream at the section's raw-data offset.
				Assert.Equal(text.PointerToRawData, reader.BaseStream.Position);
				Assert.False(pe.MoveToStartOfSection(".nosuch"));
				Assert.True(pe.MoveToStartOfSection(".text"));
			}
		}

		[Fact]
		public void Adler32OfKnownText()
		{
			Adler32 adler = new Adler32();
			Assert.Equal(1, adler.Value);
			adler.Update(System.Text.Encoding.ASCII.GetBytes("Wikipedia"));
			Assert.Equal(0x11E60398L, adler.Value);
			adler.Reset();
			// After Reset the sum starts again from 1: one 'a' (0x61) makes the low half
			// 1+0x61=0x62 and the high half 0+0x62=0x62.
			adler.Update('a');
			Assert.Equal(0x00620062L, adler.Value);
			// Offset 1 plus count 2 runs past a 2-byte buffer.
			Assert.Throws<ArgumentOutOfRangeException>(() => adler.Update(new byte[2], 1, 2));
		}

		[Fact]
		public void PathMgrCombinesRelativePaths()
		{
			PathMgr path = new PathMgr(@"C:\help\html\");
			Assert.True(path.CombinePath("../images/a.gif"));
			Assert.Equal(@"C:\help\images\a.gif", path.Path);
			Assert.False(path.CombinePath(@"D:\x"));

			PathMgr unc = new PathMgr(@"\\server\share\dir");
			// Three '..' steps from \\server\share\dir stop at the server part, which stays in the
			// result.
			Assert.True(unc.CombinePath(@"..\..\..\f.htm"));
			Assert.Equal(@"\\server\f.htm", unc.Path);

			// Forward slashes come out as backslashes, and asking for segment 5 past the end gives
			// an empty string.
			PathMgr relative = new PathMgr("/html\\");
			relative.CombinePath("page.htm");
			Assert.Equal(@"\html\page.htm", relative.Path);
			Assert.Equal("", relative.GetSegment(5));
		}
	}
}
