using System.Threading.Tasks;
using System.Collections.Generic;
using System;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Search;

namespace FennoNo.SmartJobManager.Mac.Control
{
	/// <summary>
	/// Datasource for users list - implements AppKit.NSTableViewDataSource
	/// </summary>
	public class UserListDataSource : ListDataSource<UserBasicInfo>
	{

		/// <summary>
		/// Initializes a new instance of the <see cref="UserListDataSource"/> class.
		/// </summary>
		public UserListDataSource()
		{
			Searcher = new ObjectListApiSearcher<UserBasicInfo>(() => ApiCallerAccessor.Caller.GetUsers);
			Initialize();
		}


		protected override async Task InitializeData()
		{
			try
			{
				Data = await ApiCallerAccessor.Caller.GetUsers(15, string.Empty, SearchMode.Contains, SearchProperty.Code);
			}
			catch (Exception e)
			{
				log.Warn("Failed to load users list", e);
				// To ensure we don't get unusable instance
				Data = new List<UserBasicInfo>();
			}
		}
	}
}
