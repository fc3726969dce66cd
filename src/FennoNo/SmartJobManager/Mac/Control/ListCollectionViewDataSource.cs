/*
 * Supplies an NSCollectionView with one section of list-field answer items and registers itself as
 * the view's data source on construction. Each item gets a radio cell when its parent field is a
 * List and a check cell when it is a MultiSelect.
 */
using System;
using System.Collections.Generic;
using AppKit;
using Foundation;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Mac.ViewModels;

namespace FennoNo.SmartJobManager.Mac.Control
{
	public class ListCollectionViewDataSource : NSCollectionViewDataSource
	{
		public NSCollectionView ParentCollectionView { get; set; }

		public List<ListFieldItemViewModel> Data { get; set; } = new List<ListFieldItemViewModel>();

		public ListCollectionViewDataSource(NSCollectionView parent)
		{
			ParentCollectionView = parent;
			parent.DataSource = this;
		}

		public override nint GetNumberOfSections(NSCollectionView collectionView)
		{
			return 1;
		}

		public override nint GetNumberofItems(NSCollectionView collectionView, nint section)
		{
			return Data.Count;
		}

		public override NSCollectionViewItem GetItem(NSCollectionView collectionView, NSIndexPath indexPath)
		{
			// With a single section, the index path's item number indexes Data directly.
			var item = Data[(int)indexPath.Item];
			if (item.ParentBackingField.Type == FieldTypes.List)
			{
				var listQuestion = collectionView.MakeItem("QuestionRadioCell", indexPath) as QuestionRadioItemController;
				listQuestion.AssignQuestionFieldModel(item);
				return listQuestion;
			}
			if (item.ParentBackingField.Type == FieldTypes.MultiSelect)
			{
				var checkQuestion = collectionView.MakeItem("QuestionCheckCell", indexPath) as QuestionCheckItemController;
				checkQuestion.AssignQuestionFieldModel(item);
				return checkQuestion;
			}
			// Any other parent field type has no cell kind here, so it fails loudly.
			throw new InvalidOperationException();
		}
	}
}
