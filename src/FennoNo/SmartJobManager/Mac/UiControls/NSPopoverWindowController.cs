/*
 * Abstract base for window controllers whose Model is an NSObject view model. Model is an
 * observable "Model" key that only subclasses may set, and every assignment notifies observers.
 * CloseWithoutUserInteraction only sets IsClosed, and it does so on the main thread. The
 * constructors forward each NSWindowController overload unchanged.
 */
using System;
using AppKit;
using Foundation;
using FennoNo.SmartJobManager.Mac.ViewModels;

namespace FennoNo.SmartJobManager.Mac.UiControls
{
    public abstract class NSPopoverWindowController<T> : NSWindowController where T : NSObject, IViewModel
    {
        private T _model;

        /// <summary>
        /// Model class for the controller
        /// </summary>
        [Export("Model")]
        public T Model
        {
            get => _model;
            protected set
            {
                // Notifies observers before and after the swap, so bindings re-read the new
                // model's keys.
                WillChangeValue("Model");
                _model = value;
                DidChangeValue("Model");
            }
        }

        public bool IsClosed;

        public void CloseWithoutUserInteraction()
        {

            // InvokeOnMainThread runs the action synchronously on the main thread; only the flag
            // is set, and the window is not closed here.
            NSRunningApplication.CurrentApplication.InvokeOnMainThread(new Action(() =>
            {
                IsClosed = true;
            }));
        }

        public NSPopoverWindowController() : base()
        {
            
        }

        public NSPopoverWindowController(string controllerName) : base(controllerName)
        {

        }

        public NSPopoverWindowController(NSCoder coder) : base(coder)
        {

        }

        public NSPopoverWindowController(string nibNameOrNull, NSBundle nibBundleOrNull) : base(nibNameOrNull, nibBundleOrNull)
        {

        }

        protected NSPopoverWindowController(NSObjectFlag t) : base(t)
        {

        }

        protected internal NSPopoverWindowController(IntPtr handle) : base(handle)
        {

        }
    }
}
