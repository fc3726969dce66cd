/*
 * Drives one checkbox row inside a question's item list. AssignQuestionFieldModel binds a list
 * item view model and copies its Selected flag onto the checkbox. When the user toggles the box,
 * CheckBoxChanged writes the new state back to the model and raises the static QuestionAnswered
 * event, which the owning list controller uses to recompute the field's selected values.
 */
using System;
using System.Dynamic;
using AppKit;
using Foundation;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Mac.ViewModels;

namespace FennoNo.SmartJobManager.Mac
{
    [Register("QuestionCheckItemController")]
    public class QuestionCheckItemController : NSCollectionViewItem
    {
        public new QuestionCheckItem View
        {
            get { return (QuestionCheckItem)base.View; }
        }

        /// <summary>
        /// The event is static, so every checkbox item shares it. Handlers get the raising item as
        /// sender and must check whether it belongs to them.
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
                // The KVO notifications let nib bindings on the QuestionField key refresh when the
                // model is replaced.
                WillChangeValue("QuestionField");
                _questionField = value;
                DidChangeValue("QuestionField");
            }
        }
        #endregion

        #region Outlets

        [Outlet]
        NSButton CheckBox { get; set; }

        #endregion

        #region Constructors

        public QuestionCheckItemController(IntPtr handle):base(handle)
        {
            Initialize();
        }

        [Export("initWithCoder:")]
        public QuestionCheckItemController(NSCoder coder):base(coder)
        {
            Initialize();
        }

        public QuestionCheckItemController() : base("QuestionCheckItem", NSBundle.MainBundle) 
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
            // Any value other than true leaves the box off.
            CheckBox.State = QuestionField.BackingField.Selected == true ? NSCellStateValue.On : NSCellStateValue.Off;
        }
        #endregion

        #region Actions

        [Action("CheckBoxChanged:")]
        void CheckBoxChanged(NSButton sender)
        {
            QuestionField.BackingField.Selected = sender.State == NSCellStateValue.On;
            QuestionAnswered?.Invoke(this, null);
        }

        #endregion

        void ReleaseDesignerOutlets()
        {
            if (CheckBox != null)
            {
                CheckBox.Dispose();
                CheckBox = null;
            }
        }
    }
}
