/*
 * A view controller registered under the name "ViewController" so native code can create it. The
 * runtime calls the handle constructor, and the overrides defer to the base class.
 */
using System;

using AppKit;
using Foundation;

namespace SmartJobManager.Mac
{
  [Register("ViewController")]
  public class ViewController : NSViewController
  {
    public ViewController (nint handle) : base (handle)
    {
    }

    public override void ViewDidLoad ()
    {
      base.ViewDidLoad ();
    }

    public override NSObject RepresentedObject {
      get {
        return base.RepresentedObject;
      }
      set {
        base.RepresentedObject = value;
      }
    }

    void ReleaseDesignerOutlets ()
    {
    }
  }
}
