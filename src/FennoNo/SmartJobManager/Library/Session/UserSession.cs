/*
 * Adds a per-user lifetime and a UDP keep-alive to the shared session behaviour. The timeout
 * constructor starts an optional timer that ends the session through OnSessionEnded. It sends a
 * keep-alive at once and then every 30 seconds. Dispose stops both timers before the base
 * unsubscribes the packet handler, and the handler serves packets addressed to this session's
 * user.
 */
using System;
using System.ComponentModel;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.UdpCaller;
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.Session
{
    public class UserSession : Session
    {
        /// <summary>
        /// Keep-alive period in milliseconds, so 30 seconds.
        /// </summary>
        private const int SessionKeepAliveInterval = 30000;

        private readonly System.Timers.Timer _sessionTimer;
        private readonly System.Timers.Timer _sessionKeepAliveTimer;
        public UserSession(User user) : base(user)
        {
        }

        public UserSession(User user, TimeSpan timeout) : base(user)
        {
            SessionTimeout = timeout;
            // A zero or negative timeout creates no session timer, so the session lasts until
            // Logout or disconnect.
            if (SessionTimeout > TimeSpan.Zero)
            {
                _sessionTimer = new System.Timers.Timer
                {
                    Interval = SessionTimeout.TotalMilliseconds
                };
                _sessionTimer.Elapsed += SessionTimer_Elapsed;
                _sessionTimer.Start();
            }
            // The first keep-alive goes out immediately instead of after the first 30-second tick.
            UdpClientHandler.Client.KeepAlive(user.Username, false);

            _sessionKeepAliveTimer = new System.Timers.Timer
            {
                Interval = SessionKeepAliveInterval
            };
            _sessionKeepAliveTimer.Elapsed += SessionKeepAliveTimerElapsed;
            _sessionKeepAliveTimer.Start();
        }

        public TimeSpan SessionTimeout { get; }

        private void SessionTimer_Elapsed(object sender, EventArgs e)
        {
            // Ending the session through SessionManager disposes this instance, which stops the
            // timer before it fires again.
            OnSessionEnded();
        }

        private void SessionKeepAliveTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Reading User here first performs any pending user reload, on the timer thread.
            UdpClientHandler.Client.KeepAlive(User.Username, false);
        }

        public void Logout()
        {
            OnSessionEnded();
        }

        /// <summary>
        /// Starts the session timeout over; a session without a timeout has no timer.
        /// </summary>
        public void StartSessionTimeoutTimer()
        {
            _sessionTimer?.Start();
        }

        public void StopSessionTimeoutTimer()
        {
            _sessionTimer?.Stop();
        }

        public override void Dispose()
        {
            if (_sessionTimer != null)
            {
                _sessionTimer.Stop();
                _sessionTimer.Dispose();
            }
            _sessionKeepAliveTimer?.Stop();
            _sessionKeepAliveTimer?.Dispose();
            base.Dispose();
        }

        protected override void UdpClientHandlerOnPacketReceived(object sender, Packet e)
        {
            try
            {
                log.InfoFormat("UserSession UdpClientHandler_PacketReceived event {0}!", Enum.GetName(typeof(Packet.MessageTypes), e.PacketType));
                // Compared with the server user's name, while the machine session compares with
                // the environment user.
                if (e.UserName != User.Username)
                {
                    return;
                }

                switch (e.PacketType)
                {
                    case Packet.MessageTypes.Unknown:
                        return;
                    case Packet.MessageTypes.SettingsUpdated:
                        ServerInfoModel.UpdatedCurrentServerInfo();
                        SessionManager.UpdateQueuesAsync();
                        break;
                    // Unlike the machine session, resource changes always schedule a user reload
                    // here, whatever the authentication mode.
                    case Packet.MessageTypes.ResourcesUpdated:
                        UpdateUser();
                        break;
                    // Job refreshes are left to the machine session's handler.
                    case Packet.MessageTypes.RefreshJobs:
                    case Packet.MessageTypes.RefreshData:
                    case Packet.MessageTypes.PingLogin:
                    case Packet.MessageTypes.SendJobToPrinter:
                    case Packet.MessageTypes.PopupNotice:
                    case Packet.MessageTypes.PopupInformation:
                    case Packet.MessageTypes.PopupWarning:
                    case Packet.MessageTypes.PopupError:
                        return;
                    case Packet.MessageTypes.PopupAction:
                        // Always shown here; the machine session skips popup actions while a user
                        // session exists outside machine-session mode.
                        PresentPopupAction(e);
                        break;
                    default:
                        throw new InvalidEnumArgumentException(nameof(e.PacketType), (int)e.PacketType, typeof(Packet.MessageTypes));
                }
            }
            catch (Exception ex)
            {
                log.Error("An error occured in udp packet received handler", ex);
            }
        }
    }
}
