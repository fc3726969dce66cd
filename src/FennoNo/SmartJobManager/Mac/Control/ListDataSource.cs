using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using AppKit;
using log4net;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.Search;

namespace FennoNo.SmartJobManager.Mac.Control
{
	public abstract class ListDataSource<T> : NSTableViewDataSource
	{
		protected static readonly ILog log = LogManager.GetLogger(typeof(ListDataSource<T>));
		protected ObjectListApiSearcher<T> Searcher;

		//Used to know when async session initialization should be loaded into the table
		public event EventHandler<List<T>> OnRequestReload;

		public List<T> Data { get; set; }

		/// <summary>
		/// Initializes the DataSource and loads its data.
		/// </summary>
		protected void Initialize()
		{
			Task.Run(() => InitializeData()).Wait(); // Wait till initialization is completed.

			Searcher.SearchResultsRetrieved += Searcher_SearchResultsRetrieved;
		}

		// Initializes data to work with. This method is called asynchronously from Initialize method.
		protected abstract Task InitializeData();

		//Define the table entry count
		public override nint GetRowCount(NSTableView tableView)
		{
			return Data.Count;
		}

		//This event handler is called after async session initialization and is used to display the table
		private void Searcher_SearchResultsRetrieved(object sender, List<T> e)
		{
			OnRequestReload?.Invoke(this, e);
		}

		public virtual void DoSearch(string searchText, SearchMode searchMode = SearchMode.Contains, SearchProperty searchProperty = SearchProperty.CodeOrName)
		{
			Searcher.Search(searchText, searchMode, searchProperty);
		}
	}
}
