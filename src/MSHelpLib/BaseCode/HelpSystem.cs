using System;
using System.Collections;
using System.IO;
using System.Runtime.CompilerServices;
using MSHelpLib.CHM.Decoding;
using MSHelpLib.HXS.Decoding;

namespace MSHelpLib.BaseCode
{
	/// <summary>
	/// Every help file the reader has opened: the one the user chose and those its pages link to
	/// </summary>
	public class HelpSystem : IHelpSystem
	{
		private ArrayList m_HelpFiles = new ArrayList();
		private int m_Flags = 0;
		private StatusHandler myStatus;
		private ProgressHandler myProgress;

		public HelpSystem()
		{
		}

		/// <summary>
		/// SyncStatus Event
		/// </summary>
		public event StatusHandler StatusHandlerEvent
		{
			[MethodImpl(MethodImplOptions.Synchronized)]add { this.myStatus += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]remove { this.myStatus -= value; }
		}
		/// <summary>
		/// SyncProgress Event
		/// </summary>
		public event ProgressHandler ProgressHandlerEvent
		{
			[MethodImpl(MethodImplOptions.Synchronized)]add { this.myProgress += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]remove { this.myProgress -= value; }
		}

		public int Flags
		{
			get
			{
				return m_Flags;
			}
		}

		public int FilesLoaded
		{
			get
			{
				return m_HelpFiles.Count;
			}
		}

		public IHelpFile GetHelpFile(int i)
		{
			if (i < 0 || i >= m_HelpFiles.Count)
				return null;
			return (IHelpFile)m_HelpFiles[i];
		}

		/// <summary>
		/// Opens a help file with these flags; the files its pages link to are opened with them too
		/// </summary>
		public bool Open(string FileName, int flags)
		{
			m_Flags = flags;
			return Open(FileName);
		}

		public bool Open(string FileName)
		{
			BaseHelpFile helpFile = null;
			string ext = Path.GetExtension(FileName).ToLower();
			if (ext == ".hxs" || ext == ".hxi")
			{
				helpFile = new HXSFile(this, FileName, m_Flags, new StatusHandler(OnStatus), new ProgressHandler(OnProgress));
			}
			else if (ext == ".chm")
			{
				helpFile = new CHMFile(this, FileName, m_Flags, new StatusHandler(OnStatus), new ProgressHandler(OnProgress));
			}

			if (helpFile == null || helpFile.FInfo == null || !helpFile.FInfo.Exists)
				return false;

			m_HelpFiles.Add(helpFile);
			return true;
		}

		public void OnStatus(int Level, string Text)
		{
			if (myStatus != null)
				myStatus(Level, Text);
		}

		public void OnProgress(int Value, int MaxValue)
		{
			if (myProgress != null)
				myProgress(Value, MaxValue);
		}

		public bool HasTableOfContents
		{
			get
			{
				foreach (BaseHelpFile helpFile in m_HelpFiles)
				{
					if (helpFile.HasTableOfContents)
						return true;
				}
				return false;
			}
		}

		public bool HasIndex
		{
			get
			{
				foreach (BaseHelpFile helpFile in m_HelpFiles)
				{
					if (helpFile.HasIndex)
						return true;
				}
				return false;
			}
		}

		public bool CanSearch
		{
			get
			{
				foreach (BaseHelpFile helpFile in m_HelpFiles)
				{
					if (helpFile.CanSearch)
						return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Number of files stored in all the help files
		/// </summary>
		public int NumberOfFiles
		{
			get
			{
				int count = 0;
				foreach (BaseHelpFile helpFile in m_HelpFiles)
				{
					count += helpFile.NumberOfFiles;
				}
				return count;
			}
		}

		/// <summary>
		/// The keywords of all the help files
		/// </summary>
		public Index Index
		{
			get
			{
				ArrayList kLinks = new ArrayList();
				ArrayList aLinks = new ArrayList();
				foreach (BaseHelpFile helpFile in m_HelpFiles)
				{
					if (helpFile.HasIndex)
					{
						kLinks.AddRange(helpFile.Index.KLinks);
						aLinks.AddRange(helpFile.Index.ALinks);
					}
				}
				return new Index(kLinks, aLinks);
			}
		}

		/// <summary>
		/// Builds or loads the search index of each help file
		/// </summary>
		public void InitSearch()
		{
			foreach (BaseHelpFile helpFile in m_HelpFiles)
			{
				if (helpFile.CanSearch)
					helpFile.InitSearch();
			}
		}

		/// <summary>
		/// The pages that hold every word, from all the help files; null when there is none
		/// </summary>
		public SearchResultsTable PerformSearch(string words)
		{
			SearchResultsTable results = null;
			foreach (BaseHelpFile helpFile in m_HelpFiles)
			{
				SearchResultsTable hits = helpFile.CanSearch ? helpFile.PerformSearch(words) : null;
				if (hits == null)
					continue;
				if (results == null)
					results = hits;
				else
					results.Merge(hits);
			}
			return results;
		}

		public IFileInfo FindFile(string FileName)
		{
			foreach (BaseHelpFile helpFile in m_HelpFiles)
			{
				IFileInfo fileInfo = helpFile.FindFile(FileName);
				if (fileInfo != null)
					return fileInfo;
			}
			return null;
		}

		public MemoryStream Extract(IFileInfo fileInfo)
		{
			if (fileInfo == null)
				return null;
			return fileInfo.HelpStream.Extract(fileInfo);
		}

		public string ExtractAsText(IFileInfo fileInfo)
		{
			if (fileInfo == null)
				return null;
			return ((BaseHelpFile)fileInfo.HelpStream.HelpFile).ExtractAsText(fileInfo);
		}
	}
}
