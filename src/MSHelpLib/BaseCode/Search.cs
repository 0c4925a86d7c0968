namespace MSHelpLib.BaseCode
{
	using System;
	using System.Collections;
	using System.IO;
	using System.Data;
	using System.Text;
	using System.Web;
	using System.Text.RegularExpressions;
	using MSHelpLib.BaseCode;

	// When WordParser runs on a file, it passes its words to Search index
	// allong with an object (list).
	//
	// Structure
	//
	// Key (hash table)
	//		List of files and counts (array list, dictionary entry)
	//			Dictionary entry (Key, values pair)
	//				Key: index to File Name (in the file array list)
	//					(Could have been the file name string, but size) i.e. 1 byte vs 20
	//				Value: Number of times word appreared in the file
	//
	public class Search
	{
		// Hash table of search words
		private Hashtable SearchIndex;

		// Index of file names
		public ArrayList FileList;

		// For callback functions
		private IHelpFile m_HelpFile;

		// Number of files indexed
		private int m_FileCount;

		// setup
		public Search(IHelpFile helpFile)
		{
			m_HelpFile = helpFile;
			ResetSearch();
		}

		// setup
		public Search()
		{
			ResetSearch();
		}

		// Cleans out the search arrays for a new search
		public void ResetSearch()
		{
			SearchIndex = new Hashtable();
			FileList = new ArrayList();
		}

		private PAFEnum IndexFile(IFileInfo fileInfo)
		{
			// The counter advances before any filtering, so progress counts every file, including
			// skipped ones.
			m_FileCount++;

			if (fileInfo == null || fileInfo.Length == 0)
				return PAFEnum.Continue;

			// Only pages whose extension ends in ".htm" or ".html" are indexed.
			string extension = Path.GetExtension(fileInfo.FileName.ToLower());
			if (extension.EndsWith(".htm") == false && extension.EndsWith(".html") == false)
				return PAFEnum.Continue;

			// Call back
			m_HelpFile.OnProgress(m_FileCount);
			m_HelpFile.OnStatus((int)ProgressBarStatus.ProcessFile, "Processing " + fileInfo.FileName);

			// nPos is this file's position in FileList and becomes the file key in every index
			// entry. SaveDump and LoadDump keep that order, so the keys still resolve after a
			// reload.
			int nPos = FileList.Add(fileInfo);

			// Load file as a string
			string strHtml = fileInfo.HelpStream.HelpFile.HelpSystem.ExtractAsText(fileInfo);

			// Set to all low chars
			strHtml = strHtml.ToLower();

			// Remove HTML formatting
			Regex TagStripper = new Regex(@"<[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.IgnorePatternWhitespace);
			strHtml = TagStripper.Replace(strHtml, "");
            // Entities are decoded after tags are stripped, so an encoded "&lt;" stays text.
            strHtml = HttpUtility.HtmlDecode(strHtml);

			// Remove unwanted words
			StringBuilder sbHTML = new StringBuilder(strHtml);
			sbHTML.Replace("&nbsp", "");
			// Line breaks become spaces first so stop words at line ends are bounded by spaces.
			// The stop-word patterns below only match with a space on each side.
			sbHTML.Replace("\r", " ");
			sbHTML.Replace("\n", " ");
			sbHTML.Replace(" a ", " ");
			sbHTML.Replace(" in ", " ");
			sbHTML.Replace(" by ", " ");
			sbHTML.Replace(" or ", " ");
			sbHTML.Replace(" if ", " ");
			sbHTML.Replace(" of ", " ");
			sbHTML.Replace(" any ", " ");
			sbHTML.Replace(" but ", " ");
			sbHTML.Replace(" yes ", " ");
			sbHTML.Replace(" no ", " ");
			sbHTML.Replace(" on ", " ");
            sbHTML.Replace(" \t ", " ");
            sbHTML.Replace(" to ", " ");
            sbHTML.Replace(" and ", " ");
            sbHTML.Replace(" the ", " ");
            sbHTML.Replace(" now ", " ");
            sbHTML.Replace(" as ", " ");
			// A closing space ends the last word of the page.
			strHtml = sbHTML.ToString() + " ";

			string strWord = "";

			// Go thru the file one char at a time (no other way around it)
			// get only words
			for (int i = 0 ; i < strHtml.Length ; i++)
			{
				char c = strHtml[i];
				// The '.' is kept so "1.2" stays one word. This also means "end." and "end" are
				// indexed as different words.
				if(Char.IsLetterOrDigit(c) || (c == '.'))
				{
					strWord += c;
				}
				else if(Char.IsWhiteSpace(c))
				{
					// Remove spaces before adding (ex '\t')
					strWord = strWord.Trim();

					// Trim leaves an empty string when whitespace repeats, and those are skipped.
					if (strWord != "")
					{
						// See if we've added this word from another file
						// or if we are adding it for the first time
						if (SearchIndex.ContainsKey(strWord))
						{
							// Get list of file names
							ArrayList al = (ArrayList)SearchIndex[strWord];

							// See if this file's has already been indexed to this word
							// for loop will be slower, but work well
							bool fFound = false;
							foreach(DictionaryEntry de in al)
							{
								int nKey = (int)de.Key;
								// If found in list, then add 1 to the duplicate colunt
								if (nKey == nPos)
								{
									fFound = true;

									// Only thing we can do to add the number is to remove the entry
									// and reenter the new value
									int nValue =  (int)de.Value;
									// Changing the list inside foreach works here only because the
									// loop breaks right after. The updated entry moves to the end
									// of the list, so list order is not stable.
									al.Remove(de);
									nValue += 1;
									al.Add(new DictionaryEntry(nKey, nValue));

									// done, stop now
									break;
								}
							}
							// If not found, then add a new entry from this file
							if (fFound == false)
								al.Add(new DictionaryEntry(nPos, 1));
						}
						else
						{
							// First pass
							ArrayList al = new ArrayList();
							al.Add(new DictionaryEntry(nPos, 1));
							SearchIndex.Add(strWord, al);
						}
					}

					// Go on to locate the next word
					strWord = "";
				}
			}

			return PAFEnum.Continue;
		}

		// Calls IndexFile which indexes each page
		public void IndexHelpFile()
		{
			if (File.Exists(m_HelpFile.FInfo.FullName) == true)
			{
				// Call back
				m_HelpFile.OnProgress(0, m_HelpFile.NumberOfFiles);
				m_HelpFile.OnStatus((int)ProgressBarStatus.Index, "Indexing " + m_HelpFile.FInfo.Name);
				
				// The counter restarts so progress for this run begins at zero.
				m_FileCount = 0;
				m_HelpFile.ProcessAllFiles(new ProcessAllFilesDelegate(IndexFile));

				// Call back
				m_HelpFile.OnProgress(0, 100);
			}
		} // End of IndexHelpFile method


		public SearchResultsTable SearchFor (string text)
		{
			// multiple words?
			string strWords = text.ToLower();
			// Words are separated by spaces, and each word must match an index key exactly in
			// lower case.
			string[] astrWords = strWords.Split(' ');

			// Sort through each file and count how many times we've seen
			// the same word already

			// Results table - Actual file names and number of words
			SearchResultsTable Results = null;

			// First pass or no results
			bool fFirstPass = true;

			for(int i = 0 ; i < astrWords.Length ; i++)
			{
				string strWord = astrWords[i];
				// A repeated or trailing space leaves an empty piece, which is no word.
				if (strWord == "")
					continue;

				// No results were found for this word
				// Search is for AND not OR searches, so if one wasn't found
				// then we are done - even if we did get a match for a previous word
				if (SearchIndex.ContainsKey(strWord) == false)
				{
					Results = null;
					break;
				}

				// Get array list
				ArrayList al = (ArrayList)SearchIndex[strWord];

				// First pass
				if (Results == null)
				{
					Results = new SearchResultsTable();
					foreach (DictionaryEntry de in al)
					{
						AddNewResult (Results, de);
					}

					// Make all changes final.
					// Since we dont update, just add, this statement is here instead
					// of on code after AddResult()
					Results.AcceptChanges(); 
				}
				else
				{
					// Go thru each item of this search
					foreach (DictionaryEntry de in al)
					{
						int nKey = (int)de.Key;
						int nCount = (int)de.Value;

						// Look up the row of this file
						Results.DefaultView.RowFilter = "FileID=" + nKey.ToString();
						if (Results.DefaultView.Count > 0)
						{
							// Add this items count to the item already in the table
							SearchResultsRow Row = (SearchResultsRow)Results.DefaultView[0].Row;
							// Rank adds up the per-file counts of every searched word. For
							// example, 3 hits for "x" and 2 for "y" give a Rank of 5.
							Row.Rank += nCount;
						}
						else if (fFirstPass == false)
						{
							// Not found, so add a new row based upon this search
							AddNewResult (Results, de);
						}
					}

					// Turn off Row filter so all records are availible
					Results.DefaultView.RowFilter = "";

					// We have to compare the two sets (subtract) to determine
					// which didnt appear in this list - so remove them 
					if (fFirstPass)
					{
						// Search complete, now delete those not found
						for (int iCurr = Results.Rows.Count - 1 ; iCurr >= 0 ; iCurr--)
						{
							SearchResultsRow row = (SearchResultsRow)Results.Rows[iCurr];
							// After AcceptChanges every row is Unchanged, and Row.Rank += marks a
							// row Modified. A row still Unchanged had no hit for the current word,
							// so dropping it gives the AND result.
							if (row.RowState == DataRowState.Unchanged)
								Results.Rows.RemoveAt(iCurr);
						}
					}

					// Accept all changes
					Results.AcceptChanges(); // optional
				}
			}

			// No words were located
			if (Results == null)
				return null;

			// Turn off Row filter so all records are availible
			Results.DefaultView.RowFilter = "";

			// Sort, best first
			Results.DefaultView.Sort = "rank desc";

			return Results;
		}


		private DictionaryEntry AddNewResult(SearchResultsTable Results, DictionaryEntry deItem)
		{
			int nKey = (int)deItem.Key;
			int nCount = (int)deItem.Value;

			SearchResultsRow newRow = Results.NewSearchResultsRow();
			newRow.Rank = nCount;
			
			// This is nessacerry for web navigation through frames
			IFileInfo fileInfo = (IFileInfo)FileList[nKey];
			// The URL joins the prefix, the container file name, "::" and the page path, which is
			// the form frame navigation needs.
			newRow.URL = fileInfo.HelpStream.HelpFile.UrlPrefix + fileInfo.HelpStream.FileName + "::" + fileInfo.FileName;
			newRow.Location = Path.GetFileName(fileInfo.HelpStream.FileName);
			newRow.Title = Path.GetFileName(fileInfo.FileName);
			newRow.FileID = nKey;
			
			// Add this entry to the results list
			Results.Rows.Add(newRow);

			return deItem;
		}


		/// <summary>Load a saved index and filenames</summary>
		public void LoadDump(BinaryReader br)
		{
			// Number of file names and file array
			int nCountOfFiles = br.ReadInt32();

			// Sore file name locations
			for (int i = 0; i < nCountOfFiles; i++)
			{
				string fileName = br.ReadString();
				// Files are added in saved order so each saved file index still points at the same
				// position in FileList.
				IFileInfo fileInfo = m_HelpFile.FindFile(fileName);
				FileList.Add(fileInfo);
			}

			int nEntryCount = br.ReadInt32();
			for (int i = 0 ; i < nEntryCount ; i++)
			{
				// Show progress
				if (i % 20 == 0)
					m_HelpFile.OnProgress(i, nEntryCount);

				// Get the Key of the index item
				string strKey = br.ReadString();

				// See how many items follow this key
				int nListPosCount = br.ReadInt32();
				ArrayList al = new ArrayList();
				for (int j = 0 ; j < nListPosCount ; j++)
				{
					int nFileIndex = br.ReadInt32();
					int nCount = br.ReadInt32();
					al.Add(new DictionaryEntry(nFileIndex, nCount));
				}

				SearchIndex.Add(strKey, al);
			}
		}

		// Dump the index and file names to a binary file
		public void SaveDump(BinaryWriter bw)
		{   // Store the number of file names needed
			// The binary layout is the file count, then each file name, then the word count. Each
			// word is followed by its entry count and (file index, count) Int32 pairs. LoadDump
			// reads back in exactly this order.
			bw.Write(FileList.Count);

			// We must iterate through the List of FileNames and not
			// the hash table (since there are entries that are along
			// the lines of File-DupCount, but there is only one file
			// name in the list, and there is a file string for each item 
			// of the list)
			foreach (object o in FileList)
			{
				IFileInfo fileInfo = (IFileInfo)o;
				// Store path/filename
				bw.Write(fileInfo.FileName);
			}

			// Get number of words in the index
			bw.Write(SearchIndex.Count);


			// Sore search items and thier locations
			foreach (DictionaryEntry deItem in SearchIndex)
			{
				string strKey = deItem.Key.ToString();
				bw.Write(strKey);

				// Get the count of how many pathnames follow
				ArrayList ItemArrayList = (ArrayList)SearchIndex[strKey];
				bw.Write(ItemArrayList.Count);
				foreach (DictionaryEntry de in ItemArrayList)
				{
					bw.Write((int)de.Key);
					bw.Write((int)de.Value);
				}
			}
		}
	}
}
