/*
 * Request and response messages for print accounting, exchanged as JSON; the JsonProperty
 * attributes fix the lower-case key names written and read for those members.
 */
using System;
using VELRENIA.Common.Settings;
using Newtonsoft.Json;

namespace VELRENIA.Common.InterprocessMessages
{

    /// <summary>
    /// A request for print related information
    /// </summary>
    [Serializable]
    public class PrintRequest
    {
        /// <summary>
        /// Public parameterless constructor lets Json.NET create the object before setting its
        /// properties.
        /// </summary>
        public PrintRequest()
        {
        }

        public AccountingMode AccountingMode { get; set; }
        [JsonProperty("jobName")]
        public string JobName { get; set; }
        [JsonProperty("pageCount")]
        public int PageCount { get; set; }
        [JsonProperty("colorCount")]
        public int ColorCount { get; set; }
        [JsonProperty("paper")]
        public int Paper { get; set; }
        /// <summary>
        /// Nullable, so an absent duplex value stays null instead of becoming false.
        /// </summary>
        [JsonProperty("duplex")]
        public bool? Duplex { get; set; }
        [JsonProperty("copies")]
        public int Copies { get; set; }
    }

    /// <summary>
    /// A response to a request for print information
    /// </summary>
    [System.Serializable]
    public class PrintResponse
    {
        [JsonProperty("result")]
        public RejectReason Result { get; set; }
        /// <summary>
        /// ProjectId and UserId are nullable, so a response may leave them empty.
        /// </summary>
        [JsonProperty("projectId")]
        public int? ProjectId { get; set; }
        [JsonProperty("accountReference")]
        public string AccountReference { get; set; }
        [JsonProperty("userId")]
        public int? UserId { get; set; }
        [JsonProperty("userName")]
        public string UserName { get; set; }
        [JsonProperty("isOnline")]
        public bool IsOnline { get; set; }
    }
}
