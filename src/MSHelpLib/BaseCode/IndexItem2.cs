using System;
using System.Collections;
using System.IO;

namespace MSHelpLib.BaseCode
{
	/// <summary>
	/// One keyword of the index, or one topic link under a keyword
	/// </summary>
	public class IndexItem2
	{
		private string m_Title = "";
		/// <summary>
		/// Path of the topic inside the help file, or a full URL
		/// </summary>
		public string Url = "";
		public int Indent = 0;
		public ArrayList Children = new ArrayList();
		public IHelpFile helpFile = null;

		public IndexItem2()
		{
		}

		public IndexItem2(string title)
		{
			Title = title;
		}

		/// <summary>
		/// A property, so that a ListBox can show it as its DisplayMember
		/// </summary>
		public string Title
		{
			get { return m_Title; }
			set { m_Title = value; }
		}

		/// <summary>
		/// The URL the topic is opened with. A keyword without a link of its own opens its first
		/// topic.
		/// </summary>
		public string FullURL
		{
			get
			{
				if (Url == "")
				{
					if (Children.Count > 0)
						return ((IndexItem2)Children[0]).FullURL;
					return "";
				}
				return MSHelper.TopicUrl(helpFile, Url);
			}
		}

		/// <summary>
		/// Reads the item and its children as SaveToStream wrote them
		/// </summary>
		public void LoadFromStream(BinaryReader reader, IHelpFile helpFile)
		{
			Title = reader.ReadString();
			Url = reader.ReadString();
			Indent = reader.ReadInt32();
			this.helpFile = helpFile;

			int count = reader.ReadInt32();
			for (int i = 0; i < count; i++)
			{
				IndexItem2 child = new IndexItem2();
				child.LoadFromStream(reader, helpFile);
				Children.Add(child);
			}
		}

		public void SaveToStream(BinaryWriter writer)
		{
			writer.Write(Title);
			writer.Write(Url);
			writer.Write(Indent);
			writer.Write(Children.Count);
			foreach (IndexItem2 child in Children)
			{
				child.SaveToStream(writer);
			}
		}
	}
}
