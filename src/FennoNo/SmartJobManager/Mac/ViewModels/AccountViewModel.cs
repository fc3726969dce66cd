/*
 * Holds one immutable account entry (its reference, display text and whether its limit is reached)
 * and exposes it through the library's IAccountModel interface.
 */
using FennoNo.SmartJobManager.Library.ApiModels;

namespace FennoNo.SmartJobManager.Mac.ViewModels
{
	public class AccountViewModel : FennoNo.SmartJobManager.Library.ViewModels.IAccountModel
	{
		public AccountViewModel(string reference, string text, bool isLimitReached)
		{
			Reference = reference;
			Text = text;
			IsLimitReached = isLimitReached;
		}

		public string Reference { get; }
		public string Text { get; }
		public bool IsLimitReached { get; }
	}
}
