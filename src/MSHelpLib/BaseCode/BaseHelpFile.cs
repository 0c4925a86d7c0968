using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Text;
using System.IO;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using System.Drawing.Imaging;

namespace MSHelpLib.BaseCode
{
	/// <summary>
	/// BaseHelpFile
	/// </summary>
	public abstract class BaseHelpFile : IHelpFile
	{

		/// <summary>
		/// Flag: load only the system information
		/// </summary>
		private const int LoadSystemInformationFlag = 1;
		/// <summary>
		/// Flags: build the search index when it is initialised
		/// </summary>
		private const int IndexOnLoadFlags = (int)(ParseFlags.ReadIndexTree | ParseFlags.WriteQuickLoadCache);
		/// <summary>
		/// Flag: save the built search index to the archive
		/// </summary>
		private const int SaveIndexOnLoadFlag = (int)ParseFlags.WriteQuickLoadCache;

		/// <summary>
		/// 
		/// </summary>
		protected IHelpSystem _systemInstance;
		/// <summary>
		/// 
		/// </summary>
		protected bool disposed;
		/// <summary>
		/// 
		/// </summary>
		protected ArrayList _toc = null;
		/// <summary>
		/// Collection of IndexItem2 objects
		/// </summary>
		protected ArrayList _indexKLinks = null;
		/// <summary>
		/// 
		/// </summary>
		protected ArrayList _indexALinks = null;
		/// <summary>
		/// 
		/// </summary>
		protected FileInfo m_FInfo;
		/// <summary>
		/// 
		/// </summary>
		protected IHelpSystem m_HelpSystem;
		/// <summary>
		/// 
		/// </summary>
		protected Search m_Search = null;
		/// <summary>
		/// 
		/// </summary>
		private StatusHandler myStatus;
		/// <summary>
		/// 
		/// </summary>
		private ProgressHandler myProgress;
		/// <summary>
		/// 
		/// </summary>
		public FileArchive m_FileArchive = null;
		/// <summary>
		/// 
		/// </summary>
		public FileArchiveEntry m_FATOC = null;
		/// <summary>
		/// 
		/// </summary>
		public FileArchiveEntry m_FAIndex = null;
		/// <summary>
		/// 
		/// </summary>
		public FileArchiveEntry m_FASearch = null;

		/// <summary>
		/// 
		/// </summary>
		protected bool m_onlySystemData = false;
		/// <summary>
		/// 
		/// </summary>
		protected int Flags = 0;

		/// <summary>
		/// Gets/sets the Encoding of the text being used. The app will default to Unicode. On an OnLoad you can change
		/// this to find things localized to other encodings. The OnLoadSection will assume that the stream and contained bytes are
		/// unicode and need to be converted to the current value of this property.
		/// </summary>
		protected Encoding _textEncoding = Encoding.GetEncoding(1252);
		/// <summary>
		/// 
		/// </summary>
		protected string _FileName = "";
		private string m_FileArchiveFileName = "";

		/// <summary>
		/// 
		/// </summary>
		protected ArrayList _mergeLinks = new ArrayList();
		/// <summary>
		/// 
		/// </summary>
		protected string _urlPrefix = "ms-help:";		

		/// <summary>
		/// Whether the help file can be searched
		/// </summary>
		public abstract bool CanSearch
		{
			get;
		}

		public Encoding TextEncoding
		{
			get 
			{
				return _textEncoding; 
			}
			set
			{
				_textEncoding = value; 
			}
		}

		/// <summary>
		/// File Info for the Help10 file
		/// </summary>
		public FileInfo FInfo
		{
			get
			{
				return m_FInfo;
			}
		}


		/// <summary>
		/// File path
		/// </summary>
		public string FileName
		{
			get
			{
				if (m_FInfo != null)
					return m_FInfo.FullName;

				return "";
			}
		}

