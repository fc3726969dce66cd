using Foundation;

namespace FennoNo.SmartJobManager.Mac
{
	partial class UserInteractionViewController
	{
		[Outlet]
		AppKit.NSScrollView ButtonScrollView { get; set; }

		[Outlet]
		AppKit.NSStackView HeaderStackView { get; set; }

		[Outlet]
		AppKit.NSCollectionView InputFieldsCollection { get; set; }

		[Outlet]
		AppKit.NSScrollView InputScrollView { get; set; }

		[Outlet]
		AppKit.NSStackView MainStackView { get; set; }

		[Outlet]
		AppKit.NSCollectionView QuestionFieldsCollection { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (ButtonScrollView != null) {
				ButtonScrollView.Dispose ();
				ButtonScrollView = null;
			}

			if (InputFieldsCollection != null) {
				InputFieldsCollection.Dispose ();
				InputFieldsCollection = null;
			}

			if (InputScrollView != null) {
				InputScrollView.Dispose ();
				InputScrollView = null;
			}

			if (QuestionFieldsCollection != null) {
				QuestionFieldsCollection.Dispose ();
				QuestionFieldsCollection = null;
			}

			if (MainStackView != null) {
				MainStackView.Dispose ();
				MainStackView = null;
			}

			if (HeaderStackView != null) {
				HeaderStackView.Dispose ();
				HeaderStackView = null;
			}
		}
	}
}
