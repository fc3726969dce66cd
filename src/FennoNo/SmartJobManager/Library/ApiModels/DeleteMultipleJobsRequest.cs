/*
 * Request body listing the ids of the jobs to delete in one call.
 */
using System.Collections.Generic;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
	public class DeleteMultipleJobsRequest
	{
		public List<int> JobsIds { get; set; }
	}
}