		/// <summary>
		/// Collection of TOCItem objects.
		/// </summary>
		public ArrayList TOC
		{
			get
			{
				// The TOC is loaded lazily and only once. The stream layout is an Int32 item count
				// followed by that many serialized TOCItems, the same order SaveDump writes. If
				// m_FATOC is null, this stays null until a subclass fills _toc.
				if (_toc == null && m_FATOC != null)
				{
					_toc = new ArrayList();

					//Restore the TOC from the compressed file archive
					PartFileStream fileStream = m_FileArchive.ExtractFile(m_FATOC);

					InflaterInputStream decompressedStream = new InflaterInputStream(fileStream);

					BinaryReader myBinaryReader = new BinaryReader(decompressedStream);
					int itemCount = myBinaryReader.ReadInt32();

					for (int i = 0;i < itemCount;i++)
					{
						TOCItem tocItem = new TOCItem();
						tocItem.LoadFromStream(myBinaryReader, null, this);
						_toc.Add(tocItem);
					}

					// Closing the underlying part stream also ends the inflater and reader built
					// on top of it.
					fileStream.Close();
				}

				return _toc;
			}
		}

		/// <summary>
		/// Collection of IndexItem2 objects
		/// </summary>
		public ArrayList IndexKLinks
		{
			get
			{
				return _indexKLinks;
			}
		}

		/// <summary>
		/// 
		/// </summary>
		public ArrayList IndexALinks
		{
			get
			{
				return _indexALinks;
			}
		}


		/// <summary>
		/// Gets the HelpSystem
		/// </summary>
		public IHelpSystem HelpSystem
		{
			get
			{
				return m_HelpSystem;
			}
			set
			{
				m_HelpSystem = value;
			}
		}
		
		/// <summary>
		/// Default constructor for the HelpFile object
		/// </summary>
		public BaseHelpFile()
		{
		}

        public bool LoadDump(IHelpFile helpFile)
        {
            if (File.Exists(Path.ChangeExtension(FInfo.FullName, ".msh")))
            {
                return true;
            }

            return false;
        }

