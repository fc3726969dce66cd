/*
 * Shows one list or multi-select question as a nested collection view of radio or checkbox rows.
 * AssignQuestionFieldModel stores the field, subscribes to the static QuestionAnswered events of
 * both row controllers, and registers the row classes and a delegate. It then fills a data source
 * with one view model per list item. Row clicks come back through those static events. The
 * handlers ignore rows that are not visible in this collection, then write the answer into the
 * field's BackingField.Value: a single value for a list, or an array of selected values for a
 * multi-select.
 */
using System;
using AppKit;
using FennoNo.SmartJobManager.Mac.Control;
using Foundation;
using CoreAnimation;
using FennoNo.SmartJobManager.Library.ApiModels;
using System.Linq;
using FennoNo.SmartJobManager.Mac.ViewModels;
using System.Collections.Generic;
using System.Dynamic;

namespace FennoNo.SmartJobManager.Mac
{
    [Register("QuestionListItemController")]
    public class QuestionListItemController : NSCollectionViewItem
    {

        public new QuestionListItem View
        {
            get { return (QuestionListItem)base.View; }
        }

        public static event EventHandler QuestionAnswered;

        #region Bindings
        FieldViewModel _questionField;
        [Export("QuestionField")]
        public FieldViewModel QuestionField
        {
            get { return _questionField; }
            set
            {
                WillChangeValue("QuestionField");
                _questionField = value;
                DidChangeValue("QuestionField");
            }
        }

        public ListCollectionViewDataSource Datasource { get; set; }
        #endregion

        #region Outlets

        [Outlet]
        NSCollectionView ListFieldItemCollection { get; set; }

        [Outlet]
        NSScrollView ListScrollView { get; set; }

        #endregion

        #region Constructors
        public QuestionListItemController(IntPtr handle):base(handle)
        {
            Initialize();
        }

        [Export("initWithCoder:")]
        public QuestionListItemController(NSCoder coder):base(coder)
        {
            Initialize();
        }

        public QuestionListItemController() : base("QuestionListItem", NSBundle.MainBundle) 
        {
            Initialize();
        }
        void Initialize()
		{
        }

        public override void AwakeFromNib()
        {
            base.AwakeFromNib();

            ListScrollView.Layer = new CALayer();
            ListScrollView.Layer.BorderWidth = 0;
        }

        protected override void Dispose(bool disposing)
        {
            // The row events are static and reference this controller through its handlers. They
            // are unhooked before disposal so a disposed controller stops receiving clicks.
            QuestionRadioItemController.QuestionAnswered -= QuestionRadioItemController_QuestionAnswered;
            QuestionCheckItemController.QuestionAnswered -= QuestionCheckItemController_QuestionAnswered;
            base.Dispose(disposing);
        }

     

        #endregion

        #region Public Methods
        public void AssignQuestionFieldModel(FieldViewModel questionFieldModel)
        {
            QuestionField = questionFieldModel;
            // Removing before adding leaves exactly one subscription per controller, even when a
            // model is assigned more than once. Removing a handler that was never added does
            // nothing.
            QuestionRadioItemController.QuestionAnswered -= QuestionRadioItemController_QuestionAnswered;
            QuestionCheckItemController.QuestionAnswered -= QuestionCheckItemController_QuestionAnswered;
            QuestionRadioItemController.QuestionAnswered += QuestionRadioItemController_QuestionAnswered;
            QuestionCheckItemController.QuestionAnswered += QuestionCheckItemController_QuestionAnswered;
            // Both row identifiers and the delegate are registered before PopulateWithData reloads
            // the collection.
            ConfigureCollectionView();
            PopulateWithData();
        }
        #endregion



        #region Private Methods

        void ConfigureCollectionView()
        {
            ListFieldItemCollection.RegisterClassForItem(typeof(QuestionRadioItemController), "QuestionRadioCell");
            ListFieldItemCollection.RegisterClassForItem(typeof(QuestionCheckItemController), "QuestionCheckCell");
            ListFieldItemCollection.Delegate = new ListCollectionViewDelegate(this);
        }

        void PopulateWithData()
        {
            Datasource = new ListCollectionViewDataSource(ListFieldItemCollection);
            List<ListFieldItem> items;

            // List fields supply their items directly, and MultiSelect items are cast one by one
            // to ListFieldItem. Any other field type throws, so only these two types may be
            // assigned.
            if (QuestionField.BackingField.Type == FieldTypes.List)
            {
                items = ((ListField)QuestionField.BackingField).Items;
            }
            else if (QuestionField.BackingField.Type == FieldTypes.MultiSelect)
            {
                items = ((MultiSelectField)QuestionField.BackingField).Items.Cast<ListFieldItem>().ToList();
            }
            else
            {
                throw new Exception();
            }

            foreach (var item in items)
            {
                // Each view model pairs an item with its parent field, which the row handlers read
                // values from.
                Datasource.Data.Add(new ListFieldItemViewModel(item, QuestionField.BackingField));
            }

            // Single-choice lists start answered: with items [A, B, C], A is marked Selected and
            // A's value becomes the field value. Multi-select items keep the selection they
            // already carry, and an empty list selects nothing.
            if (Datasource.Data.Any() && QuestionField.BackingField.Type == FieldTypes.List)
            {
                Datasource.Data[0].BackingField.Selected = true;
                QuestionField.BackingField.Value = Datasource.Data[0].BackingField.Value;
            }

            ListFieldItemCollection.ReloadData();
        }

        void ReleaseDesignerOutlets()
        {
            if (ListFieldItemCollection != null)
            {
                ListFieldItemCollection.Dispose();
                ListFieldItemCollection = null;
            }

            if (ListScrollView != null)
            {
                ListScrollView.Dispose();
                ListScrollView = null;
            }
        }
        #endregion

        #region Private Events

        #region QuestionRadioItemController_QuestionAnswered

        /// <summary>
        /// Every QuestionRadioItemController raises the same static event, so the VisibleItems
        /// check drops clicks from another question's collection. For this collection, every other
        /// visible row is unchecked and the clicked row's value becomes the field value.
        /// </summary>
        void QuestionRadioItemController_QuestionAnswered(object sender, EventArgs e)
        {
            var selectedItem = (QuestionRadioItemController)sender;
            if (!ListFieldItemCollection.VisibleItems.Contains(selectedItem))
                return;

            foreach (QuestionRadioItemController item in ListFieldItemCollection.VisibleItems)
            {
                if(item != selectedItem)
                    item.UncheckRadioButton();
            }

            QuestionField.BackingField.Value = selectedItem.QuestionField.BackingField.Value;

        }

        #endregion

        #region QuestionCheckItemController_QuestionAnswered

        void QuestionCheckItemController_QuestionAnswered(object sender, EventArgs e)
        {
            var selectedItem = (QuestionCheckItemController)sender;
            if (!ListFieldItemCollection.VisibleItems.Contains(selectedItem))
                return;


            // Rebuilds the answer from all data source items, not only the visible rows. With A
            // and C checked out of A, B, C, the field value becomes [A.Value, C.Value]; with none
            // checked, it becomes an empty array.
            var selectedValues = Datasource.Data.Select(x => x.BackingField).Where(x => x.Selected == true).Select(x => x.Value).ToArray();
          
            QuestionField.BackingField.Value = selectedValues;

        }
        #endregion

        #endregion
    }
}
