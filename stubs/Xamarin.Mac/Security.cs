// Stand-in for the macOS Security binding's Authorization: the privileged run of a command is a plain run as the
// current user.
using System;
using System.Diagnostics;

namespace Security
{
	[Flags]
	public enum AuthorizationFlags
	{
		Defaults = 0, InteractionAllowed = 1, ExtendRights = 2, PartialRights = 4, DestroyRights = 8, PreAuthorize = 16
	}

	public class Authorization : IDisposable
	{
		public static Authorization Create(AuthorizationFlags flags) => new Authorization();

		/// <summary>Runs the command and answers its exit code.</summary>
		public int ExecuteWithPrivileges(string pathToTool, AuthorizationFlags flags, string[] args)
		{
			var start = new ProcessStartInfo(pathToTool) { UseShellExecute = false };
			foreach (var arg in args)
				start.ArgumentList.Add(arg);
			using (var process = Process.Start(start))
			{
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		public void Dispose() { }
	}
}
