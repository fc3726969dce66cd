/*
 * Generic base for popover content controllers bound to a view model of type T. Model is published
 * under the KVO key "Model" so nib bindings follow it, and only subclasses can set it. Close tells
 * the model the view is closing, then on the main thread marks the controller closed and removes
 * the popover from the current menu bar icon. CloseWithoutUserInteraction only sets the closed
 * flag on the main thread.
 */
using System;
using AppKit;
using Foundation;
using FennoNo.SmartJobManager.Mac.Control;
using FennoNo.SmartJobManager.Mac.ViewModels;

namespace FennoNo.SmartJobManager.Mac.UiControls
{
    public abstract class NSPopoverViewController<T>:NSViewController where T:NSObject, IViewModel
    {
        #region Properties

        #region Public Properties

        [Export("Model")]
        public new T Model
        {
            get { return _model; }
            protected set
            {
                WillChangeValue("Model");
                _model = value;
                DidChangeValue("Model");
            }
        }

        T _model;

        public bool IsClosed { get; private set; }
        #endregion

        #endregion

        #region Public Methods
        public void CloseWithoutUserInteraction()
        {
            NSRunningApplication.CurrentApplication.InvokeOnMainThread(() =>
            {
                IsClosed = true;
            });
        }
        #endregion

        #region Constructors
        public NSPopoverViewController()
        {
        }

        public NSPopoverViewController(NSCoder coder) : base(coder)
        {
        }

        public NSPopoverViewController(string nibNameOrNull, NSBundle nibBundleOrNull) : base(nibNameOrNull, nibBundleOrNull)
        {
        }

        protected NSPopoverViewController(NSObjectFlag t) : base(t)
        {
        }

        protected internal NSPopoverViewController(IntPtr handle) : base(handle)
        {
        }
        #endregion

        #region Overriden Methods
        protected virtual void Close()
        {
            // Runs on the calling thread before the main-thread block, and requires Model to be
            // set.
            Model.OnViewClose();

            NSRunningApplication.CurrentApplication.InvokeOnMainThread(() =>
            {
                IsClosed = true;
                MenuBarIcon.CurrentMenuBarIcon.RemovePopover();
            });
        }
        #endregion
    }
}
