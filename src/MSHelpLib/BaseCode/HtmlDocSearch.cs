using System;
using System.Collections.Generic;
using System.Reflection;
using HtmlAgilityPack;

namespace MSHelpLib.BaseCode
{
	/// <summary>
	/// Finds the elements and attributes of a page by name, anywhere in the document
	/// </summary>
	public class HtmlDocSearch
	{
		private HtmlDocument m_Document;

		public HtmlDocSearch(HtmlDocument document)
		{
			m_Document = document;
		}

		/// <summary>
		/// Every element of that name, case ignored
		/// </summary>
		public HtmlNodeCollection SearchForTags(string name)
		{
			HtmlNodeCollection found = new HtmlNodeCollection(m_Document.DocumentNode);
			foreach (HtmlNode node in m_Document.DocumentNode.Descendants())
			{
				if (string.Compare(node.Name, name, true) == 0)
					found.Add(node, false);
			}
			return found;
		}

		/// <summary>
		/// Every attribute of that name, case ignored, each still owned by its own element.
		/// HtmlAttributeCollection has no public constructor, and adding an attribute to a
		/// collection makes that collection's node its owner, so the attributes go into the
		/// collection's list directly.
		/// </summary>
		public HtmlAttributeCollection SearchForAttributes(string name)
		{
			HtmlAttributeCollection found = (HtmlAttributeCollection)Activator.CreateInstance(typeof(HtmlAttributeCollection),
				BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { m_Document.DocumentNode }, null);
			List<HtmlAttribute> items = (List<HtmlAttribute>)typeof(HtmlAttributeCollection)
				.GetField("items", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(found);
			foreach (HtmlNode node in m_Document.DocumentNode.Descendants())
			{
				foreach (HtmlAttribute attribute in node.Attributes)
				{
					if (string.Compare(attribute.Name, name, true) == 0)
						items.Add(attribute);
				}
			}
			return found;
		}
	}
}
