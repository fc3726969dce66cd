/*
 * Builds a standalone fallback window in code and provides a helper that draws filled rounded
 * shapes. The constructor gives the window only a title bar and a close button and hides the
 * full-screen, minimize and zoom buttons. It then calls the overridden MakeKeyAndOrderFront, which
 * switches the app to the regular activation policy before the window is shown. The window
 * therefore appears as soon as it is constructed. When it closes, the shared Utils.OnWindowClosed
 * handler runs first and WindowWillCloseEvent is raised after it. GraphicUtils turns an AppKit
 * bezier path into a CoreGraphics path, one element at a time, so that the path can be used by a
 * CAShapeLayer.
 */
using System;
using VELRENIA.Common.Fallback;
using AppKit;
using CoreAnimation;
using CoreGraphics;
using Foundation;

namespace FennoNo.SmartJobManager.Mac.Fallback.LastUsedPrinters
{
    public class FallbackWindow : NSWindow
    {
        /// <summary>
        /// Optional listeners for closing; WindowWillClose raises this only after
        /// Utils.OnWindowClosed has run, and a null value means nobody is told.
        /// </summary>
        public EventHandler<NSNotificationEventArgs> WindowWillCloseEvent;

        public FallbackWindow()
        {
            IsOpaque = false;
            ShowsToolbarButton = false;
            // With no Miniaturizable or Resizable flag, only the close button is meant to remain
            // visible in the title bar.
            StyleMask = NSWindowStyle.Titled | NSWindowStyle.Closable;

            // Hide the full screen, minimize and zoom buttons
            StandardWindowButton(NSWindowButton.CloseButton);
            var fullScreenButton = StandardWindowButton(NSWindowButton.FullScreenButton);
            var miniaturizeButton = StandardWindowButton(NSWindowButton.MiniaturizeButton);
            var zoomButton = StandardWindowButton(NSWindowButton.ZoomButton);
            // StandardWindowButton returns null for a button the window does not have, so each
            // hide is guarded.
            if (fullScreenButton != null)
            {
                fullScreenButton.Hidden = true;
            }

            if (miniaturizeButton != null)
            {
                miniaturizeButton.Hidden = true;
            }

            if (zoomButton != null)
            {
                zoomButton.Hidden = true;
            }

            AnimationBehavior = NSWindowAnimationBehavior.AlertPanel;

            // Because the constructor calls this, the window is shown and made key as part of
            // construction, through the override further below.
            MakeKeyAndOrderFront(this);

            WillClose += WindowWillClose;
        }

        private void WindowWillClose(object sender, EventArgs e)
        {
            // Shared close handling runs before the public event, so subscribers see its effects.
            Utils.OnWindowClosed(sender, e);

            if (WindowWillCloseEvent != null)
            {
                WindowWillCloseEvent(sender, new NSNotificationEventArgs(sender as NSNotification));
            }
        }

        public override void MakeKeyAndOrderFront(NSObject sender)
        {
            // The activation policy must be switched before ordering front, so that the app is a
            // regular Dock-visible app while the window is key.
            NSApplication.SharedApplication.ActivationPolicy = NSApplicationActivationPolicy.Regular;
            base.MakeKeyAndOrderFront(sender);
        }
    }

    static class GraphicUtils
    {
        #region CAShapeLayer

        /// <summary>
        /// Draws a rounded rectangle with corner radius 5, which is a circle for the 10x10 rects
        /// used by the printer table. The colour channels run 0–255 and alpha runs 0–100; for
        /// example, (102, 230, 0, 100) gives roughly (0.40, 0.90, 0.0, 1.0).
        /// </summary>
        internal static CAShapeLayer CircleCAShapeLayer(CGRect cgRect, int red, int green, int blue, int alpha)
        {
            var bezierPath = NSBezierPath.FromRoundedRect(cgRect, 5, 5);

            return new CAShapeLayer
            {
                Path = ToCGPath(bezierPath),
                FillColor = CGColor.CreateSrgb((nfloat)(red / 255.0), (nfloat)(green / 255.0), (nfloat)(blue / 255.0), (nfloat)(alpha / 100.0))
            };
        }

        /// <summary>
        /// Copies each bezier element into a new CGPath. MoveTo and LineTo use the first point, and
        /// CurveTo uses control point 1, control point 2 and the end point. ElementAt refills the
        /// points array for every element, and any other kind of element is skipped.
        /// </summary>
        private static CGPath ToCGPath(NSBezierPath nsPath)
        {

            var cgPath = new CGPath();

            var points = new CGPoint[3];
            var numElements = nsPath.ElementCount;
            // An empty bezier path yields an empty CGPath.
            if (numElements > 0)
            {
                for (var index = 0; index < numElements; index++)
                {
                    var pathType = nsPath.ElementAt(index, out points);
                    switch (pathType)
                    {
                        case NSBezierPathElement.MoveTo:
                            cgPath.MoveToPoint(points[0]);
                            break;
                        case NSBezierPathElement.LineTo:
                            cgPath.AddLineToPoint(points[0]);
                            break;
                        case NSBezierPathElement.CurveTo:
                            cgPath.AddCurveToPoint(points[0], points[1], points[2]);
                            break;
                        case NSBezierPathElement.ClosePath:
                            cgPath.CloseSubpath();
                            break;
                    }
                }
            }

            return cgPath;
        }


        #endregion
    }
}
