using System;
using System.Collections;
using System.Windows.Forms;
using OpenNETCF.Win32;

namespace MruMenu
{
	/// <summary>
	/// The recently opened files, newest first, as the sub-items of a menu item (File > Recent).
	/// The list is kept in the registry under CurrentUser\registryKey (value "Files") and read
	/// back when the menu is made; choosing an item raises MRUHandlerEvent.
	/// </summary>
	public class MruMenu
	{
		public delegate void MRUHandler(int number, string fileName);

		public event MRUHandler MRUHandlerEvent;

		private const int MaxFiles = 8;
		private const string ValueName = "Files";

		private MenuItem m_MenuItem;
		private string m_RegistryKey;
		private ArrayList m_Files = new ArrayList();

		public MruMenu(MenuItem recentFileMenuItem, string registryKey)
		{
			m_MenuItem = recentFileMenuItem;
			m_RegistryKey = registryKey;

			RegistryKey key = Registry.CurrentUser.OpenSubKey(m_RegistryKey);
			if (key != null)
			{
				string[] files = key.GetValue(ValueName, null) as string[];
				key.Close();
				if (files != null)
				{
					foreach (string file in files)
					{
						if (file != "" && m_Files.Count < MaxFiles)
							m_Files.Add(file);
					}
				}
			}
			ShowFiles();
		}

		/// <summary>
		/// Adds a file at the top, unless it is listed already; the oldest falls off a full list.
		/// </summary>
		public void AddFile(string fileName)
		{
			if (IndexOf(fileName) >= 0)
				return;
			m_Files.Insert(0, fileName);
			if (m_Files.Count > MaxFiles)
				m_Files.RemoveAt(MaxFiles);
			ShowFiles();
		}

		public void RemoveFile(string fileName)
		{
			int index = IndexOf(fileName);
			if (index < 0)
				return;
			m_Files.RemoveAt(index);
			ShowFiles();
		}

		public void MakeFileFirst(string fileName)
		{
			int index = IndexOf(fileName);
			if (index <= 0)
				return;
			string file = (string)m_Files[index];
			m_Files.RemoveAt(index);
			m_Files.Insert(0, file);
			ShowFiles();
		}

		public void SaveToRegistry()
		{
			RegistryKey key = Registry.CurrentUser.CreateSubKey(m_RegistryKey);
			key.SetValue(ValueName, (string[])m_Files.ToArray(typeof(string)));
			key.Close();
		}

		private int IndexOf(string fileName)
		{
			for (int i = 0; i < m_Files.Count; i++)
			{
				if (String.Compare((string)m_Files[i], fileName, true) == 0)
					return i;
			}
			return -1;
		}

		/// <summary>
		/// One sub-item per file, numbered from 1, newest first
		/// </summary>
		private void ShowFiles()
		{
			m_MenuItem.MenuItems.Clear();
			for (int i = 0; i < m_Files.Count; i++)
			{
				MenuItem item = new MenuItem((i + 1).ToString() + " " + (string)m_Files[i]);
				item.Click += new EventHandler(item_Click);
				m_MenuItem.MenuItems.Add(item);
			}
			m_MenuItem.Enabled = m_Files.Count > 0;
		}

		private void item_Click(object sender, EventArgs e)
		{
			int index = ((MenuItem)sender).Index;
			if (MRUHandlerEvent != null)
				MRUHandlerEvent(index + 1, (string)m_Files[index]);
		}
	}
}
