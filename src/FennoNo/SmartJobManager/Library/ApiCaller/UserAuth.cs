using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiCaller
{
    internal class UserAuth
    {
        public UserAuth(string username, string pwd)
        {
            User = new User(username, pwd);
        }

        [JsonProperty(PropertyName = "user")]
        User User { get; }
    }

    internal class User
    {
        public User(string username, string pwd)
        {
            Username = username;
            Pwd = pwd;
        }

        [JsonProperty(PropertyName = "username")]
        string Username { get; }

        [JsonProperty(PropertyName = "pwd")]
        string Pwd { get; }
    }
}
