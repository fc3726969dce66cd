/*
 * Creates one shared controller for the About view on demand and hands it out, loading it from the
 * "AboutView" nib in the main bundle. The first read of Instance builds the controller and resets
 * IsClosed. Disposing it clears the stored reference, so the next read builds a fresh one.
 */
using System;
using AppKit;
using Foundation;
using FennoNo.SmartJobManager.Library;
using log4net;

namespace FennoNo.SmartJobManager.Mac
{
    [Register("AboutViewController")]

    public partial class AboutViewController:NSViewController
    {
        #region Properties

        #region Instance

        private static AboutViewController _instance;
        public static AboutViewController Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new AboutViewController();
                    // This is the only place IsClosed is assigned, and it happens each time a new
                    // instance is built.
                    IsClosed = false;
                }
                return _instance;
            }
            private set { _instance = value; }
        }


        public static bool IsClosed { get; private set; }

        #endregion

        #region Public Properties
        /// <summary>
        /// Narrows the base View to AboutView; the cast throws if the loaded view is of another
        /// class.
        /// </summary>
        public new AboutView View
        {
            get { return (AboutView)base.View; }
        }

        #endregion

        #endregion

        #region Constructors
        public AboutViewController(IntPtr handle):base(handle)
        {
            Initialize();
        }

        [Export("initWithCoder:")]
        public AboutViewController(NSCoder coder):base(coder)
        {
            Initialize();
        }

        public AboutViewController() : base("AboutView", NSBundle.MainBundle) 
        {
            Initialize();
        }

        void Initialize()
        {

        }
        #endregion

        #region Overriden Methods

        protected override void Dispose(bool disposing)
        {
            // Clearing the shared reference before base disposal means later reads of Instance
            // build a new controller instead of returning this disposed one.
            Instance = null;
            base.Dispose(disposing);
        }
        #endregion
    }
}