		/// <summary>
		/// 
		/// </summary>
		public void SaveDump()
		{
			string outFileName = "";
			outFileName = Path.ChangeExtension(FInfo.FullName, ".msh");

			//In the event of an exception we will delete the file as we consider it 
			//to be corrupted
			try
			{
				FileArchiveEntry fArchiveEntry = null;
				MemoryStream myMemoryStream = null;
				BinaryWriter myBinaryWriter = null;

				if (m_FileArchive == null)
				{
					// The archive file name is set only by Open, so SaveDump requires Open to have
					// succeeded first.
					m_FileArchive = new FileArchive(m_FileArchiveFileName);
				}

				//first test for Info, if not found we assume nothing is pressent
				//in the file, and we add everything
				fArchiveEntry = m_FileArchive.FindFile("Info");
				// "Info" acts as the archive's marker. It is written once, with a version string
				// and the help file's full path, ahead of any data sections.
				if (fArchiveEntry == null)
				{
					myMemoryStream = new MemoryStream();					
					myBinaryWriter = new BinaryWriter(myMemoryStream);

					//1,0,0,1
                    Version myVersion = new Version(1, 0, 0, 1);
					myBinaryWriter.Write(myVersion.ToString());
					myBinaryWriter.Write(FInfo.FullName);	

					m_FileArchive.AddFile("Info", myMemoryStream);
					myMemoryStream.Close();
				}

				//now that we have our file archive open, let's check for
				// TOC
				fArchiveEntry = m_FileArchive.FindFile("TOC");
				// A section is written only when the archive lacks it and there is data in memory.
				// Sections that already exist are never overwritten, so a stale TOC, Index or
				// Search entry stays until the .msh file is deleted.
				if (fArchiveEntry == null && _toc != null && _toc.Count > 0)
				{
					myMemoryStream = new MemoryStream();
					DeflaterOutputStream dStream = new DeflaterOutputStream(myMemoryStream);

					myBinaryWriter = new BinaryWriter(dStream);
					myBinaryWriter.Write(_toc.Count);
					foreach(TOCItem tocItem in _toc)
					{
						tocItem.SaveToStream(myBinaryWriter);
					}
					// Finish must run before AddFile. It writes the final deflate block and
					// trailer, and without it the archived data would be truncated and fail to
					// inflate in the TOC getter.
					dStream.Finish();
					dStream.Flush();

					myMemoryStream.Flush();

					m_FileArchive.AddFile("TOC", myMemoryStream);				
					myMemoryStream.Close();
				}



				//now check the Index
				fArchiveEntry = m_FileArchive.FindFile("Index");
				// Only the keyword links are saved. The Index getter restores only _indexKLinks
				// from this entry, so associative links do not survive a round trip through the
				// archive.
				if (fArchiveEntry == null && _indexKLinks !=null && _indexKLinks.Count > 0)
				{
					myMemoryStream = new MemoryStream();
					DeflaterOutputStream dStream = new DeflaterOutputStream(myMemoryStream);

					myBinaryWriter = new BinaryWriter(dStream);
					myBinaryWriter.Write(_indexKLinks.Count);
					foreach(IndexItem2 index in _indexKLinks)
					{
						index.SaveToStream(myBinaryWriter);
					}
					dStream.Finish();
					dStream.Flush();

					m_FileArchive.AddFile("Index", myMemoryStream);				
					myMemoryStream.Close();
				}

				//now check the Search index
				fArchiveEntry = m_FileArchive.FindFile("Search");
				// The search dump has no emptiness check, so an index that was built but is empty
				// is still written.
				if (fArchiveEntry == null && m_Search != null )
				{
					myMemoryStream = new MemoryStream();
					DeflaterOutputStream dStream = new DeflaterOutputStream(myMemoryStream);

					myBinaryWriter = new BinaryWriter(dStream);
					m_Search.SaveDump(myBinaryWriter);

					dStream.Finish();
					dStream.Flush();

					m_FileArchive.AddFile("Search", myMemoryStream);				
					myMemoryStream.Close();
				}
			}
			catch (System.Exception)
			{
				// Any failure in the try block counts as a corrupt archive, and the whole .msh
				// file is deleted. Errors from the delete itself are swallowed, so SaveDump never
				// throws.
				try
				{
					//Delete the archive file if it exists
					if (File.Exists(outFileName))
						File.Delete(outFileName);
				}
					
				catch
				{
					
				}
			}
		}



