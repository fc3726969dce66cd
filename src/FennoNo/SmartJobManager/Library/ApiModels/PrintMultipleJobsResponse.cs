/*
 * Reply to printing several jobs: for each job id, a set of questions, plus a count.
 */
namespace FennoNo.SmartJobManager.Library.ApiModels
{
	public class Script
	{
		public int JobId { get; set; }

		public Questions FieldSets { get; set; }
	}

	public class PrintMultipleJobsResponse
	{
		public Script[] Scripts { get; set; }

		public int Count { get; set; }
	}
}
