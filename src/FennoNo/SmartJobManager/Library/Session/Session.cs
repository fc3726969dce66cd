/*
 * Holds the state shared by machine and user sessions: the server user record, search options and
 * a lazily created timer that delays user reloads. The constructor subscribes the subclass's
 * packet handler to the static UDP event, so Dispose must run to unsubscribe it. UpdateUser arms
 * the timer. When the timer fires, or when User is read while it is armed, GetUser fetches the
 * user synchronously and raises the session manager's SessionChanged.
 */
using System;
using System.Threading.Tasks;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Search;
using FennoNo.SmartJobManager.Library.UdpCaller;
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.Session
{
    public abstract class Session : IDisposable
    {
        private System.Timers.Timer _refreshUserTimer;

        private readonly object lockobject = new object();

        protected static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Session));

        protected Session(FennoNo.SmartJobManager.Library.ApiModels.User user)
        {
            _user = user;
            UserId = user.Id;
            SearchMode = Search.SearchMode.Contains;
            SearchProperty = SearchProperty.CodeOrName;
            FennoNo.SmartJobManager.Library.UdpCaller.UdpClientHandler.PacketReceived += UdpClientHandlerOnPacketReceived;
        }

        protected abstract void UdpClientHandlerOnPacketReceived(object sender, FennoNo.SmartJobManager.Library.UdpCaller.Packet e);

        public event EventHandler SessionEnded;

        public int UserId { get; private set; }

        public bool UpdatePending { get { return RefreshUserTimer.Enabled; } }

        private System.Timers.Timer RefreshUserTimer
        {
            get
            {
                if (_refreshUserTimer == null)
                {
                    _refreshUserTimer = new System.Timers.Timer();
                    // Random().Next(60, 300) yields 60 to 299, so the delay lies between 60000 and
                    // 299000 ms.
                    _refreshUserTimer.Interval = new Random().Next(60, 300) * 1000;
                    _refreshUserTimer.Elapsed += RefreshUserTimer_Elapsed;
                }
                return _refreshUserTimer;
            }
        }

        private void RefreshUserTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                GetUser();
            }
            catch (Exception ex)
            {
                log.Error("Reloading the user failed.", ex);
            }
        }

        /// <summary>
        /// Repeated calls while a reload is pending do not restart the delay, so a burst of
        /// ResourcesUpdated packets causes a single reload.
        /// </summary>
        public void UpdateUser()
        {
            if (RefreshUserTimer.Enabled) return;
            RefreshUserTimer.Start();
        }

        public void GetUser()
        {
            // Stopping the timer first matters: the User getter used below calls GetUser again
            // while the timer is enabled.
            RefreshUserTimer.Stop();

            lock (lockobject)
            {
                // Blocks on the API call; a failure reaches the caller wrapped in an
                // AggregateException by Result.
                _user = Task.Run(() => ApiCallerAccessor.Caller.GetUser(User.Username, true)).Result;
                UserId = _user.Id;
            }
            SessionManager.FireSessionChanged();
        }

        private User _user { get; set; }

        public User User
        {
            get
            {
                // Reading User while a reload is pending performs the reload at once, so readers
                // do not get the record that is about to be replaced.
                if (_user == null || RefreshUserTimer.Enabled) GetUser();
                return _user;
            }
        }

        public string ProjectSearch { get; set; }

        public SearchMode SearchMode { get; set; }

        public SearchProperty SearchProperty { get; set; }

        public bool AreOptionsVisible { get; set; }

        protected void OnSessionEnded()
        {
            // Subscribers run before the server logout; SessionManager disposes and clears the
            // user session inside this event.
            SessionEnded?.Invoke(this, EventArgs.Empty);
            ApiCallerAccessor.Caller.LogoutUser();
        }

        protected void PresentPopupAction(Packet p)
        {
            try
            {
                // Malformed JSON or any other failure here is logged and dropped instead of
                // propagating into the UDP handler.
                Notification.JobManager.ShowNotification(JsonConvert.DeserializeObject<PopupAction>(p.Message));
            }
            catch
            {
                log.Error("Invalid data received for popup action");
            }
        }

        public virtual void Dispose()
        {
            _refreshUserTimer?.Stop();
            _refreshUserTimer = null;
            FennoNo.SmartJobManager.Library.UdpCaller.UdpClientHandler.PacketReceived -= UdpClientHandlerOnPacketReceived;
        }
    }
}
