/*
 * A custom NSView whose native and XIB constructors share an empty Initialize, so it behaves as a
 * plain NSView.
 */
using System;
using AppKit;
using Foundation;

namespace FennoNo.SmartJobManager.Mac
{
    public partial class LoginView : NSView
    {
        #region Constructors

        // Called when created from unmanaged code
        public LoginView(IntPtr handle) : base(handle)
        {
            Initialize();
        }

        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public LoginView(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        // Shared initialization code
        private void Initialize()
        {
        }

        #endregion
    }
}
