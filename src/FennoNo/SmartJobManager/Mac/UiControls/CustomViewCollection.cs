/*
 * A collection view that, on every ViewWillDraw pass, finds the CustomViewCollection instances
 * nested below it and then raises ViewLoaded. The search walks the subview tree depth-first,
 * starting from its own subviews, so the view itself is not included. The result is a lazy
 * iterator, so the tree is walked only when InnerInputFieldCollection is enumerated, and each
 * enumeration reflects the subviews present at that moment. ViewLoaded fires on each draw pass,
 * not only the first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppKit;
using Foundation;
using FennoNo.SmartJobManager.Mac.ViewModels;

namespace FennoNo.SmartJobManager.Mac.UiControls
{
    [Register("CustomViewCollection")]
    public class CustomViewCollection : NSCollectionView
    {
        public EventHandler ViewLoaded;
        public IEnumerable<CustomViewCollection> InnerInputFieldCollection { get; private set; }

        public CustomViewCollection(IntPtr handle) : base(handle)
        {
        }

        public override void ViewDidMoveToWindow()
        {
            base.ViewDidMoveToWindow();
        }

        public override void ViewWillDraw()
        {
            base.ViewWillDraw();

            // Stores the iterator itself, not a list, so no tree walk happens here.
            InnerInputFieldCollection = findCollections(Subviews);
            if (ViewLoaded != null)
            {
                // Sender is this view and the event args are null.
                ViewLoaded(this, null);
            }
        }

        /// <summary>
        /// Visits views in pre-order: a match is yielded before its own nested matches, and the
        /// search also descends into matches.
        /// </summary>
        private IEnumerable<CustomViewCollection> findCollections(NSView[] views)
        {
            foreach (var view in views)
            {
                if (view is CustomViewCollection)
                {
                    yield return (CustomViewCollection) view;
                }

                if (view.Subviews.Count() > 0)
                    foreach (var subview in findCollections(view.Subviews))
                    {
                        yield return subview;
                    }
            }
        }
    }
}