		/// <summary>
		/// SyncStatus Event
		/// </summary>
		public event StatusHandler StatusHandlerEvent
		{
			// Synchronized accessors lock on the instance while the handlers are combined, so
			// concurrent subscribe and unsubscribe calls do not lose a handler.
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

		/// <summary>
		/// Opens a help file
		/// </summary>
		/// <param name="systemInstance">An instance of a HelpSystem object</param>
		/// <param name="helpFileName">The file name</param>
		/// <param name="_flags">Default suggests start indexing and use MSH file</param>
		/// <param name="SH">A StatusHandler object to send Status events to</param>
		/// <param name="PH">A ProgressHandler to send progress events to</param>
		/// <returns></returns>
		public virtual bool Open(IHelpSystem systemInstance, string helpFileName, int _flags, StatusHandler SH, ProgressHandler PH)
		{
			Flags = _flags;

			m_HelpSystem = systemInstance;

			//Instead of passing these handlers about, we should use our own wrappers for the same effect i.e. OnStatus, 
			//and OnProgress call back if set
			myStatus = SH;
			myProgress = PH;

			//Set the global system instance
			_systemInstance = m_HelpSystem;

			//Check the flags for loading only system information
			if ((Flags & LoadSystemInformationFlag) != 0)
			{
				m_onlySystemData = true;
			}
			else
			{
				m_onlySystemData = false;
			}

			m_FInfo = new FileInfo(helpFileName);
			if (!m_FInfo.Exists)
				return false;

			// The companion archive sits next to the help file, with the same name and a .msh
			// extension.
			m_FileArchiveFileName = Path.ChangeExtension(m_FInfo.FullName, ".msh");
			if (File.Exists(m_FileArchiveFileName))
			{
				m_FileArchive = new FileArchive(m_FileArchiveFileName);
				// Any of these entries may be missing. A null entry makes the matching getter fall
				// back to the data parsed from the help file.
				m_FATOC = m_FileArchive.FindFile("TOC");
				m_FAIndex = m_FileArchive.FindFile("Index");
				m_FASearch = m_FileArchive.FindFile("Search");
			}

			return true;
		}

		/// <summary>
		/// 
		/// </summary>
		public virtual void Close()
		{
			BaseStream.Close();
		}
		/// <summary>
		/// 
		/// </summary>
		int MaxValue = 100;
		/// <summary>
		/// 
		/// </summary>
		/// <param name="Value"></param>
		/// <param name="_MaxValue"></param>
		public virtual void OnProgress(int Value, int _MaxValue)
		{
			// The maximum is remembered, so the single-argument overload reuses the last one,
			// starting at 100.
			MaxValue = _MaxValue;
			if (myProgress != null)
				myProgress(Value, MaxValue);	
		}
		/// <summary>
		/// 
		/// </summary>
		int Level;
		/// <summary>
		/// 
		/// </summary>
		/// <param name="_Level"></param>
		/// <param name="Text"></param>
		public virtual void OnStatus(int _Level, string Text)
		{
			Level = _Level;
			if (myStatus != null)
				myStatus(Level, Text);	
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="Text"></param>
		public virtual void OnStatus(string Text)
		{
			OnStatus(0, Text);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="Value"></param>
		public virtual void OnProgress(int Value)
		{
			OnProgress(Value, MaxValue);	
		}

		/// <summary>
		/// If there are no TOC items, there is no Table of Contents
		/// </summary>
		public virtual bool HasTableOfContents
		{
			get
			{
                // The TOC getter may decompress the archive as a side effect of this check.
                if (TOC != null && TOC.Count > 0)
                {
                    return true;
                }

				// This is reached when the TOC is empty or has not been loaded yet, but an
				// archived TOC entry exists.
				if (m_FATOC!=null)
				{
					return true;
				}

				return false;
			}
		}

		/// <summary>
		/// 
		/// </summary>
		private TableOfContents m_TableOfContents;

		/// <summary>
		/// 
		/// </summary>
		public virtual TableOfContents TableOfContents
		{
			get
			{
				if (m_TableOfContents == null && HasTableOfContents )
				{
					m_TableOfContents = new TableOfContents(TOC);
				}

				
				return m_TableOfContents;
			}
		}

		/// <summary>
		/// 
		/// </summary>
		public virtual bool HasIndex
		{
			get
			{
				if (_indexKLinks != null && _indexKLinks.Count > 0)
				{
					return true;
				}

				if (_indexALinks != null && _indexALinks.Count > 0)
				{
					return true;
				}

				if (m_FAIndex != null)
				{
					return true;
				}

				return false;
			}
		}

		/// <summary>
		/// 
		/// </summary>
		private Index _index;

		/// <summary>
		/// 
		/// </summary>
		public virtual Index Index
		{
			get
			{
				if (_index == null && HasIndex)
				{
				
					//Here we need to check whether we need to load the Index or restore it from our MSH files
					if (_indexKLinks == null && _indexALinks == null && m_FAIndex != null)
					{
						//We have an existing file archive, hence we read the Index from it
						PartFileStream fileStream = m_FileArchive.ExtractFile(m_FAIndex);

						//should now have a decompressed stream
						InflaterInputStream decompressedStream = new InflaterInputStream(fileStream);

						//using our decompression stream we can create a binary reader
						BinaryReader myBinaryReader = new BinaryReader(decompressedStream);
						int itemCount = myBinaryReader.ReadInt32();

						_indexKLinks = new ArrayList();
						for (int i = 0;i < itemCount;i++)
						{
							IndexItem2 iItem = new IndexItem2();

							//This is crucial as we need to pass along the HelpFile containing the Index and the TOC
							iItem.LoadFromStream(myBinaryReader, this);
							_indexKLinks.Add(iItem);
						}

						fileStream.Close();
					}

					// Built once. Later changes to the link lists are not seen, because this Index
					// keeps the lists it received here.
					_index = new Index(_indexKLinks, _indexALinks);
				}
				return _index;
			}
		}

		/// <summary>
		/// 
		/// </summary>
		public virtual IndexType HelpIndexType
		{
			get
			{
				// This returns None until the Index getter has been read at least once, even when
				// HasIndex is true.
				if (_index == null)
					return IndexType.None;

				if (_index.KLinks.Count > 0)
				{
					return IndexType.KeywordLinks;
				}
				else if (_index.ALinks.Count > 0)
				{
					return IndexType.AssociativeLinks;
				}

				return IndexType.None;
			}
		}

		/// <summary>
		/// 
		/// </summary>
		public virtual ArrayList MergeLinks
		{
			get
			{
				return _mergeLinks;
			}
		}
		
		/// <summary>
		/// 
		/// </summary>
		public virtual string UrlPrefix
		{
			get
			{
				return _urlPrefix;
			}
		}


		#region IHelpFile methods
		/// <summary>
		/// 
		/// </summary>
		public virtual void InitSearch()
		{
			if (m_Search == null)
			{
				//First check for precompiled search states, this should dramatically increase the performance for searching
				if (m_FASearch != null)
				{
					//First we need to load the data from a compressed dump
					OnStatus("Loading Search Index for " + FInfo.Name);

					PartFileStream fileStream = m_FileArchive.ExtractFile(m_FASearch);

					//should now have a decompressed stream
					InflaterInputStream decompressedStream = new InflaterInputStream(fileStream);

					//using our decompression stream we can create a binary reader
					BinaryReader myBinaryReader = new BinaryReader(decompressedStream);
					m_Search = new Search(this);
					m_Search.LoadDump(myBinaryReader);

					fileStream.Close();
				}
				else if ((Flags & IndexOnLoadFlags) != 0)
				{
					OnStatus("Building Search Index");

					m_Search = new Search(this);
					m_Search.IndexHelpFile();

					if ((Flags & SaveIndexOnLoadFlag) != 0)
					{
						SaveDump();
					}
				}
			}

			// This always reports progress reset to 0 of 100, including when nothing was loaded or
			// built.
			OnProgress(0, 100);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="words"></param>
		/// <returns></returns>
		public virtual SearchResultsTable PerformSearch(string words)
		{
			// Returns null until InitSearch has created a Search. When neither a dump nor an
			// indexing flag was present, that means it always returns null.
			if (m_Search == null)
				return null;

			SearchResultsTable myResults = m_Search.SearchFor(words);
			return MatchResults(myResults);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="Hits"></param>
		/// <returns></returns>
		public virtual SearchResultsTable MatchResults(SearchResultsTable Hits)
		{
			if (Hits == null)
			{
				return null;
			}

			// An empty table is turned into null, so callers see no hits the same way they see no
			// search.
			if (Hits.Rows.Count == 0)
			{
				return null;
			}

			SearchComparer sc = new SearchComparer();
			
			// The results returned will map to some index entry in either the K or the A links trees
			// But we only have their url + top word, we need to match them by their url, and determine
			// if we can rename them to the index entries title.
			foreach (SearchResultsRow sRow in Hits)
			{
				bool match = false;
				// URLs are matched case-insensitively. Top-level keyword items compare Url, while
				// nested items compare FullURL in SearchIndex.
				string sUrl = sRow.URL.ToLower();
				if (_indexKLinks != null)
				{
					foreach (IndexItem2 index in _indexKLinks)
					{
						if (index.Url.ToLower() == sUrl)
						{
							sRow.Title = index.Title;
							match = true;
							break;
						}

						IndexItem2 result = this.SearchIndex(index.Children, sUrl);
						if (result != null)
						{
							sRow.Title = result.Title;
							match = true;
							break;
						}
					}
				}

				// The TOC fallback looks only at the children of each top-level item. A hit whose
				// URL matches a top-level TOC entry itself keeps its original title.
				if (_toc!=null && !match)
				{
					foreach(TOCItem tocItem in this._toc)
					{
						TOCItem result = SearchTOC(tocItem.Children, sUrl);
						if (result != null)
						{
							sRow.Title = result.Name;
							break;
						}
						
					}
				}			
			}

			// The titles were changed in place, and accepting them here marks the rows as
			// unchanged.
			Hits.AcceptChanges();

			return Hits;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="index"></param>
		/// <param name="Url"></param>
		/// <returns></returns>
		private IndexItem2 SearchIndex(ArrayList index, string Url)
		{
			foreach(IndexItem2 iItem in index)
			{
				if (iItem.FullURL.ToLower() == Url)
				{
					return iItem;
				}

				IndexItem2 result = SearchIndex(iItem.Children, Url);
				if (result != null)
				{
					return result;
				}
			}
			return null;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="toc"></param>
		/// <param name="Url"></param>
		/// <returns></returns>
		private TOCItem SearchTOC(ArrayList toc, string Url)
		{
			foreach(TOCItem tocItem in toc)
			{
				if (tocItem.Url.ToLower() == Url)
				{
					return tocItem;
				}

				TOCItem result = SearchTOC(tocItem.Children, Url);
				if (result != null)
				{
					return result;
				}
			}
			return null;
		}
		#endregion IHelpFile

		/// <summary>
		/// 
		/// </summary>
		/// <param name="FileName"></param>
		/// <returns></returns>
		public virtual IFileInfo FindFile(string FileName)
		{
			if (BaseStream != null)
			{
				return BaseStream.FindFile(FileName);
			}
			return null;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="fileInfo"></param>
		/// <returns></returns>
		public virtual MemoryStream Extract(IFileInfo fileInfo)
		{
			if (BaseStream != null)
			{
				return BaseStream.Extract(fileInfo);
			}
			return null;
		}		

		/// <summary>
		/// 
		/// </summary>
		/// <param name="FileName"></param>
		/// <returns></returns>
		public virtual MemoryStream Extract(string FileName)
		{
			// Unlike the IFileInfo overload, this one does not check BaseStream for null.
			IFileInfo fInfo = BaseStream.FindFile(FileName);
			return BaseStream.Extract(fInfo);		
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="FileName"></param>
		/// <returns></returns>
		public string ExtractAsText(string FileName)
		{
			IFileInfo fInfo = BaseStream.FindFile(FileName);
			return ExtractAsText(fInfo);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="fileInfo"></param>
		/// <returns></returns>
		public string ExtractAsText(IFileInfo fileInfo)
		{
			if (fileInfo == null) return null;

			//Any empty file cannot be significantly extracted as text
			if (fileInfo.Length <= 0) return null;

			string htmlString = "";
			try
			{
				//BaseStream is always a CAB file, and thus a regular stream as opposed to a decompressed one
				MemoryStream extractedStream = fileInfo.HelpStream.Extract(fileInfo);

				//Reset the stream position
				extractedStream.Seek(0, SeekOrigin.Begin);

				//If we have no data we return immediately
				if (extractedStream.Length == 0) return htmlString;
			
				//Check the first bytes for an unicode mark
				long dataOffset = 0;
				// The cast limits this path to streams under 2 GB. On a handheld, any extracted
				// topic is far smaller than that.
				int decodeLength = (int)extractedStream.Length;

				byte[] headerBytes = new byte[4];
				//ref: http://groups.google.ca/groups?selm=Oi3o0Yw7CHA.1080%40TK2MSFTNGP10.phx.gbl
				//	Unicode Files
				//		Microsoft Windows has two different native encoding modes, ANSI (which we'll talk about in the next section) 
				//		and Unicode. A Unicode file will start with what is called a byte order mark. This is either two or three bytes 
				//		that indicate the type of byte ordering and can be a useful hint as to what type of text encoding is used in
				//		the file. Here are the byte codes:

				//		EF BB BF - UTF-8 
				//		FF FE - UTF-16, little endian 
				//		FE FF - UTF-16, big-endian 
				//		FF FE 00 00 - UTF-32, little-endian 
				//		00 00 FE FF - UTF-32, big-endian 
				//		As you can see, encoding in Unicode is quite complicated. In general, however, you should assume any file that
				//		begins with "EF BB BF" to be UTF-8, and any file that begins with "FF FE" to be Unicode (since FF FE 00 00 is
				//		a rare occurrence, it is still detected by " FF FE" and not FF FE 00 00 "). 
				extractedStream.Read(headerBytes,0,3);
				// Only the three-byte UTF-8 mark is skipped. A UTF-16 mark such as FF FE is left
				// in place, and that data is then decoded with TextEncoding or UTF-8. For a
				// 10-byte stream that starts with the mark, dataOffset becomes 3 and decodeLength
				// becomes 7.
				if (headerBytes[0] == 0xEF && headerBytes[1] == 0xBB && headerBytes[2] == 0xBF)
				{
					//found an UTF-8 header marker, push past it and adjust text size
					dataOffset = 3;
					decodeLength -= 3;	
				}

				ASCIIEncoding  ascii = new ASCIIEncoding();

				//setup the stream for reading
				extractedStream.Seek(dataOffset, SeekOrigin.Begin);

				// This first decode is only a probe for the text "UTF-8" in the markup. ASCII maps
				// bytes above 127 to '?', so the probe cannot find a false match in multibyte
				// data. The result is thrown away.
				htmlString = ascii.GetString(extractedStream.ToArray(), (int)dataOffset, decodeLength);

				//reset the stream position
				extractedStream.Seek(dataOffset, SeekOrigin.Begin);
		
				// Any occurrence of "UTF-8" anywhere in the text switches the decoder, not only a
				// meta charset declaration. Without that match the text is decoded with
				// TextEncoding.
				if (htmlString.ToUpper().IndexOf("UTF-8") != -1)
				{
					UTF8Encoding e = new UTF8Encoding();
					htmlString = e.GetString(extractedStream.ToArray(), (int)dataOffset, decodeLength);
				}
				else
				{
					htmlString = TextEncoding.GetString(extractedStream.ToArray(), (int)dataOffset, decodeLength);
				}
			}
			catch (System.Exception eX)
			{
				// Failures are returned in the text itself, prefixed with "##-", not thrown.
				// Callers must check for that prefix to tell an error from content.
				htmlString = "##-" + eX.Message;
			}

			return htmlString;
		}

		/// <summary>
		/// 
		/// </summary>
		public virtual int NumberOfFiles
		{
			get 
			{
				if (BaseStream != null)
				{
					return BaseStream.NumberOfFiles;
				}
				return 0;
			}
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="processAllFiles"></param>
		/// <returns></returns>
		public virtual int ProcessAllFiles(ProcessAllFilesDelegate processAllFiles)
		{
			if (BaseStream != null)
			{
				return BaseStream.ProcessAllFiles(processAllFiles);
			}
			return 0;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="Flags"></param>
		public virtual void SetFlags(int Flags)
		{
			this.Flags = Flags;
		}
		
		/// <summary>
		/// 
		/// </summary>
		public abstract IHelpStream BaseStream
		{
			get;
		}

    }
}
