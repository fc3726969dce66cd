using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Search;
using FennoNo.SmartJobManager.Library.Session;

namespace FennoNo.SmartJobManager.Mac.Control
{
	/// <summary>
	/// Datasource for projects list - implements AppKit.NSTableViewDataSource
	/// </summary>
	public class ProjectListDataSource : ListDataSource<Project>
	{

		/// <summary>
		/// Initializes a new instance of the <see cref="ProjectListDataSource"/> class.
		/// </summary>
		public ProjectListDataSource()
		{
			Searcher = new ObjectListApiSearcher<Project>(() => ApiCallerAccessor.Caller.GetProjects);
			Initialize();
		}

		/// <summary>
		/// Searches with the given searcher; given projects (those cached for an external job) are the data
		/// instead of the first projects from the server.
		/// </summary>
		public ProjectListDataSource(ObjectListApiSearcher<Project> searcher, List<Project> projects = null)
		{
			Searcher = searcher;
			_projects = projects;
			Initialize();
		}

		private readonly List<Project> _projects;

		protected override async Task InitializeData()
		{
			if (_projects != null)
			{
				Data = _projects;
			}
			else if (SessionManager.CurrentServerInfo.Projects.Enabled)
			{
				try
				{
					Data = await ApiCallerAccessor.Caller.GetProjects(15, string.Empty, SearchMode.Contains, SearchProperty.Code);
				}
				catch (Exception e)
				{
					log.Warn("Failed to load projects", e);
					// To ensure we don't get unusable instance without server info loaded
					Data = new List<Project>();
				}
			}
			else
			{
				// Should not happen since we should not let user proceed without server info
				// But we should ensure case when server info is not available to be handled.
				Data = new List<Project>();
			}
		}
	}
}
