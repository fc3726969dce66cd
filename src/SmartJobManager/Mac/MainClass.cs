/*
 * Initialises AppKit and then hands control to the Cocoa application loop.
 */
using AppKit;
using Foundation;


namespace SmartJobManager.Mac
{
  static class MainClass
  {
    static void Main(string[] args)
    {
      NSApplication.Init();
      NSApplication.Main(args);
    }
  }
}
