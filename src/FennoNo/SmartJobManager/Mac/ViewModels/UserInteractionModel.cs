/*
 * Holds the question shown by a user-interaction view and exports its name as Title for binding.
 */
using FennoNo.SmartJobManager.Library.ApiModels;

using Foundation;

namespace FennoNo.SmartJobManager.Mac.ViewModels
{
	[Register("UserInteractionModel")]
	public class UserInteractionModel : NSObject, IViewModel
	{
		public Question DisplayedQuestion { get; set; }
		public UserInteractionModel (Question question)
		{
			DisplayedQuestion = question;
		}

		/// <summary>
		/// The notification model argument is not stored; only the question is kept.
		/// </summary>
		public UserInteractionModel (JobNotificationModel jobNotificationModel, Question question) : this (question)
		{
		}

		/// <summary>
		/// Reads DisplayedQuestion on each access. Assigning a new question sends no change
		/// notification, so bound views refresh Title only when they re-read it.
		/// </summary>
		[Export ("Title")]
		public string Title {
			get {
				return DisplayedQuestion.Name;
			}
		}

		public void OnViewClose ()
		{
		}
	}
}
