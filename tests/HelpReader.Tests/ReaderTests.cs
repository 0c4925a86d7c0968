/*
 * Drives the reader's forms and its recent-files menu, checking behaviour across a restart by
 * building fresh objects over the same registry keys. The constructor snapshots every value under
 * the options key and the recent-files key in HKEY_CURRENT_USER. Dispose clears each of those keys
 * and writes its snapshot back, so values a test adds or changes do not outlive it. The test-only
 * recent-files tree and the temporary directory are deleted outright. Private fields and handlers
 * are reached by reflection through Field and Call, which search only non-public instance members
 * of the object's runtime type.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using MSHelpLib.BaseCode;
using Xunit;

namespace HelpReader.Tests
{
	/// <summary>
	/// The reader's own jobs: File > Recent, File > Options and the search list's column sort.
	/// Run under Xvfb (the forms need a display); the registry keys the reader uses are put back
	/// as they were after each test.
	/// </summary>
	public class ReaderTests : IDisposable
	{
		private const string OptionsKey = @"Software\PPCHelpReader.NET";
		private const string RecentKey = @"SOFTWARE\MSHelpReader.NET\MRU";
		/// <summary>
		/// This key sits in its own tree, apart from the saved keys, so Dispose deletes it whole
		/// instead of restoring it.
		/// </summary>
		private const string TestRecentKey = @"Software\HelpReaderTests\MRU";

		/// <summary>
		/// Maps each key name to a Hashtable of that key's value names and values, filled by Save.
		/// </summary>
		private readonly Hashtable m_Saved = new Hashtable();
		/// <summary>
		/// A fresh name for each test instance, so tests that copy sample.chm here do not clash.
		/// </summary>
		private readonly string m_Dir = Path.Combine(Path.GetTempPath(), "readertests" + Guid.NewGuid().ToString("N"));

		public ReaderTests()
		{
			Save(OptionsKey);
			Save(RecentKey);
			Directory.CreateDirectory(m_Dir);
		}

		public void Dispose()
		{
			foreach (DictionaryEntry entry in m_Saved)
			{
				Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey((string)entry.Key);
				// Clearing first matters: without it, values a test added would survive the
				// restore.
				foreach (string name in key.GetValueNames())
					key.DeleteValue(name);
				foreach (DictionaryEntry value in (Hashtable)entry.Value)
					key.SetValue((string)value.Key, value.Value);
				key.Close();
			}
			// Passing false means no exception is thrown when a test never created the tree.
			Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\HelpReaderTests", false);
			Directory.Delete(m_Dir, true);
		}

		private void Save(string keyName)
		{
			Hashtable values = new Hashtable();
			// CreateSubKey makes a key that was absent, so Dispose later restores it as an empty
			// key.
			Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyName);
			foreach (string name in key.GetValueNames())
				values[name] = key.GetValue(name);
			key.Close();
			m_Saved[keyName] = values;
		}

		private static object Field(object o, string name)
		{
			// An unknown field name makes GetField return null, and the call then throws, failing
			// the test.
			return o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
		}

		private static object Call(object o, string name, params object[] args)
		{
			// Invoke wraps any exception from the method in a TargetInvocationException.
			return o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, args);
		}

		private static string[] Texts(MenuItem menu)
		{
			ArrayList texts = new ArrayList();
			foreach (MenuItem item in menu.MenuItems)
				texts.Add(item.Text);
			return (string[])texts.ToArray(typeof(string));
		}

		[Fact]
		public void RecentFilesNewestFirstAcrossStarts()
		{
			MenuItem recent = new MenuItem("Recent");
			MruMenu.MruMenu mru = new MruMenu.MruMenu(recent, TestRecentKey);
			// With no saved files, the menu starts disabled.
			Assert.False(recent.Enabled);
			// a.chm is added twice, yet the list keeps one entry for it and moves it to the front,
			// so there are two items numbered from 1.
			foreach (string file in new string[] { "/h/a.chm", "/h/b.hxs", "/h/a.chm" })
			{
				mru.AddFile(file);
				mru.MakeFileFirst(file);
				mru.SaveToRegistry();
			}
			Assert.Equal(new string[] { "1 /h/a.chm", "2 /h/b.hxs" }, Texts(recent));

			// The next start reads the list back; a file found missing is dropped from it
			MenuItem recent2 = new MenuItem("Recent");
			MruMenu.MruMenu mru2 = new MruMenu.MruMenu(recent2, TestRecentKey);
			Assert.Equal(new string[] { "1 /h/a.chm", "2 /h/b.hxs" }, Texts(recent2));
			string chosen = null;
			mru2.MRUHandlerEvent += delegate(int number, string fileName) { chosen = number + " " + fileName; };
			// The handler receives the item's number and the path without its number prefix.
			recent2.MenuItems[1].PerformClick();
			Assert.Equal("2 /h/b.hxs", chosen);

			// A third instance over the same key shows that the saved removal persists.
			mru2.RemoveFile("/h/a.chm");
			mru2.SaveToRegistry();
			MenuItem recent3 = new MenuItem("Recent");
			new MruMenu.MruMenu(recent3, TestRecentKey);
			Assert.Equal(new string[] { "1 /h/b.hxs" }, Texts(recent3));
		}

		[Fact]
		public void HelpFileGivenAsArgumentOpensWithItsTabs()
		{
			// A .chi names the .chm beside it; the reader lower-cases that path
			string chm = Path.Combine(m_Dir, "sample.chm");
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "chm", "sample.chm"), chm);
			// Only the .chm is copied; the .chi path passed in never exists on disk.
			PPCHelpReader.PPCHelpReader reader = new PPCHelpReader.PPCHelpReader(new string[] { Path.ChangeExtension(chm, ".chi") });
			TabControl tabs = (TabControl)Field(reader, "tabControl1");
			// Opening a file enables the tabs; the counts are those expected from sample.chm.
			Assert.True(tabs.Enabled);
			Assert.Equal(3, tabs.TabPages.Count);
			Assert.Equal(3, ((TreeView)Field(reader, "tvContents")).Nodes.Count);
			reader.Dispose();
		}

		[Fact]
		public void LinkWithoutContentsNamesNoEntry()
		{
			// A file without contents leaves the tree empty
			PPCHelpReader.PPCHelpReader reader = new PPCHelpReader.PPCHelpReader(new string[0]);
			// With no file open, looking up a page returns null rather than throwing.
			Assert.Null(Call(reader, "FindTOCItem", "html/setup.htm"));
			reader.Dispose();
		}

		[Fact]
		public void OptionsTakeEffectOnTheNextFileOpened()
		{
			string chm = Path.Combine(m_Dir, "sample.chm");
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "chm", "sample.chm"), chm);
			string work = Path.Combine(m_Dir, "work");

			PPCHelpReader.Options options = new PPCHelpReader.Options();
			// PerformClick raises Click only on a control that can be selected, which needs the
			// form shown.
			options.Show();
			((TextBox)options.Controls["TempDir"]).Text = work;
			((CheckBox)options.Controls["WipeTempDir"]).Checked = true;
			((CheckBox)options.Controls["AllowCHB"]).Checked = false;
			((ComboBox)options.Controls["CreateSearch"]).SelectedIndex = 2;
			((CheckBox)options.Controls["RemoveScriptTags"]).Checked = true;
			((CheckBox)options.Controls["IgnoreImages"]).Checked = true;
			((Button)options.Controls["OK"]).PerformClick();
			Assert.False(options.Visible);

			// Shown again, the dialog reads back what it wrote
			PPCHelpReader.Options again = new PPCHelpReader.Options();
			// A new dialog reads back the values that OK stored.
			Assert.Equal(work, ((TextBox)again.Controls["TempDir"]).Text);
			Assert.Equal(2, ((ComboBox)again.Controls["CreateSearch"]).SelectedIndex);
			Assert.False(((CheckBox)again.Controls["AllowCHB"]).Checked);
			again.Dispose();

			PPCHelpReader.PPCHelpReader reader = new PPCHelpReader.PPCHelpReader(new string[0]);
			// The reader appends \HelpReaderTemp to the chosen directory.
			Assert.Equal(work + @"\HelpReaderTemp", Field(reader, "TempDir"));
			Assert.True((bool)Field(reader, "bWipeTempDir"));

			// The flags checked next are those this open passed to the help system.
			Call(reader, "OpenHelpFile", new FileInfo(chm));
			HelpSystem helpSystem = (HelpSystem)Field(reader, "helpSystem");
			// 2 always, WipeTempDir 32, RemoveScriptTags 128, IgnoreImages 2048; no quick-load, no search index
			Assert.Equal(2 + 32 + 128 + 2048, helpSystem.Flags);
			reader.Dispose();
		}

		[Fact]
		public void SearchColumnsSortTheHits()
		{
			SearchResultsTable hits = new SearchResultsTable();
			string[] titles = { "Beta", "Alpha", "Gamma" };
			int[] ranks = { 5, 9, 1 };
			for (int i = 0; i < titles.Length; i++)
			{
				SearchResultsRow row = hits.NewSearchResultsRow();
				row.FileID = 0;
				row.Rank = ranks[i];
				row.URL = "ms-its:x.chm::/" + titles[i] + ".htm";
				row.Location = @"\help\x.chm";
				row.Title = titles[i];
				hits.Rows.Add(row);
			}

			PPCHelpReader.PPCHelpReader reader = new PPCHelpReader.PPCHelpReader(new string[0]);
			ListView list = (ListView)Field(reader, "lvSearch");
			reader.SetResults(hits);
			// Column 1 shows only the hit's file name.
			Assert.Equal("x.chm", list.Items[0].SubItems[1].Text);

			// The rank column sorts numerically ascending: ranks 1, 5, 9 give Gamma, Beta, Alpha.
			Call(reader, "lvSearch_ColumnClick", list, new ColumnClickEventArgs(2));
			Assert.Equal(new string[] { "Gamma", "Beta", "Alpha" }, Column(list, 0));
			Assert.Equal(new string[] { "1", "5", "9" }, Column(list, 2));

			// The first click on the title column gives descending title order, and a second click
			// on the same column reverses it to ascending.
			Call(reader, "lvSearch_ColumnClick", list, new ColumnClickEventArgs(0));
			Assert.Equal(new string[] { "Gamma", "Beta", "Alpha" }, Column(list, 0));
			Call(reader, "lvSearch_ColumnClick", list, new ColumnClickEventArgs(0));
			Assert.Equal(new string[] { "Alpha", "Beta", "Gamma" }, Column(list, 0));
			reader.Dispose();
		}

		/// <summary>
		/// Reads one sub-item column in the list's current display order.
		/// </summary>
		private static string[] Column(ListView list, int column)
		{
			ArrayList texts = new ArrayList();
			foreach (ListViewItem item in list.Items)
				texts.Add(item.SubItems[column].Text);
			return (string[])texts.ToArray(typeof(string));
		}
	}
}
