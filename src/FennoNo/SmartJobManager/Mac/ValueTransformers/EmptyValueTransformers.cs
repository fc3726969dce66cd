/*
 * Two bindable value transformers that turn a string into a boolean: one reports whether it is
 * null or empty, the other the opposite.
 */
using AppKit;
using Foundation;
using FennoNo.SmartJobManager.Mac;

namespace FennoNo.SmartJobManager.Mac.ValueTransformers
{
	public class IsStringEmptyTransformer : NSValueTransformer
	{
		public static new void Init()
		{
			// Registers the transformer under its class name so bindings can refer to it by that
			// name; this has to run before those bindings are used.
			SetValueTransformer(new IsStringEmptyTransformer(), "IsStringEmptyTransformer");
		}

		public override NSObject TransformedValue(NSObject obj)
		{
			// An empty string gives true here and false from IsNonStringEmptyTransformer; the bool
			// is returned as an NSNumber.
			return NSObject.FromObject(string.IsNullOrEmpty((NSString)obj));
		}
	}

	public class IsNonStringEmptyTransformer : NSValueTransformer
	{
		public static new void Init()
		{
			SetValueTransformer(new IsNonStringEmptyTransformer(), "IsNonStringEmptyTransformer");
		}

		public override NSObject TransformedValue(NSObject obj)
		{
			return NSObject.FromObject(!string.IsNullOrEmpty((NSString)obj));
		}
	}

}
