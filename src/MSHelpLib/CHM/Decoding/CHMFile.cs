/*
 * Opens a .chm help file and builds its table of contents and keyword index, unless a quick-load
 * dump can be restored instead. The names of the contents and index files come from #SYSTEM;
 * without one, the first file with the matching extension is used. Each sitemap is parsed as HTML,
 * and ReadContents and ReadIndex walk it in document order. The last entry read decides which
 * entry a nested UL belongs to. Flags then decide whether search is set up and a dump is written.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using HtmlAgilityPack;
using MSHelpLib.BaseCode;

namespace MSHelpLib.CHM.Decoding
{
	/// <summary>
	/// A Compiled HTML Help file (*.chm): its contents (.hhc) and keyword index (.hhk)
	/// </summary>
	public sealed class CHMFile : BaseHelpFile
	{
		private CHMStream _baseStream = null;

		/// <summary>
		/// Opens the .chm file; the flags are ParseFlags values
		/// </summary>
		public CHMFile(IHelpSystem systemInstance, string chmFile, int flags, StatusHandler SH, ProgressHandler PH)
		{
			Open(systemInstance, chmFile, flags, SH, PH);
		}

		public override IHelpStream BaseStream
		{
			get
			{
				// The stream is created on first use and kept; it stays null while m_FInfo is
				// unset.
				if (_baseStream == null && m_FInfo != null)
					_baseStream = new CHMStream(m_FInfo.FullName, this);

				return _baseStream;
			}
		}

		public override bool CanSearch
		{
			get
			{
				return true;
			}
		}

		public override bool Open(IHelpSystem systemInstance, string chmFile, int _flags, StatusHandler SH, ProgressHandler PH)
		{
			_urlPrefix = "ms-its:";
			if (!base.Open(systemInstance, chmFile, _flags, SH, PH))
				return false;

			OnStatus("Loading " + m_FInfo.Name);

			if ((Flags & (int)ParseFlags.ReadQuickLoadCache) != 0)
			{
				OnStatus("Checking QuickLoad Data");
				// A successful load returns at once and skips sitemap parsing, search setup and
				// dump writing.
				if (LoadDump(this))
					return true;
			}

			if (!m_onlySystemData)
			{
				CHMStream stream = (CHMStream)BaseStream;
				string hhcName;
				string hhkName;
				ReadSystem(stream, out hhcName, out hhkName);

				IFileInfo hhc = hhcName != null ? stream.FindFile(hhcName) : null;
				if (hhc == null)
					hhc = stream.FindFileByExt(".hhc");
				if (hhc != null)
				{
					OnStatus("Reading Table of Contents");
					_toc = new ArrayList();
					TOCItem last = null;
					ReadContents(LoadSitemap(hhc), null, ref last);
				}

				IFileInfo hhk = hhkName != null ? stream.FindFile(hhkName) : null;
				if (hhk == null)
					hhk = stream.FindFileByExt(".hhk");
				if (hhk != null)
				{
					OnStatus("Reading Index");
					_indexKLinks = new ArrayList();
					IndexItem2 last = null;
					ReadIndex(LoadSitemap(hhk), null, 0, ref last);
					OnStatus("Sorting Index");
					// Only the top-level keywords are sorted; the child lists keep their sitemap
					// order.
					_indexKLinks.Sort(new IndexComparer());
				}
			}

			if ((Flags & (int)ParseFlags.ReadIndexTree) != 0)
			{
				InitSearch();
			}

			if ((Flags & (int)ParseFlags.WriteQuickLoadCache) != 0)
			{
				OnStatus("Writing QuickLoad Data");
				SaveDump();
			}
			return true;
		}

		/// <summary>
		/// Reads the names of the contents (code 0) and index (code 1) files from #SYSTEM:
		/// a version DWORD, then records of a WORD code, a WORD length and that many bytes
		/// </summary>
		private void ReadSystem(CHMStream stream, out string hhcName, out string hhkName)
		{
			hhcName = null;
			hhkName = null;
			MemoryStream system = stream.Extract(stream.FindFile("/#SYSTEM"));
			if (system == null)
				return;

			byte[] data = system.ToArray();
			// Skips the version DWORD. For example, bytes 00 00 06 00 followed by "a.hhc\0" give
			// code 0 and length 6, so hhcName becomes "a.hhc" and pos moves on by 10.
			int pos = 4;
			while (pos + 4 <= data.Length)
			{
				int code = BitConverter.ToUInt16(data, pos);
				int length = BitConverter.ToUInt16(data, pos + 2);
				pos += 4;
				// A record that runs past the data ends the scan, and the names found before it
				// are kept.
				if (pos + length > data.Length)
					break;
				if (code == 0 || code == 1)
				{
					string name = TextEncoding.GetString(data, pos, length).TrimEnd('\0');
					// An empty name leaves the out value as it was, so the extension search can
					// still apply. A later record with the same code replaces an earlier name.
					if (name.Length > 0)
					{
						if (code == 0)
							hhcName = name;
						else
							hhkName = name;
					}
				}
				pos += length;
			}
		}

		private HtmlNode LoadSitemap(IFileInfo fileInfo)
		{
			HtmlDocument doc = new HtmlDocument();
			doc.LoadHtml(TextEncoding.GetString(BaseStream.Extract(fileInfo).ToArray()));
			return doc.DocumentNode;
		}

		/// <summary>
		/// The Name and Local values of a sitemap OBJECT, in order, as name/value pairs
		/// </summary>
		private static ArrayList SitemapParams(HtmlNode obj)
		{
			ArrayList result = new ArrayList();
			foreach (HtmlNode param in obj.Descendants("param"))
			{
				string name = param.GetAttributeValue("name", "");
				// Other params are dropped, and keys are lower-cased so that callers compare them
				// to "name" and "local".
				if (string.Compare(name, "Name", true) == 0 || string.Compare(name, "Local", true) == 0)
					result.Add(new DictionaryEntry(name.ToLower(), HtmlEntity.DeEntitize(param.GetAttributeValue("value", ""))));
			}
			return result;
		}

		private static bool IsSitemapObject(HtmlNode node)
		{
			return node.Name == "object" && string.Compare(node.GetAttributeValue("type", ""), "text/sitemap", true) == 0;
		}

		/// <summary>
		/// Walks the sitemap in document order: each UL holds the children of the last entry
		/// read before it
		/// </summary>
		private void ReadContents(HtmlNode node, TOCItem parent, ref TOCItem last)
		{
			foreach (HtmlNode child in node.ChildNodes)
			{
				if (IsSitemapObject(child))
				{
					string name = "";
					string local = "";
					foreach (DictionaryEntry param in SitemapParams(child))
					{
						// The first Name and the first Local of an object win.
						if ((string)param.Key == "name" && name == "")
							name = (string)param.Value;
						else if ((string)param.Key == "local" && local == "")
							local = (string)param.Value;
					}

					// Backslashes become slashes so that TopicUrl builds a path such as
					// "::/dir/a.htm".
					TOCItem item = new TOCItem(name, local.Replace('\\', '/'), 0, "");
					item.Parent = parent;
					item.AssociatedFile = this;
					if (parent == null)
						_toc.Add(item);
					else
						parent.Children.Add(item);
					last = item;
				}
				else if (child.Name == "ul")
				{
					TOCItem innerLast = null;
					// A nested UL starts with its own last entry, and its items go under the entry
					// read just before it, or under parent if none was read yet. The outer last is
					// not changed.
					ReadContents(child, last != null ? last : parent, ref innerLast);
				}
				else
				{
					// Other elements, such as LI and BODY, are passed through. Because last is
					// passed by ref, an OBJECT inside an LI still becomes the parent of the UL
					// that follows that LI.
					ReadContents(child, parent, ref last);
				}
			}
		}

		/// <summary>
		/// Like ReadContents for the keyword index. The first Name of an entry is the keyword;
		/// with several Local values each becomes a topic under it, named by the Name before it
		/// </summary>
		private void ReadIndex(HtmlNode node, IndexItem2 parent, int indent, ref IndexItem2 last)
		{
			foreach (HtmlNode child in node.ChildNodes)
			{
				if (IsSitemapObject(child))
				{
					ArrayList pairs = SitemapParams(child);
					if (pairs.Count == 0 || (string)((DictionaryEntry)pairs[0]).Key != "name")
						continue;

					IndexItem2 item = new IndexItem2((string)((DictionaryEntry)pairs[0]).Value);
					item.helpFile = this;
					item.Indent = indent;

					ArrayList topics = new ArrayList();
					string topicName = item.Title;
					// With Name=Foo, Local=a.htm, Name=Bar, Local=b.htm, Local=c.htm, the keyword
					// Foo gets three topics: Foo at a.htm, and Bar at both b.htm and c.htm.
					for (int i = 1; i < pairs.Count; i++)
					{
						DictionaryEntry param = (DictionaryEntry)pairs[i];
						if ((string)param.Key == "name")
						{
							topicName = (string)param.Value;
							continue;
						}
						IndexItem2 topic = new IndexItem2(topicName);
						topic.Url = ((string)param.Value).Replace('\\', '/');
						topic.helpFile = this;
						topic.Indent = indent + 1;
						topics.Add(topic);
					}
					// A single topic is folded into the keyword's own URL. When there are no
					// topics, the keyword gets neither a URL nor children.
					if (topics.Count == 1)
						item.Url = ((IndexItem2)topics[0]).Url;
					else
						item.Children.AddRange(topics);

					if (parent == null)
						_indexKLinks.Add(item);
					else
						parent.Children.Add(item);
					last = item;
				}
				else if (child.Name == "ul")
				{
					IndexItem2 innerLast = null;
					IndexItem2 innerParent = last != null ? last : parent;
					// Children sit one indent deeper than their parent; a UL with no parent yet
					// starts again at indent 0.
					ReadIndex(child, innerParent, innerParent == null ? 0 : innerParent.Indent + 1, ref innerLast);
				}
				else
				{
					ReadIndex(child, parent, indent, ref last);
				}
			}
		}
	}
}
