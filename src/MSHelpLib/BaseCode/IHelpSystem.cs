using System;
using System.IO;

namespace MSHelpLib.BaseCode
{
	/// <summary>
	/// The set of help files opened together; a page may link into any of them
	/// </summary>
	public interface IHelpSystem
	{
		/// <summary>
		/// The flags every help file of the system is opened with
		/// </summary>
		int Flags
		{
			get;
		}

		/// <summary>
		/// Number of help files opened
		/// </summary>
		int FilesLoaded
		{
			get;
		}

		void OnStatus(int Level, string Text);
		void OnProgress(int Value, int MaxValue);

		IHelpFile GetHelpFile(int i);

		/// <summary>
		/// Opens one more help file with the system's flags
		/// </summary>
		bool Open(string FileName);

		/// <summary>
		/// Finds a file in the first help file that holds it
		/// </summary>
		IFileInfo FindFile(string FileName);

		MemoryStream Extract(IFileInfo fileInfo);
		string ExtractAsText(IFileInfo fileInfo);
	}

	/// <summary>
	/// One help file (.hxs or .chm)
	/// </summary>
	public interface IHelpFile
	{
		FileInfo FInfo
		{
			get;
		}

		string FileName
		{
			get;
		}

		/// <summary>
		/// "ms-help:" or "ms-its:", the start of the URLs of its pages
		/// </summary>
		string UrlPrefix
		{
			get;
		}

		IHelpSystem HelpSystem
		{
			get;
		}

		int NumberOfFiles
		{
			get;
		}

		int ProcessAllFiles(ProcessAllFilesDelegate processAllFiles);
		IFileInfo FindFile(string FileName);
		void OnStatus(int Level, string Text);
		void OnProgress(int Value);
		void OnProgress(int Value, int MaxValue);
	}

	/// <summary>
	/// The container of a help file: the files stored inside it
	/// </summary>
	public interface IHelpStream
	{
		/// <summary>
		/// Full path of the container file
		/// </summary>
		string FileName
		{
			get;
		}

		IHelpFile HelpFile
		{
			get;
		}

		int NumberOfFiles
		{
			get;
		}

		IFileInfo FindFile(string FileName);
		MemoryStream Extract(IFileInfo fileInfo);

		/// <summary>
		/// Calls the delegate for each file until it answers Stop; returns the number of files visited
		/// </summary>
		int ProcessAllFiles(ProcessAllFilesDelegate processAllFiles);
		void Close();
	}

	/// <summary>
	/// One file stored inside a help file
	/// </summary>
	public interface IFileInfo
	{
		/// <summary>
		/// Path inside the container, e.g. "/html/page.htm"
		/// </summary>
		string FileName
		{
			get;
		}

		long Length
		{
			get;
		}

		IHelpStream HelpStream
		{
			get;
		}
	}

	/// <summary>
	/// Whether ProcessAllFiles goes on to the next file
	/// </summary>
	public enum PAFEnum
	{
		Continue,
		Stop
	}

	public delegate PAFEnum ProcessAllFilesDelegate(IFileInfo fileInfo);
	public delegate void StatusHandler(int Level, string Text);
	public delegate void ProgressHandler(int Value, int MaxValue);
}
