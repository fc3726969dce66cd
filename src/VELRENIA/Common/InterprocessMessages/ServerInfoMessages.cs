/*
 * Messages announcing a changed server and asking for the current one; the response carries a
 * RequestId alongside the ServerInfo.
 */
using System;
using VELRENIA.Common.Settings;

namespace VELRENIA.Common.InterprocessMessages
{
    [Serializable]
    public class ServerInfoChanged
    {
        public ServerInfo ServerInfo { get; set; }
    }

    public class ServerInfoRequest
    {
        public string RequestId;
    }

    [Serializable]
    public class ServerInfoResponse
    {
        public string RequestId { get; set; }
        public ServerInfo ServerInfo { get; set; }
    }
}
