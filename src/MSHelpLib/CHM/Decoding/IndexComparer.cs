/*
 * Orders IndexItem2 objects by their Title through the IComparer interface, so list sorting and
 * binary search can use it.
 */
using System;
using System.Collections;
using MSHelpLib.BaseCode;

namespace MSHelpLib.CHM.Decoding
{
	#region IndexTables
	/// <summary>
	/// Compoarer Class for use with Arraylist.BinarySearch method
	/// </summary>
	internal class IndexComparer : System.Collections.IComparer
	{
		public int Compare(object x, object y) 
		{
			// Both casts throw InvalidCastException for any argument that is not an IndexItem2.
			IndexItem2 ii1 = (IndexItem2) x;
			IndexItem2 ii2 = (IndexItem2) y;
			if (ii1.Title == ii2.Title) 
			{
				return 0;
			}
			else 
			{
				return ii1.Title.CompareTo(ii2.Title);
			}
		}
	}
	#endregion
}
