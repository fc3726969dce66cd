/*
 * Defines the data models for users, jobs, projects and print requests that are exchanged as JSON
 * with Newtonsoft attributes. Members marked [JsonIgnore] never come from JSON. Some of them are
 * display strings computed from the serialized fields: paper, duplex, size and price, localized
 * through SessionManager.LanguageController or formatted by AccountFormatter. The rest are state
 * kept only on the client. Job also raises completion and reset events, and its internal helpers
 * detach and reattach the completion handlers so they can be moved between Job instances.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using FennoNo.SmartJobManager.Library.Session;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
    public class UserBasicInfo
    {
        [JsonProperty(PropertyName = "username")]
        public string Username { get; set; }

        [JsonProperty(PropertyName = "fullname")]
        public string Fullname { get; set; }
    }

    public class UserFullInfo: UserBasicInfo
    {
        [JsonProperty(PropertyName = "id")]
        public Int32 Id { get; set; }

        [JsonProperty(PropertyName = "email")]
        public string Email { get; set; }

        [JsonProperty("scanStorage")]
        public string ScanStorage { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("syncSource")]
        public string SyncStorage { get; set; }

        [JsonProperty("lang")]
        public string Lang { get; set; }

        [JsonProperty("phone")]
        public string Phone { get; set; }

        [JsonProperty("ldapDomain")]
        public string LdapDomain { get; set; }

        [JsonProperty("notes")]
        public string Notes { get; set; }

        /// <summary>
        /// Properties without a JsonProperty attribute are serialized under their C# names, such as
        /// "Pwd" and "Cards".
        /// </summary>
        public string Pwd { get; set; }

        public List<Card> Cards { get; set; }

        public List<PinData> Pins { get; set; }

        public class Card {
            [JsonProperty("card_id")]
            public string Id { get; set; }
        }

        public class PinData {
            public string Pin { get; set; }
            public string Md5 { get; set; }
        }

        public List<Alias> Aliases { get; set; }

        public class Alias {

            public string Name { get; set; }
        }

        public List<Group> Groups { get; set; }

        public class Group {
            public string Name { get; set; }
            public string Path { get; set; }
        }

        public UserJobPolicies Policies { get; set; }

        public class UserJobPolicies {
            public bool ForceBW { get; set; }
            public bool ForceDuplex { get; set; }
        }

        public bool HasQuotaEnabled { get; set; }

        public bool HasCreditEnabled { get; set; }

        public double Credit { get; set; }

        /// <summary>
        /// Accounts and Balances are skipped by JSON in both directions, so they stay null after
        /// deserialization until code sets them.
        /// </summary>
        [JsonIgnore]
        public List<Account> Accounts { get; set; }

        [JsonIgnore]
        public List<AccountBalanceInfo> Balances { get; set; }
    }

    public class Job {
        [JsonProperty("id")]
        public Int32 Id {get;set;}
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("date")]
        public string Date {get;set;}
        [JsonProperty("dateTime")]
        public DateTime? DateSql { get; set; }
        [JsonProperty("favorite")]
        public bool Fav {get;set;}

        public Price PriceRange { get; set; }

        [JsonProperty("cost")]
        public decimal Cost { get; set; }

        [JsonIgnore]
        public string PaperFormat { 
            get {
                // A Paper value of -1 stands for jobs with mixed paper sizes and shows the
                // "MultipleValues" translation.
                if (Paper == -1) {
                    return SessionManager.LanguageController.GetTranslation("MultipleValues");
                }
                // The raw code is checked against PaperTypes. For example, 5 gives "A4", while 7
                // is undefined and gives the "UnknownPaperTypeText" translation. The ?? on the
                // next line turns a null translation into an empty string.
                var paperType = Enum.IsDefined(typeof(PaperTypes), Paper) ? ((PaperTypes)Paper).ToString() : SessionManager.LanguageController.GetTranslation("UnknownPaperTypeText");
                return paperType ?? String.Empty;
            }
        }

        [JsonProperty("duplex")]
        public bool? Duplex { get; set; }

        [JsonIgnore]
        public string IsDuplex {
            get
            {
                // A null Duplex means mixed values. Otherwise the translated "No" or "Yes" is
                // shown.
                if (!Duplex.HasValue)
                {
                    return SessionManager.LanguageController.GetTranslation("MultipleValues");
                }
                else if (!Duplex.Value)
                {
                    return SessionManager.LanguageController.GetTranslation("No");
                }
                else
                {
                    return SessionManager.LanguageController.GetTranslation("Yes");
                }
            }
        }
        [JsonProperty("color")]
		public bool Color { get; set; }

        [JsonProperty("pageCount")]
        public int PageCount { get; set; }

        [JsonProperty("colorCount")]
        public int ColorCount { get; set; }

        [JsonProperty("copies")]
        public int Copies { get; set; }

        [JsonProperty("paper")]
		public int Paper { get; set; }

        [JsonProperty("dataSize")]
        public int DataSize { get; set; }

        [JsonIgnore]
        public string JobSize
        {
            get
            {
                var order = 0;
                double len = DataSize;
                double tempLen = DataSize;

                // Divides by 1024 until the value drops below 1024, and order counts the divisions
                // to index SizeSuffix. For example, 1536 gives 1.5 with order 1, shown as "1.5
                // KB". 0 stays "0 B". Because DataSize is an int, order reaches at most 2 ("GB").
                while (order < SizeSuffix.Length && tempLen >= 1024)
                {
                    len = tempLen / 1024;
                    order++;
                    tempLen = tempLen / 1024;
                }

                // The "0.##" format shows at most two decimals and drops trailing zeros.
                return String.Format("{0:0.##} {1}", len, SizeSuffix[order]);
            }
        }
        /// <summary>
        /// Indexed by the number of 1024 divisions made in JobSize.
        /// </summary>
        private static readonly String[] SizeSuffix = { "B", "KB", "MB", "GB", "TB"};

        /// <summary>
        /// The numeric values are the codes that arrive in the "paper" field.
        /// </summary>
        public enum PaperTypes {
            A4 = 5,
            A3 = 6,
            A5 = 14,
            B4 = 15,
            B5 = 16,
            Folio = 17,
            Ledger = 18,
            Legal = 19,
            Letter = 20,
            Statement = 21
        }

        [JsonProperty("state")]
        public string State { get; set;}

        [JsonProperty("rcvStatus")]
        public int RcvStatus { get; set; }

        [JsonProperty("site")]
        public string Site { get; set; }

        [JsonProperty("project")]
        public Project Project { get; set; }

        [JsonProperty("expireDateTime")]
        public string ExpireDateSql { get; set; }

        [JsonProperty("owner")]
        public JobOwner Owner { get; set; }

        [JsonProperty("paymentAccount")]
        public string PaymentAccount { get; set; }

        [JsonProperty("queueID")]
        public int QueueId { get; set; }
        [JsonIgnore]
        public string Machine { get; set; }

        [JsonIgnore]
        public string QueueName { get; set; }

        [JsonProperty("etag")]
        public string Etag { get; set; }

        /// <summary>What the user decided on an external print request; null until decided.</summary>
        [JsonIgnore]
        public VELRENIA.Common.InterprocessMessages.RejectReason? RejectReason { get; set; }

        [JsonIgnore]
        public string Price {
            get
            {
                // A null range or a 0–0 range gives an empty string, which also makes ShowPrice
                // false.
                if (PriceRange == null || (PriceRange.Min.Equals(0) && PriceRange.Max.Equals(0)))
                {
                    return String.Empty;
                }

                // A range created while no session existed shows the placeholder "..." instead of
                // numbers.
                if (!PriceRange.IsActual) {
                    return "...";
                }

                StringBuilder sb = new StringBuilder();
                sb.Append(FormatPrice(PriceRange.Min));
                // The upper bound is added only when it exceeds Min. For example, Min 2 and Max 5
                // give "2 - 5" in credit format, and Min 3 with Max 3 gives just "3".
                if (PriceRange.Max > PriceRange.Min) {
                    sb.Append(" - " + FormatPrice(PriceRange.Max));
                }

                return sb.ToString();
            }
        }

        [JsonIgnore]
        public bool ShowPrice { 
            get {
                // Recomputes Price on every read, including the translation-free formatting path.
                return !String.IsNullOrEmpty(Price);
            }
        }

        /// <summary>
        /// A public field rather than a property; it starts as an empty list on each Job.
        /// </summary>
        [JsonIgnore]
        public List<RequiredAction> RequiredActions = new List<RequiredAction>();
        public enum RequiredAction {
            Project = 0,
            UserList = 1
        }

        [JsonIgnore]
        public bool IsFinished {get; private set;}
        /// <summary>
        /// IsFinished is set before the event fires, so handlers already see the job as finished.
        /// Nothing resets it, Reset included.
        /// </summary>
        public void JobFinish()
        {
            this.IsFinished = true;
            JobCompleted?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler JobCompleted;

        /// <summary>
        /// Only raises JobReseted; IsFinished and the other fields are left unchanged.
        /// </summary>
        public void Reset()
        {
            JobReseted?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler JobReseted;

        internal EventHandler[] GetAndClearJobCompletedInvocationList()
        {
            // Takes a snapshot of the handlers, or an empty array when none are attached, then
            // unsubscribes each one. JobCompleted ends with none of them, and the returned array
            // can be passed to SetJobCompletedInvocationList.
            var delegates = JobCompleted?.GetInvocationList().OfType<EventHandler>().ToArray() ?? (new EventHandler[] { });
            foreach (var eventHandler in delegates)
            {
                JobCompleted -= eventHandler;
            }
            return delegates;
        }

        internal void SetJobCompletedInvocationList(EventHandler[] handlers)
        {
            // Subscribes each handler in order. Passing the same array twice subscribes every
            // handler twice.
            foreach(var eventHandler in handlers)
            {
                JobCompleted += eventHandler;
            }
        }

        private string FormatPrice(double value) {
            return AccountFormatter.FormatCredit(value);
        }
    }

    public class Price
    {
        [JsonIgnore]
        public bool IsActual {get;set;}

        /// <summary>
        /// IsActual records whether a session existed at construction, which during deserialization
        /// is the moment the JSON is read. Call CheckActuality to refresh it later.
        /// </summary>
        public Price()
        {
            CheckActuality();
        }

        public double Min { get; set; }
        public double Max { get; set; }

        public void CheckActuality()
        {
            // True only while SessionManager.CurrentSession is non-null.
            IsActual = SessionManager.CurrentSession != null;
        }
    }

    public class JobResponse
    {
        public List<Job> Jobs { get; set; }
        public int Count { get; set; }
    }

    public class PrintMultipleJobsRequest
    {
        public List<int> JobsIds { get; set; }
        public string Owner { get; set; }
        /// <summary>
        /// ProjectId is always written, as null when unset, while a null Account is left out of the
        /// JSON entirely.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Include)]
        public int? ProjectId { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Account { get; set; }
    }

	public class ProjectsResponse
	{
		public List<Project> Projects { get; set; }
        public Int32 Count { get; set; }
	}

    public class Project
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("active")]
        public bool IsActive { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("favorite")]
        public bool Favorite { get; set; }

        [JsonIgnore]
        public bool IsStarVisible {
            get {
                // The star is hidden when Code is null, empty or "0".
                return !String.IsNullOrEmpty(Code) && Code != "0";
            }
        }

        [JsonIgnore]
        public bool IsNameLong {
            get {
                // True for names longer than 40 characters. A null name counts as short.
                return Name != null && Name.Length > 40;
            }
        }
    }

	/// <summary>
	/// Adds no members; it has exactly the shape of UserFullInfo.
	/// </summary>
	public class User : UserFullInfo
	{

	}

    public class UserValidate {
        public AuthInfo LoginInfo { get; set; }
    }
}
