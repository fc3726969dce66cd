/*
 * Runs the macOS menu bar client. At launch it sets up the menu bar icon, sends the local agent
 * one keep-alive for the current user over UDP, subscribes to agent packets and starts a repeating
 * keep-alive timer. Incoming packets are ignored while a session is connected or when they name
 * another user. Settings updates reload server info and queues, and job refreshes reconnect the
 * session before reloading jobs. Logging is configured in the constructor, before any other member
 * runs.
 */
using System;
using System.ComponentModel;
using System.Timers;
using AppKit;
using Foundation;
using log4net;
using log4net.Config;
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Library.Extensions;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Library.UdpCaller;
using FennoNo.SmartJobManager.Mac.Control;

namespace FennoNo.SmartJobManager.Mac
{
	[Register("AppDelegate")]
	public class AppDelegate : NSApplicationDelegate
	{
		private readonly ILog _log = LogManager.GetLogger(typeof(AppDelegate));
		private System.Timers.Timer _agentKeepAliveTimer;

		/// <summary>
		/// Builds the timer on first access with a 30,000 ms interval. System.Timers.Timer defaults
		/// to AutoReset, so once started it fires every 30 s on a thread-pool thread rather than
		/// the main thread.
		/// </summary>
		private Timer agentKeepAliveTimer
		{
			get
			{
				if (_agentKeepAliveTimer == null)
				{
					_agentKeepAliveTimer = new Timer();
					_agentKeepAliveTimer.Interval = 30000;
					_agentKeepAliveTimer.Elapsed += AgentKeepAliveTimerElapsed;
				}

				return _agentKeepAliveTimer;
			}
		}

		private void AgentKeepAliveTimerElapsed(object sender, ElapsedEventArgs e)
		{
			// Periodic keep-alives pass false, unlike the single launch call, which passes true.
			UdpClientHandler.Client.KeepAlive(UniversalSettings.GetEnvironmentUser(), false);
		}

		public AppDelegate()
		{
			// Loads log4net settings from log4net.config, resolved against the working directory,
			// before the logger is fetched again and first written to.
			XmlConfigurator.Configure(LogManager.GetRepository(System.Reflection.Assembly.GetEntryAssembly()), new System.IO.FileInfo("log4net.config"));
			_log = LogManager.GetLogger(typeof(AppDelegate));
			_log.Info(string.Format("Starting SJM Mac version: {0}", UniversalSettings.ProjectVersion));
		}

		public override void DidFinishLaunching(NSNotification notification)
		{
			var notificationProvider = new NotificationProvider();
			notificationProvider.InitializeMenuBarIcon();
			// The first keep-alive, with the true flag, is sent before subscribing to packets and
			// before the timer takes over.
			UdpClientHandler.Client.KeepAlive(UniversalSettings.GetEnvironmentUser(), true);
			UdpClientHandler.PacketReceived += UdpAgentHandlerOnPacketReceived;
			// Uses the instance that AwakeFromNib stored in CurrentMenuBarIcon.
			MenuBarIcon.CurrentMenuBarIcon.UpdateIconImage();
			agentKeepAliveTimer.Start();
		}

		/// <summary>
		/// Packets are dropped entirely while SessionManager reports a connection. Packets for a
		/// different user name are logged first and then dropped.
		/// </summary>
		protected async void UdpAgentHandlerOnPacketReceived(object sender, Packet e)
		{
			if (SessionManager.IsConnected)
			{
				return;
			}

			try
			{
				_log.Info("Agent UdpClientHandler_PacketReceived event " + Enum.GetName(typeof(Packet.MessageTypes), e.PacketType) + "! ");

				if (e.UserName != UniversalSettings.GetEnvironmentUser())
				{
					return;
				}

				switch (e.PacketType)
				{
					case Packet.MessageTypes.Unknown:
						break;
					case Packet.MessageTypes.RefreshData:
						break;
					case Packet.MessageTypes.PingLogin:
						break;
					case Packet.MessageTypes.SettingsUpdated:
						FennoNo.SmartJobManager.Library.ApiModels.ServerInfoModel.UpdatedCurrentServerInfo();
						SessionManager.UpdateQueuesAsync();
						break;
					case Packet.MessageTypes.RefreshJobs:
						SessionManager.ResetIdleChecker();
						// Connect is awaited before RefreshJobs, so jobs are fetched only after
						// the connection attempt finishes.
						await SessionManager.Connect();
						await JobManager.RefreshJobs(true);
						break;
					case Packet.MessageTypes.SendJobToPrinter:
						break;
					case Packet.MessageTypes.PopupAction:
						break;
					case Packet.MessageTypes.PopupNotice:
						break;
					case Packet.MessageTypes.PopupInformation:
						break;
					case Packet.MessageTypes.PopupWarning:
						break;
					case Packet.MessageTypes.PopupError:
						break;
					default:
						// Any value outside the listed types throws here and is caught below, so
						// it is logged and does not escape the async void handler.
						throw new InvalidEnumArgumentException("PacketType", (int) e.PacketType, typeof(Packet.MessageTypes));
				}
			}
			catch (Exception ex)
			{
				_log.Error("An error occurred in the UDP packet received handler.", ex, false);
			}
		}

		public override void WillTerminate(NSNotification notification)
		{
			SessionManager.OnAppExit();
		}

		public override void AwakeFromNib()
		{
			base.AwakeFromNib();
			// Creates the shared icon instance that DidFinishLaunching later updates.
			MenuBarIcon.CurrentMenuBarIcon = new MenuBarIcon();
		}
	}
}
