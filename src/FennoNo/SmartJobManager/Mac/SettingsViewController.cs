/*
 * Holds one shared controller for the settings view, loaded from the "SettingsView" nib, and opens
 * the online help page for it. Instance builds the controller on first read and marks it open.
 * Disposing it clears the shared reference and marks it closed, so the next read starts a new one.
 */
using System;
using System.Globalization;
using AppKit;
using Foundation;
using FennoNo.SmartJobManager.Mac.Control;
using FennoNo.SmartJobManager.Library;
using log4net;

namespace FennoNo.SmartJobManager.Mac
{

    [Register("SettingsViewController")]
    public class SettingsViewController:NSViewController
    {

        #region Private Variables

        readonly ILog _log = LogManager.GetLogger(typeof(SettingsViewController));

        #endregion

        #region Properties

        #region Instance

        private static SettingsViewController _instance;
        public static SettingsViewController Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new SettingsViewController();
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
        /// Casts the base view; this throws if the nib's view is not a SettingsView.
        /// </summary>
        public new SettingsView View
        {
            get { return (SettingsView)base.View; }
        }

        #endregion

        #endregion

        #region Constructors
        public SettingsViewController(IntPtr handle):base(handle)
        {
            Initialize();
        }

        [Export("initWithCoder:")]
        public SettingsViewController(NSCoder coder):base(coder)
        {
            Initialize();
        }

        public SettingsViewController() : base("SettingsView", NSBundle.MainBundle) 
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
            Instance = null;
            IsClosed = true;
            base.Dispose(disposing);
        }
        #endregion

        #region Helper methods

        public void OpenSettingHelp()
        {
            try
            {            
                // The help page is chosen by its key, the current culture name such as "en-US",
                // and the major.minor version; for example, version 2.5.1 gives "2.5".
                OnlineHelpExtension.ShowOnlineHelp("velrenia.mac.settings", CultureInfo.CurrentCulture.Name, string.Format("{0}.{1}", UniversalSettings.ProjectVersion.Major, UniversalSettings.ProjectVersion.Minor));
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed, so a help click does not throw into the
                // UI.
                _log.Error("Error while open the browser.", ex);
            }
        }
        #endregion
    }
}
