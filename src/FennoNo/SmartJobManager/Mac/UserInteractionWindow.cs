/*
 * Builds a window that asks the user a Question about a job and records which answer closed it.
 * The controller turns each question input into a group of radio buttons or checkboxes in a grid
 * and adds the question's buttons to a stack view. Choices are written straight back into the
 * field objects. Closing by a button, by delete or by the session ending sets QuestionResult.
 * While the window is key the session timeout timer is paused, and on close the model is told and
 * the session subscription removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Foundation;
using AppKit;
using VELRENIA.Common.Mac.Controls;
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Library.Settings;
using FennoNo.SmartJobManager.Mac.UiControls;
using FennoNo.SmartJobManager.Mac.ViewModels;

namespace FennoNo.SmartJobManager.Mac
{
	[Register("UserInteractionWindow")]
	public class UserInteractionWindow : NSWindow
	{
		public UserInteractionWindow(IntPtr handle) : base(handle)
		{
		}

		[Export("initWithCoder:")]
		public UserInteractionWindow (NSCoder coder) : base (coder)
		{
		}

		public override void AwakeFromNib()
		{
			base.AwakeFromNib();
		}
	}

	[Register("UserInteractionWindowController")]
	public class UserInteractionWindowController : NSPopoverWindowController<UserInteractionModel>
	{
		[Export("UserInteractionWindowTitle")]
		public string UserInteractionWindowTitle
		{
			get
			{
				// The translated text is a format string whose placeholder receives the brand
				// name.
				return string.Format(SessionManager.LanguageController.GetTranslation("UserInteractionWindowTitle"),
					Constants.Branding);
			}
		}

		[Export("JobModel")]
		public JobNotificationModel JobNotificationModel
		{
			get
			{
				return _jobNotificationModel;
			}
		}

		/// <summary>
		/// Holds every created control in creation order; the first one gets initial focus.
		/// </summary>
		List<NSButton> _controls = new();

		public QuestionResult QuestionResult { get; set; } = QuestionResult.Ok;
		private readonly Question _currentQuestion;
		private readonly JobNotificationModel _jobNotificationModel;

		[Outlet]
		private CustomActionsButtonLayout ButtonStackView { get; set; }

		[Outlet]
		private NSGridView GridView { get; set; }

		[Outlet]
		private NSStackView HeaderStackView { get; set; }

		[Outlet]
		private NSScrollView InputScrollView { get; set; }

		[Outlet]
		private NSStackView MainStackView { get; set; }

		#region Constructors

		// Called when created from unmanaged code
		public UserInteractionWindowController(IntPtr handle) : base(handle)
		{
			Initialize();
		}

		// Called when created directly from a XIB file
		[Export("initWithCoder:")]
		public UserInteractionWindowController(NSCoder coder) : base(coder)
		{
			Initialize();
		}

		// Call to load from the XIB/NIB file
		public UserInteractionWindowController() : base("UserInteractionWindow")
		{
			Initialize();
		}

		/// <summary>
		/// The question and job model are stored before Initialize, because reading Window there
		/// loads the nib. That load runs WindowDidLoad and PopulateWithData against
		/// _currentQuestion.
		/// </summary>
		public UserInteractionWindowController(JobNotificationModel jobNotificationModel, Question question) : base("UserInteractionWindow")
		{
			_currentQuestion = question;
			_jobNotificationModel = jobNotificationModel;
			Initialize();
		}

		#endregion

		//strongly typed window accessor
		public new UserInteractionWindow Window
		{
			get
			{
				return (UserInteractionWindow)base.Window;
			}
		}

		void Initialize()
		{
			// The parameterless and native-handle constructors reach this with both fields still
			// null.
			Model = new UserInteractionModel(_jobNotificationModel, _currentQuestion);
			Window.WillClose += Window_WillClose;
		}

		private void Window_WillClose(object sender, EventArgs e)
		{
			// The null check lets the window close even after the session has gone.
			if (SessionManager.CurrentSession != null)
			{
				SessionManager.CurrentSession.SessionEnded -= CurrentSession_SessionEnded;
			}
			Model.OnViewClose();
			Utils.OnWindowClosed(sender, e);
		}

		public override void AwakeFromNib()
		{
			base.AwakeFromNib();
		}

		public override void WindowDidLoad()
		{
			base.WindowDidLoad();
			Window.DidBecomeKey += Window_DidBecomeKey;
			Window.DidResignKey += Window_DidResignKey;
			// Unlike Window_WillClose, this expects a current session to exist when the window
			// loads.
			SessionManager.CurrentSession.SessionEnded += CurrentSession_SessionEnded;
			ConfigureCollectionView();
			PopulateWithData();
		}

		private void Window_DidResignKey(object sender, EventArgs e)
		{
			// Leaving the window restarts the session timeout, and focusing it stops the timer, so
			// the session does not expire while the user is answering.
			SessionManager.UserSession?.StartSessionTimeoutTimer();
		}

		private void Window_DidBecomeKey(object sender, EventArgs e)
		{
			SessionManager.UserSession?.StopSessionTimeoutTimer();
		}

		void ConfigureCollectionView()
		{
		}


		public override void WindowWillLoad()
		{
			base.WindowWillLoad();
		}

		void PopulateWithData()
		{
			// Inputs are paired with their index so that only fields after the first get a
			// preceding AddRow call, which inserts an empty separating row. For example, a list of
			// 2 items followed by 3 checkboxes yields 2 rows, 1 empty row, then 3 rows.
			foreach (var (field, i) in _currentQuestion.Inputs.Select((value, i) => (value, i)))
			{
				if (i > 0)
				{
					GridView.AddRow();
				}

				if (field is ListField listField)
				{
					CreateRadioBoxes(listField);
				}
				else if (field is MultiSelectField multiSelectField)
				{
					CreateCheckBoxes(multiSelectField);
				}
				else
				{
					// Only ListField and MultiSelectField can be shown; any other input type
					// aborts window setup.
					throw new InvalidOperationException($"Unsupported field type. | type={field.Type}");
				}
			}

			CreateButtons(_currentQuestion.Buttons);
			if (_controls.Count > 0)
			{
				Window.MakeFirstResponder(_controls.First());
			}

			// Rebuilt after all controls exist so that Tab moves through them in creation order.
			Window.RecalculateKeyViewLoop();
		}

		private void CreateButtons(IEnumerable<ButtonField> buttons)
		{
			var potentialPositiveConfirmingButtons = new string[] { "print", "yes", "ok" };

			foreach (var button in _currentQuestion.Buttons)
			{
				// Matching ignores case: an Id of "OK" or "Print" lowers to a listed word, and
				// that button starts in the On state.
				var lowerId = Convert.ToString(button.Id).ToLower();

				if (potentialPositiveConfirmingButtons.Where(id => id == lowerId).Any())
				{
					AddButton(button, true);
				}
				else
				{
					AddButton(button, false);
				}
			}
		}

		private void AddButton(ButtonField buttonField, bool positiveConfirmingButton)
		{
			var button = CustomButton.CreateButton(buttonField.Name, () =>
			{
				// Marks the pressed button on its field before the window closes with an Ok
				// result.
				buttonField.Value = true;
				OnButtonClicked(this, EventArgs.Empty);
			});
			// PushOnPushOff makes the On state visible, marking the confirming button.
			button.SetButtonType(NSButtonType.PushOnPushOff);
			button.State = positiveConfirmingButton ? NSCellStateValue.On : NSCellStateValue.Off;
			_controls.Add(button);
			ButtonStackView.AddView(button, NSStackViewGravity.Trailing);
		}

		private void CreateCheckBoxes(MultiSelectField checkBoxList)
		{
			// Only the first row shows the field name. Later rows get an empty view in the label
			// column so the checkboxes stay aligned beneath it.
			NSView label = NSTextField.CreateLabel(checkBoxList.Name + ":");

			foreach (var item in checkBoxList.Items)
			{
				var button = NSButton.CreateCheckbox(item.Name, () =>
				{
					item.Selected = !item.Selected;
					// Value is rebuilt from all items on each toggle. After selecting A then C out
					// of A, B and C, it holds the values of A and C.
					checkBoxList.Value = checkBoxList.Items.Where(x => x.Selected == true).Select(x => x.Value).ToArray();
				});

				_controls.Add(button);
				GridView.AddRow(label, button);
				label = new NSView();
			}
		}

		private void CreateRadioBoxes(ListField radioList)
		{
			NSView label = NSTextField.CreateLabel(radioList.Name + ":");

			foreach (var (item, i) in radioList.Items.Select((value, i) => (value, i)))
			{
				var button = NSButton.CreateRadioButton(item.Name, () =>
				{
					// ToList forces the lazy Select to run, which clears Selected on every item
					// before this one is set.
					radioList.Items.Select(x => { x.Selected = false; return x; }).ToList(); //Set Selected to None
					item.Selected = true;
					radioList.Value = item.Value;
				});
				// The first option starts in the On state.
				button.State = i == 0 ? NSCellStateValue.On : NSCellStateValue.Off;
				_controls.Add(button);
				GridView.AddRow(label, button);
				label = new NSView();
			}
		}

		private void CurrentSession_SessionEnded(object sender, EventArgs e)
		{
			// The result is set before the close is queued, so it is in place when the window
			// closes; the close itself runs on the main thread.
			QuestionResult = QuestionResult.SessionTimeout;
			InvokeOnMainThread(() =>
			{
				IsClosed = true;
				Close();
			});
		}

		[Action("OnDeleteButtonClicked:")]
		private void OnDeleteButtonClicked(NSButton sender)
		{
			IsClosed = true;
			// Deletion closes the window with QuestionResult.Delete instead of Ok.
			QuestionResult = QuestionResult.Delete;
			Close();
		}

		void OnButtonClicked(object sender, EventArgs e)
		{
            IsClosed = true;
            QuestionResult = QuestionResult.Ok;

            Close();
		}

		private void ReleaseDesignerOutlets()
		{
			// Each designer outlet that is set is disposed and then cleared, so a second call
			// finds nothing left to dispose.
			if (ButtonStackView != null)
			{
				ButtonStackView.Dispose();
				ButtonStackView = null;
			}

			if (GridView != null)
			{
				GridView.Dispose();
				GridView = null;
			}

			if (HeaderStackView != null)
			{
				HeaderStackView.Dispose();
				HeaderStackView = null;
			}

			if (InputScrollView != null)
			{
				InputScrollView.Dispose();
				InputScrollView = null;
			}

			if (MainStackView != null)
			{
				MainStackView.Dispose();
				MainStackView = null;
			}
		}
	}
}
