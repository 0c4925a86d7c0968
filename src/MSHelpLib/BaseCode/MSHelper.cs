using System;
using System.Collections;
using System.Windows.Forms;

namespace MSHelpLib.BaseCode
{
	/// <summary>
	/// Helpers that prepare a help file's contents and index for showing
	/// </summary>
	public class MSHelper
	{
		/// <summary>
		/// The URL a topic is opened with: prefix + help file + "::/" + local. A local that
		/// already is a URL, or one without a help file, is returned as it is.
		/// </summary>
		public static string TopicUrl(IHelpFile helpFile, string local)
		{
			if (local.IndexOf("::") >= 0 || local.IndexOf("://") >= 0 || helpFile == null)
				return local;
			return helpFile.UrlPrefix + helpFile.FileName + "::/" + local.TrimStart('/');
		}

		/// <summary>
		/// A keyword with no link of its own and a single topic under it takes that topic's link.
		/// </summary>
		public static void CompactIndex(ArrayList index)
		{
			foreach (IndexItem2 item in index)
			{
				if (item.Url == "" && item.Children.Count == 1)
				{
					IndexItem2 child = (IndexItem2)item.Children[0];
					item.Url = child.Url;
					item.helpFile = child.helpFile;
					item.Children = child.Children;
				}
				CompactIndex(item.Children);
			}
		}

		/// <summary>
		/// Shows the tables of contents of every loaded help file in the tree, and links their
		/// entries in reading order (Prev/Next).
		/// </summary>
		public static void FillTree(HelpSystem helpSystem, TreeView treeView)
		{
			treeView.BeginUpdate();
			treeView.Nodes.Clear();
			TOCItem last = null;
			for (int i = 0; i < helpSystem.FilesLoaded; i++)
			{
				BaseHelpFile helpFile = (BaseHelpFile)helpSystem.GetHelpFile(i);
				if (helpFile.HasTableOfContents)
				{
					last = AddNodes(helpFile.TableOfContents.TOC, treeView.Nodes, last);
				}
			}
			treeView.EndUpdate();
		}

		private static TOCItem AddNodes(ArrayList items, TreeNodeCollection nodes, TOCItem last)
		{
			foreach (TOCItem item in items)
			{
				TreeNode node = new TreeNode(item.Name);
				node.Tag = item;
				item.treeNode = node;
				nodes.Add(node);

				item.Prev = last;
				item.Next = null;
				if (last != null)
					last.Next = item;
				last = AddNodes(item.Children, node.Nodes, item);
			}
			return last;
		}

		/// <summary>
		/// Lists the keywords
		/// </summary>
		public static void BuildIndex(ArrayList index, ListBox listBox)
		{
			listBox.BeginUpdate();
			foreach (IndexItem2 item in index)
			{
				listBox.Items.Add(item);
			}
			listBox.EndUpdate();
		}
	}
}
