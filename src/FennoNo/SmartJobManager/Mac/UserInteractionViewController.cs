/*
 * Popover that asks one Question. Its buttons go in one collection view and its List and
 * MultiSelect inputs in another, each wrapped in a FieldViewModel. ViewDidLoad subscribes to the
 * static QuestionAnswered event and to the current session's end, then configures, fills and sizes
 * the views in that order. A button click sets UserClosed and closes, while a session end closes
 * without setting it. Close removes the handlers and disposes the visible input items.
 */
using Foundation;
using System;
using System.Linq;
using AppKit;
using CoreAnimation;
using CoreGraphics;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Mac.Control;
using FennoNo.SmartJobManager.Mac.UiControls;
using FennoNo.SmartJobManager.Mac.ViewModels;

namespace FennoNo.SmartJobManager.Mac
{
	[Register("UserInteractionViewController")]
    public partial class UserInteractionViewController : NSPopoverViewController<UserInteractionModel>
    {
		public new UserInteractionView View {
			get {
				return (UserInteractionView)base.View;
			}
		}

		Question _currentQuestion;
		CollectionViewDataSource _buttonDataSource;
		CollectionViewDataSource _inputDataSource;

		public bool UserClosed { get; set; }

		public UserInteractionViewController(IntPtr handle) : base(handle)
		{
			Initialize();
		}

		[Export("initWithCoder:")]
		public UserInteractionViewController(NSCoder coder) : base(coder)
		{
			Initialize();
		}

		/// <summary>
		/// _currentQuestion must be set before Initialize, because the model is built from it; the
		/// other two constructors leave it null.
		/// </summary>
		public UserInteractionViewController(Question question) : base("UserInteractionView", NSBundle.MainBundle)
		{
			_currentQuestion = question;
			Initialize();
		}

		void Initialize () {
			Model = new UserInteractionModel (_currentQuestion);
		}

		public override void AwakeFromNib () {
			base.AwakeFromNib ();
			// Each scroll view gets a plain layer with no border.
			InputScrollView.Layer = new CALayer ();
			InputScrollView.Layer.BorderWidth = 0;

			ButtonScrollView.Layer = new CALayer ();
			ButtonScrollView.Layer.BorderWidth = 0;
		}

		public override void ViewDidLoad () {
			base.ViewDidLoad ();
			// Static event: a click in any QuestionButtonItemController closes this popover.
			QuestionButtonItemController.QuestionAnswered += QuestionButtonItemController_QuestionAnswered;
			SessionManager.CurrentSession.SessionEnded += CurrentSession_SessionEnded;
			ConfigureCollectionView ();
			PopulateWithData ();
			AdjustSize ();
		}

		void ConfigureCollectionView () {
			QuestionFieldsCollection.RegisterClassForItem (typeof (QuestionButtonItemController), "QuestionButtonCell");
			QuestionFieldsCollection.Delegate = new CollectionViewDelegate (this);
			InputFieldsCollection.RegisterClassForItem (typeof (QuestionListItemController), "QuestionListItemCell");
			InputFieldsCollection.Delegate = new CollectionViewDelegate (this);
		}

		void PopulateWithData () {
			_buttonDataSource = new CollectionViewDataSource (QuestionFieldsCollection);
			_inputDataSource = new CollectionViewDataSource (InputFieldsCollection);
			foreach (ButtonField button in _currentQuestion.Buttons) {
				_buttonDataSource.Data.Add (new FieldViewModel (button));
			}
			// Only List and MultiSelect inputs are shown, but AdjustSize counts inputs of every
			// type.
			foreach (Field input in _currentQuestion.Inputs.Where (x => x.Type == FieldTypes.List || x.Type == FieldTypes.MultiSelect)) {
				_inputDataSource.Data.Add (new FieldViewModel (input));
			}
			QuestionFieldsCollection.ReloadData ();
			InputFieldsCollection.ReloadData ();
		}

		void AdjustSize () {
			int newHeight;
			// Height is 300 when the question has any inputs, otherwise 120; width is 80 per
			// button, so 3 buttons give 240. Each call adds new active constraints.
			if (_currentQuestion.Inputs.Any ()) {
				newHeight = 300;
			} else {
				newHeight = 120;
			}
			MainStackView.HeightAnchor.ConstraintEqualToConstant (newHeight).Active = true;
			int buttonScrollWidth = _currentQuestion.Buttons.Count () * 80;
			ButtonScrollView.WidthAnchor.ConstraintEqualToConstant (buttonScrollWidth).Active = true;
		}

		protected override void Close()
		{
			QuestionButtonItemController.QuestionAnswered -= QuestionButtonItemController_QuestionAnswered;
			InvokeOnMainThread (() => {
				// Disposal of the visible input items is posted to the main thread.
				foreach (var item in InputFieldsCollection.VisibleItems) {
					item.Dispose ();
				}
			});
			// The current session may already be gone when the session end triggered this close.
			if (SessionManager.CurrentSession != null) {
				SessionManager.CurrentSession.SessionEnded -= CurrentSession_SessionEnded;
			}
			base.Close();
		}

		void CurrentSession_SessionEnded (object sender, EventArgs e) {
			Close ();
		}

		void QuestionButtonItemController_QuestionAnswered (object sender, EventArgs e) {
			// Only this path sets UserClosed; a session end leaves it unchanged.
			UserClosed = true;
			Close ();
		}
	}
}
