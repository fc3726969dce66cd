/*
 * Wraps a Field for Cocoa key-value binding, exposing the field's name under Name and, with ':'
 * appended, under NameWithColon.
 */
using Foundation;
using FennoNo.SmartJobManager.Library.ApiModels;

namespace FennoNo.SmartJobManager.Mac.ViewModels
{
	[Register("FieldViewModel")]
	public class FieldViewModel : NSObject
	{
		public FieldViewModel (Field field)
		{
			BackingField = field;
		}

		public Field BackingField { get; }

		[Export ("Name")]
		public string Name {
			get {
				return BackingField.Name;
			}
		}

		[Export ("NameWithColon")]
		public string NameWithColon {
			get {
				return BackingField.Name + ":";
			}
		}
	}
}
