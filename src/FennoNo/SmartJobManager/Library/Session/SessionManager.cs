/*
 * Coordinates the client's connection to the print server as static state. Connect can reselect a
 * server by subnet, then checks version compatibility and resolves or creates the user. It then
 * starts a one-minute connection checker, which each PingLogin UDP packet restarts. If the checker
 * elapses, Disconnect tears down both sessions and a 30-second timer calls Connect again. Going
 * offline through either connection flag clears jobs and logs out the user session, and
 * ConnectionStateChanged always reports the combined state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Extensions;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.ServerSelection;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Library.UdpCaller;
using FennoNo.SmartJobManager.Mac.Control;
using FennoNo.SmartJobManager.Library.ServerConfiguration;
using Newtonsoft.Json;
using Queue = FennoNo.SmartJobManager.Library.ApiModels.Queue;

namespace FennoNo.SmartJobManager.Library.Session
{
    public static class SessionManager
    {
        public static bool IsConnecting { get; private set; } = true;

        private const int IdMaxValue = int.MaxValue - 7;

        private const string ServiceName = "SmartPrintServices";

        private static ServerSelection.IServerSelectionService _serverSelectionService;

        private static readonly CancellationTokenSource _checkServiceCancellationTokenSource =
            new CancellationTokenSource();

        private static System.Timers.Timer _connectionCheckerTimer;

        private static System.Timers.Timer _idleCheckerTimer;

        private static System.Timers.Timer _reconnectionTimer;

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(SessionManager));

        /// <summary>
        /// Runs once before first use. When alternate server info is enabled it sets up the server
        /// selection.
        /// </summary>
        static SessionManager()
        {
            if (UniversalSettings.AlterServerInfo)
            {
                SetUpServerSelection();
            }

            // The service connection starts as up, so IsConnected follows the server flag alone
            // until something sets IsConnectedToService.
            _isConnectedToService = true;
        }

        /// <summary>
        /// Loads the CSV, picks the server for the current IP addresses and follows later address
        /// changes; any failure is only logged, leaving the selection service unset.
        /// </summary>
        private static void SetUpServerSelection()
        {
            // retrieving server configuration data
            try
            {
                _serverSelectionService = new ServerSelectionService();
                _serverSelectionService.Initialize(UniversalSettings.AlterServerInfoCsvFile);
                UniversalSettings.SelectedServerInfo = _serverSelectionService.SelectServer(NetworkManager.IpAddresses);
                NetworkManager.IpAddressChanged += NetworkManagerOnIpAddressChanged;
            }
            catch (Exception ex)
            {
                log.Error("Error on load server info from csv file.", ex);
            }
        }

        private static System.Timers.Timer connectionCheckerTimer
        {
            get
            {
                if (_connectionCheckerTimer == null)
                {
                    _connectionCheckerTimer = new System.Timers.Timer();
                    // One minute without a PingLogin packet counts as a lost connection.
                    _connectionCheckerTimer.Interval = new TimeSpan(0, 1, 0).TotalMilliseconds;
                    _connectionCheckerTimer.Elapsed += ConnectionCheckerTimerElapsed;
                }
                return _connectionCheckerTimer;
            }
        }

        internal static System.Timers.Timer idleCheckerTimer
        {
            get
            {
                if (_idleCheckerTimer == null)
                {
                    _idleCheckerTimer = new System.Timers.Timer();
                    // IdleClientTime is in seconds; for example 300 gives 300000 ms.
                    double interval = new TimeSpan(0, 0, UniversalSettings.IdleClientTime).TotalMilliseconds;
                    if (interval <= 0)
                    {
                        // A zero or negative setting falls back to int.MaxValue ms, about 24.8
                        // days, so the timer practically never fires.
                        interval = int.MaxValue;
                        log.Warn(string.Format("Idle checker is disabled. Invalid timer interval {0} seconds.",
                            UniversalSettings.IdleClientTime));
                    }
                    else
                    {
                        log.Info(string.Format("Idle checker with interval {0} seconds is enabled.",
                            UniversalSettings.IdleClientTime));
                    }

                    _idleCheckerTimer.Interval = interval;
                    _idleCheckerTimer.Elapsed += IdleCheckerTimerElapsed;
                }
                return _idleCheckerTimer;
            }
        }

        #region Methods

        private static object idleLock = new object();
        private static object sessionLock = new object();

        public static void ResetIdleChecker()
        {
            lock (idleLock)
            {
                idleCheckerTimer.Stop();
                idleCheckerTimer.Start();
            }
        }

        /// <summary>
        /// Outside machine-session mode, jobs still pending when the timer fires are removed. The
        /// user session is logged out first, which for a session made by CreateUserSession already
        /// deletes jobs through UserSession_SessionEnded; any jobs left are then deleted.
        /// </summary>
        private static void IdleCheckerTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (UniversalSettings.AuthenticationType != UniversalSettings.AuthenticationModes.MachineSession)
            {
                if (JobManager.JobCount > 0)
                {
                    if (UserSession != null)
                    {
                        log.Info("Checker for delete pending jobs will close the user session before deleting the jobs.");
                        UserSession.Logout();
                    }
                    log.Info(
                        $"{JobManager.JobCount} will be deleted because the client is in an idle state.");
                    JobManager.DeleteAll();
                }
            }
        }

        #endregion

        #region Properties

        private static System.Timers.Timer reconnectionTimer
        {
            get
            {
                if (_reconnectionTimer == null)
                {
                    _reconnectionTimer = new System.Timers.Timer();
                    // Retry delay after the connection checker has declared the server lost.
                    _reconnectionTimer.Interval = new TimeSpan(0, 0, 30).TotalMilliseconds;
                    _reconnectionTimer.Elapsed += ReconnectionTimerElapsed;
                }
                return _reconnectionTimer;
            }
        }

        private static bool _isConnectedToServer = false;

        public static bool IsConnectedToServer
        {
            get => _isConnectedToServer;
            private set
            {
                // Setting the same value is a no-op, so cleanup and the event run only on a real
                // transition.
                if (_isConnectedToServer == value) return;

                if (!value)
                {
                    // Jobs are cleared and the user is logged out before the flag changes, so code
                    // triggered by those actions still sees the old state.
                    JobManager.ClearJobs();
                    UserSession?.Logout();
                }
                _isConnectedToServer = value;
                // The event carries the combined state: while the service flag is false, turning
                // the server flag on still reports false.
                ConnectionStateChanged?.Invoke(null, IsConnected);
            }
        }

        private static bool _isConnectedToService = false;

        public static bool IsConnectedToService
        {
            get => _isConnectedToService;
            set
            {
                // Follows the same transition rules as IsConnectedToServer, but this setter is
                // public.
                if (_isConnectedToService == value) return;

                if (!value)
                {
                    JobManager.ClearJobs();
                    UserSession?.Logout();
                }
                _isConnectedToService = value;
                ConnectionStateChanged?.Invoke(null, IsConnected);
            }
        }

        public static bool IsConnected => _isConnectedToServer && _isConnectedToService;

        public static bool IsReconnecting { get; private set; }

        public static ServerCompatibility ServerCompatibility { get; private set;}

        /// <summary>
        /// Jobs are kept on exit in machine-session mode; otherwise they are deleted.
        /// </summary>
        public static void OnAppExit()
        {
            if (UniversalSettings.AuthenticationType != UniversalSettings.AuthenticationModes.MachineSession)
            {
                JobManager.DeleteAll();
            }
        }

        #endregion


        public static event EventHandler<bool> ConnectionStateChanged;

        public static event EventHandler SessionChanged;

        public static event EventHandler ServerInfoChanged;

        public static ServerInfoModel CurrentServerInfo => ServerInfoModel.CurrentServerInfo;

        public static void FireServerInfoChanged()
        {
            ServerInfoChanged?.Invoke(null, EventArgs.Empty);
        }

        public static MachineSession MachineSession { get; set; }

        public static UserSession UserSession { get; set; }

        private static ILanguageController _languageController;

        public static ILanguageController LanguageController
        {
            get
            {
                if (_languageController == null)
                    _languageController = new LanguageController();
                return _languageController;
            }
        }

        /// <summary>
        /// A running user session takes precedence; the machine session is the fallback, and the
        /// result is null when neither exists.
        /// </summary>
        public static Session CurrentSession => UserSession ?? (Session)MachineSession;

        public static bool IsUserLoggedIn
        {
            get
            {
                // A UserId of 0 counts as no logged-in user.
                return CurrentSession != null && CurrentSession.UserId != 0;
            }
        }

        public static void FireSessionChanged()
        {
            SessionChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <param name="usePingForTimer">False leaves out the connection checker that PingLogin packets restart.</param>
        public static async Task Connect(bool usePingForTimer = true)
        {
            if (UniversalSettings.IsUnsecureCommunicationAllowed())
            {
                log.Info("Unsecure communication is allowed, disabling certificate validation.");
            }

            // SelectServer returns one of the loaded ServerInfo instances, so a reference
            // comparison detects a change of matched subnet. On a change the current connection is
            // dropped and the API caller is rebuilt for the new server before connecting below.
            if (UniversalSettings.AlterServerInfo)
            {
                // switched on in the settings after the start: the selected server is new
                if (_serverSelectionService == null)
                {
                    SetUpServerSelection();
                    ApiCallerAccessor.RefreshCaller();
                }

                ServerInfo serverInfo = _serverSelectionService.SelectServer(NetworkManager.IpAddresses);
                if (!ReferenceEquals(UniversalSettings.SelectedServerInfo, serverInfo))
                {
                    if (IsConnected)
                    {
                        IsReconnecting = true;
                        Disconnect();
                    }

                    UniversalSettings.SelectedServerInfo = serverInfo;
                    ApiCallerAccessor.RefreshCaller();
                }
            }

            // Already connected and the server is unchanged, so only the reconnecting flag needs
            // clearing.
            if (IsConnected)
            {
                IsReconnecting = false;
                return;
            }

            IsConnecting = true;
            // Stops automatic retries while this attempt runs; a failed attempt restarts the timer.
            reconnectionTimer.Stop();

            User user;
            try
            {
                // An incompatible server ends the attempt without an exception; the result stays
                // readable through ServerCompatibility.
                ServerCompatibility = CheckServerCompatibility();
                if (ServerCompatibility != ServerCompatibility.Compatible)
                {
                    IsReconnecting = IsConnecting = false;
                    return;
                }

                // The second argument is true only in machine-session mode.
                user = await ApiCallerAccessor.Caller.GetUser(
                    UniversalSettings.GetEnvironmentUser(),
                    UniversalSettings.AuthenticationType ==
                    UniversalSettings.AuthenticationModes.MachineSession);

                await UpdateQueuesAsync();

                // A missing user is created on the server when its settings allow it; a null
                // result from creation aborts the connection.
                if (user == null && ServerInfoModel.CurrentServerInfo.Lpm.UserCreationAllowed)
                {
                    user = await ApiCallerAccessor.Caller.CreateUser(UniversalSettings.GetEnvironmentUser());
                    if (user == null)
                        throw new SmartJobManagerException("User creation failed.");
                }

                // Outside machine-session mode the server user is replaced by a local record that
                // carries only the environment user name. The machine session is therefore not
                // tied to a server account, and the null check below can fail only in
                // machine-session mode.
                if (UniversalSettings.AuthenticationType !=
                    UniversalSettings.AuthenticationModes.MachineSession)
                {
                    user = new User();
                    user.Username = UniversalSettings.GetEnvironmentUser();
                }

                if (user == null)
                {
                    JobManager.ShowNotification(new PopupAction()
                    {
                        Type = PopupAction.ActionTypes.Error,
                        Title = LanguageController.GetTranslation("Error") ?? "",
                        Text = string.Format(LanguageController.GetTranslation("UserDoesNotExist"), UniversalSettings.GetEnvironmentUser())
                        + ". " + LanguageController.GetTranslation("ContactAdministrator"),
                    });
                    throw new SmartJobManagerException("User doesn't exist");
                }
            }
            catch (Exception ex)
            {
                // Every failure above, including an unparsable server version and the user errors
                // thrown above, is logged here, and the method returns without connecting after
                // clearing the connecting flags and arming the reconnection timer.
                log.Info($"Failed connecting to server {UniversalSettings.FennoNoAddress}:{UniversalSettings.Port}, reconnecting in 1,5 minutes", ex, false);
                IsReconnecting = IsConnecting = false;
                reconnectionTimer.Start();
                return;
            }

            // The new machine session subscribes its own UDP handler in the Session constructor; a
            // session left by an overlapping connect is disposed so that its handler goes too. The
            // lock keeps two connects finishing at once from both replacing the same session.
            lock (sessionLock)
            {
                MachineSession?.Dispose();
                MachineSession = new MachineSession(user);
            }

            // Paired with the unsubscribe in Disconnect; this handler restarts the connection
            // checker on each PingLogin.
            if (usePingForTimer)
            {
                FennoNo.SmartJobManager.Library.UdpCaller.UdpClientHandler.PacketReceived += UdpClientHandler_PacketReceived;
                connectionCheckerTimer.Start();
            }

            IsReconnecting = IsConnecting = false;
            // Set last, so ConnectionStateChanged listeners find the sessions and timers already
            // in place.
            IsConnectedToServer = true;

            log.Info("Successfully connected to sever " + ApiCallerAccessor.Caller.BaseAddress);
        }

        /// <param name="disconnectFromService">True drops the service connection as well.</param>
        public static void Disconnect(bool disconnectFromService = false)
        {
            // Sessions are disposed before the flag drops, so the setter's UserSession?.Logout
            // finds no session and no server logout or SessionEnded happens on disconnect.
            if (!IsConnected)
            {
                if (disconnectFromService)
                    IsConnectedToService = false;
                return;
            }

            if (MachineSession != null)
            {
                MachineSession.Dispose();
                MachineSession = null;
                if (UserSession != null)
                {
                    UserSession.Dispose();
                    UserSession = null;
                }
                reconnectionTimer.Stop();
                connectionCheckerTimer.Stop();
                FennoNo.SmartJobManager.Library.UdpCaller.UdpClientHandler.PacketReceived -= UdpClientHandler_PacketReceived;
                JobManager.SetProcessingJobsFinished();
            }

            IsConnectedToServer = false;
            if (disconnectFromService)
                IsConnectedToService = false;
        }

        public static void CreateUserSession(User user, TimeSpan timeout)
        {
            ResetIdleChecker();
            // UserSession ends itself when the timeout elapses; a zero timeout means no automatic
            // end. A session still there is disposed so that its UDP handling and timers go too.
            UserSession?.Dispose();
            UserSession = new UserSession(user, timeout);
            UserSession.SessionEnded += UserSession_SessionEnded;
            // Switches the culture to the user's language; UserSession_SessionEnded switches it
            // back to the default.
            LanguageController.ChangeCulture(user.Lang);
            SessionChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Runs from Session.OnSessionEnded, before the server logout call there. Unsubscribing and
        /// disposing stops the session's timers and its UDP handling, and the price and all jobs
        /// are then cleared for the next user.
        /// </summary>
        private static void UserSession_SessionEnded(object sender, EventArgs e)
        {
            UserSession.SessionEnded -= UserSession_SessionEnded;
            UserSession.Dispose();
            UserSession = null;
            LanguageController.ChangeCulture();
            SessionChanged?.Invoke(null, EventArgs.Empty);
            JobManager.ClearPrice();
            JobManager.DeleteAll();
        }

        public static void ResetConnectionChecker()
        {
            connectionCheckerTimer.Stop();
            connectionCheckerTimer.Start();
        }

        /// <summary>
        /// No PingLogin arrived within a minute, so the connection is torn down and retried after
        /// 30 seconds.
        /// </summary>
        private static void ConnectionCheckerTimerElapsed(object sender, EventArgs e)
        {
            Disconnect();
            reconnectionTimer.Start();
        }

        /// <summary>
        /// Runs on a timer thread as async void; error popups are suppressed only for this
        /// automatic attempt and are re-enabled even if Connect throws.
        /// </summary>
        private static async void ReconnectionTimerElapsed(object sender, EventArgs e)
        {
            try
            {
                JobManager.StopShowingErrorPopups = true;//Workaround for LPM-6536
                await Connect();
            }
            finally
            {
                JobManager.StopShowingErrorPopups = false;
            }
        }

        private static void UdpClientHandler_PacketReceived(object sender, Packet e)
        {
            log.Info("Session Manager UdpClientHandler_PacketReceived event!");
            // PingLogin packets act as the server heartbeat; each one pushes back the one-minute
            // disconnect.
            if (e.PacketType == Packet.MessageTypes.PingLogin)
            {
                ResetConnectionChecker();
            }
        }

        private static async void NetworkManagerOnIpAddressChanged(object sender, EventArgs e)
        {
            // Connect reselects the server for the new addresses and reconnects if the match
            // changed; a null address list is ignored.
            if (NetworkManager.IpAddresses != null)
            {
                await Connect();
            }
        }

        #region Queues

        /// <summary>
        /// Replaced as a whole on each update rather than changed in place, and keyed by queue Id.
        /// </summary>
        public static Dictionary<int, Queue> Queues;

        public static async Task UpdateQueuesAsync()
        {
            var queues = await ApiCallerAccessor.Caller.GetQueues();
            if (queues != null)
            {
                // A null result keeps the previous dictionary; duplicate queue ids make
                // ToDictionary throw.
                Queues = queues.ToDictionary(x => x.Id, x => x);
            }
        }

        #endregion

        #region ServerCompatibilityCheck

        private static ServerCompatibility CheckServerCompatibility()
        {
            log.Info("Checking SJM and Sever version compatibility...");

            // Refreshes CurrentServerInfo first, so the comparison uses the server's present
            // version.
            ServerInfoModel.CallUpdateServerInfo();

            Version sjmVersion = Assembly.GetExecutingAssembly().GetName().Version;
            // The client version compared below is the one from settings.
            sjmVersion = UniversalSettings.ProjectVersion;
            log.Info(string.Format("SJM version is {0}", sjmVersion));

            // Version.Parse throws on a malformed version string, which Connect catches as a
            // failed attempt.
            Version serverVersion = Version.Parse(ServerInfoModel.CurrentServerInfo.Version);
            log.Info(string.Format("Server version is {0}", serverVersion));

            // Example: a server reporting "8.2" parses with build -1, which is lower than 8.2.3,
            // so client 8.2 rejects it; server 8.2.3 or later passes.
            if (sjmVersion.Major == 8 && sjmVersion.Minor == 2 && serverVersion < new Version(8, 2, 3))
            {
                log.Error("For SJM version 8.2 minimum server version is 8.2.3");
                return ServerCompatibility.Version82LowerThanMinimum;
            }
            
            // Example: client 9.0 with server 10.4 is rejected. Client versions other than 8.2 and
            // 9.0 are accepted without a check.
            if (sjmVersion.Major == 9 && sjmVersion.Minor == 0 && serverVersion < new Version(11, 0))
            {
                log.Error("For SJM version 9.0 minimum server version is 11.0");
                return ServerCompatibility.Version90LowerThanMinimum;
            }

            log.Info("SJM and Sever version are compatible.");
            return ServerCompatibility.Compatible;
        }

        #endregion

    }
}
