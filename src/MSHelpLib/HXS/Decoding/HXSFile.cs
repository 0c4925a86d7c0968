/*
 * Loads a Microsoft Help 2.0 file (.hxs) and its .hxi companion into a table-of-contents list and
 * a keyword-index list. Open derives both paths from one name and may first try a quick-load
 * cache. It then calls ReadFile on the .hxi before the .hxs. ReadFile points _currentWrapper at
 * the open archive for the Read* parsers. It reads the system record for the TOC name, then the
 * strings, URL strings and topics tables, in that order, because topics and binary TOC and index
 * entries resolve their offsets through those tables. When no binary TOC or index was read, the
 * XML .hxt and .hxk files are parsed instead.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.IO;
using System.Text;
using MSHelpLib.BaseCode;

namespace MSHelpLib.HXS.Decoding
{

	/// <summary>
	/// This is the main class to access Microsoft Help 2.0 format files (*.hxs)
	/// </summary>
	public sealed class HXSFile : BaseHelpFile, IDisposable, IHelpFile
	{
		#region Private Members

		/// <summary>
		/// Full path of the .hxs, in its original case; ReadFile, the lazy base stream and FormURL
		/// use it.
		/// </summary>
		private string _hxsFileName = "";
		/// <summary>
		/// Lowercased copy of the path with ".hxs" replaced by ".hxi"; for a .hxi input it is just
		/// the input lowercased.
		/// </summary>
		private string _hxiFileName = "";
		internal string HXSName = "";
		/// <summary>
		/// Archive-internal name of the binary TOC file, taken by ReadSystem from a type-8 system
		/// record.
		/// </summary>
		private string TOCName = "";
		private ChmFileInfo _hxsFileInfo;
		/// <summary>
		/// Archive being parsed; set at the start of ReadFile and reset to null at its end, so the
		/// Read* parsers only work while ReadFile runs.
		/// </summary>
		private HXSStream _currentWrapper = null;
		private HXSStream _baseStream = null;
		/// <summary>
		/// Maps the byte offset where a string starts in $Strings to that string; a topic's Word1
		/// is looked up here.
		/// </summary>
		private Hashtable StringsHash;
		static int Count = 0;
		/// <summary>
		/// Maps the offset of each $URLSTR record to its URL string; a topic's Word2 is looked up
		/// here.
		/// </summary>
		private Hashtable URLStringsHash = null;
		/// <summary>
		/// Maps each zero-based record number in $TOPICS to its HXTopic; binary TOC and index
		/// records refer to topics by this number.
		/// </summary>
		private Hashtable TopicHash = null;

		#endregion

		#region Public Stuff

		/// <summary>
		/// Opens the .hxs on first access and returns the same stream afterwards; it depends on
		/// HXSFilePath, which Open sets.
		/// </summary>
		public override IHelpStream BaseStream
		{
			get 
			{
				if(_baseStream == null)
					_baseStream = new HXSStream(HXSFilePath, this);

				return _baseStream;
			}
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Creates a new instance of HxsFile that can be used to 
		/// process Microsoft Help 2.0 (*.hxs) file.
		/// </summary>
		/// <remarks>
		/// This constructor use all the possible resources available to parse the file.
		/// </remarks>
		/// <param name="hxsFile">The HelpFile filepath. This can be either a .hxs or .hxi file</param>
		public HXSFile (IHelpSystem systemInstance, string hxsFile) : this(systemInstance, hxsFile, (int)ParseFlags.Defaults)
		{
		}

		public HXSFile (IHelpSystem systemInstance, string hxsFile, StatusHandler SH, ProgressHandler PH) : this(systemInstance, hxsFile, (int)ParseFlags.Defaults, SH, PH)
		{
		}

		internal HXSFile (IHelpSystem systemInstance, string hxsFile, int flags) : this(systemInstance, hxsFile, flags, null, null)
		{
		}


		/// <summary>
		/// Every constructor chains here, so the file is fully loaded when construction returns,
		/// and exceptions from Open, such as a wrong extension, leave the constructor.
		/// </summary>
		internal HXSFile (IHelpSystem systemInstance, string hxsFile, int _flags, StatusHandler SH, ProgressHandler PH)
		{
			Open(systemInstance, hxsFile, _flags, SH, PH);
		}

		#endregion

		#region Public Methods and Properties

		public override bool Open(IHelpSystem systemInstance, string hxsFile, int _flags, StatusHandler SH, ProgressHandler PH)
		{
			
			// Set before any parsing, so entries and URLs built during loading use the ms-help
			// scheme.
			_urlPrefix = "ms-help:";
			bool success = base.Open(systemInstance, hxsFile, _flags, SH, PH);

			if(success == false)
				return false;

			// m_FInfo comes from base.Open and is used here only for the file name in status text.
			HXSName = m_FInfo.Name;
			OnStatus("Loading " + HXSName);
			
			// The check is case-insensitive, so "HELP.HXS" passes.
			if(hxsFile.ToLower().EndsWith(".hxs") == false && hxsFile.ToLower().EndsWith(".hxi") == false)
				throw new ArgumentException("MSHelpLib file must have the extension .hxs or .hxi", "hxsFile");

			
			_hxsFileName = m_FInfo.FullName;
			// Example: "C:\Docs\Help.hxs" becomes "c:\docs\help.hxi".
			_hxiFileName = m_FInfo.FullName.ToLower();
			_hxiFileName = _hxiFileName.Replace(".hxs", ".hxi");

			// A successful cache load returns at once, skipping both archives, index compaction,
			// search setup and the cache write.
			if((this.Flags & (int)ParseFlags.ReadQuickLoadCache) != 0)
			{
				OnStatus("Checking QuickLoad Data");
				if(LoadDump(this) == true)
				{
					return true;
				}
			}
		
			// The .hxi is read first so its TOC and index take precedence: ReadFile only builds a
			// binary TOC or index while that list is still null. When neither file exists, nothing
			// is parsed and Open still returns true.
			if(File.Exists(this._hxiFileName) == true)
				ReadFile(this._hxiFileName, HXSFileType.HXI);
			if(File.Exists(this._hxsFileName) == true)
				ReadFile(this._hxsFileName, HXSFileType.HXS);

			if(this.Index != null && this.Index.KLinks != null)
			{
				OnStatus("Compacting Index");
				MSHelpLib.BaseCode.MSHelper.CompactIndex(this.Index.KLinks);
			}

			if((this.Flags & (int)ParseFlags.ReadIndexTree) != 0)
			{
				this.InitSearch();
			}
			
			// The cache is written last, after parsing and index compaction.
			if((this.Flags & (int)ParseFlags.WriteQuickLoadCache) != 0)
			{
				OnStatus("Writing QuickLoad Data");
				this.SaveDump();
			}
			return true;
			
		}

		private bool ReadStrings()
		{
			Count = Count + 1;
			// Without $Strings this returns false, and ReadFile then skips URL strings, topics and
			// the binary TOC and index.
			IFileInfo item = this._currentWrapper.FindFile("/$INDEX/$Strings");

			if (item == null)
				return false;

			OnStatus("Extracting /STRINGS file");

			MemoryStream mmsucc = this._currentWrapper.Extract(item);

			OnStatus("Processing /STRINGS file");

			StringsHash = new Hashtable();

			BinaryReaderEx bin = null;
			try
			{
				OnProgress(0);

				bin = new BinaryReaderEx(mmsucc);
				// Skips a 4-byte header.
				bin.ReadUInt32();

				Encoding utf8normal = new UTF8Encoding();
				
				while (!bin.EOF)
				{
					OnProgress(bin.PercentageRead);

					// The key is the offset where the string starts, matching the offsets stored
					// in topics.
					uint roffset = (uint)bin.Position;
					byte special = bin.ReadByte();

					// A 0xff byte where a string should begin marks the rest of the current
					// 4096-byte page as unused, so reading resumes at the next page boundary.
					// Example: 0xff read at 0x1FF0 gives page 1, so the next string is read at
					// 0x2000 and keyed by 0x2000.
					if (special == 0xff)
					{
						int page = ((int)bin.Position - 1) >> 12;
						roffset = (uint)((page + 1) * 0x1000);
						bin.Seek(roffset, SeekOrigin.Begin);
					}
					else
					{
						// Backs up so the byte just read becomes part of the string.
						bin.Seek(-1, SeekOrigin.Current);
					}

					string s = bin.ExtractUTF16String(0, true, utf8normal);
					// Any exception, including a duplicate key from Hashtable.Add, ends the loop;
					// the table keeps what was read and the method still returns true.
					StringsHash.Add(roffset, s);
				}
			}
			catch (Exception) {}
			
			finally
			{
				bin.Close();
				mmsucc.Close();
				mmsucc = null;
				OnProgress(0);
				OnStatus("Processing");
			}

			return true;
		}

		private bool ReadURLStrings()
		{
			IFileInfo item = this._currentWrapper.FindFile("/$INDEX/$URLSTR");

			if (item == null)
				return false;

			OnStatus("Extracting /URLSTR file");
			MemoryStream mmsucc = this._currentWrapper.Extract(item);

			OnStatus("Processing /URLSTR file");
			BinaryReaderEx bin = null;
			URLStringsHash = new Hashtable();

			OnProgress(0);

			try
			{
				bin = new BinaryReaderEx(mmsucc);
				
				Encoding utf8normal = new UTF8Encoding();
			
				// Skips a 2-byte header.
				bin.ReadUInt16();
				uint headerSize = 0;

				while (!bin.EOF)
				{
					OnProgress(bin.PercentageRead);

					// A 0xffff word marks page padding, using the same 4096-byte pages; for a
					// marker read at 0x3004, reading resumes at 0x4000.
					ushort special = bin.ReadUInt16();
					if (special == 0xffff)
					{
						long page = (bin.Position - 2) >> 12;
						bin.Seek((page + 1) * 0x1000, SeekOrigin.Begin);
					}
					else
					{
						bin.Seek(-2, SeekOrigin.Current);
					}

					// Record start offset, used as the key that topic Word2 values refer to.
					uint offset = (uint)bin.Position;
					// A record starts with its total length, counted from its start, and 10 more
					// bytes precede the string. The reader then jumps to offset plus length,
					// ignoring anything after the string. Example: a record at 0x20 with length
					// 0x30 is followed by one at 0x50.
					headerSize = bin.ReadUInt32();
					bin.Seek(10, SeekOrigin.Current);

					string s = bin.ExtractUTF16String(0, true, utf8normal);
					bin.Seek(offset + headerSize, SeekOrigin.Begin);
					URLStringsHash.Add(offset, s);
				}
			}
			catch (Exception) {}
			finally
			{
				bin.Close();
				mmsucc.Close();
				mmsucc = null;

				OnProgress(0);
				OnStatus("Processing");
			}

			return true;
		}

		private bool ReadTopics()
		{
			IFileInfo item = this._currentWrapper.FindFile("/$INDEX/$TOPICS");

			if (item == null)
				return false;

			OnStatus("Extracting /TOPICS file");
			MemoryStream mmsucc = this._currentWrapper.Extract(item);

			OnStatus("Processing /TOPICS file");
			BinaryReaderEx bin = null;
			TopicHash = new Hashtable();

			OnProgress(0);

			try
			{
				// Record number; the nth 16-byte record gets id n, counting from 0.
				uint id = 0;
				bin = new BinaryReaderEx(mmsucc);
	
				uint word1 = 0, word2 = 0;

				while (!bin.EOF)
				{
					OnProgress(bin.PercentageRead);

					// Word1 is a $Strings offset used as the title, Word2 a $URLSTR offset used as
					// the URL, and 8 further bytes are skipped. Topics hold references to both
					// tables, so they must already be filled.
					word1 = bin.ReadUInt32();
					word2 = bin.ReadUInt32();
					bin.Seek(8, SeekOrigin.Current);
					TopicHash.Add(id, new HXTopic(word1, word2, StringsHash, URLStringsHash));
					id++;
				}
			}
			catch (Exception) {}
			finally
			{
				bin.Close();
				mmsucc.Close();
				mmsucc = null;
				OnProgress(0);
				OnStatus("Processing");
			}

			return true;
		}

		private bool ReadBinaryIndex(IFileInfo fileInfo)
		{
			if (fileInfo == null)
				return false;
	
			OnStatus("Extracting Binary Index File");
			MemoryStream mmsucc = this._currentWrapper.Extract(fileInfo);

			OnStatus("Processing Binary Index File");
			BinaryReaderEx bin = null;

			OnProgress(0);

			// Replaces any earlier index. buildInfo maps "Title:Url" to entries already added, so
			// the lookups on s + ":" find the top-level entry titled s that has an empty or null
			// URL.
			_indexKLinks = new ArrayList();
			IndexItem2 item = null;
			Hashtable buildInfo = new Hashtable();

			try
			{
				Encoding utf8normal = new UTF8Encoding();
				bin = new BinaryReaderEx(mmsucc);
				uint size = 0;
				byte depth = 0, controls = 0;
				uint numTopics = 0;

				while (!bin.EOF)
				{
					OnProgress(bin.PercentageRead);

					// Each record holds a 2-byte size, a depth byte, a controls byte, a 2-byte
					// topic count and the keyword string; pos is kept to find the next record.
					long pos = bin.Position;
					size = bin.ReadUInt16();
					depth = bin.ReadByte();
					controls = bin.ReadByte();
					numTopics = bin.ReadUInt16();
					string s = bin.ExtractUTF16String(0, true, utf8normal);

					// Only records with bit 4 in controls carry topics; the others become a plain
					// keyword entry with no children.
					if((controls & 4) == 4)
					{
						if(depth == 0)
						{
							item = new IndexItem2();
							item.Title = s;
							item.helpFile = this;

						}
						else
						{
							// Depth further strings follow. The last stays in item to receive the
							// topics; each earlier one is attached under the existing entry for s,
							// unless an equal title and URL is already there, or else added
							// through AddNewItem.
							for(int i = 1; i <= depth; i++)
							{
								string lnk = bin.ExtractUTF16String(0, true, utf8normal);

								item = new IndexItem2();
								item.Title = lnk;
								item.helpFile = this;

								if(i != depth)
								{
									if(buildInfo.ContainsKey(s + ":"))
									{
										IndexItem2 xij = (IndexItem2)buildInfo[s + ":"];
										xij.helpFile = this;

										bool xt = false;
										foreach(IndexItem2 kj in xij.Children)
										{
											if(kj.Title == item.Title && kj.Url == item.Url)
											{
												xt = true;
												break;
											}
										}
										if(xt == false)
											xij.Children.Add(item);
									}
									else
									{
										AddNewItem(item, buildInfo);

									}
								}

							}
						}

						// numTopics 4-byte topic ids follow. A link is added only when the id is
						// known, both its title and URL resolve, and the title is not empty.
						for(int i = 0; i < numTopics; i++)
						{
							uint id = bin.ReadUInt32();
							if(this.TopicHash.ContainsKey(id))
							{
								HXTopic tag = (HXTopic)TopicHash[id];
								if(this.StringsHash.ContainsKey(tag.Word1) && this.URLStringsHash.ContainsKey(tag.Word2))
								{
									
									IndexItem2 indextag = new IndexItem2();
									indextag.helpFile = this;
									if(this.StringsHash.ContainsKey(tag.Word1))
										indextag.Title = this.StringsHash[tag.Word1].ToString();
									if(this.URLStringsHash.ContainsKey(tag.Word2))
										indextag.Url = this.URLStringsHash[tag.Word2].ToString();
									if(indextag.Title != "")
										item.Children.Add(indextag);
								}
							}
						}

						// A keyword left without links is dropped. If an entry for s exists, item
						// joins its children unless already present, and is nulled so AddNewItem
						// below skips it.
						if(item.Children.Count == 0)
							item = null;
						else if(buildInfo.ContainsKey(s + ":"))
						{
							IndexItem2 xij = (IndexItem2)buildInfo[s + ":"];
							xij.helpFile = this;
							bool xt = false;
							foreach(IndexItem2 kj in xij.Children)
							{
								if(kj.Title == item.Title && kj.Url == item.Url)
								{
									xt = true;
									break;
								}
							}
							if(xt == false)
								xij.Children.Add(item);
							item = null;
						}
					}
					else
					{
						item = new IndexItem2();
						item.Title = s;
						item.helpFile = this;
						
					}
					this.AddNewItem(item, buildInfo);
					item = null;

					// Bit 1 of controls means the page ends after this record, so reading moves to
					// the page boundary after the record's end. Example: pos 0x0FE0 and size 0x18
					// end at 0x0FF8, page 0, so the next record is read at 0x1000.
					if ((controls & 1) == 1)
					{
						long expectpos = pos + size;
						long page = (expectpos >> 12);
						bin.Seek((page + 1)*0x1000, SeekOrigin.Begin);
					}
					else
					{
					    bin.Seek(pos + size, SeekOrigin.Begin);
					}
				}
			}
			catch (Exception) {}
			finally
			{
				bin.Close();
				mmsucc.Close();
				mmsucc = null;

				OnProgress(0);
				OnStatus("Processing");

				buildInfo.Clear();
				buildInfo = null;
			}
			
			return true;
		}

		private void AddNewItem(IndexItem2 item, Hashtable buildInfo)
		{
			if(item != null)
			{
				// An empty entry is dropped, and one with no title or URL but a single child is
				// replaced by that child.
				if(item.Title == "" && item.Url == "" && item.Children.Count == 0)
					return;
				if(item.Title == "" && item.Url == "" && item.Children.Count == 1)
					item = (IndexItem2)item.Children[0];

				// The first entry with a given title and URL wins; later equal ones are ignored.
				if(buildInfo.ContainsKey(item.Title + ":" + item.Url) == false)
				{
					_indexKLinks.Add(item);
					buildInfo.Add(item.Title + ":" + item.Url, item);
				}
			}
		}

		private bool ReadBinaryTOC(IFileInfo fileInfo)
		{
			if (fileInfo == null)
				return false;
	
			OnStatus("Extracting Binary TOC File");
			MemoryStream mmsucc = this._currentWrapper.Extract(fileInfo);
				
			OnStatus("Processing Binary TOC File");
			BinaryReaderEx bin = null;
			// Replaces any earlier TOC; parent is the item that new items join, and null means the
			// top level.
			_toc = new ArrayList();

			TOCItem item = null;
			TOCItem parent = null;
			
			try
			{
				bin = new BinaryReaderEx(mmsucc);
			
				// Records follow a 0x30-byte header. Ids are counted here from 1 in file order and
				// stored in Tag, and the parent ids in records are compared against them.
				bin.Seek(0x30, SeekOrigin.Begin);
				int id = 1;
				ArrayList parents = new ArrayList();
				long lastParentWithChildren = -1;

				while (!bin.EOF)
				{
					OnProgress(bin.PercentageRead);

					long offset = bin.Position;

					uint what = bin.ReadUInt32();
					uint displayName = bin.ReadUInt32();

					bin.ReadUInt32(); //0
					uint flags = bin.ReadUInt32();

					bin.ReadUInt32(); //id
					uint original = bin.ReadUInt32(); //parent

					bin.ReadUInt32(); //next
					bin.ReadUInt32(); //0

					// Each record makes its own item, or none.
					item = null;
					// An error while building one record's item is swallowed, so that record's
					// flags and id are still handled below.
					try
					{
						// A topic id of 0 or an unknown one falls back to the record's own display
						// name. An offset that is missing from its table is kept as its number in
						// text, so a Word2 of 512 with no URL entry gives Local "512".
						if (what != 0 && TopicHash.ContainsKey(what))
						{
							HXTopic val = (HXTopic)TopicHash[what];
							if (val != null && val.Word1 > 0)
							{
								string dn = val.Word1.ToString();
								string loc = val.Word2.ToString();

								if (StringsHash.ContainsKey(val.Word1))
									dn = StringsHash[val.Word1].ToString();
								if (URLStringsHash.ContainsKey(val.Word2))
									loc = URLStringsHash[val.Word2].ToString();
	
								// A placeholder title makes no item, but the record still counts
								// below.
								if(dn != "0")
								{
									item = new TOCItem(dn, loc, 0, "");
									item.Tag = id;
									item.Parent = parent;
									item.AssociatedFile = this;

									if (parent == null)
										_toc.Add(item);
									else
									{
										parent.Children.Add(item);
									}
								}
							}
						}
						// A placeholder name makes no item, but the record still counts below.
						else if(StringsHash.ContainsKey(displayName) && (string)StringsHash[displayName] != "0")
						{
							item = new TOCItem((string)StringsHash[displayName], "", 0, "");

							item.Tag = id;
							item.Parent = parent;
							item.AssociatedFile = this;

							if (parent == null)
								_toc.Add(item);
							else
							{
								parent.Children.Add(item);
							}
						}
					}
					catch (Exception) {}

					// Both bits 1 and 8 set means this record opens a level, so the following
					// records become its children. A record without an item leaves them at the
					// current level.
					if ((flags & 9u) == 9u)
					{
						parents.Add(new DictionaryEntry(id, parent));
						lastParentWithChildren = id;
						if (item != null)
							parent = item;
					}

					// Bit 16 moves back up the tree: from the current parent it walks up to the
					// item whose Tag matches the record's parent id and attaches later records
					// there. If none matches it stops at the topmost ancestor. Example: chain A
					// (Tag 2) to B (Tag 5) with parent id 2 makes A the parent.
					if ((flags & 16u) == 16u && original != lastParentWithChildren)
					{
						TOCItem t = parent;
						while (t != null && t.Tag != original)
						{
							if (t.Parent == null)
								break;
							else
								t = t.Parent;
						}

						parent = t;
					}

					// Incremented for every record, including those that made no item, so ids stay
					// in step with the file.
					id++;
				}
			}
			catch (Exception) {}
			finally
			{
				if(bin != null)
					bin.Close();
				bin = null;
				
                if(mmsucc != null)
					mmsucc.Close();
				mmsucc = null;

				OnProgress(0);
			}

			return true;
		}

		private bool ReadSystem(IFileInfo fileInfo)
		{
			if(fileInfo == null)
				return false;

			OnStatus("Extracting System file");
			MemoryStream mmsucc = this._currentWrapper.Extract(fileInfo);

			OnStatus("Processing System file");
			BinaryReaderEx bin = null;
			try
			{
				bin = new BinaryReaderEx(mmsucc);

				bool breakloop = false;
				Encoding utf8normal = new UTF8Encoding();

				// Type-4 records are skipped over: 12 bytes, a string, 4 bytes, a string and 8
				// bytes. A type-8 record gives the TOC name and stops the loop, as does a failed
				// type read. Any other type advances only past its 4-byte type. No catch is
				// present, so errors from string reads leave ReadFile and Open.
				while (!bin.EOF)
				{
					int type = 0;
					try
					{
						type = bin.ReadInt32();
					}
					catch (Exception) 
					{
						breakloop = true;
					}
					switch (type)
					{
						case 4:
							bin.Seek(12, SeekOrigin.Current);

							bin.ExtractUTF16String(0, true, utf8normal);
							bin.Seek(4, SeekOrigin.Current);

							bin.ExtractUTF16String(0, true, utf8normal);
							bin.Seek(8, SeekOrigin.Current);
							break;
						case 8:
							TOCName = bin.ExtractUTF16String(0, true, utf8normal);
							breakloop = true;
							break;
					}
					if (breakloop)
						break;
				}
			}
			finally
			{
				bin.Close();
				mmsucc.Close();
			}
			return true;
		}

		/// <summary>
		/// This is the main process that handles all file IO processing
		/// </summary>
		/// <param name="fname"></param>
		/// <param name="type"></param>
		private void ReadFile (string fname, HXSFileType type)
		{
			FileInfo fileInfo = new FileInfo(fname);
			
			OnStatus("Reading " + fileInfo.Name);
			HXSStream newWrapper = null;

			// With m_onlySystemData set, the method returns right after this, and _currentWrapper
			// keeps pointing at this archive.
			newWrapper = new HXSStream(fname, this);

			this._currentWrapper = newWrapper;
			MemoryStream mmsucc = null;
			if (this.m_onlySystemData)
				return;

			OnStatus("Processing...");

			string path = "/$Index/K/$LEAVES";
			IFileInfo indexFile = newWrapper.FindFile(path);

			path = "/$Index/$System";
			IFileInfo systemfile = newWrapper.FindFile(path);

			ReadSystem(systemfile);

			IFileInfo tocfile = newWrapper.FindFile(TOCName);

			// The three tables are loaded only when a binary TOC or index needs them, and each
			// later step runs only if the one before it found its file.
			if (tocfile != null || indexFile != null)
			{
				OnStatus("Reading Strings");
				bool success = ReadStrings();

				if (success)
				{	
					OnStatus("Reading URLStrings");
					success = ReadURLStrings();
				}
				if (success)
				{
					OnStatus("Reading Topics");
					success = ReadTopics();
				}
				if (success)
				{
					// A TOC or index already read from the .hxi is kept.
					if (tocfile != null && this._toc == null)
					{
						OnStatus("Reading Binary Table of Contents");
						ReadBinaryTOC(tocfile);
					}
					if (indexFile != null && this._indexKLinks == null)
					{
						OnStatus("Reading Binary Index");
						ReadBinaryIndex(indexFile);
					}
				}
			}
			
			if (this._toc == null)
			{
				// Falls back to the first .hxt in the archive, parsed as XML by HHCParser.
				IFileInfo toc = newWrapper.FindFileByExt(".hxt");
				
				if (toc != null)
				{
					OnStatus("Reading Table of Contents");
					mmsucc = newWrapper.Extract(toc);
					if (mmsucc != null && mmsucc.Length > 0)
					{
						// An XML file without an encoding declaration is UTF-8.
						Encoding utf8 = new UTF8Encoding();
						OnStatus("Reading Table of Contents file");
						string hhc = utf8.GetString(mmsucc.ToArray(), 0, (int)mmsucc.Length);
				
						_toc = HHCParser.ParseHHC(hhc, this);
					}
				}
			}
			if (this._indexKLinks == null)
			{
				// Falls back to the .hxk, decoded with TextEncoding rather than UTF-8, then sorted
				// with SortIndexItems.
				IFileInfo indexFiles = newWrapper.FindFileByExt(".hxk");
				mmsucc = newWrapper.Extract(indexFiles);

				if (mmsucc != null && mmsucc.Length > 0)
				{
					OnStatus("Reading Index");
					string hhk = this.TextEncoding.GetString(mmsucc.ToArray(), 0, (int)mmsucc.Length);
					mmsucc.Close();
					_indexKLinks = HHKParser.ParseHHK(hhk, this);
					OnStatus("Sorting Index");
					this._indexKLinks.Sort(new SortIndexItems());
					OnStatus("Processing...");
				}
			}
			// Cleared so CurrentStorageWrapper returns null once reading has finished.
			this._currentWrapper = null;
			OnStatus("Processing...");
		}

		internal ArrayList EnumFilesByExtension (string extension)
		{
			if(_currentWrapper == null)
			{
				HXSStream newWrapper = new HXSStream(this._hxsFileName, this);
			}

			ArrayList found = new ArrayList();

			if(found.Count > 0)
				return found;
			else
				return null;
		}
		#endregion

		#region TOCItem Removal
		internal TOCItem GetTOCItemByLocal(string local)
		{
			return GetTOCItemByLocal(this.TOC, local);
		}
		/// <summary>
		/// Searches depth-first, each item before its children, comparing Local case-insensitively
		/// after stripping leading slashes; "/Docs/Intro.htm" matches "docs/intro.htm". It returns
		/// the first match, or null.
		/// </summary>
		private TOCItem GetTOCItemByLocal(ArrayList arrTOC, string local)
		{
			TOCItem returnValue = null;
			foreach(TOCItem item in arrTOC)
			{
				string l = item.Local.ToLower();
				string l2 = local.ToLower();
				while(l.Length > 0 && l[0] == '/')
					l = l.Substring(1);
				while(l2.Length > 0 && l2[0] == '/')
					l2 = l2.Substring(1);
	
				if(l == l2) 
					return item;
				else
				{
					if(item.Children.Count > 0)
					{
						returnValue = GetTOCItemByLocal(item.Children, local);
						if(returnValue != null)
							return returnValue;
					}
				}
			}
			return returnValue;
		}
		internal bool RemoveTOCItem(TOCItem rem)
		{
			if(rem == null)
				return false;

			return RemoveTOCItem(this.TOC, rem);
		}
		/// <summary>
		/// Removes the first item, depth-first, that is the same object as rem from whichever list
		/// holds it, and returns false if none is found; the removed item's Parent is left as it
		/// was.
		/// </summary>
		private bool RemoveTOCItem(ArrayList arrTOC, TOCItem rem)
		{
			for(int i = 0; i < arrTOC.Count; i++)
			{
				TOCItem item = arrTOC[i] as TOCItem;
				if(item == rem)
				{

					arrTOC.RemoveAt(i);
						return true;
				}
				else
				{
					if(item.Children.Count > 0)
					{
						bool done = RemoveTOCItem(item.Children, rem);
						if(done == true)
							return true;
					}
				}
			}
			return false;
		}
		#endregion

		/// <summary>
		/// Non-null only while ReadFile is running.
		/// </summary>
		internal HXSStream CurrentStorageWrapper
		{
			get {return this._currentWrapper;}
		}

		public override bool CanSearch
		{
			get 
			{
				return true;
			}
		}
		public string HXSFilePath
		{
			get {return this._hxsFileName;}
		}

		public string HXIFilePath
		{
			get {return this._hxiFileName;}
		}

		/// <summary>
		/// Text holding http, https, mailto, ftp, ms-its or the current prefix anywhere, in any
		/// case, is returned as is. Otherwise, with UrlPrefix "ms-help:", "html/a.htm" in
		/// "C:\h\x.hxs" becomes "ms-help:C:\h\x.hxs::/html/a.htm".
		/// </summary>
		internal string FormURL(string local)
		{
			if(local.ToLower().IndexOf("http://") >= 0 || 
				local.ToLower().IndexOf("https://") >= 0 || 
				local.ToLower().IndexOf("mailto:") >= 0 ||
				local.ToLower().IndexOf("ftp://") >= 0 || 
				local.ToLower().IndexOf("ms-its:") >= 0 ||
				local.ToLower().IndexOf(UrlPrefix) >= 0)
				return local;

			return UrlPrefix + _hxsFileName + "::/" + local;
		}

		#region IDisposable Members

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Lists are cleared rather than nulled, so after disposal TOC and index are empty.
		/// disposed is set either way, and later calls change nothing more.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if(!this.disposed)
			{
				if(disposing)
				{
					// A file may have no TOC, no index or no A-links.
					if (this._toc != null)
						this._toc.Clear();
					if (this._indexKLinks != null)
						this._indexKLinks.Clear();
					if (this._indexALinks != null)
						this._indexALinks.Clear();
					if (this._hxsFileInfo != null)
						_hxsFileInfo = null;
				}
			}
			this.disposed = true;
		}

		#endregion
	}

	/// <summary>
	/// One $TOPICS record: Word1 is the title offset into the strings table and Word2 the URL
	/// offset into the URL table, with references to both tables for display.
	/// </summary>
	internal class HXTopic
	{
		public uint Word1;
		public uint Word2;
		private Hashtable StringsHash;
		private Hashtable URLStringsHash;

		public HXTopic(uint _Word1, uint _Word2, Hashtable _StringsHash, Hashtable _URLStringsHash)
		{
			this.Word1 = _Word1;
			this.Word2 = _Word2;
			this.StringsHash = _StringsHash;
			this.URLStringsHash = _URLStringsHash;
		}

		/// <summary>
		/// Resolves both offsets and prints any unresolved one as its number, e.g. "Intro : 512".
		/// </summary>
		public override string ToString()
		{
			string word1 = "";
			string word2 = "";
				
			if(this.StringsHash.ContainsKey(this.Word1) == true)
				word1 = this.StringsHash[this.Word1].ToString();
			else
				word1 = Word1.ToString();
			
			if(this.URLStringsHash.ContainsKey(this.Word2) == true)
				word2 = this.URLStringsHash[this.Word2].ToString();
			else
				word2 = Word2.ToString();

			return word1 + " : " + word2;

		}
	}

}
