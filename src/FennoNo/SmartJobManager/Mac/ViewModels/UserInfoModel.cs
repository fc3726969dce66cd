/*
 * Holds the User shown by a user-info view; OnViewClose has nothing to release.
 */
using FennoNo.SmartJobManager.Library.ApiModels;

using Foundation;

namespace FennoNo.SmartJobManager.Mac.ViewModels
{
	[Register("UserInfoModel")]
	public class UserInfoModel : NSObject, IViewModel
	{
		public UserInfoModel (User user)
		{
			User = user;
		}

		public User User { get; }
		public void OnViewClose ()
		{
		}
	}
}
