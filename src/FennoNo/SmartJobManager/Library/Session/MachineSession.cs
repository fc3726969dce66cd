/*
 * Reacts to server UDP notifications on behalf of the machine-wide session. The base Session
 * subscribes this handler when the session is constructed. The handler drops packets meant for
 * other users and maps each message type to one action: a refresh of server settings and queues, a
 * delayed user reload, a job list refresh or a popup. Every exception, including the one thrown
 * for an unknown message type, ends in the log.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Extensions;
using FennoNo.SmartJobManager.Library.UdpCaller;

namespace FennoNo.SmartJobManager.Library.Session
{
    public class MachineSession : Session
    {
        public MachineSession(User user) : base(user)
        {
        }

        protected override void UdpClientHandlerOnPacketReceived(object sender, Packet e)
        {
            try
            {
                log.InfoFormat("MachineSession UdpClientHandler_PacketReceived event {0}! ", Enum.GetName(typeof(Packet.MessageTypes), e.PacketType));
                // Only packets addressed to the account running the client are handled; all others
                // are ignored without logging an error.
                if (e.UserName != UniversalSettings.GetEnvironmentUser())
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
                    case Packet.MessageTypes.ResourcesUpdated:
                        // Outside machine-session authentication the UserSession handler reloads
                        // the user, so here the randomized delayed reload through UpdateUser is
                        // scheduled only in machine-session mode.
                        if (UniversalSettings.AuthenticationType != UniversalSettings.AuthenticationModes.MachineSession)
                            return;
                        UpdateUser();
                        break;
                    case Packet.MessageTypes.RefreshJobs:
                        SessionManager.ResetIdleChecker();
                        // Blocks the UDP handler thread until the job list has been reloaded.
                        Notification.JobManager.RefreshJobs(true).GetAwaiter().GetResult();
                        break;
                    case Packet.MessageTypes.RefreshData:
                    case Packet.MessageTypes.PingLogin:
                    case Packet.MessageTypes.SendJobToPrinter:
                    case Packet.MessageTypes.PopupNotice:
                    case Packet.MessageTypes.PopupInformation:
                    case Packet.MessageTypes.PopupWarning:
                    case Packet.MessageTypes.PopupError:
                        return;
                    case Packet.MessageTypes.PopupAction:
                        // The popup is shown here in machine-session mode, or when no user session
                        // exists; otherwise the UserSession handler presents it, so it is not
                        // shown twice.
                        if (UniversalSettings.AuthenticationType != UniversalSettings.AuthenticationModes.MachineSession &&
                            SessionManager.UserSession != null)
                            return;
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

        public override void Dispose()
        {
            base.Dispose();
        }
    }
}
