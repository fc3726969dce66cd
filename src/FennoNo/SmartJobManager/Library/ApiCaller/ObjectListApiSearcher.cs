/*
 * Debounces search requests and runs them one at a time against a search function, publishing each
 * result list through SearchResultsRetrieved. Search stores only the latest query and restarts a
 * 200 ms one-shot timer. When the timer fires, a single loop takes the pending query, runs it, and
 * repeats until none is left. The lock over _searchItem and _isSearchInProgress keeps at most one
 * loop running, and a query that arrives during a search is picked up by that loop once the
 * current search ends.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using log4net;
using FennoNo.SmartJobManager.Library.Search;
using FennoNo.SmartJobManager.Library.Session;

namespace FennoNo.SmartJobManager.Library.ApiCaller
{
    public class ObjectListApiSearcher<T> : IDisposable
    {
        /// <summary>
        /// Every search asks for at most 100 results.
        /// </summary>
        private const int globalListLimit = 100;
        private static readonly ILog log = LogManager.GetLogger(typeof(ObjectListApiSearcher<T>));
        public delegate System.Threading.Tasks.Task<List<TResult>> SearchFunction<TResult>(int limit, string searchString, SearchMode searchMode, SearchProperty searchProperty);
        /// <summary>
        /// Called again for each search, so the function used can change between searches.
        /// </summary>
        private readonly Func<SearchFunction<T>> _getSearchFunction;
        public event EventHandler<List<T>> SearchResultsRetrieved;

        /// <summary>
        /// One-shot: it fires once, 200 ms after the last Search call, and the next Search restarts
        /// it. Elapsed is raised on a thread-pool thread.
        /// </summary>
        private readonly Timer searchTimeout = new Timer
        {
            Interval = 200,
            AutoReset = false,
        };

        private readonly object _syncRoot = new object();
        private bool _isSearchInProgress = false;
        private SearchItem _searchItem = null;

        public ObjectListApiSearcher(Func<SearchFunction<T>> getSearchFunction)
        {
            searchTimeout.Elapsed += SearchTimeout_Elapsed;
            _getSearchFunction = getSearchFunction;
        }

        /// <summary>
        /// The method is async void because it is a timer event handler. Exceptions from the search
        /// are caught inside the loop so none escape it.
        /// </summary>
        private async void SearchTimeout_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Check if another search is in progress and set flag.
            lock (_syncRoot)
            {
                // A loop is already running and will see the new _searchItem on its next pass, so
                // this tick can return.
                if (_isSearchInProgress)
                {
                    return;
                }

                _isSearchInProgress = true;
            }

            while (true)
            {
                SearchItem searchItem;

                // Check if there is a search item waiting in queue.
                lock (_syncRoot)
                {
                    // The flag is cleared inside the same lock that finds the slot empty, so a
                    // later Search's tick can start a new loop.
                    if (_searchItem == null)
                    {
                        _isSearchInProgress = false;
                        break;
                    }

                    searchItem = _searchItem;
                    _searchItem = null;
                }

                try
                {
                    if (SessionManager.CurrentSession == null)
                    {
                        log.Warn("Current session is null, returning null search result.");
                        // Subscribers receive null both here and on error, and must treat it as no
                        // results.
                        SearchResultsRetrieved?.Invoke(this, null);
                        continue;
                    }

                    List<T> results = await _getSearchFunction()(globalListLimit, searchItem.SearchString,
                        searchItem.SearchMode, searchItem.SearchProperty);
                    SearchResultsRetrieved?.Invoke(this, results);
                }
                catch (Exception exception)
                {
                    log.Error("Search error.", exception);
                    SearchResultsRetrieved?.Invoke(this, null);
                }
            }
        }

        /// <summary>
        /// Overwrites any query not yet started, so typing "a", "ab", "abc" within 200 ms runs only
        /// "abc".
        /// </summary>
        public void Search(string query, SearchMode searchMode = SearchMode.Contains,
            SearchProperty searchProperty = SearchProperty.CodeOrName)
        {
            lock (_syncRoot)
            {
                // Set search item and reset timer.
                _searchItem = new SearchItem(query, searchMode, searchProperty);

                searchTimeout.Stop();
                searchTimeout.Start();
            }
        }

        public void Dispose()
        {
            // Only the timer is released. Subscribers stay attached, and a loop that is already
            // running still finishes.
            searchTimeout?.Dispose();
        }
    }

    public class SearchItem
    {
        public SearchItem(string searchString, SearchMode searchMode, SearchProperty searchProperty)
        {
            SearchString = searchString;
            SearchMode = searchMode;
            SearchProperty = searchProperty;
        }

        public string SearchString { get; }
        public SearchMode SearchMode { get; }
        public SearchProperty SearchProperty { get; }
    }
}
