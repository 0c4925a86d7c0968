using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;

namespace MSHelpLib.BaseCode
{
	/// <summary>
	/// One entry of a table of contents
	/// </summary>
	public class TOCItem
	{
		public string Name = "";
		/// <summary>
		/// Path of the topic inside its help file; empty for a folder entry
		/// </summary>
		public string Local = "";
		public int ImageIndex = 0;
		/// <summary>
		/// Id of the entry in a binary table of contents
		/// </summary>
		public int Tag = 0;
		public ArrayList Children = new ArrayList();
		public TOCItem Parent = null;
		public IHelpFile AssociatedFile = null;
		/// <summary>
		/// The previous and next entries of the whole tree in reading order, set when the tree is shown
		/// </summary>
		public TOCItem Next = null;
		public TOCItem Prev = null;
		/// <summary>
		/// The tree node that shows this entry
		/// </summary>
		public TreeNode treeNode = null;

		public TOCItem()
		{
		}

		public TOCItem(string name, string local, int imageIndex, string helpFile)
		{
			Name = name;
			Local = local;
			ImageIndex = imageIndex;
		}

		/// <summary>
		/// The URL the topic is opened with: prefix + help file + "::/" + Local. A folder entry's
		/// Url ends in "::/"; a Local that already is a URL is returned as it is.
		/// </summary>
		public string Url
		{
			get
			{
				return MSHelper.TopicUrl(AssociatedFile, Local);
			}
		}

		/// <summary>
		/// Reads the entry and its children as SaveToStream wrote them
		/// </summary>
		public void LoadFromStream(BinaryReader reader, TOCItem parent, IHelpFile helpFile)
		{
			Name = reader.ReadString();
			Local = reader.ReadString();
			ImageIndex = reader.ReadInt32();
			Tag = reader.ReadInt32();
			Parent = parent;
			AssociatedFile = helpFile;

			int count = reader.ReadInt32();
			for (int i = 0; i < count; i++)
			{
				TOCItem child = new TOCItem();
				child.LoadFromStream(reader, this, helpFile);
				Children.Add(child);
			}
		}

		public void SaveToStream(BinaryWriter writer)
		{
			writer.Write(Name);
			writer.Write(Local);
			writer.Write(ImageIndex);
			writer.Write(Tag);
			writer.Write(Children.Count);
			foreach (TOCItem child in Children)
			{
				child.SaveToStream(writer);
			}
		}
	}
}
