using System.CodeDom.Compiler;
using Foundation;
using AppKit;
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Library.Settings;
using UniversalSettings = FennoNo.SmartJobManager.Library.Settings.UniversalSettings;

namespace FennoNo.SmartJobManager.Mac
{
	[Register("AboutWindow")]
	public class AboutWindow : NSWindow
	{
		[Outlet]
		private NSTextField AppCopyrightText { get; set; }

		[Outlet]
		private NSTextField AppTitleText { get; set; }

		[Outlet]
		private NSTextField AppVersionText { get; set; }

		/// <summary>
		/// Used by the runtime when it wraps an already existing native window object.
		/// </summary>
		public AboutWindow(System.IntPtr handle) : base(handle)
		{
		}

		[Export("initWithCoder:")]
		public AboutWindow(NSCoder coder) : base(coder)
		{
		}

		public override void AwakeFromNib()
		{
			base.AwakeFromNib();

			AppTitleText.StringValue = NSBundle.MainBundle.ObjectForInfoDictionary("CFBundleName").ToString();
			// The label's designer text serves as a prefix, giving "<label text>
			// <ProjectVersion>".
			AppVersionText.StringValue = $"{AppVersionText.StringValue} {UniversalSettings.ProjectVersion}";
			AppCopyrightText.StringValue = NSBundle.MainBundle.ObjectForInfoDictionary("NSHumanReadableCopyright").ToString();
		}

		/// <summary>
		/// Disposes each connected outlet and sets it to null, so a second call does nothing.
		/// </summary>
		private void ReleaseDesignerOutlets()
		{
			if (AppTitleText != null)
			{
				AppTitleText.Dispose();
				AppTitleText = null;
			}

			if (AppVersionText != null)
			{
				AppVersionText.Dispose();
				AppVersionText = null;
			}

			if (AppCopyrightText != null)
			{
				AppCopyrightText.Dispose();
				AppCopyrightText = null;
			}
		}
	}
}
