/*
 * A text field that keeps only digits. On each change it checks the text, and if any non-digit is
 * present it writes back the digits alone. If the field has a "value" binding, the cleaned text is
 * also pushed to the bound object's key path, so the model holds the same cleaned string as the
 * field. Bindings other than "value" are passed on without being recorded.
 */
using System;
using System.Linq;
using AppKit;
using Foundation;

namespace FennoNo.SmartJobManager.Mac.UiControls
{
    [Register("NumberTextField")]
    public class NumberTextField : NSTextField
    {
        private string _bindKeyPathForValue;
        private NSObject _observableObject;

        protected internal NumberTextField(IntPtr handle) : base(handle)
        {
            // Changed fires on edits, so filtering happens as the user types.
            Changed += NumberTextField_Changed;
        }

        public override void Bind(string binding, NSObject observable, string keyPath, NSDictionary options)
        {
            base.Bind(binding, observable, keyPath, options);

            // Only the "value" binding is remembered, since that is the one written back after
            // cleaning.
            if (binding == "value")  // Save keyPath for "value" binding
            {
                _bindKeyPathForValue = keyPath; 
                _observableObject = observable;
            }
        }

        private void NumberTextField_Changed(object sender, EventArgs e)
        {
            if (!IsPartialStringValid(StringValue, out var newString))
            {
                // Setting StringValue in code does not go through the binding, hence the explicit
                // write to the model below.
                StringValue = newString;
                if (_bindKeyPathForValue != null)
                {
                    // The model receives the cleaned text as an NSString at the saved key path.
                    _observableObject.SetValueForKeyPath(new NSString(StringValue) , new NSString(_bindKeyPathForValue));
                }
            }
        }

        /// <summary>
        /// Returns true and leaves the text unchanged when it is empty or all digits. Otherwise it
        /// returns false with the digits kept in order; for example, "12a3" gives "123".
        /// char.IsDigit accepts any Unicode decimal digit, not only 0–9.
        /// </summary>
        private bool IsPartialStringValid(string partialString, out string newString)
        {
            newString = partialString;
            if (partialString.Length == 0)
            {
                return true;
            }
            
            if (partialString.All(char.IsDigit))
            {
                return true;
            }
            else
            {
                newString = new string(partialString.Where(char.IsDigit).ToArray());
                return false;
            }
        }
    }
}
