/*
 * Wraps a list item together with its parent field for Cocoa binding, exporting only the item's
 * name under Name.
 */
using Foundation;
using FennoNo.SmartJobManager.Library.ApiModels;

namespace FennoNo.SmartJobManager.Mac.ViewModels
{
	[Register("ListFieldItemViewModel")]
	public class ListFieldItemViewModel : NSObject
	{
		public ListFieldItemViewModel (ListFieldItem field, Field parentField)
		{
			BackingField = field;
			ParentBackingField = parentField;
		}

		public ListFieldItem BackingField { get; }
		public Field ParentBackingField { get; }

		[Export ("Name")]
		public string Name {
			get {
				return BackingField.Name;
			}
		}
	}
}
