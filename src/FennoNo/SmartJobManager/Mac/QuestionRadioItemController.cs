/*
 * Drives one radio button row of a single-choice question. AssignQuestionFieldModel binds the
 * item's view model and mirrors its Selected flag on the button. A user click writes the button
 * state back and raises the static QuestionAnswered event. The owning list controller then calls
 * UncheckRadioButton on the other rows, so only one stays selected.
 */
using System;
using System.Dynamic;
using AppKit;
using Foundation;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Mac.ViewModels;

namespace FennoNo.SmartJobManager.Mac
{

    [Register("QuestionRadioItemController")]
    public class QuestionRadioItemController : NSCollectionViewItem
    {
        public new QuestionRadioItem View
        {
            get { return (QuestionRadioItem)base.View; }
        }

        /// <summary>
        /// All radio items share this event; the raising item is passed as sender, with null event
        /// args.
        /// </summary>
        public static event EventHandler QuestionAnswered;

        #region Bindings

        ListFieldItemViewModel _questionField;
        [Export("QuestionField")]
        public ListFieldItemViewModel QuestionField
        {
            get { return _questionField; }
            set
            {
                // The KVO change notifications for the exported QuestionField key let bindings in
                // the nib see the new model.
                WillChangeValue("QuestionField");
                _questionField = value;
                DidChangeValue("QuestionField");
            }
        }
        #endregion

        #region Outlets

        [Outlet]
        NSButton RadioButton { get; set; }

        #endregion

        #region Constructors

        public QuestionRadioItemController(IntPtr handle):base(handle)
        {
            Initialize();
        }

        [Export("initWithCoder:")]
        public QuestionRadioItemController(NSCoder coder):base(coder)
        {
            Initialize();
        }

        public QuestionRadioItemController() : base("QuestionRadioItem", NSBundle.MainBundle) 
        {
            Initialize();
        }

        void Initialize()
        {

        }
        #endregion

        #region Public Methods
        public void AssignQuestionFieldModel(ListFieldItemViewModel questionListFieldModel)
        {      
            QuestionField = questionListFieldModel;
            RadioButton.State = QuestionField.BackingField.Selected == true ? NSCellStateValue.On : NSCellStateValue.Off;
        }

        #endregion

        /// <summary>
        /// Clears the model and the button directly without raising QuestionAnswered, so unchecking
        /// sibling rows does not start another round of events.
        /// </summary>
        public void UncheckRadioButton()
        {
            QuestionField.BackingField.Selected = false;
            RadioButton.State = NSCellStateValue.Off;
        }

        #region Actions

        [Action("RadioButtonChanged:")]
        void RadioButtonChanged(NSButton sender)
        {
            QuestionField.BackingField.Selected = sender.State == NSCellStateValue.On;
            QuestionAnswered?.Invoke(this, null);
        }

        #endregion

        void ReleaseDesignerOutlets()
        {
            if (RadioButton != null)
            {
                RadioButton.Dispose();
                RadioButton = null;
            }
        }
    }
}
