using Foundation;

namespace FennoNo.SmartJobManager.Mac
{
	partial class QuestionButtonItemController
	{
		[Action ("QuestionButtonClicked:")]
		partial void QuestionButtonClicked (Foundation.NSObject sender);

		void ReleaseDesignerOutlets ()
		{
		}
	}
}
