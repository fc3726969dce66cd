/*
 * Flow-layout collection view delegate that only keeps a reference to its owning
 * QuestionListItemController and overrides no callbacks.
 */
using AppKit;
using CoreGraphics;
using FennoNo.SmartJobManager.Library.ApiModels;

namespace FennoNo.SmartJobManager.Mac.Control
{
	public class ListCollectionViewDelegate : NSCollectionViewDelegateFlowLayout
	{
		public QuestionListItemController ParentViewController { get; set; }
		public ListCollectionViewDelegate(QuestionListItemController parentViewController)
		{
			ParentViewController = parentViewController;
		}
	}
}
