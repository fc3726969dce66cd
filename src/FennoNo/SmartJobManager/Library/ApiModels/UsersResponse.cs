/*
 * List of basic user records plus a count.
 */
using System.Collections.Generic;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
	public class UsersResponse
	{
		public List<UserBasicInfo> Users { get; set; }

		public int Count { get; set; }
	}
}
