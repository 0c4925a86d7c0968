/*
 * A typed DataTable for full-text search hits. The constructor fixes five columns, and the
 * GetRowType and NewRowFromBuilder overrides make NewRow build SearchResultsRow objects, which
 * lets NewSearchResultsRow cast its result. SearchResultsRow reads and writes each column by name
 * through typed properties. SearchComparer orders rows by rank, highest first, and enumerating the
 * table walks its Rows.
 */
using System;
using System.Collections;
using System.Data;

namespace MSHelpLib.BaseCode
{
	/// <summary>
	/// The hits of a full-text search, one row per page
	/// </summary>
	public class SearchResultsTable : DataTable, IEnumerable
	{
		public SearchResultsTable() : base("SearchResults")
		{
			Columns.Add("FileID", typeof(int));
			Columns.Add("Rank", typeof(int));
			Columns.Add("URL", typeof(string));
			Columns.Add("Location", typeof(string));
			Columns.Add("Title", typeof(string));
		}

		public SearchResultsRow NewSearchResultsRow()
		{
			// The cast holds only because NewRowFromBuilder returns a SearchResultsRow.
			return (SearchResultsRow)NewRow();
		}

		protected override Type GetRowType()
		{
			return typeof(SearchResultsRow);
		}

		protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
		{
			return new SearchResultsRow(builder);
		}

		public IEnumerator GetEnumerator()
		{
			return Rows.GetEnumerator();
		}
	}

	public class SearchResultsRow : DataRow
	{
		internal SearchResultsRow(DataRowBuilder builder) : base(builder)
		{
		}

		public int FileID
		{
			// Set each column before reading it: a new row holds DBNull there, and the casts in
			// these getters then throw.
			get { return (int)this["FileID"]; }
			set { this["FileID"] = value; }
		}

		public int Rank
		{
			get { return (int)this["Rank"]; }
			set { this["Rank"] = value; }
		}

		public string URL
		{
			get { return (string)this["URL"]; }
			set { this["URL"] = value; }
		}

		public string Location
		{
			get { return (string)this["Location"]; }
			set { this["Location"] = value; }
		}

		public string Title
		{
			get { return (string)this["Title"]; }
			set { this["Title"] = value; }
		}
	}

	/// <summary>
	/// Orders search hits best first
	/// </summary>
	public class SearchComparer : IComparer
	{
		public int Compare(object x, object y)
		{
			// Comparing y to x, rather than x to y, reverses the order, so a row of rank 9 sorts
			// before one of rank 3.
			return ((SearchResultsRow)y).Rank.CompareTo(((SearchResultsRow)x).Rank);
		}
	}

	/// <summary>
	/// Orders index items by title, as the CHM index is sorted
	/// </summary>
	internal class SortIndexItems : MSHelpLib.CHM.Decoding.IndexComparer
	{
	}
}
