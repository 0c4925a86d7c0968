using System;
using System.IO;
using System.Xml;
using System.Collections;
using MSHelpLib.BaseCode;


namespace MSHelpLib.HXS.Decoding
{
	/// <summary>
	/// This class is capable to read .hhk .hxk or .idx (proprietary format) index file in memory
	/// If there is a problem during the xml parsing, the function return the part of the string that was inserted in the IndexData.
	/// </summary>
	public sealed class HHKParser
	{


		public static ArrayList ParseHHK(string hhkFile, HXSFile helpFile)
		{
			if (helpFile != null)
			{
				helpFile.OnStatus("Parsing Index Table from " + helpFile.FileName);
			}
			ArrayList lst = new ArrayList();
			StringReader sr = new StringReader(hhkFile);
			// The first two lines are dropped unread, so the declaration and DOCTYPE must each sit
			// on a line of their own.
			sr.ReadLine(); //Drop 1st Line <?xml version="">
			sr.ReadLine(); //Drop 2nd Line <!DOCTYPE>
			XmlTextReader xmlReader = new XmlTextReader(sr);
			xmlReader.XmlResolver = null;
				
			try
			{
				int iLevel=0;
				string szTerm = "";
				Stack s1 = new Stack();
				IndexItem2 ii2 = null;
				while (xmlReader.Read())
				{
					try
					{
						if (xmlReader.NodeType == XmlNodeType.Whitespace)
							continue;
						if (xmlReader.Name != "Jump" && xmlReader.Name != "Keyword")
							continue;

						switch (xmlReader.NodeType)
						{
							case XmlNodeType.Element: // The node is an element.
								if (!xmlReader.HasAttributes)
									continue;
								try
								{
									if (xmlReader.Name == "Keyword")
									{
										szTerm = xmlReader.GetAttribute("Term");
										IndexItem2 ii = new IndexItem2(szTerm);
										ii.helpFile= helpFile;
										ii.Indent=iLevel++;
										// Parent is saved before the new Keyword becomes current;
										// the matching EndElement pops it back.
										s1.Push(ii2);
										if (ii2 == null)
										{
											lst.Add(ii);
										}
										else
											ii2.Children.Add(ii);

										ii2 = ii;
										// A self-closing Keyword has no EndElement, so it is closed here.
										if (xmlReader.IsEmptyElement)
										{
											iLevel--;
											ii2 = (IndexItem2) s1.Pop();
										}
									}
									else if (xmlReader.Name == "Jump")
									{
										string sz1 = xmlReader.GetAttribute("Url");
										if (sz1 != "")
										{
											if (helpFile != null)
											{
												// With a help file the link reads UrlPrefix + file
												// name + "::" + Url, e.g. "a.hxs::page.htm" for an
												// empty prefix.
												ii2.Url = ii2.helpFile.UrlPrefix+ii2.helpFile.FInfo.Name+"::" + sz1;
											}
											else
												ii2.Url = sz1;
										}
									}
								}
								catch {}
								break;

							case XmlNodeType.EndElement:
								// Only a Keyword's end closes a level; a Jump's end tag does not.
								if (xmlReader.Name != "Keyword")
									break;
								iLevel--;
								ii2 = (IndexItem2) s1.Pop();
								break;  
						}

					}
					catch (Exception ex)
					{
						// Errors are swallowed so entries already added stay in the returned list.
						ex.ToString();
					}
				}
			}
			catch (Exception ex)
			{
				ex.ToString();
			}
			finally 
			{
				sr.Close();
				sr=null;
			}
			if (helpFile != null)
			{
				helpFile.OnStatus("Processings...");
			}
			return lst;
		}
	}
}
