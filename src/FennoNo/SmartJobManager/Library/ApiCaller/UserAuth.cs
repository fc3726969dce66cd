/*
 * Login body that Json.NET writes as {"user":{"username":…,"pwd":…}}.
 */
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiCaller
{
    internal class UserAuth
    {
        public UserAuth(string username, string pwd)
        {
            User = new UserCredentials(username, pwd);
        }

        /// <summary>
        /// The properties are private; the JsonProperty attribute is what makes Json.NET serialize
        /// them anyway.
        /// </summary>
        [JsonProperty(PropertyName = "user")]
        UserCredentials User { get; }
    }

    internal class UserCredentials
    {
        public UserCredentials(string username, string pwd)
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
