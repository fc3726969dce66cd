/*
 * Holds the five display strings shared by both fallback dialogs: server message, description, job
 * label and the Print and Cancel button texts. The class is registered as "Model" so that nib
 * bindings can read them by key. Each setter wraps its write in Will/DidChangeValue with the
 * exported key, which keeps bound controls current. The fields start as empty strings until a
 * controller sets them; both controllers fill all five in their constructors.
 */
using Foundation;

namespace FennoNo.SmartJobManager.Mac.Fallback
{
    [Register("Model")]
    public class Model : NSObject
    {
        /// <summary>
        /// Empty rather than null, so bound labels have text before the controller assigns the real
        /// values.
        /// </summary>
        private string _cancelButtonText = string.Empty;
        private string _printButtonText = string.Empty;
        private string _serverNotReached = string.Empty;
        private string _jobLabel = string.Empty;
        private string _description = string.Empty;

        [Export("ServerNotReached")]
        public string ServerNotReached
        {
            get => _serverNotReached;
            set
            {
                // The key passed here must equal the Export name, or bound controls miss the
                // change; the same rule holds for every setter below.
                WillChangeValue("ServerNotReached");
                _serverNotReached = value;
                DidChangeValue("ServerNotReached");
            }
        }

  
        [Export("Description")]
        public string Description
        {
            get => _description;
            set
            {
                WillChangeValue("Description");
                _description = value;
                DidChangeValue("Description");
            }
        }

        [Export("JobLabel")]
        public string JobLabel
        {
            get => _jobLabel;
            set
            {
                WillChangeValue("JobLabel");
                _jobLabel = value;
                DidChangeValue("JobLabel");
            }
        }

        [Export("PrintButtonText")]
        public string PrintButtonText
        {
            get => _printButtonText;
            set
            {
                WillChangeValue("PrintButtonText");
                _printButtonText = value;
                DidChangeValue("PrintButtonText");
            }
        }

        [Export("CancelButtonText")]
        public string CancelButtonText
        {
            get => _cancelButtonText;
            set
            {
                WillChangeValue("CancelButtonText");
                _cancelButtonText = value;
                DidChangeValue("CancelButtonText");
            }
        }
    }
}
