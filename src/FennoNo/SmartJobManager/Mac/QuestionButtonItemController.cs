/*
 * Collection view item for one question button, holding a FieldViewModel exposed through key-value
 * coding. When the button is clicked, it marks the field's backing value true and raises the
 * static QuestionAnswered event, which UserInteractionViewController uses to close.
 */
using Foundation;
using System;
using AppKit;
using CoreAnimation;
using CoreGraphics;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Mac.UiControls;
using FennoNo.SmartJobManager.Mac.ViewModels;

namespace FennoNo.SmartJobManager.Mac
{
	[Register("QuestionButtonItemController")]
    public partial class QuestionButtonItemController : NSCollectionViewItem
    {
		FieldViewModel _questionField;
		public new QuestionButtonItem View {
			get {
				return (QuestionButtonItem)base.View;
			}
		}

		/// <summary>
		/// Static event, so every subscriber hears clicks from every item, whatever question the
		/// item belongs to.
		/// </summary>
		public static event EventHandler QuestionAnswered;

		[Export ("QuestionField")]
		public FieldViewModel QuestionField {
			get {
				return _questionField;
			}
			set {
				// The WillChangeValue and DidChangeValue calls around the assignment tell
				// observers of the exported QuestionField key to refresh.
				WillChangeValue ("QuestionField");
				_questionField = value;
				DidChangeValue ("QuestionField");
			}
		}

		public QuestionButtonItemController(IntPtr handle) : base(handle)
		{
			Initialize();
		}

		[Export("initWithCoder:")]
		public QuestionButtonItemController(NSCoder coder) : base(coder)
		{
			Initialize();
		}

		public QuestionButtonItemController() : base("QuestionButtonItem", NSBundle.MainBundle)
		{
			Initialize();
		}

		void Initialize()
		{
		}

		public void AssignQuestionFieldModel (FieldViewModel fieldViewModel) {
			QuestionField = fieldViewModel;
		}

		partial void QuestionButtonClicked (NSObject sender) {
			// Throws if no model was assigned, because QuestionField is read without a null check.
			QuestionField.BackingField.Value = true;
			QuestionAnswered?.Invoke (this, null);
		}
    }
}
