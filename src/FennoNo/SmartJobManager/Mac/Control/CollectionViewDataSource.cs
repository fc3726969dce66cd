using System;
using System.Collections.Generic;
using AppKit;
using Foundation;
using FennoNo.SmartJobManager.Mac.ViewModels;
using FennoNo.SmartJobManager.Library.ApiModels;

namespace FennoNo.SmartJobManager.Mac.Control
{
	/// <summary>
	/// Collection view data source.
	/// </summary>
	public class CollectionViewDataSource : NSCollectionViewDataSource
	{
		/// <summary>
		/// Gets or sets the parent collection view.
		/// </summary>
		/// <value>The parent collection view.</value>
		public NSCollectionView ParentCollectionView { get; set; }

		/// <summary>
		/// Gets or sets the data.
		/// </summary>
		/// <value>The data.</value>
		public List<FieldViewModel> Data { get; set; } = new List<FieldViewModel>();

		/// <summary>
		/// Initializes a new instance of the <see cref="T:FennoNo.SmartJobManager.Mac.Control.CollectionViewDataSource"/> class.
		/// </summary>
		/// <param name="parent">Parent.</param>
		public CollectionViewDataSource(NSCollectionView parent)
		{
			ParentCollectionView = parent;
			parent.DataSource = this;
		}

		// <param name="collectionView">The collection view.</param>
		public override nint GetNumberOfSections(NSCollectionView collectionView)
		{
			return 1;
		}

		// <param name="collectionView">The collection view.</param>
		// <param name="section">The section.</param>
		public override nint GetNumberofItems(NSCollectionView collectionView, nint section)
		{
			return Data.Count;
		}

		// <param name="collectionView">The collection viee.</param>
		// <param name="indexPath">The index path of the requested item.</param>
		public override NSCollectionViewItem GetItem(NSCollectionView collectionView, NSIndexPath indexPath)
		{
			var field = Data[(int)indexPath.Item];
			switch (field.BackingField.Type)
			{
				case FieldTypes.Check:
				case FieldTypes.Button:
					// NButton or Check
					{
						var item = collectionView.MakeItem("QuestionButtonCell", indexPath) as QuestionButtonItemController;
						item.AssignQuestionFieldModel(field);
						return item;
					}
				case FieldTypes.List:
				case FieldTypes.MultiSelect:
					// List or MultiSelect
					{
						var item = collectionView.MakeItem("QuestionListItemCell", indexPath) as QuestionListItemController;
						item.AssignQuestionFieldModel(field);
						return item;
					}
				default:
					throw new System.InvalidOperationException();
			}
		}
	}

	/// <summary>
	/// Collection view delegate.
	/// </summary>
	public class CollectionViewDelegate : NSCollectionViewDelegateFlowLayout
	{
		/// <summary>
		/// Gets or sets the parent view controller.
		/// </summary>
		/// <value>The parent view controller.</value>
		public UserInteractionViewController ParentViewController { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="T:FennoNo.SmartJobManager.Mac.Control.CollectionViewDelegate"/> class.
		/// </summary>
		/// <param name="parentViewController">Parent view controller.</param>
		public CollectionViewDelegate(UserInteractionViewController parentViewController)
		{
			ParentViewController = parentViewController;
		}
	}
}
