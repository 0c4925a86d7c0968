using System;
using System.IO;
using System.Xml;
using System.Collections;
using MSHelpLib.BaseCode;

namespace MSHelpLib.HXS.Decoding
{
	/// <summary>
	/// Reads the XML table of contents of a Help 2 title (.hxt): nested HelpTOCNode elements
	/// with Title and Url attributes
	/// </summary>
	public sealed class HHCParser
	{
		public static ArrayList ParseHHC(string hhcFile, HXSFile helpFile)
		{
			if (helpFile != null)
			{
				helpFile.OnStatus("Parsing Table of Contents from " + helpFile.FileName);
			}
			ArrayList lst = new ArrayList();
			XmlTextReader xmlReader = new XmlTextReader(new StringReader(hhcFile));
			xmlReader.XmlResolver = null;
			xmlReader.DtdProcessing = DtdProcessing.Ignore;

			TOCItem parent = null;
			try
			{
				while (xmlReader.Read())
				{
					if (xmlReader.Name != "HelpTOCNode")
						continue;

					if (xmlReader.NodeType == XmlNodeType.Element)
					{
						string title = xmlReader.GetAttribute("Title");
						string url = xmlReader.GetAttribute("Url");
						TOCItem item = new TOCItem(title != null ? title : "", url != null ? url : "", 0, "");
						item.Parent = parent;
						item.AssociatedFile = helpFile;
						if (parent == null)
							lst.Add(item);
						else
							parent.Children.Add(item);

						// An element with content holds the entries below this one.
						if (!xmlReader.IsEmptyElement)
							parent = item;
					}
					else if (xmlReader.NodeType == XmlNodeType.EndElement && parent != null)
					{
						parent = parent.Parent;
					}
				}
			}
			catch (XmlException)
			{
				// The entries read before the fault are kept.
			}
			finally
			{
				xmlReader.Close();
			}
			return lst;
		}
	}
}
