/*
 * A button that copies the Enabled state of a control it observes. When a key-value observation
 * for the "Enabled" key arrives, it reads that control's Enabled value and applies it to itself,
 * ignoring all other key paths.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;

namespace FennoNo.SmartJobManager.Mac.UiControls
{
    public class NSStateListeningButton : NSButton
    {
        public NSStateListeningButton()
        {}
        
        public NSStateListeningButton(NSCoder coder) : base (coder)
        {}
        
        public NSStateListeningButton(CGRect frameRect) : base (frameRect)
        {}
        
        protected NSStateListeningButton(NSObjectFlag t) : base (t)
        {}
        
        protected internal NSStateListeningButton(IntPtr handle) : base (handle)
        {}

        private const string enabledProp = "Enabled";

        public override void ObserveValue(NSString keyPath, NSObject ofObject, NSDictionary change, IntPtr context)
        {
            if ((string)keyPath == enabledProp)
                Enabled = (ofObject as NSControl).Enabled;
        }
    }
}
